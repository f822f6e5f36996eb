namespace WebServerManager.Interface
{
    /// <summary>
    /// A named configuration section of an application.
    /// </summary>
    public interface IConfigSection
    {
        string Name { get; }
    }
}
