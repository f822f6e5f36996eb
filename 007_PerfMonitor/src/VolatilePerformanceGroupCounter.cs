using System.Collections.Generic;

namespace PerfMonitor
{
	/// <summary>
	/// Counters volatile instance names that keep changing over time (usually change over executing request). Need refresh counters in each cycle
	/// </summary>
    public class VolatilePerformanceGroupCounter : PerformanceGroupCounter
    {
        /// <summary>
        /// Rebuilds its instance counters before every recording, because instance names come and
        /// go.
        /// </summary>
        public VolatilePerformanceGroupCounter(List<string> instances,string name, string category, string group, string displayName, string categoryDisplayName)
			:base(instances, name, category, group, displayName, categoryDisplayName)
        {
        }

        public override void RecordData()
        {
			// Closes the old counters first so each cycle does not leave open handles.
			ResetInstanceMetrics();
			// The instance names are read again, so instances started since the last cycle count.
			if (!string.IsNullOrEmpty(this.instancePattern))
			{
				Instances.Clear();
				Instances.AddRange(ConfigParserUtility.FilterInstances(ConfigParserUtility.GetCategoryInstanceNames(Category), this.instancePattern));
			}
			// Reuses the pattern saved by the first SetInstanceCounters call, with the manager's
			// instance limit.
			SetInstanceCounters(this.instancePattern, this.EnableInstanceMetrics, metricManager.MaxInstances);
            base.RecordData();
        }
    }
}
