/*
 * Metrics of one instance under one namespace, keyed by metric name.
 */
using System.Collections.Generic;

namespace PerfMonitor.Interfaces
{
    public interface IMetricNamespace
    {
        string InstanceName { get; }

        string NameSpace { get; }

        IDictionary<string, IMetricData> MetricData { get; }
    }
}
