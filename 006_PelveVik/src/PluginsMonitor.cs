using System.Threading;
using DotNetAgent.Util;
using System.ServiceProcess;
using JSONAdaptor;
using PelveVik.Utils;

namespace PelveVik
{
    /// <summary>
    /// Plugin collection runs on its own thread so StartMonitoring returns at once.
    /// </summary>
    class PluginsMonitor
    {
        private Global global;
        private DataCollection dataCollection;
        private Thread serviceThread;

        public PluginsMonitor()
        {
            global = new Global();
            dataCollection = new DataCollection();
        }

        internal void StartMonitoring()
        {
           serviceThread = new Thread(ServiceMethod);
            serviceThread.Start();
        }
                
        public void StopMonitoring()
        {
            // IsValidPluginStop is set to TRUE before resources are freed. ServiceMethod sets it
            // back to FALSE on each start that is not stopped meanwhile.
            RegistryUtil.WriteReg(Global.regKeyName, "IsValidPluginStop", "TRUE");
            dataCollection.FreeResources();            
        }
                
        private void ServiceMethod()
        {
            // Global.Init runs on the worker thread before the registry write and the plugin run.
            global.Init();            
            if (!Global.isagentstop)
            {
                RegistryUtil.WriteReg(Global.regKeyName, "IsValidPluginStop", "FALSE");
            }
            dataCollection.RunPlugins();
        }
    }
}
