using System;
using System.IO;
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceProcess;

namespace AlveRa
{
    /// <summary>
    /// Hosts the manager process for the life of the service: starting the service launches it, its
    /// exit stops the service, and stopping the service kills it.
    /// </summary>
    public class Service1 : ServiceBase
    {
        /// <summary>
        ///  Enum for log status
        /// </summary>
        public enum LogStatus
            {
               Varbose,
               Information,
               Warning,
               Error
            }
        /// <summary>
        /// Manager process
        /// </summary>
        private static Process _cmProcess;
        /// <summary>
        /// The current app based directory
        /// </summary>
        private static string _currentPath;
        /// <summary>
        /// Loading required dependcy
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// Default constructor
        /// </summary>
        public Service1()
        {
            InitializeComponent();
        }
        /// <summary>
        /// On Service Start
        /// </summary>
        /// <param name="args">The service argument passed</param>
        protected override void OnStart(string[] args)
        {
            try
            {
                // Uses the install folder rather than the working directory, which for a service
                // is not the program's own folder.
                _currentPath = AppDomain.CurrentDomain.BaseDirectory;
                    if (!string.IsNullOrEmpty(_currentPath) && Directory.Exists(_currentPath))
                    {
                        WriteToFile($"AlveRa exist, path={_currentPath}", LogStatus.Information);
                        // The process is only built when the install folder exists; otherwise
                        // _cmProcess stays null and the branch below stops the service.
                        _cmProcess = new Process
                        {
                            StartInfo =
                            {
                                FileName = Path.Combine(_currentPath,"Bin/ObsalinManager2.exe"),
                                WorkingDirectory = Path.Combine(_currentPath, "Bin/"),
                                UseShellExecute = false,
                                CreateNoWindow = true
                            }
                        };
                    }
                    else
                    {
                        WriteToFile($"AlveRa not exist, path={_currentPath}",
                            LogStatus.Error);
                    }

                if (_cmProcess != null)
                    {
                        // Must be set before Start, or the Exited handler never fires.
                        _cmProcess.EnableRaisingEvents = true;
                        _cmProcess.Exited += (sender, eventArgs) =>
                        {
                            WriteToFile($"Running Stopped Running", LogStatus.Information);
                            // Calling Stop here runs OnStop, which then finds the process already
                            // exited, logs and releases it.
                            Stop();
                        };
                        _cmProcess.Start();
                        WriteToFile("Running AlveRa", LogStatus.Information);
                    }
                    else
                    {
                        WriteToFile("Failed Running AlveRa is null", LogStatus.Information);
                        // Stops at once, because a service with no manager process has nothing to
                        // do.
                        Stop();
                    }
            }
            catch (Exception e)
            {
                // The exception is logged and the process that never started is dropped, so the
                // service stops at once, as it does when no process was built.
                WriteToFile($"Running error ={e.Message}", LogStatus.Information);
                _cmProcess = null;
                Stop();
            }
        }

        /// <summary>
        /// On service stopped handler
        /// Kill all background cm process
        /// </summary>
        protected override void OnStop()
        {   
            if(_cmProcess != null){
                // Kill is only called while the process is still running, and the Exited handler is
                // detached first, so this kill does not call Stop once more.
                if (!_cmProcess.HasExited)
                {
                    _cmProcess.EnableRaisingEvents = false;
                    _cmProcess.Kill();
                    _cmProcess.Dispose();
                    WriteToFile($"AlveRa stopped", LogStatus.Information);
                }
                else
                {
                    WriteToFile($"AlveRa alreaady stopped", LogStatus.Information);
                    _cmProcess.Dispose();
                }
            }
            else
            {
               WriteToFile($"Can't stop process AlveRa is null", LogStatus.Information);
            }
            
           
        }


        /// <summary>
        /// Writing all log to file
        /// All log will save to Logs directory
        /// </summary>
        /// <param name="Message">Message to be saved to the log file</param>
        /// <param name="status">The status wil be attached to the log line as prefix</param>
        public void WriteToFile(string Message,
            LogStatus status = LogStatus.Information)
        {
            // Both the logs folder and the log file sit under the install folder, so they follow
            // the program wherever it is installed.
            string path = AppDomain.CurrentDomain.BaseDirectory + "\\Logs";
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            // One file per day. The short date format follows the current culture, and '/' is
            // replaced because it cannot appear in a file name, so M/d/yyyy becomes M_d_yyyy.
            string filepath = AppDomain.CurrentDomain.BaseDirectory + "\\Logs\\ServiceLog_" + DateTime.Now.Date.ToShortDateString().Replace('/', '_') + ".txt";
            // The "g" format gives the short date and short time, so each line reads
            // "[Information] <date> <time> <message>".
            string messageDetail = $"[{status.ToString()}] {DateTime.Now:g} {Message}";
            // Creates the day's file on its first write and appends to it on every later write.
            if (!File.Exists(filepath))
            {
                // Create a file to write to.  
                using (StreamWriter sw = File.CreateText(filepath))
                {
                    sw.WriteLine(messageDetail);
                }
            }
            else
            {
                using (StreamWriter sw = File.AppendText(filepath))
                {
                    sw.WriteLine(messageDetail);
                }
            }
            
        }

        public void GrantPermissionsToLogsDirectory()
        {
            // This is the same Logs folder that WriteToFile writes to.
            string path = AppDomain.CurrentDomain.BaseDirectory + "\\Logs"; // Path to the Logs directory
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            // Get the directory's current security settings
            System.Security.AccessControl.DirectorySecurity ds = Directory.GetAccessControl(path);

            // Define the rule for granting permissions
            System.Security.Principal.SecurityIdentifier account = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.LocalSystemSid, null); // The account to grant permissions to
            System.Security.AccessControl.FileSystemRights rights = System.Security.AccessControl.FileSystemRights.FullControl; // The rights to grant
            System.Security.AccessControl.AccessControlType type = System.Security.AccessControl.AccessControlType.Allow; // Allow the rights

            // Add the rule to the security settings
            System.Security.AccessControl.FileSystemAccessRule rule = new System.Security.AccessControl.FileSystemAccessRule(account, rights, type);
            // AddAccessRule adds to the existing rules instead of replacing them, and nothing
            // changes on disk until SetAccessControl is called.
            ds.AddAccessRule(rule);

            // Set the directory's new security settings
            Directory.SetAccessControl(path, ds);
        }
        /// <summary>
        /// Releases the components
        /// </summary>
        /// <param name="disposing">True to release managed resources</param>
        protected override void Dispose(bool disposing)
        {
            // components is only released on an explicit Dispose, not when called from a
            // finalizer.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
            /// <summary>
            /// Initialize components
            /// </summary>
		private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "AlveRa";
        }
    }
}
