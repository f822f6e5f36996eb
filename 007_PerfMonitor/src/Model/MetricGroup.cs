/*
 * Holds a group name and a dictionary of IMetricInstances. Metrics returns that same dictionary
 * rather than a copy, so callers fill the group by adding to it.
 */
using System.Collections.Generic;
using PerfMonitor.Interfaces;

namespace PerfMonitor.Model
{
    public class MetricGroup : IMetricGroup
    {
        private Dictionary<string, IMetricInstances> metricGroup;
        public string GroupName { get; private set; }
        public IDictionary<string, IMetricInstances> Metrics
        {
            get { return this.metricGroup; }
        }

        public MetricGroup(string group)
        {
            this.GroupName = group;
            this.metricGroup = new Dictionary<string, IMetricInstances>();
        }
    }
}
