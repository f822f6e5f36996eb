using System.ServiceProcess;

namespace GalreTix
{
    static class Program
    {
        /// <summary>
        /// The main entry point: hosts the app-monitoring service until it stops.
        /// </summary>
        static void Main()
        {
            ServiceBase.Run(new ServiceBase[] { new EvsavoAPPMonitoring() });
        }
    }
}
