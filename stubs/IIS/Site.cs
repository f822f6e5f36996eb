// Stand-in for IIS's Microsoft.Web.Administration assembly: sites, their applications and bindings,
// read from the applicationHost-like file that ServerManager opened.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public class Site : ConfigurationElement
    {
        internal Site(XElement element) : base(element)
        {
        }

        public string Name { get { return (string)Element.Attribute("name"); } }

        public long Id { get { return (long)Element.Attribute("id"); } }

        public ObjectState State { get { return ServerManager.ParseState(Element); } }

        public List<Application> Applications
        {
            get { return Element.Elements("application").Select(p => new Application(p)).ToList(); }
        }

        public List<Binding> Bindings
        {
            get
            {
                XElement bindings = Element.Element("bindings");
                return bindings == null ? new List<Binding>() : bindings.Elements("binding").Select(p => new Binding(p)).ToList();
            }
        }

        /// <summary>
        /// Null when the site has no traceFailedRequestsLogging element.
        /// </summary>
        public SiteTraceFailedRequestsLogging TraceFailedRequestsLogging
        {
            get
            {
                XElement element = Element.Element("traceFailedRequestsLogging");
                return element == null ? null : new SiteTraceFailedRequestsLogging(element);
            }
        }
    }

    public class SiteTraceFailedRequestsLogging : ConfigurationElement
    {
        internal SiteTraceFailedRequestsLogging(XElement element) : base(element)
        {
        }

        public bool Enabled { get { return (bool?)Element.Attribute("enabled") ?? false; } }
    }

    public class Application : ConfigurationElement
    {
        internal Application(XElement element) : base(element)
        {
        }

        public string Path { get { return (string)Element.Attribute("path"); } }

        public string ApplicationPoolName { get { return (string)Element.Attribute("applicationPool"); } }

        public string EnabledProtocols { get { return (string)Element.Attribute("enabledProtocols") ?? "http"; } }

        /// <summary>
        /// The application's own configuration: the sections written inside its element.
        /// </summary>
        public Configuration GetWebConfiguration()
        {
            return new Configuration(Element);
        }
    }

    /// <summary>
    /// A binding "ip:port:host" ("*" for any address); only http and https bindings have an end point.
    /// </summary>
    public class Binding : ConfigurationElement
    {
        internal Binding(XElement element) : base(element)
        {
        }

        public string Protocol { get { return (string)Element.Attribute("protocol"); } }

        public string BindingInformation { get { return (string)Element.Attribute("bindingInformation"); } }

        public bool IsIPPortHostBinding
        {
            get { return Protocol == "http" || Protocol == "https"; }
        }

        public string Host
        {
            get { return IsIPPortHostBinding ? BindingInformation.Substring(BindingInformation.LastIndexOf(':') + 1) : null; }
        }

        public IPEndPoint EndPoint
        {
            get
            {
                if (!IsIPPortHostBinding)
                    return null;
                string ipPort = BindingInformation.Substring(0, BindingInformation.LastIndexOf(':'));
                int split = ipPort.LastIndexOf(':');
                string ip = ipPort.Substring(0, split).Trim('[', ']');
                IPAddress address = ip == "*" || ip == "" ? IPAddress.Any : IPAddress.Parse(ip);
                return new IPEndPoint(address, int.Parse(ipPort.Substring(split + 1)));
            }
        }
    }
}
