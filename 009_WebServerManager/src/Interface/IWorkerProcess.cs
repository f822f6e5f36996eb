using System.Collections.Generic;

namespace WebServerManager.Interface
{
    /// <summary>
    /// One running worker process and the application domains it hosts.
    /// </summary>
    public interface IWorkerProcess
    {
        string ApplicationPool { get; }

        int ProcessId { get; }

        IEnumerable<string> ApplicationDomains { get; }

        void Clear();
    }
}
