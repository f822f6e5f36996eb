/*
 * Named metric in a namespace whose double value is recorded and reset.
 */
namespace PerfMonitor.Interfaces
{
    public interface IMetricData
    {
        string Namespace { get; }

        string Name { get; }

        double Value { get; }

        void RecordData(double value);

        void ResetData();
    }
}
