/*
 * Pairs an instance name and namespace with a string-keyed dictionary of metric data, created
 * empty in the constructor. MetricData returns that same dictionary, so callers add entries to it
 * directly.
 */
using PerfMonitor.Interfaces;
using System.Collections.Generic;

namespace PerfMonitor.Model
{
    public class MetricNameHolder : IMetricNamespace
    {
        public string InstanceName { get; private set; }
        public string NameSpace { get; private set; }
        private Dictionary<string, PerfMonitor.Interfaces.IMetricData> metricData;
        public IDictionary<string, Interfaces.IMetricData> MetricData { get { return metricData; } }
        public MetricNameHolder(string instanceName, string nameSpace)
        {
            InstanceName = instanceName;
            NameSpace = nameSpace;
            this.metricData = new Dictionary<string, Interfaces.IMetricData>();
        }

    }
}
