using WebServerManager.Enumerations;

namespace WebServerManager.Interface
{
    /// <summary>
    /// One key/value element of a configuration section.
    /// </summary>
    public interface IElement
    {
        string Key { get; }

        object Value { get; }

        string Section { get; }

        ChangeType Change { get; }
    }
}
