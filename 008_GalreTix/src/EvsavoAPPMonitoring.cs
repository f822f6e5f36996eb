using System.ServiceProcess;
using System.Threading;

namespace GalreTix
{
    /// <summary>
    /// The Windows service: OnStart reads the agent settings and runs the DataCollection loop on
    /// its own thread; OnStop ends the loop.
    /// </summary>
    public class EvsavoAPPMonitoring : ServiceBase
    {
        private DataCollection dataCollection;
        private Thread dataCollectionThread;

        public EvsavoAPPMonitoring()
        {
            this.ServiceName = "Evsavo APP Monitoring Agent";
        }

        protected override void OnStart(string[] args)
        {
            new Global().Init();
            this.dataCollection = new DataCollection();
            this.dataCollectionThread = new Thread(this.dataCollection.StartDataCollection);
            this.dataCollectionThread.Start();
        }

        protected override void OnStop()
        {
            this.dataCollection.StopDataCollection();
            this.dataCollectionThread.Join();
            Global.log.PrintHeader(" AGENT LOGGING STOPPED ", Global.NORMAL_LEVEL);
            this.ExitCode = 0;
        }
    }
}
