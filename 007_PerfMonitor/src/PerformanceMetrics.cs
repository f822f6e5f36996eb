using PerfMonitor.Interfaces;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace PerfMonitor
{
    /// <summary>
    /// Collection of PerformanceGroups
    /// </summary>
    [XmlRoot("Metrics")]
    public class PerformanceMetrics
    {
        /// <summary>
        /// Null until Initialize is called, and set back to null by Clear; the per-instance
        /// RecordData dereferences it.
        /// </summary>
        private MetricManager metricManager;

        /// <summary>
        /// List of PerformanceGroups defined for the same Configuration
        /// </summary>
        public List<PerformanceGroup> Groups { get; private set; }

        /// <summary>
        /// List of MetricInstances defined for the Configuration
        /// </summary>
        public List<IMetricInstances> Metrics { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="PerformanceMetrics"/> class.
        /// </summary>        
        public PerformanceMetrics(string name)
        {
            Groups = new List<PerformanceGroup>();
            Metrics = new List<IMetricInstances>();

            // A null or empty name falls back to "default", so Name is never empty.
            Name = string.IsNullOrEmpty(name) ? "default" : name;
        }

        public string Name { get; private set; }

        /// <summary>
        /// Gets the current value of all metrics
        /// </summary>
        /// <returns>Dictionary of key metricGroup value current value of Metric</returns>
        public Dictionary<string, object> GetValue()
        {
            // Keyed by group name, so groups sharing a name leave only the last group's value.
            Dictionary<string, object> metricValue = new Dictionary<string,object>();
            if (Groups != null)
            {
                foreach (var group in Groups)
                {
                    metricValue[group.Name] = group.GetValue();
                }
            }

            return metricValue;
        }

        /// <summary>
        /// Record Data for all the Metrics defined in the Configuration
        /// </summary>
        public void RecordData()
        {
            if (Groups != null)
            {
                foreach (var group in Groups)
                {
                    group.RecordData();
                }
            }
        }

        /// <summary>
        /// Record data for Metrics matching the instanceName
        /// </summary>
        /// <param name="instanceName"></param>
        public void RecordData(string instanceName)
        {
            if (Groups != null)
            {
                foreach (var group in Groups)
                {
                    // Throws NullReferenceException if Initialize was never called or Clear has
                    // run, unless Groups is empty.
                    group.RecordData(metricManager.GetMaskedInstanceName(instanceName, group.Name));
                }
            }
        }

        /// <summary>
        /// Add a PerformanceGroup to the PerformanceMetrics
        /// </summary>
        /// <param name="group">PerformanceGroup to Add</param>
        public void AddGroup(PerformanceGroup group)
        {
            // Null groups and duplicate names are not rejected here.
            if (Groups != null)
            {
                Groups.Add(group);
            }
        }

        /// <summary>
        /// Removes a PerformanceGroup from the PerformanceMetrics
        /// </summary>
        /// <param name="groupName">PerformanceGroup to remove</param>
        public void RemoveGroup(string groupName)
        {
            if (Groups != null)
            {
                // Removes every group with that name, not just the first; an unknown name does
                // nothing.
                Groups.RemoveAll(p => p.Name == groupName);
            }
        }

        /// <summary>
        /// Clears each group before emptying the list and detaches the manager, so Initialize must
        /// run again before the per-instance RecordData.
        /// </summary>
        public void Clear()
        {
            if (Groups != null)
            {
                foreach (PerformanceGroup group in Groups)
                {
                    group.Clear();
                }
                Groups.Clear();
            }

            if (metricManager != null)
            {
                metricManager = null;
            }
        }

        internal void Initialize(MetricManager metricManager)
        {
            this.metricManager = metricManager;
        }
    }
}
