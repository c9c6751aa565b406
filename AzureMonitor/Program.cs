using System.ServiceProcess;

namespace AzureMonitor
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            // Run blocks until the service stops, and the service control manager must start it.
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new AzureMonitor()
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
