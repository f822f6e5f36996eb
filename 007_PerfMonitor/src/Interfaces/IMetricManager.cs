/*
 * Central access point for metrics stored as group, then instance, then namespace, then individual
 * metric data, each getter narrowing one level deeper by name. Also clears all metrics, masks
 * instance names per category, and builds a dictionary for JSON output for one instance.
 */
using System.Collections.Generic;

namespace PerfMonitor.Interfaces
{
    public interface IMetricManager
    {
        object this[string index] { get; set; }

        IMetricGroup GetMetricGroup(string group);

        IMetricInstances GetMetric(string group, string metricInstance);

        IMetricNamespace GetMetricNSData(string groupName, string metricInstance, string metricNamespace);

        IMetricData GetMetricData(string groupName, string metricInstance, string metricNamespace, string metricName);

        IMetricData CreateMetricData(string groupName, string metricInstance, string metricNamespace, string metricName);

        void ClearAll();

        string GetMaskedInstanceName(string instanceName, string category);

        Dictionary<string, object> ToJson(string instanceName);
    }
}
