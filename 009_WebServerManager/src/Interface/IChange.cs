using WebServerManager.Enumerations;

namespace WebServerManager.Interface
{
    /// <summary>
    /// A pending configuration change, located by its site name and application path.
    /// </summary>
    public interface IChange
    {
        string Path { get; }

        string Site { get; }

        ChangeType Change { get; }

        void Reset();
    }
}
