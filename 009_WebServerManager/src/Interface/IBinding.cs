namespace WebServerManager.Interface
{
    /// <summary>
    /// One binding of a site.
    /// </summary>
    public interface IBinding
    {
        string Protocol { get; }

        string BindingInfo { get; }

        string Host { get; }

        int Port { get; }

        string IP { get; }
    }
}
