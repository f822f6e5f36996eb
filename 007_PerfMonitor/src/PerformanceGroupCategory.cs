using System.Collections.Generic;

namespace PerfMonitor
{
    /// <summary>
    /// One Category of a group: its counters, and the global instance and instance pattern that
    /// the counters added after SetGlobalCounter / SetInstanceCounters read.
    /// </summary>
    public class PerformanceGroupCategory
    {
        private MetricManager metricManager;

        private string globalInstance;
        private bool hasGlobalCounter;
        private bool enableGlobalMetrics;

        private string instancePattern;
        private bool enableInstanceMetrics;

        public string Group { get; private set; }
        public string Name { get; private set; }
        public string DisplayName { get; private set; }
        public bool HasInstances { get; private set; }
        public string LinkCategory { get; private set; }
        public List<PerformanceGroupCounter> Counters { get; private set; }

        public PerformanceGroupCategory(string group, string category, string displayName, bool hasInstances, string linkCategory)
        {
            Group = group;
            Name = category;
            DisplayName = string.IsNullOrEmpty(displayName) ? category : displayName;
            HasInstances = hasInstances;
            LinkCategory = linkCategory;
            Counters = new List<PerformanceGroupCounter>();
        }

        internal void Initialize(MetricManager metricManager)
        {
            this.metricManager = metricManager;
        }

        public void SetGlobalCounter(string instanceName, bool enableGlobalMetrics)
        {
            this.hasGlobalCounter = true;
            this.globalInstance = instanceName;
            this.enableGlobalMetrics = enableGlobalMetrics;
        }

        public void SetInstanceCounters(string pattern, bool enableInstanceMetrics, int maxInstance)
        {
            this.instancePattern = pattern;
            this.enableInstanceMetrics = enableInstanceMetrics;
        }

        /// <summary>
        /// A category without instances reads its single counter as the global ("Total") value.
        /// </summary>
        public void AddCounter(List<string> instances, string counterName, string displayName, string counterType, double factor,
            bool isVolatile, bool isRawData, int maxInstance)
        {
            PerformanceGroupCounter counter = isVolatile
                ? new VolatilePerformanceGroupCounter(instances, counterName, Name, Group, displayName, DisplayName)
                : new PerformanceGroupCounter(instances, counterName, Name, Group, displayName, DisplayName);
            counter.Factor = factor;
            counter.CounterType = counterType ?? string.Empty;
            counter.IsRawData = isRawData;
            counter.Initialize(metricManager);

            if (!HasInstances)
            {
                counter.SetGlobalCounter(null);
            }
            else
            {
                if (hasGlobalCounter)
                {
                    counter.SetGlobalCounter(globalInstance, enableGlobalMetrics);
                }
                counter.SetInstanceCounters(instancePattern, enableInstanceMetrics, maxInstance);
            }

            Counters.Add(counter);
        }

        public Dictionary<string, object> GetValue()
        {
            Dictionary<string, object> categoryValue = new Dictionary<string, object>();
            foreach (PerformanceGroupCounter counter in Counters)
            {
                categoryValue[counter.DisplayName] = counter.GetValue();
            }
            return categoryValue;
        }

        public void RecordData()
        {
            foreach (PerformanceGroupCounter counter in Counters)
            {
                counter.RecordData();
            }
        }

        public void RecordData(string instanceName)
        {
            foreach (PerformanceGroupCounter counter in Counters)
            {
                counter.RecordData(instanceName);
            }
        }

        public void Clear()
        {
            foreach (PerformanceGroupCounter counter in Counters)
            {
                counter.Reset();
            }
            Counters.Clear();
        }
    }
}
