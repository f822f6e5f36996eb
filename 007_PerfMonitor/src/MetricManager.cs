using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using JSONAdaptor;
using PerfMonitor.Interfaces;
using PerfMonitor.Model;

namespace PerfMonitor
{
    /// <summary>
    /// Holds the recorded metric tree (group, instance, category, counter), the settings, the
    /// instance IDs, the previous raw samples and the logged errors, and builds the export.
    /// </summary>
    internal class MetricManager : IMetricManager
    {
        protected Dictionary<string, object> configSettings;
        internal ErrorCodeManager errCodeManager;

        private Dictionary<string, IMetricGroup> metricGroups;
        private Dictionary<string, InstanceManager> instanceManagers;
        private Dictionary<string, CounterSample> counterSamples;
        private HashSet<ExceptionModel> exceptions;

        private string nodeName;
        private bool showNode = true;
        private bool showGroups = true;
        private bool showCategories = true;
        private bool showInstances = true;

        public string HostName { get; private set; }
        public int MaxInstances { get; private set; }
        public bool EnableInstanceMetrics { get; protected set; }

        public MetricManager()
        {
            this.configSettings = new Dictionary<string, object>();
            this.errCodeManager = new ErrorCodeManager();
            this.metricGroups = new Dictionary<string, IMetricGroup>();
            this.instanceManagers = new Dictionary<string, InstanceManager>();
            this.counterSamples = new Dictionary<string, CounterSample>();
            this.exceptions = new HashSet<ExceptionModel>();
            // "." is the local machine for performance counters until a host is given.
            this.HostName = ".";
            this.MaxInstances = Constants.MAX_INSTANCES_DV;
            this.EnableInstanceMetrics = true;
        }

        public object this[string index]
        {
            get
            {
                object value;
                this.configSettings.TryGetValue(index, out value);
                return value;
            }
            set { this.configSettings[index] = value; }
        }

        public void InitializeHostName(string hostName)
        {
            if (!string.IsNullOrEmpty(hostName))
            {
                this.HostName = hostName;
            }
        }

        public virtual void Initialize(int maxInstances = Constants.MAX_INSTANCES_DV)
        {
            this.MaxInstances = maxInstances;
        }

        /// <summary>
        /// Names the root node of the export; its InfoGroup is registered by AddInstanceManager.
        /// </summary>
        public void Initialize(string node, string infoGroup)
        {
            this.nodeName = string.IsNullOrEmpty(node) ? Constants.DEFAULT_GROUP : node;
        }

        /// <summary>
        /// Reads instance IDs from a JSON file: each registered group name maps to an object of
        /// instance name to ID, or directly to the ID of the instance named like the group.
        /// </summary>
        public void InitializeInfo(string infoFile)
        {
            try
            {
                if (!File.Exists(infoFile))
                {
                    return;
                }

                Hashtable info = JSONFormatter.Instance.ToObject(File.ReadAllText(infoFile)) as Hashtable;
                if (info == null)
                {
                    return;
                }

                foreach (InstanceManager iMap in this.instanceManagers.Values)
                {
                    object groupInfo = info[iMap.GroupName];
                    Hashtable instances = groupInfo as Hashtable;
                    if (instances != null)
                    {
                        foreach (string instanceName in instances.Keys)
                        {
                            iMap.AddInstance(instanceName, Convert.ToString(instances[instanceName]));
                        }
                    }
                    else if (groupInfo != null)
                    {
                        iMap.AddInstance(iMap.GroupName, Convert.ToString(groupInfo));
                    }
                }
            }
            catch (Exception e)
            {
                LogException(ErrorCodeConstants.METRIC_READ_FAILED, string.Format("Unable to read {0} due to {1}", infoFile, e.Message));
            }
        }

        public void AddInstanceManager(string infoGroup, string group)
        {
            if (!string.IsNullOrEmpty(infoGroup) && !string.IsNullOrEmpty(group))
            {
                this.instanceManagers[group] = new InstanceManager(infoGroup, group);
            }
        }

        public InstanceManager GetInstanceManager(string group)
        {
            InstanceManager iMap = null;
            if (!string.IsNullOrEmpty(group))
            {
                this.instanceManagers.TryGetValue(group, out iMap);
            }
            return iMap;
        }

        public void SetDataVisibility(bool showNode, bool showGroups, bool showCategories, bool showInstances)
        {
            this.showNode = showNode;
            this.showGroups = showGroups;
            this.showCategories = showCategories;
            this.showInstances = showInstances;
        }

        public void LogException(int errCode, string message)
        {
            this.exceptions.Add(new ExceptionModel(errCode, message ?? string.Empty));
        }

        public CounterSample GetPreviousSample(string counterPath)
        {
            CounterSample sample;
            this.counterSamples.TryGetValue(counterPath, out sample);
            return sample;
        }

        public void RecordCounterSample(string counterPath, CounterSample sample)
        {
            this.counterSamples[counterPath] = sample;
        }

        /// <summary>
        /// The root node's ID under its InfoGroup, when one is registered.
        /// </summary>
        public virtual Dictionary<string, object> GetConfiguration(string instanceName)
        {
            Dictionary<string, object> configuration = new Dictionary<string, object>();
            InstanceManager iMap = GetInstanceManager(this.nodeName);
            if (iMap != null)
            {
                InstanceInfo info = iMap.GetInstanceInfo(this.nodeName);
                configuration[iMap.GroupID] = info != null ? info.InstanceID : Constants.INSTANCE_ID_DV;
            }
            return configuration;
        }

        /// <summary>
        /// Drops the recorded values and logged errors; settings, IDs and samples stay.
        /// </summary>
        public void ClearMetrics()
        {
            this.metricGroups.Clear();
            this.exceptions.Clear();
        }

        public virtual void ClearAll()
        {
            ClearMetrics();
            this.counterSamples.Clear();
            this.instanceManagers.Clear();
        }

        public virtual string GetMaskedInstanceName(string instanceName, string category)
        {
            return instanceName;
        }

        public IMetricGroup GetMetricGroup(string group)
        {
            IMetricGroup metricGroup = null;
            if (group != null)
            {
                this.metricGroups.TryGetValue(group, out metricGroup);
            }
            return metricGroup;
        }

        public IMetricInstances GetMetric(string group, string metricInstance)
        {
            IMetricInstances metric = null;
            IMetricGroup metricGroup = GetMetricGroup(group);
            if (metricGroup != null && metricInstance != null)
            {
                metricGroup.Metrics.TryGetValue(metricInstance, out metric);
            }
            return metric;
        }

        public IMetricNamespace GetMetricNSData(string groupName, string metricInstance, string metricNamespace)
        {
            IMetricNamespace nsData = null;
            IMetricInstances metric = GetMetric(groupName, metricInstance);
            if (metric != null && metricNamespace != null)
            {
                metric.MetricNSData.TryGetValue(metricNamespace, out nsData);
            }
            return nsData;
        }

        public IMetricData GetMetricData(string groupName, string metricInstance, string metricNamespace, string metricName)
        {
            IMetricData data = null;
            IMetricNamespace nsData = GetMetricNSData(groupName, metricInstance, metricNamespace);
            if (nsData != null && metricName != null)
            {
                nsData.MetricData.TryGetValue(metricName, out data);
            }
            return data;
        }

        public IMetricData CreateMetricData(string groupName, string metricInstance, string metricNamespace, string metricName)
        {
            IMetricGroup metricGroup = GetMetricGroup(groupName);
            if (metricGroup == null)
            {
                metricGroup = new MetricGroup(groupName);
                this.metricGroups[groupName] = metricGroup;
            }

            IMetricInstances metric;
            if (!metricGroup.Metrics.TryGetValue(metricInstance, out metric))
            {
                metric = new MetricsBase(metricInstance);
                metricGroup.Metrics[metricInstance] = metric;
            }

            IMetricNamespace nsData;
            if (!metric.MetricNSData.TryGetValue(metricNamespace, out nsData))
            {
                nsData = new MetricNameHolder(metricInstance, metricNamespace);
                metric.MetricNSData[metricNamespace] = nsData;
            }

            IMetricData data;
            if (!nsData.MetricData.TryGetValue(metricName, out data))
            {
                data = new MetricData(metricNamespace, metricName);
                nsData.MetricData[metricName] = data;
            }
            return data;
        }

        /// <summary>
        /// [node →] [group →] [instance →] [category →] counter → value, as the Show* flags allow
        /// (the node only once a metrics file named it), merged with GetConfiguration; logged
        /// errors go under "Err". An instance name limits the export to that instance.
        /// </summary>
        public Dictionary<string, object> ToJson(string instanceName)
        {
            Dictionary<string, object> data = new Dictionary<string, object>();
            foreach (IMetricGroup metricGroup in this.metricGroups.Values)
            {
                InstanceManager iMap = GetInstanceManager(metricGroup.GroupName);
                foreach (IMetricInstances metric in metricGroup.Metrics.Values)
                {
                    if (!string.IsNullOrEmpty(instanceName) && metric.Instance != instanceName)
                    {
                        continue;
                    }

                    Dictionary<string, object> instanceData = this.showGroups ? GetChild(data, metricGroup.GroupName) : data;
                    instanceData = this.showInstances ? GetChild(instanceData, metric.Instance) : instanceData;
                    if (this.showInstances && iMap != null)
                    {
                        InstanceInfo info = iMap.GetInstanceInfo(metric.Instance);
                        instanceData[iMap.GroupID] = info != null ? info.InstanceID : Constants.INSTANCE_ID_DV;
                    }

                    foreach (IMetricNamespace nsData in metric.MetricNSData.Values)
                    {
                        Dictionary<string, object> counterData = this.showCategories ? GetChild(instanceData, nsData.NameSpace) : instanceData;
                        foreach (IMetricData metricData in nsData.MetricData.Values)
                        {
                            counterData[metricData.Name] = metricData.Value;
                        }
                    }
                }
            }

            data = ConfigParserUtility.MergeDictionaries(data, GetConfiguration(instanceName));

            Dictionary<string, object> json = data;
            if (this.showNode && this.nodeName != null)
            {
                json = new Dictionary<string, object>();
                json[this.nodeName] = data;
            }

            if (this.exceptions.Count > 0)
            {
                List<object> errors = new List<object>();
                foreach (ExceptionModel exception in this.exceptions)
                {
                    errors.Add(new Dictionary<string, object> {
                        { Constants.ERROR_CODES, exception.ExceptionCode },
                        { Constants.ERROR_MESSAGE, exception.ExceptionMessage } });
                }
                json[Constants.ERROR_INFO] = errors;
            }

            return json;
        }

        private static Dictionary<string, object> GetChild(Dictionary<string, object> parent, string key)
        {
            object child;
            Dictionary<string, object> childDict = null;
            if (parent.TryGetValue(key, out child))
            {
                childDict = child as Dictionary<string, object>;
            }
            if (childDict == null)
            {
                childDict = new Dictionary<string, object>();
                parent[key] = childDict;
            }
            return childDict;
        }
    }
}
