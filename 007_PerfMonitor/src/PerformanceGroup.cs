using System.Collections.Generic;

namespace PerfMonitor
{
    /// <summary>
    /// One Group of the metrics file: its categories and nested groups.
    /// </summary>
    public class PerformanceGroup
    {
        public string Name { get; private set; }
        public List<PerformanceGroupCategory> Categories { get; private set; }
        public List<PerformanceGroup> SubGroups { get; private set; }

        public PerformanceGroup(string name)
        {
            Name = name;
            Categories = new List<PerformanceGroupCategory>();
            SubGroups = new List<PerformanceGroup>();
        }

        /// <summary>
        /// The categories get the manager themselves; a group only holds them.
        /// </summary>
        internal void Initialize(MetricManager metricManager)
        {
        }

        public void AddCategory(PerformanceGroupCategory category)
        {
            Categories.Add(category);
        }

        public void AddSubGroup(PerformanceGroup group)
        {
            SubGroups.Add(group);
        }

        /// <summary>
        /// Current values keyed by category display name, then by sub group name.
        /// </summary>
        public Dictionary<string, object> GetValue()
        {
            Dictionary<string, object> groupValue = new Dictionary<string, object>();
            foreach (PerformanceGroupCategory category in Categories)
            {
                groupValue[category.DisplayName] = category.GetValue();
            }
            foreach (PerformanceGroup group in SubGroups)
            {
                groupValue[group.Name] = group.GetValue();
            }
            return groupValue;
        }

        public void RecordData()
        {
            foreach (PerformanceGroupCategory category in Categories)
            {
                category.RecordData();
            }
            foreach (PerformanceGroup group in SubGroups)
            {
                group.RecordData();
            }
        }

        public void RecordData(string instanceName)
        {
            foreach (PerformanceGroupCategory category in Categories)
            {
                category.RecordData(instanceName);
            }
            foreach (PerformanceGroup group in SubGroups)
            {
                group.RecordData(instanceName);
            }
        }

        public void Clear()
        {
            foreach (PerformanceGroupCategory category in Categories)
            {
                category.Clear();
            }
            foreach (PerformanceGroup group in SubGroups)
            {
                group.Clear();
            }
            Categories.Clear();
            SubGroups.Clear();
        }
    }
}
