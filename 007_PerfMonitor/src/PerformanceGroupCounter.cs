/*
 * Reads one Windows performance counter by name within one category, as an optional global counter
 * reported under the key "Total" plus per-instance counters keyed by masked instance name, and
 * records the scaled, rounded values into metric data obtained from the MetricManager. The
 * expected order is construct, Initialize with a manager, SetGlobalCounter, then
 * SetInstanceCounters, which drops the global counter's instance from the instance list so it is
 * not read twice. RecordData, GetValue and GetInstanceValue all read through GetCounterValue, and
 * in raw mode the previous sample for each counter path is kept in the manager. Reset closes every
 * counter and detaches the manager.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Xml.Serialization;
using PerfMonitor.Interfaces;

namespace PerfMonitor
{
    [XmlRoot("Counter")]
    public class PerformanceGroupCounter
    {
        private static DateTime startTime = new DateTime(1601, 9, 1, 0, 0, 0, DateTimeKind.Utc);
        private const double startUtcTime = 7.037168332415E12;

        /// <summary>
        /// Set by Initialize and nulled by Reset. SetGlobalCounter, SetInstanceCounters and every
        /// record path dereference it, so Initialize must come first.
        /// </summary>
        internal MetricManager metricManager;
        /// <summary>
        /// Looked up once in the constructor. When null, SetGlobalCounter logs a missing counter
        /// and SetInstanceCounters opens no counters.
        /// </summary>
        private PerformanceCounterCategory category;
        private PerformanceCounter globalCounter;
        /// <summary>
        /// Keyed by masked instance name. It stays null until SetInstanceCounters runs with a
        /// non-empty pattern and a found category, and every reader checks for null.
        /// </summary>
        private Dictionary<string, PerformanceCounter> instanceMetrics;
        // counters read at least once: a later read covers the time since the previous one
        private HashSet<PerformanceCounter> sampledCounters = new HashSet<PerformanceCounter>();

        // aggregation masking for global and instance counter, it can be regex
        protected string globalInstancePattern;
        /// <summary>
        /// Kept so VolatilePerformanceGroupCounter can re-filter the category's instance names with
        /// the same pattern each cycle.
        /// </summary>
        protected string instancePattern;

        public string Group { get; set;}
        public string Name { get; set;}
        public string Category { get; set; }
        public string CategoryDisplayName { get; set; }
        public string DisplayName { get; set; }
        /// <summary>
        /// Divisor applied to every read value; 0 leaves the value unscaled.
        /// </summary>
        public double Factor { get; set; }
        /// <summary>
        /// Compared case-insensitively: "float" rounds to two decimals, while "long" and anything
        /// else round to a whole number.
        /// </summary>
        public string CounterType { get; set; }
        public bool EnableGlobalMetrics { get; set; }
        public bool EnableInstanceMetrics { get; set; }
        /// <summary>
        /// When true, values come from NextSample and the manager's stored previous sample instead
        /// of from NextValue.
        /// </summary>
        public bool IsRawData { get; set; }

        // store sampled instances for later match/replace 
        public List<string> Instances { get; private set; }

        public PerformanceGroupCounter(List<string> instances, string name, string category, string group)
            :this(instances, name, category, group, null, null)
        {
        }

        /// <summary>
        /// Display names fall back to the counter and category names when empty. Instances is a
        /// copy, so the trimming and removals below leave the caller's list untouched.
        /// </summary>
        public PerformanceGroupCounter(List<string> instances, string name, string category, string group, string displayName, string categoryDisplayName)
        {
            Group = group;
            Name = name;
            DisplayName = string.IsNullOrEmpty(displayName) ? name : displayName;
            Category = category;
            CategoryDisplayName = string.IsNullOrEmpty(categoryDisplayName) ? Category : categoryDisplayName;
            Factor = 1.0;
            this.category = ConfigParserUtility.GetCategory(category);
            this.CounterType = string.Empty;
            // Both flags stay off until SetGlobalCounter or SetInstanceCounters turns them on.
            this.EnableGlobalMetrics = EnableInstanceMetrics = false;
            this.Instances = new List<string>(instances);
        }

        public void SetGlobalCounter(string globalInstance, bool enableGlobalMetrics = true)
        {
            // If the category or counter is missing on the manager's host, globalCounter stays
            // null and EnableGlobalMetrics keeps its value. GetValue and GetInstanceValue then
            // report 0 for Total, and RecordData records nothing for it.
            if (category == null || !PerformanceCounterCategory.CounterExists(Name, Category, metricManager.HostName))
            {
                globalCounter = null;
                metricManager.LogException(ErrorCodeConstants.METRIC_COUNTER_NOT_FOUND, string.Format("Counter {0} not found on host {1}", Name, metricManager.HostName)) ;
                return;
            }

            this.globalInstancePattern = globalInstance;
            if (string.IsNullOrEmpty(globalInstance))
            {
                // An empty pattern opens the counter read-only with no instance name; MachineName
                // is assigned after construction by the initializer.
                globalCounter = new PerformanceCounter(Category, Name, true) { MachineName = metricManager.HostName };
            }
            else
            {
                globalCounter = new PerformanceCounter(Category, Name, globalInstance) { MachineName = metricManager.HostName };
            }

            // if this is total counter of instance metrics, it supposes not record data since taken account in instance metrics
            this.EnableGlobalMetrics = enableGlobalMetrics;
        }

        /// <summary>
        /// Does nothing, flags included, when pattern is empty. Otherwise it keeps the first
        /// maxCounter names (e.g. 12 instances with maxCounter 10 removes the last 2) and opens one
        /// counter per name whose mask is non-empty. When two names share a mask, only the later
        /// counter stays in the map.
        /// </summary>
        public void SetInstanceCounters(string pattern, bool enableInstanceMetrics = true, int maxCounter = Constants.MAX_INSTANCES_DV)
        {
            if (string.IsNullOrEmpty(pattern))
            {
                return;
            }

            this.instancePattern = pattern;
            if (category != null)
            {
                this.instanceMetrics = new Dictionary<string, PerformanceCounter>();

                // if global instance counter sampled just now, doesn't need sample and record again if _Total is in match patterns
                // that counter will be aggregated if there are two entries of it which impact statistics
                if (globalCounter != null)
                {
                    Instances.Remove(globalCounter.InstanceName);
                }

                if (Instances.Count > maxCounter)
                {
                    Instances.RemoveRange(maxCounter, Instances.Count - maxCounter);
                }

                string mask;
                foreach (string instanceName in Instances)
                {
                    mask = metricManager.GetMaskedInstanceName(instanceName, Category);
                    if (!string.IsNullOrEmpty(mask))
                    {
                        instanceMetrics[mask] = new PerformanceCounter(Category, Name, instanceName, metricManager.HostName);
                    }
                }
            }

            // Set even when the category was not found and no counters were opened.
            this.EnableInstanceMetrics = enableInstanceMetrics;
        }

        /// <summary>
        /// Closes all counters and clears Instances and the manager reference. Initialize and the
        /// Set methods must run again before this object can record.
        /// </summary>
        public void Reset()
        {
            ResetGlobalMetrics();
            ResetInstanceMetrics();
            if (this.Instances != null)
            {
                this.Instances.Clear();
            }

            if (this.metricManager != null)
            {
                this.metricManager = null;
            }
        }

        /// <summary>
        /// Always returns a "Total" entry plus one per instance counter. It ignores both Enable
        /// flags and records nothing into metric data; a missing global counter reads as 0.
        /// </summary>
        public Dictionary<string, object> GetValue()
        {
            Dictionary<string, object> counterValueDict = new Dictionary<string, object>();

            // global counter
            counterValueDict["Total"] = GetCounterValue(globalCounter, GetCounterPath("Total"));

            // instance counter
            if (instanceMetrics != null)
            {
                foreach (KeyValuePair<string, PerformanceCounter> instanceCounter in instanceMetrics)
                {
                    string counterpath = this.GetCounterPath(instanceCounter.Key);
                    counterValueDict[instanceCounter.Key] = GetCounterValue(instanceCounter.Value, counterpath);
                }
            }

            return counterValueDict;
        }

        public virtual void RecordData()
        {
            RecordGlobalCounter();
            // Instance values are recorded only when this counter and the manager both enable
            // instance metrics. The global value is gated separately by EnableGlobalMetrics inside
            // RecordGlobalCounter.
            if (instanceMetrics != null && EnableInstanceMetrics && metricManager.EnableInstanceMetrics)
            {
                foreach (KeyValuePair<string,PerformanceCounter> instanceCounter in instanceMetrics)
                {
                    RecordInstanceValue(instanceCounter.Value, instanceCounter.Key);
                }
            }
        }

        /// <summary>
        /// Records a single entry by key. Unlike the parameterless overload, it does not check the
        /// manager's EnableInstanceMetrics.
        /// </summary>
        public void RecordData(string instanceName)
        {
            if (string.IsNullOrEmpty(instanceName))
            {
                return;
            }

            if (instanceName == "Total")
            {
                RecordGlobalCounter();
                return;
            }

            if (instanceMetrics != null && EnableInstanceMetrics && instanceMetrics.ContainsKey(instanceName))
            {
                RecordInstanceValue(instanceMetrics[instanceName], instanceName);
            }
        }

        public bool HasInstance(string instanceName)
        {
            if (instanceName == "Total")
            {
                return globalCounter != null;
            }

            return instanceMetrics != null && instanceMetrics.ContainsKey(instanceName);
        }

        internal void Initialize(MetricManager metricManager)
        {
            this.metricManager = metricManager;
        }

        /// <summary>
        /// Reads and records one entry regardless of the Enable flags and returns the value. An
        /// unknown name, or Total with no global counter, returns 0 without recording.
        /// </summary>
        internal double GetInstanceValue(string instanceName)
        {
            double value = 0.0;
            if (instanceName == "Total")
            {
                if (globalCounter != null)
                {
                    value = GetCounterValue(globalCounter, GetCounterPath("Total"));
                    metricManager.CreateMetricData(this.Group, "Total", this.CategoryDisplayName, this.DisplayName).RecordData(value);
                    return value;
                }
            }
            else
            {
                if (instanceMetrics == null)
                {
                    return value;
                }
                else if (instanceMetrics.ContainsKey(instanceName))
                {
                    value = GetCounterValue(instanceMetrics[instanceName], GetCounterPath(instanceName));
                    metricManager.CreateMetricData(this.Group, instanceName, this.CategoryDisplayName, this.DisplayName).RecordData(value);
                    return value;
                }
            }

            return value;
        }

        protected void ResetGlobalMetrics()
        {
            if (this.globalCounter != null)
            {
                // Dropping the counter from sampledCounters before closing it keeps the set from
                // holding closed counters.
                this.sampledCounters.Remove(this.globalCounter);
                this.globalCounter.Close();
                this.globalCounter = null;
            }
        }

        protected void ResetInstanceMetrics()
        {
            if (this.instanceMetrics != null)
            {
                foreach (KeyValuePair<string, PerformanceCounter> instanceCounter in instanceMetrics)
                {
                    if (instanceCounter.Value != null)
                    {
                        this.sampledCounters.Remove(instanceCounter.Value);
                        instanceCounter.Value.Close();
                    }
                }

                this.instanceMetrics.Clear();
                this.instanceMetrics = null;
            }
        }

        /// <summary>
        /// Reads one value, divides it by Factor, then rounds it by CounterType. For example, 1500
        /// with Factor 1024 gives 1.46484375, which "float" turns into 1.46 and "long" into 1. A
        /// null counter returns 0 untouched; in the non-raw path an exception is logged and returns
        /// METRIC_READ_FAILED.
        /// </summary>
        private double GetCounterValue(PerformanceCounter counter, string counterPath)
        {
            double value = 0.0;
            try
            {
                if (counter != null)
                {
                    // The Stopwatch, Timer100Ns and ElapsedTime counters require two readings to calculate a value
                    if (IsRawData)
                    {
                        value = GetRawCounterValue(counter, counterPath);
                    }
                    else
                    {
                        // The first NextValue on a new counter is usually 0 for rate counters,
                        // which is why a counter's first read reads again.
                        value = counter.NextValue();
                        // Add returns true only the first time a counter is seen, so later reads
                        // take one sample each. Every branch reads again, and only the two
                        // Timer100Ns types wait first.
                        if (sampledCounters.Add(counter))
                        {
                            switch (counter.CounterType)
                            {
                                case PerformanceCounterType.Timer100Ns:
                                case PerformanceCounterType.Timer100NsInverse:
                                    // The call to NextSample() shouldn't be made within 50 milliseconds of a prior call. 
                                    // This adds a 50-millisecond delay after calling NextSample() the first time
                                    Thread.Sleep(50);
                                    value = counter.NextValue();
                                    break;
                                case PerformanceCounterType.ElapsedTime:
                                    value = counter.NextValue();
                                    break;
                                default:
                                    value = counter.NextValue();
                                    break;
                            }
                        }
                    }

                    // A Factor of 0 is skipped because dividing a double by 0 would give infinity
                    // rather than throw.
                    if (Factor != 0)
                    {
                        value /= Factor;
                    }

                    // A null CounterType would throw here, and the catch would return
                    // METRIC_READ_FAILED. The constructor sets it to empty, which takes the
                    // default branch.
                    switch (this.CounterType.ToLower())
                    {
                        case "float":
                            value = Math.Round(value, 2);
                            break;
                        case "long":
                            value = (long)Math.Round(value);
                            break;
                        default:
                            // Math.Round defaults to rounding halves to even, so 2.5 becomes 2 and
                            // 3.5 becomes 4; the "long" branch rounds the same way.
                            value = Math.Round(value);
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                // the instance may have been removed dynamically
                value = ErrorCodeConstants.METRIC_READ_FAILED;
                metricManager.LogException(ErrorCodeConstants.METRIC_READ_FAILED, string.Format("Unable to read {0} due to {1}", counterPath, e.Message));
            }

            return value;
        }

        /// <summary>
        /// Uses the manager's stored sample for this path as the base. The first read computes from
        /// one sample and later reads from the pair; on success the new sample is stored for the
        /// next call.
        /// </summary>
        private double GetRawCounterValue(PerformanceCounter counter, string counterPath)
        {
            double value = 0.0;
            try
            {
                CounterSample sample = counter.NextSample();
                CounterSample baseSample = metricManager.GetPreviousSample(counterPath);
                // A default CounterSample means the manager holds no earlier sample for this path.
                if (baseSample != default(CounterSample))
                {
                    value = Calculate(baseSample, sample);
                }
                else
                {
                    value = Calculate(sample);
                }

                metricManager.RecordCounterSample(counterPath, sample);
            }
            catch (Exception e)
            {
                // the instance may have been removed dynamically
                value = ErrorCodeConstants.METRIC_READ_FAILED;
                metricManager.LogException(ErrorCodeConstants.METRIC_READ_FAILED, string.Format("Unable to read {0} due to {1}", counterPath, e.Message));
            }

            return value;
        }

        // calculate aggregated data automatically based on certain mathematical algorithm
        private double Calculate(CounterSample current)
        {
            return CounterSample.Calculate(current);
        }

        // calculate aggregated data manually
        private double Calculate(CounterSample baseSample, CounterSample current)
        {
            // Starts from the library's two-sample result. For NumberOfItems32 and NumberOfItems64
            // that result is replaced by the raw difference (e.g. 1200 then 1500 gives 300), so
            // these counts report change since the last read. Mismatched counter types keep the
            // library result.
            double value = CounterSample.Calculate(baseSample, current);
            if (baseSample.CounterType != current.CounterType)
            {
                return value;
            }

            switch (baseSample.CounterType)
            {
                case PerformanceCounterType.NumberOfItems32:
                case PerformanceCounterType.NumberOfItems64:
                    value = current.RawValue - baseSample.RawValue;
                    break;
            }

            return value;
        }

        /// <summary>
        /// Metric data is created even for a null counter, but a value is recorded only when the
        /// counter exists.
        /// </summary>
        private void RecordInstanceValue(PerformanceCounter counter, string instanceName)
        {
            if (string.IsNullOrEmpty(instanceName))
            {
                return ;
            }

            string counterPath = GetCounterPath(instanceName);
            double value = GetCounterValue(counter, counterPath);
            IMetricData data = metricManager.CreateMetricData(this.Group, instanceName, this.CategoryDisplayName, this.DisplayName);
            if (counter != null)
            {
                data.RecordData(value);
            }
        }

        private void RecordGlobalCounter()
        {
            if (this.EnableGlobalMetrics)
            {
                RecordInstanceValue(this.globalCounter, "Total");
            }
        }

        /// <summary>
        /// Builds "Category/Name/instance", e.g. "Processor/% Processor Time/Total". The path keys
        /// stored raw samples and names the counter in failure logs; an empty instance name gives
        /// an empty path.
        /// </summary>
        private string GetCounterPath(string instanceName)
        {
            if (string.IsNullOrEmpty(instanceName))
            {
                return string.Empty;
            }

            return string.Format("{0}/{1}/{2}", Category, Name, instanceName);
        }
    }
}
