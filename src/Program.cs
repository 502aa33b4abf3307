using System.ServiceProcess;

namespace AlveRa
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new Service1()
            };
            // Blocks, handing control to the service control manager, until every listed service
            // has stopped.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
