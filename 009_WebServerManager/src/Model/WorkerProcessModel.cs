/*
 * Describes one worker process by its id and pool name, plus the application domain names it
 * hosts.
 */
using System.Collections.Generic;
using WebServerManager.Interface;

namespace WebServerManager.Model
{
    internal class WorkerProcessModel : IWorkerProcess
    {
        private List<string> appDomains = new List<string>();

        public string ApplicationPool { get; private set; }

        public int ProcessId { get; private set; }

        public IEnumerable<string> ApplicationDomains { get { return appDomains; } }

        public WorkerProcessModel(int pid, string appPoolName)
        {
            ProcessId = pid;
            ApplicationPool = appPoolName;

            appDomains = new List<string>();
        }

        public WorkerProcessModel(int pid, string appPoolName, List<string> appDomains)
            : this(pid, appPoolName)
        {
            // The given list is copied, so later changes to the caller's list do not affect this
            // model. A null list leaves the empty list set up by the chained constructor.
            if (appDomains != null)
                this.appDomains = new List<string>(appDomains);
        }

        internal void AddAppDomain(string appDomainName)
        {
            // Null or empty names are ignored.
            if (appDomains != null && !string.IsNullOrEmpty(appDomainName))
                appDomains.Add(appDomainName);
        }

        public void Clear() { appDomains.Clear(); }
    }
}
