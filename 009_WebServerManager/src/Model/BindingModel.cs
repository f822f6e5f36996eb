using WebServerManager.Interface;

namespace WebServerManager.Model
{
    /// <summary>
    /// Snapshot of one IP/port/host binding of a site.
    /// </summary>
    internal class BindingModel : IBinding
    {
        public string Protocol { get; private set; }

        /// <summary>
        /// The binding as IIS writes it, "ip:port:host".
        /// </summary>
        public string BindingInfo { get; private set; }

        public string Host { get; private set; }

        public int Port { get; private set; }

        public string IP { get; private set; }

        public BindingModel(string protocol, string host, int port, string ip, string bindingInformation)
        {
            this.Protocol = protocol;
            this.Host = host;
            this.Port = port;
            this.IP = ip;
            this.BindingInfo = bindingInformation;
        }

        public override string ToString()
        {
            return string.Format("{0}-{1}", Protocol, BindingInfo);
        }
    }
}
