/*
 * Turns a metric manager's data for a named instance into a string export.
 */
namespace PerfMonitor.Interfaces
{
    public interface IStrategy
    {
        string Export(IMetricManager metricManager, string instanceName);
    }
}
