using System.Collections.Generic;

namespace PerfMonitor.Interfaces
{
    public interface IMetricGroup
    {
        /// <summary>
        /// Name used to look up the group.
        /// </summary>
        string GroupName { get; }

        /// <summary>
        /// Metric instances keyed by instance name
        /// </summary>
        IDictionary<string, IMetricInstances> Metrics { get; }
    }
}
