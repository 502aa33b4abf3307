/*
 * Drives the built AlveRa.exe end to end: each Install copies it, and optionally the manager into
 * Bin, into a fresh temporary folder, starts it under mono-service with a lock file, and the tests
 * then poll the day's log for expected messages in order. The manager's process id comes from the
 * pid file in Bin and the host's from the lock file. Dispose stops the host, kills a surviving
 * manager and deletes the folder. WriteToFileTests instead calls Service1 directly and checks the
 * log file in the test's own folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace AlveRa.Tests
{
    /// <summary>
    /// Runs the built AlveRa.exe from a temporary install folder under mono-service, the stand-in for
    /// the service control manager, and reads the day's log file that it writes.
    /// </summary>
    sealed class Install : IDisposable
    {
        static readonly string Built = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// A new Guid per instance gives every Install its own folder, so tests don't share lock,
        /// pid or log files.
        /// </summary>
        readonly string _dir = Path.Combine(Path.GetTempPath(), "alvera-" + Guid.NewGuid().ToString("N"));
        string LockFile => Path.Combine(_dir, "alvera.lock");
        string ManagerPidFile => Path.Combine(_dir, "Bin", "ObsalinManager2.pid");

        /// <summary>
        /// The short date follows the current culture; slashes become underscores so the date can
        /// sit in a file name under Logs.
        /// </summary>
        public static string DayLog(string installDir) => Path.Combine(installDir, "Logs",
            "ServiceLog_" + DateTime.Now.Date.ToShortDateString().Replace('/', '_') + ".txt");

        public Install(bool withManager)
        {
            Directory.CreateDirectory(_dir);
            File.Copy(Path.Combine(Built, "AlveRa.exe"), Path.Combine(_dir, "AlveRa.exe"));
            if (withManager)
            {
                Directory.CreateDirectory(Path.Combine(_dir, "Bin"));
                File.Copy(Path.Combine(Built, "ObsalinManager2.exe"), Path.Combine(_dir, "Bin", "ObsalinManager2.exe"));
            }
            // Run blocks only until mono-service returns, so the constructor doesn't wait for the
            // service itself; tests rely on ExpectLog polling instead. Stop later reads the host's
            // pid from this lock file.
            Run("mono-service", $"-l:{LockFile} AlveRa.exe");
        }

        void Run(string file, string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo(file, arguments) { WorkingDirectory = _dir, UseShellExecute = false }))
            {
                process.WaitForExit();
            }
        }

        /// <summary>
        /// Works only where /proc lists running processes by id, as on Linux.
        /// </summary>
        public static bool Alive(int pid) => Directory.Exists("/proc/" + pid);

        /// <summary>Polls for up to 30 seconds and tells whether the condition came true.</summary>
        public static bool WaitUntil(Func<bool> done)
        {
            // The condition is checked before each 200 ms sleep, so one already true returns at
            // once, and false comes back only after the deadline passes.
            for (var deadline = DateTime.Now.AddSeconds(30); !done(); Thread.Sleep(200))
            {
                if (DateTime.Now > deadline) return false;
            }
            return true;
        }

        /// <summary>Waits until the log holds these parts in this order, and fails if it never does.</summary>
        public void ExpectLog(params string[] parts)
        {
            // Declared outside the lambda so the failure message shows the last text read.
            string text = "";
            bool found = WaitUntil(() =>
            {
                if (!File.Exists(DayLog(_dir))) return false;
                // FileShare.ReadWrite lets the read succeed while another process holds the file
                // open for writing.
                using (var reader = new StreamReader(new FileStream(DayLog(_dir), FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                {
                    text = reader.ReadToEnd();
                }
                int at = 0;
                // Each search starts where the previous part was found, so parts must appear in
                // the given order; All stops at the first missing one. For "Running AlveRa",
                // "AlveRa stopped", the second is sought only from the first one's position on.
                return parts.All(part => (at = text.IndexOf(part, at, StringComparison.Ordinal)) >= 0);
            });
            Assert.True(found, $"Expected [{string.Join(", ", parts)}] in this order, the log reads:\n{text}");
        }

        public int ManagerPid()
        {
            // The length check skips a file seen before its id is written; the wait's result is
            // ignored, so a file that never appears makes the read below throw.
            WaitUntil(() => File.Exists(ManagerPidFile) && File.ReadAllText(ManagerPidFile).Length > 0);
            return int.Parse(File.ReadAllText(ManagerPidFile));
        }

        public void KillManager() => Run("kill", "-KILL " + ManagerPid());

        /// <summary>Sends SIGTERM to the host, as the README stops the service, and waits for it to end.</summary>
        public void Stop()
        {
            // Without a lock file there is no host pid to signal, so nothing is done.
            if (!File.Exists(LockFile)) return;
            // Trim removes whitespace such as a line ending before parsing.
            int host = int.Parse(File.ReadAllText(LockFile).Trim());
            Run("kill", "-TERM " + host);
            WaitUntil(() => !Alive(host));
        }

        public void Dispose()
        {
            // The host is stopped first, then any manager still running is killed, and only then
            // is the folder removed.
            Stop();
            if (File.Exists(ManagerPidFile) && Alive(ManagerPid())) KillManager();
            Directory.Delete(_dir, true);
        }
    }

    public class ServiceLifecycleTests
    {
        [Fact]
        public void StartLaunchesManagerAndStopKillsIt()
        {
            using (var install = new Install(withManager: true))
            {
                install.ExpectLog("AlveRa exist, path=", "Running AlveRa");
                int manager = install.ManagerPid();
                Assert.True(Install.Alive(manager));

                install.Stop();
                install.ExpectLog("Running AlveRa", "AlveRa stopped");
                Assert.True(Install.WaitUntil(() => !Install.Alive(manager)), "the manager still runs");
            }
        }

        [Fact]
        public void ManagerExitStopsService()
        {
            using (var install = new Install(withManager: true))
            {
                install.ExpectLog("Running AlveRa");
                install.KillManager();
                install.ExpectLog("Running AlveRa", "Running Stopped Running", "AlveRa alreaady stopped");
            }
        }

        [Fact]
        public void FailedLaunchStopsService()
        {
            using (var install = new Install(withManager: false))
            {
                install.ExpectLog("Running error =", "Can't stop process AlveRa is null");
            }
        }
    }

    public class WriteToFileTests
    {
        [Fact]
        public void CreatesDayFileThenAppendsWithStatusPrefix()
        {
            string log = Install.DayLog(AppDomain.CurrentDomain.BaseDirectory);
            // Removing the Logs folder makes the first write create both the folder and the day's
            // file.
            if (Directory.Exists(Path.GetDirectoryName(log))) Directory.Delete(Path.GetDirectoryName(log), true);

            using (var service = new Service1())
            {
                service.WriteToFile("first", Service1.LogStatus.Warning);
                service.WriteToFile("second", Service1.LogStatus.Error);
            }

            // A single file shows that both writes went to the same day file.
            Assert.Equal(new[] { log }, Directory.GetFiles(Path.GetDirectoryName(log)));
            string[] lines = File.ReadAllLines(log);
            Assert.Equal(2, lines.Length);
            Assert.StartsWith("[Warning] ", lines[0]);
            Assert.EndsWith(" first", lines[0]);
            Assert.StartsWith("[Error] ", lines[1]);
            Assert.EndsWith(" second", lines[1]);
        }
    }
}
