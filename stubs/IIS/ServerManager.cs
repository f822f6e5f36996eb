// Stand-in for IIS's Microsoft.Web.Administration assembly (ships with IIS, served by no registry):
// only the members 009_WebServerManager calls. Instead of a running IIS it reads sites, application
// pools, worker processes and each application's appSettings from one applicationHost-like XML
// file, named by the environment variable IIS_APPLICATIONHOST_CONFIG; CommitChanges writes that
// file back and Recycle counts each recycle in it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public enum ObjectState
    {
        Starting = 0,
        Started = 1,
        Stopping = 2,
        Stopped = 3,
        Unknown = 4
    }

    /// <summary>
    /// A connection to the local server's configuration file. Only "." and "localhost" can be opened.
    /// </summary>
    public sealed class ServerManager : IDisposable
    {
        public const string CONFIG_VARIABLE = "IIS_APPLICATIONHOST_CONFIG";

        private readonly string path;
        private readonly XDocument document;

        private ServerManager(string path)
        {
            this.path = path;
            document = XDocument.Load(path);
        }

        public static ServerManager OpenRemote(string serverName)
        {
            if (serverName != "." && !string.Equals(serverName, "localhost", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Cannot connect to the server " + serverName + ": only the local server is served.");
            string path = Environment.GetEnvironmentVariable(CONFIG_VARIABLE);
            if (string.IsNullOrEmpty(path))
                throw new InvalidOperationException("IIS is not installed: " + CONFIG_VARIABLE + " names no configuration file.");
            return new ServerManager(path);
        }

        public List<Site> Sites
        {
            get { return Items(document, "sites", "site").Select(p => new Site(p)).ToList(); }
        }

        public ApplicationPoolCollection ApplicationPools
        {
            get { return new ApplicationPoolCollection(Items(document, "applicationPools", "add").Select(p => new ApplicationPool(this, p))); }
        }

        public List<WorkerProcess> WorkerProcesses
        {
            get { return Items(document, "workerProcesses", "workerProcess").Select(p => new WorkerProcess(p)).ToList(); }
        }

        public void CommitChanges()
        {
            document.Save(path);
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// A recycle acts at once, without CommitChanges: the pool's recycle count in the file goes up
        /// by one, and nothing else of this connection's pending edits is written.
        /// </summary>
        internal void Recycle(string appPoolName)
        {
            XDocument current = XDocument.Load(path);
            XElement pool = Items(current, "applicationPools", "add").First(p => (string)p.Attribute("name") == appPoolName);
            pool.SetAttributeValue("recycles", ((int?)pool.Attribute("recycles") ?? 0) + 1);
            current.Save(path);
        }

        private static IEnumerable<XElement> Items(XDocument doc, string list, string item)
        {
            XElement host = doc.Root == null ? null : doc.Root.Element("system.applicationHost");
            XElement parent = host == null ? null : host.Element(list);
            return parent == null ? Enumerable.Empty<XElement>() : parent.Elements(item);
        }

        internal static ObjectState ParseState(XElement element)
        {
            string state = (string)element.Attribute("state");
            return string.IsNullOrEmpty(state) ? ObjectState.Started : (ObjectState)Enum.Parse(typeof(ObjectState), state, true);
        }
    }

    public class ApplicationPoolCollection : List<ApplicationPool>
    {
        internal ApplicationPoolCollection(IEnumerable<ApplicationPool> pools) : base(pools)
        {
        }

        /// <summary>
        /// Null when no pool has the name.
        /// </summary>
        public ApplicationPool this[string name]
        {
            get { return Find(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)); }
        }
    }

    public class ApplicationPool : ConfigurationElement
    {
        private readonly ServerManager manager;

        internal ApplicationPool(ServerManager manager, XElement element) : base(element)
        {
            this.manager = manager;
        }

        public string Name { get { return (string)Element.Attribute("name"); } }

        public ObjectState State { get { return ServerManager.ParseState(Element); } }

        public bool AutoStart { get { return (bool?)Element.Attribute("autoStart") ?? true; } }

        public bool Enable32BitAppOnWin64 { get { return (bool?)Element.Attribute("enable32BitAppOnWin64") ?? false; } }

        public string ManagedRuntimeVersion { get { return (string)Element.Attribute("managedRuntimeVersion") ?? "v4.0"; } }

        public ApplicationPoolProcessModel ProcessModel
        {
            get { return new ApplicationPoolProcessModel(Element.Element("processModel") ?? new XElement("processModel")); }
        }

        public void Recycle()
        {
            manager.Recycle(Name);
        }
    }

    public class ApplicationPoolProcessModel : ConfigurationElement
    {
        internal ApplicationPoolProcessModel(XElement element) : base(element)
        {
        }

        public TimeSpan IdleTimeout
        {
            get { string value = (string)Element.Attribute("idleTimeout"); return value == null ? TimeSpan.FromMinutes(20) : TimeSpan.Parse(value); }
        }

        public bool LoadUserProfile { get { return (bool?)Element.Attribute("loadUserProfile") ?? false; } }

        public long MaxProcesses { get { return (long?)Element.Attribute("maxProcesses") ?? 1; } }

        public bool PingingEnabled { get { return (bool?)Element.Attribute("pingingEnabled") ?? true; } }
    }

    public class WorkerProcess : ConfigurationElement
    {
        internal WorkerProcess(XElement element) : base(element)
        {
        }

        public int ProcessId { get { return (int)Element.Attribute("processId"); } }

        public string AppPoolName { get { return (string)Element.Attribute("appPoolName"); } }

        public List<ApplicationDomain> ApplicationDomains
        {
            get { return Element.Elements("applicationDomain").Select(p => new ApplicationDomain((string)p.Attribute("id"))).ToList(); }
        }
    }

    public class ApplicationDomain
    {
        internal ApplicationDomain(string id)
        {
            Id = id;
        }

        public string Id { get; private set; }
    }
}
