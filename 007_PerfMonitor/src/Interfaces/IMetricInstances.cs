/*
 * One metric instance, mapping namespace keys to its IMetricNamespace data.
 */
using System.Collections.Generic;

namespace PerfMonitor.Interfaces
{
    public interface IMetricInstances
    {
        string Instance { get; }

        IDictionary<string, IMetricNamespace> MetricNSData { get; }
    }
}
