using System.ServiceProcess;

namespace PelveVik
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
                new EvsavoMonitoring() 
            };
            // Blocks until the service stops. Only EvsavoMonitoring is hosted.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
