/*
 * Adds IIS-specific data collection on top of the base performance monitor service. Start turns
 * any service config into an IISMonServiceConfig before the base start, and
 * InitializeMetricManager relies on that config field. It installs an IISMetricManager and
 * configures app filters, host, binding collection and the instance limit from configDict, and
 * with smart filtering it writes the resulting filters back to the monitor config file. Both
 * RecordData methods collect IIS data through the manager before the base or per-instance
 * recording. The lookup methods resolve applications, pools and sites through the manager's
 * ServerManager.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Collections;
using WebServerManager;
using WebServerManager.Interface;
using WebServerManager.Model;
using PerfMonitor.Model;

namespace PerfMonitor.Services.IIS
{
    [PerfMonService("IIS")]
    public class IISMonitorService : PerformanceMonitorService, IIISMonitorService
    {
        /// <summary>
        /// Holds an IISMonServiceConfig once Start has run, either the one passed in or a copy
        /// built from a base config.
        /// </summary>
        private IISMonServiceConfig config;

        public IISMonitorService()
            : base()
        { }

        public override bool Start(PerfMonServiceConfig config)
        {
            // A plain base config is converted by passing its file, pattern, host and monitor-file
            // settings to the constructor and copying the interval and export format.
            if (config is IISMonServiceConfig)
            {
                this.config = config as IISMonServiceConfig;
            }
            else
            {
                this.config = new IISMonServiceConfig(config.MetricsConfigFile, config.ReplacePatterns, config.HostName, config.MonitorConfigFile)
                {
                    CollectionInterval = config.CollectionInterval,
                    ExportFormat = config.ExportFormat
                };
            }
            return base.Start(this.config);
        }

        /// <summary>
        /// IIS data for a null instance name is captured first so the base recording runs after it;
        /// whether that capture succeeded is not checked.
        /// </summary>
        public override bool RecordData()
        {
            RecordIISData();
            return base.RecordData();
        }

        #region IPerformanceMonitorService Members

        /// <summary>
        /// True only when metrics exist and both steps complete without throwing; IIS collection
        /// swallows its own errors, so metrics are still recorded after a failed collection.
        /// </summary>
        public bool RecordData(string instanceName)
        {
            bool bResult = false;

            try
            {
                if (metrics != null)
                {

                    RecordIISData(instanceName);

                    metrics.RecordData(instanceName);

                    bResult = true;
                }
            }
            catch (Exception)
            {
            }

            return bResult;
        }

        public string Export(string instanceName)
        {
            return ExportStrategy(instanceName);
        }

        /// <summary>
        /// Uses a temporary IISMetricManager separate from the running one, with bindings enabled
        /// and an int.MaxValue instance limit when IIS is compatible. The finally block always
        /// clears it, and any failure is logged on that manager and returns an empty string.
        /// </summary>
        public string ExportConfig()
        {
            string exportStr = string.Empty;
            IISMetricManager manager = new IISMetricManager();
            try
            {
                manager["bindings.enabled"] = true;
                if (manager.IsIISCompatible())
                {
                    manager.Initialize(int.MaxValue);
                }
                exportStr = strategy.Export(manager, string.Empty);
            }
            catch (Exception ex)
            {
                manager.LogException(ErrorCodeConstants.IIS_READ_FAILED, ex.Message);
            }
            finally
            {
                manager.ClearAll();
            }
            return exportStr;
        }

        /// <summary>
        /// Resolves the application first, then its pool by the application's pool name; returns
        /// null when the manager is not IIS, has no ServerManager, or the application is unknown.
        /// </summary>
        public WebServerManager.Interface.IApplicationPool GetAppPool(string instanceName)
        {
            IISMetricManager mgr = metricManager as IISMetricManager;
            if (mgr == null)
            {
                return null;
            }
            IISManager serverMgr = mgr.ServerManager;
            if (serverMgr != null)
            {
                ApplicationModel appModel = GetApplication(instanceName);
                if (appModel == null)
                {
                    return null;
                }
                return serverMgr.GetAppPool(appModel.ApplicationPool);
            }

            return null;
        }

        public WebServerManager.Model.ApplicationModel GetApplication(string instanceName)
        {
            IISMetricManager mgr = metricManager as IISMetricManager;
            if (mgr == null)
            {
                return null;
            }
            if (mgr != null && mgr.ServerManager != null)
            {
                return mgr.ServerManager.GetApplication(instanceName);
            }
            return null;
        }

        /// <summary>
        /// Same chain as GetAppPool, ending at the application's site instead of its pool.
        /// </summary>
        public WebServerManager.Model.SiteModel GetSite(string instanceName)
        {
            IISMetricManager mgr = metricManager as IISMetricManager;
            if (mgr != null && mgr.ServerManager != null)
            {
                ApplicationModel appModel = GetApplication(instanceName);
                if (appModel != null)
                {
                    return mgr.ServerManager.GetSite(appModel.Site);
                }
            }
            return null;
        }

        /// <summary>
        /// Returns 1 when W3SVC reports started and 0 otherwise, including when no IIS manager is
        /// present.
        /// </summary>
        public int GetStatus()
        {
            int iStatus = 0;
            IISMetricManager manager = metricManager as IISMetricManager;
            if (manager != null)
            {
                iStatus = (manager.GetW3SVCStatus() == ErrorCodeConstants.SERVICE_STARTED) ? 1 : 0;
            }
            return iStatus;
        }

        #endregion IPerformanceMonitorService Members

        private bool RecordEventLog(long duration)
        {
            bool bResult = false;
            try
            {
                List<string> eventSourceNames = new List<string>();
                eventSourceNames.Add(".NET Runtime");
                eventSourceNames.Add("W3SVC-WP");
                eventSourceNames.Add("ASP.NET 4.0.30319.0");
                eventSourceNames.Add("ASP.NET 2.0.50727.0");

                EventLog eventLog = new EventLog("Application");
            }
            catch (Exception)
            {

            }
            return bResult;
        }

        /// <summary>
        /// Exceptions are swallowed; false means either no IIS manager or a failed collection.
        /// </summary>
        private bool RecordIISData()
        {
            bool bResult = false;
            try
            {
                IISMetricManager manager = metricManager as IISMetricManager;
                if (manager != null)
                {
                    manager.RecordIISData(null);
                    bResult = true;
                }
            }
            catch (Exception)
            {

            }
            return bResult;
        }

        private bool RecordIISData(string instanceName)
        {
            bool bResult = false;
            try
            {
                IISMetricManager manager = metricManager as IISMetricManager;
                if (manager != null)
                {
                    manager.RecordIISData(instanceName);
                    bResult = true;
                }
            }
            catch (Exception)
            {

            }
            return bResult;
        }

        /// <summary>
        /// A missing or non-IIS manager is replaced by a new IISMetricManager, while an existing
        /// IIS manager is reused with its current state.
        /// </summary>
        protected override void InitializeMetricManager(string hostName)
        {
            IISMetricManager manager = null;
            if (metricManager == null || !(metricManager is IISMetricManager))
            {
                manager = new IISMetricManager();
                metricManager = manager;
            }
            else
            {
                manager = metricManager as IISMetricManager;
            }

            Dictionary<string, string> appFilters = GetAppFilters();
            bool bSmartFilter = IsSmartFilterEnabled();
            // The instance limit comes from config.MonitorsMaxLength, then from max.instances in
            // configDict, then from the manager's current MaxInstances; with no MonitorsMaxLength
            // and max.instances "50" the limit is 50.
            int? maxInstanceCount = (config.MonitorsMaxLength != null) ? config.MonitorsMaxLength : GetMaxInstanceCount();
            manager.InitializeAppFilters(appFilters, bSmartFilter);
            manager.InitializeHostName(hostName);

            // Binding collection stays on unless the monitor config sets bindings.enabled
            // explicitly, and this default is in place before InitializMetricManagerConfig runs.
            if (!configDict.ContainsKey("bindings.enabled"))
            {
                configDict["bindings.enabled"] = true.ToString();
            }

            InitializMetricManagerConfig();

            manager.Initialize(maxInstanceCount ?? metricManager.MaxInstances);

            // Runs last, after the manager has been initialized with its filters and limit.
            UpdateAppFilters(bSmartFilter);
        }

        /// <summary>
        /// Only with smart filtering enabled, the manager's current filters are serialized to JSON
        /// under include.app.names and the whole configDict is saved, so GetAppFilters reads them
        /// on a later start; an empty filter set leaves the file untouched.
        /// </summary>
        private void UpdateAppFilters(bool bSmartFilter)
        {
            if (!bSmartFilter)
            {
                return;
            }
            IISMetricManager manager = metricManager as IISMetricManager;
            if (manager == null)
            {
                return;
            }
            Dictionary<string, string> appFilters = manager.GetAppFilters();

            if (appFilters != null && appFilters.Count > 0)
            {
                configDict["include.app.names"] = JSONAdaptor.JSONFormatter.Instance.ToJSON(appFilters);

                SaveMonitorConfig(config.MonitorConfigFile, configDict);
            }
        }

        /// <summary>
        /// Returns null when use.app.filters is off, so the manager gets no filters; otherwise it
        /// returns a possibly empty dictionary built from the include.app.names JSON object.
        /// </summary>
        private Dictionary<string, string> GetAppFilters()
        {
            Dictionary<string, string> appFilters = null;

            if (!IsAppFilterEnabled())
            {
                return appFilters;
            }

            appFilters = new Dictionary<string, string>();

            if (configDict.ContainsKey("include.app.names"))
            {
                string appNames = configDict["include.app.names"];
                Hashtable htAppNames = JSONAdaptor.JSONFormatter.Instance.ToObject(appNames) as Hashtable;

                if (htAppNames != null)
                {
                    foreach (string appName in htAppNames.Keys)
                    {
                        // Keys are lower-cased and a null value falls back to the original name,
                        // so an entry Shop with no value becomes shop mapped to Shop.
                        appFilters[appName.ToLower()] = (htAppNames[appName] ?? appName).ToString();
                    }
                }
            }
            return appFilters;
        }

        /// <summary>
        /// A missing key or an unparsable value means false, and the same rule holds for the smart
        /// filter flag below.
        /// </summary>
        private bool IsAppFilterEnabled()
        {
            bool bResult = false;
            if (configDict != null && configDict.ContainsKey("use.app.filters"))
            {
                string strFilter = configDict["use.app.filters"];
                if (!bool.TryParse(strFilter, out bResult))
                {
                    bResult = false;
                }
            }
            return bResult;
        }

        private bool IsSmartFilterEnabled()
        {
            bool bResult = false;
            if (configDict != null && configDict.ContainsKey("use.smart.filter"))
            {
                string strSmartFilter = configDict["use.smart.filter"];
                if (!bool.TryParse(strSmartFilter, out bResult))
                {
                    bResult = false;
                }
            }
            return bResult;
        }

        /// <summary>
        /// Null when max.instances is absent or not an integer, which lets the caller fall back to
        /// the manager's limit.
        /// </summary>
        private int? GetMaxInstanceCount()
        {
            int? maxInstanceCount = null;
            int count = 0;
            if (configDict != null && configDict.ContainsKey("max.instances"))
            {
                string strCount = configDict["max.instances"];
                if (int.TryParse(strCount, out count))
                {
                    maxInstanceCount = count;
                }
            }
            return maxInstanceCount;
        }
    }
}
