/*
 * Contract for any item that exposes a read-only Name.
 */
namespace PerfMonitor
{
    public interface IAttribute
    {
        string Name { get; }
    }
}
