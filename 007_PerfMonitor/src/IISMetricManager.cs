/*
 * Collects IIS state for a performance monitor. It opens an IISManager on the host, reads sites,
 * application pools, applications and worker processes, and turns them into nested status
 * dictionaries keyed by name. Initialize must run first: it builds the lookup maps, worker PID to
 * pool and counter instance name to application path, that GetMaskedInstanceName uses to translate
 * raw performance-counter instance names. GetConfiguration merges the base configuration with a
 * fresh IIS snapshot on every call, and each call reads the w3svc and WAS service states again.
 * The app filter set by InitializeAppFilters decides, during Initialize, whether IIS is loaded
 * fully, for selected paths, or not at all, and that choice sets EnableInstanceMetrics.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using PerfMonitor.Services.IIS;
using PerfMonitor.Units;
using WebServerManager;
using WebServerManager.Interface;
using WebServerManager.Model;

namespace PerfMonitor
{
    internal class IISMetricManager : MetricManager
    {
        /// <summary>
        /// Exposes the IIS manager. It is null until Initialize creates it on an IIS-compatible
        /// host, and it is set back to null if reading IIS throws.
        /// </summary>
        internal IISManager ServerManager
        {
            get { return webserverManager; }
        }

        private IISManager webserverManager;
        /// <summary>
        /// Service-level status (ST, EC, Re) written by RecordIISData.
        /// </summary>
        private Dictionary<string, object> iisConfiguration;
        /// <summary>
        /// Replaced wholesale or merged by RecordIISData, and emptied by ClearAll.
        /// </summary>
        private Dictionary<string, object> appPoolDictionary;
        private Dictionary<string, object> sitesDictionary;
        /// <summary>
        /// Starts disabled with no app names. InitializeAppFilters replaces it, and that call must
        /// come before Initialize for the filter to shape which applications are loaded.
        /// </summary>
        private AppFilter appFilter;

        /// <summary>
        /// Worker process ID to application pool name, filled in InitializeWebServer and used to
        /// mask w3wp counter instances.
        /// </summary>
        private Dictionary<int, string> pidAppPoolMap;
        /// <summary>
        /// Worker process ID to its application domains, with every '/' replaced by '_'.
        /// </summary>
        private Dictionary<int, List<string>> pidAppDomainMap;
        private Dictionary<long, string> siteIdMap;
        /// <summary>
        /// Counter instance name, such as "1_ROOT_app", to the application's full path.
        /// InitializeWebServer builds these keys.
        /// </summary>
        private Dictionary<string, string> applicationsAppDomainMap;

        public IISMetricManager()
            : base()
        {
            // The configuration dictionaries exist from construction, so they are never null. The
            // PID and path maps stay null until Initialize.
            this.iisConfiguration = new Dictionary<string, object>();
            this.appPoolDictionary = new Dictionary<string, object>();
            this.sitesDictionary = new Dictionary<string, object>();
            this.appFilter = new AppFilter(false, null, false, Constants.MAX_INSTANCES_DV);
        }

        public override void Initialize(int maxInstances = Constants.MAX_INSTANCES_DV)
        {
            base.Initialize(maxInstances);

            // The four lookup maps are recreated on every call, so earlier mappings are dropped
            // before the web server is read again. An existing IISManager is reused.
            pidAppPoolMap = new Dictionary<int, string>();
            pidAppDomainMap = new Dictionary<int, List<string>>();
            siteIdMap = new Dictionary<long, string>();
            applicationsAppDomainMap = new Dictionary<string, string>();

            InitializeConfigurations();
            InitializeWebServer(maxInstances);
        }

        /// <summary>
        /// A null map turns filtering off, while a non-null map, even an empty one, turns it on.
        /// Smart filtering is only passed on together with a map.
        /// </summary>
        public void InitializeAppFilters(Dictionary<string, string> appFilters, bool bUseSmartFilter = false)
        {
            if (appFilters != null)
            {
                this.appFilter = new AppFilter(true, appFilters, bUseSmartFilter, Constants.MAX_INSTANCES_DV);
            }
            else
            {
                this.appFilter = new AppFilter(false, null, false, Constants.MAX_INSTANCES_DV);
            }
        }

        public Dictionary<string, string> GetAppFilters()
        {
            if (this.appFilter == null || this.appFilter.MonitoredAppNames == null)
                return null;
            return this.appFilter.MonitoredAppNames;
        }

        /// <summary>
        /// Translates a performance-counter instance name into the IIS entity it belongs to, or
        /// returns an empty string when no match is found or anything throws. The name comes back
        /// unchanged when no manager is loaded or the category fits none of the three cases.
        /// </summary>
        public override string GetMaskedInstanceName(string instanceName, string category)
        {
            var maskedInstance = instanceName;

            try
            {
                if (webserverManager != null)
                {
                    // w3wp instance names carry no pool name, so the process ID is read from the
                    // live "ID Process" counter on HostName and looked up in pidAppPoolMap.
                    if ((category == "Process" || category.Contains("CLR")) && instanceName.Contains("w3wp"))
                    {
                        int pid = 0;

                        using (var idProcessCounter = new PerformanceCounter("Process", "ID Process", instanceName, this.HostName))
                            pid = (int)idProcessCounter.NextValue();

                        if (pidAppPoolMap.ContainsKey(pid))
                        {
                            maskedInstance = pidAppPoolMap[pid];
                            // A null pool name becomes empty so callers do not receive null from
                            // this branch.
                            if (string.IsNullOrEmpty(maskedInstance))
                                maskedInstance = string.Empty;
                        }
                        else
                        {
                            maskedInstance = string.Empty;
                        }
                    }
                    else if ((category.Contains("ASP.NET Apps v")) || (instanceName.Contains("_LM_W3SVC")))
                    {
                        // Example: "_LM_W3SVC_1_ROOT_app" becomes "1_ROOT_app", the same key
                        // format built in InitializeWebServer, which maps to that application's
                        // full path.
                        var instanceAppPath = instanceName.Replace("_LM_W3SVC_", "");
                        if (this.applicationsAppDomainMap.ContainsKey(instanceAppPath))
                        {
                            maskedInstance = this.applicationsAppDomainMap[instanceAppPath];
                        }
                        else
                        {
                            maskedInstance = string.Empty;
                        }
                    }
                    else if (category == "APP_POOL_WAS")
                    {
                        // WAS pool instances are resolved through the manager, and an unknown pool
                        // yields empty.
                        var appPool = webserverManager.GetAppPool(instanceName);
                        maskedInstance = appPool != null ? appPool.Name : string.Empty;
                    }
                }
            }
            catch (Exception)
            {
                // Any failure, such as a missing counter instance or a null category, masks the
                // name to empty.
                maskedInstance = string.Empty;
            }

            return maskedInstance;
        }

        public override Dictionary<string, object> GetConfiguration(string instanceName)
        {
            // A null base configuration is replaced with an empty one so the merge always has a
            // left side.
            var globalConfiguration = base.GetConfiguration(instanceName) ?? new Dictionary<string, object>();
            return ConfigParserUtility.MergeDictionaries(globalConfiguration, GetIISConfig(instanceName));
        }

        public override void ClearAll()
        {
            base.ClearAll();

            // Clears the cached dictionaries and the manager's contents but keeps the manager
            // object, so a later Initialize reuses it instead of creating a new one.
            ClearConfigurations();
            if (this.webserverManager != null)
            {
                webserverManager.Clear();
            }
        }

        /// <summary>
        /// Refreshes the cached service status. With no instance name, it replaces the cached pool
        /// and site dictionaries. With a name, it merges in only the pools and sites that host that
        /// application path and leaves other cached entries in place.
        /// </summary>
        internal void RecordIISData(string instanceName = null)
        {
            int serviceStatus = GetW3SVCStatus();
            int serviceErrorCode = errCodeManager.GetErrorCode(serviceStatus, "w3svc");

            // ST is 1 only for Running. Any other status, including the 0 returned on failure,
            // gives 0.
            this.iisConfiguration["ST"] = serviceStatus == (int)ServiceControllerStatus.Running ? 1 : 0;
            this.iisConfiguration["EC"] = serviceErrorCode;
            this.iisConfiguration["Re"] = errCodeManager.GetErrorCodeReason(serviceErrorCode);

            // get instance app-pool configuration
            if (string.IsNullOrEmpty(instanceName))
            {
                this.appPoolDictionary = GetAppPools();
                this.sitesDictionary = GetSites();
            }
            else
            {
                var appPoolDictionary = GetAppPools(instanceName);
                if (appPoolDictionary != null && appPoolDictionary.Count > 0)
                {
                    this.appPoolDictionary = ConfigParserUtility.MergeDictionaries(this.appPoolDictionary, appPoolDictionary);
                }
                var siteDictionary = GetSites(instanceName);
                if (siteDictionary != null && siteDictionary.Count > 0)
                {
                    this.sitesDictionary = ConfigParserUtility.MergeDictionaries(this.sitesDictionary, siteDictionary);
                }
            }
        }

        internal int GetW3SVCStatus()
        {
            return GetServiceStatus("w3svc");
        }

        internal int GetWASStatus()
        {
            return GetServiceStatus("was");
        }

        /// <summary>
        /// Returns the ServiceControllerStatus as an int (Stopped is 1, Running is 4). It returns
        /// 0, a value no defined status uses, when the service is missing or cannot be queried.
        /// </summary>
        private static int GetServiceStatus(string serviceName)
        {
            try
            {
                ServiceController sc = new ServiceController(serviceName);
                return (int)sc.Status;
            }
            catch (System.Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Returns false and logs instead of throwing. A FileLoadException is logged as IIS not
        /// found, and any other exception as a read failure.
        /// </summary>
        internal bool IsIISCompatible()
        {
            var canReadIIS = false;
            try
            {
                if (IISManager.IsIISCompatible())
                {
                    canReadIIS = IISManager.IsIISCompatible();
                }
            }
            catch (FileLoadException fle)
            {
                LogException(ErrorCodeConstants.IIS_NOT_FOUND, string.Format("{0}", fle.Message));
            }
            catch (Exception)
            {
                LogException(ErrorCodeConstants.IIS_READ_FAILED, string.Format("Unable to read IIS"));
            }
            return canReadIIS;
        }

        /// <summary>
        /// Returns 0 when IIS is not compatible and maxInstances + 1 when counting throws. Both
        /// values fall outside the 1..maxInstances range that InitializeWebServer requires for a
        /// full load; for example, with maxInstances 50 a failure reports 51.
        /// </summary>
        internal int GetSiteCount(int maxInstances = Constants.MAX_INSTANCES_DV)
        {
            int sites = 0;
            try
            {
                if (IsIISCompatible())
                {
                    sites = IISManager.GetSitesCount(this.HostName);
                }
            }
            catch (Exception)
            {
                sites = maxInstances + 1;
            }
            return sites;
        }

        /// <summary>
        /// Same rules as GetSiteCount, applied to application pools.
        /// </summary>
        internal int GetAppPoolCount(int maxInstances = Constants.MAX_INSTANCES_DV)
        {
            int pools = 0;
            try
            {
                if (IsIISCompatible())
                {
                    pools = IISManager.GetAppPoolsCount(this.HostName);
                }
            }
            catch (Exception)
            {
                pools = maxInstances + 1;
            }
            return pools;
        }

        /// <summary>
        /// Recreates only the dictionaries that are null, so existing content is kept.
        /// </summary>
        private void InitializeConfigurations()
        {
            if (this.iisConfiguration == null)
            {
                this.iisConfiguration = new Dictionary<string, object>();
            }
            if (this.appPoolDictionary == null)
            {
                this.appPoolDictionary = new Dictionary<string, object>();
            }
            if (this.sitesDictionary == null)
            {
                this.sitesDictionary = new Dictionary<string, object>();
            }
        }

        private void InitializeWebServer(int maxInstances = Constants.MAX_INSTANCES_DV)
        {
            var bEnableInstanceMetrics = false;

            try
            {
                // An existing manager is reused, and a new one is made only for a compatible host.
                if (webserverManager == null && IsIISCompatible())
                {
                    webserverManager = new IISManager(HostName);
                }

                if (webserverManager != null)
                {
                    // Every base configuration setting is copied onto the manager before loading.
                    foreach (var kvp in configSettings)
                    {
                        webserverManager[kvp.Key] = kvp.Value;
                    }

                    // These counts decide the unfiltered branch. IIS is loaded in full only when
                    // both lie in 1..maxInstances, so with maxInstances 50, 3 sites and 60 pools
                    // nothing is loaded and instance metrics stay disabled.
                    int sitesCount = GetSiteCount(maxInstances);
                    int appPoolCount = GetAppPoolCount(maxInstances);
                    // With a filter, smart mode first adds the currently active apps, the list is
                    // trimmed to maxInstances, and only the remaining paths are loaded. Metrics
                    // are enabled when the trimmed list fits, even if it is empty, in which case
                    // nothing is loaded. A null list leaves them disabled.
                    if (appFilter != null && appFilter.UseAppFilter)
                    {
                        if (appFilter.UseSmartFilter)
                        {
                            UpdateActiveApps();
                        }
                        // trim
                        appFilter.Trim(maxInstances);
                        if (appFilter.MonitoredAppNames != null && appFilter.MonitoredAppNames.Count <= maxInstances)
                        {
                            if (appFilter.MonitoredAppNames.Count > 0)
                            {
                                var monitoredAppPaths = new List<string>(appFilter.MonitoredAppNames.Keys);
                                webserverManager.LoadIIS(monitoredAppPaths);
                            }
                            bEnableInstanceMetrics = true;
                        }
                    }
                    else if ((sitesCount <= maxInstances && sitesCount > 0) && (appPoolCount <= maxInstances && appPoolCount > 0))
                    {
                        // only if site counter is available and not too many application pools and sites are available
                        webserverManager.LoadIIS();
                        bEnableInstanceMetrics = true;
                    }

                    // Sites and worker processes are read into the maps whether or not a load
                    // happened above.
                    if (webserverManager.Sites != null)
                    {
                        foreach (SiteModel site in webserverManager.Sites)
                        {
                            siteIdMap[site.ID] = site.Name;
                            foreach (ApplicationModel app in site.Applications)
                            {
                                // Builds the counter instance name: site 1's root application
                                // gives "1_ROOT", and path "/app/sub" gives "1_ROOT_app_sub".
                                var appInstanceName = string.Format("{0}_ROOT{1}{2}", site.ID, app.IsSiteRoot ? "" : "_", app.IsSiteRoot ? "" : app.Path.TrimStart(new char[] { '/' }).Replace("/", "_"));
                                applicationsAppDomainMap[appInstanceName] = app.FullPath;
                            }
                        }
                    }

                    if (webserverManager.WorkerProcesses != null && webserverManager.WorkerProcesses.Count > 0)
                    {
                        foreach (KeyValuePair<int, IWorkerProcess> item in webserverManager.WorkerProcesses)
                        {
                            // Entries are overwritten per PID, so the latest pool name for a
                            // process wins.
                            pidAppPoolMap[item.Key] = item.Value.ApplicationPool;
                            pidAppDomainMap[item.Key] = new List<string>();
                            foreach (string appDomain in item.Value.ApplicationDomains)
                            {
                                pidAppDomainMap[item.Key].Add(appDomain.Replace("/", "_"));
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure discards the manager, so later calls behave as if IIS is absent, and
                // it disables instance metrics.
                this.webserverManager = null;
                bEnableInstanceMetrics = false;
                LogException(ErrorCodeConstants.IIS_READ_FAILED, string.Format("Error reading IIS : {0}", e.Message));
            }
            finally
            {
                // update instance metric API state
                this.EnableInstanceMetrics = bEnableInstanceMetrics;
            }
        }

        /// <summary>
        /// Uses its own IISManager, disposed by the using block, and adds each active application
        /// keyed by its lowercased full path with its name as the value, keeping names already
        /// present. Failures are logged, not thrown, so initialization continues with the filter as
        /// it was.
        /// </summary>
        private void UpdateActiveApps()
        {
            try
            {
                using (var iisManager = new IISManager(this.HostName))
                {
                    var activeApps = iisManager.GetActiveApps();
                    foreach (ApplicationModel app in activeApps)
                    {
                        if (!appFilter.MonitoredAppNames.ContainsKey(app.FullPath.ToLower()))
                        {
                            appFilter.MonitoredAppNames[app.FullPath.ToLower()] = app.Name;
                        }
                    }
                }
            }
            catch (Exception)
            {
                LogException(ErrorCodeConstants.IIS_READ_FAILED, string.Format("Unable to read active apps"));
            }
        }

        /// <summary>
        /// Empties the cached dictionaries in place, skipping any that are null.
        /// </summary>
        private void ClearConfigurations()
        {
            if (this.iisConfiguration != null)
            {
                this.iisConfiguration.Clear();
            }

            if (this.appPoolDictionary != null)
            {
                this.appPoolDictionary.Clear();
            }

            if (this.sitesDictionary != null)
            {
                this.sitesDictionary.Clear();
            }
        }

        /// <summary>
        /// Builds a fresh snapshot with an "IIS" service-status section and optional "Sites",
        /// "ApplicationPools" and "Applications" sections. Each optional section is left out when
        /// empty, and the whole result is empty without a manager.
        /// </summary>
        private Dictionary<string, object> GetIISConfig(string instanceName)
        {
            Dictionary<string, object> iisConfiguration = new Dictionary<string, object>();

            if (webserverManager != null)
            {
                // update IIS host configuration
                int serviceStatus = this.GetW3SVCStatus();
                int serviceErrorCode = errCodeManager.GetErrorCode(serviceStatus, "w3svc");
                int isRunning = serviceStatus == (int)ServiceControllerStatus.Running ? 1 : 0;                
                iisConfiguration["IIS"] =  new Dictionary<string, object> {
                    { "ST", isRunning },
                    { "EC", serviceErrorCode },
                    { "Re", errCodeManager.GetErrorCodeReason(serviceErrorCode) }};

                // update sites configuration
                var sitesDict = GetSites(instanceName);
                if (sitesDict != null && sitesDict.Count > 0)
                {
                    iisConfiguration["Sites"] = sitesDict;
                }

                // update app pool configuration
                var appPoolDict = GetAppPools(instanceName);
                if (appPoolDict != null && appPoolDict.Count > 0)
                {
                    iisConfiguration["ApplicationPools"] = appPoolDict;
                }

                // update application configuration
                var appsDict = GetApplications(instanceName);
                if (appsDict != null && appsDict.Count > 0)
                {
                    iisConfiguration["Applications"] = appsDict;
                }
            }

            return iisConfiguration;
        }

        /// <summary>
        /// Describes each pool by name with its state, error code and reason, bitness, runtime,
        /// process cap, idle timeout in ms and live worker PIDs. With instanceName, only pools
        /// whose application list contains that exact path are kept.
        /// </summary>
        private Dictionary<string, object> GetAppPools(string instanceName = null)
        {
            Dictionary<string, object> appPoolDictionary = new Dictionary<string, object>();
            if (webserverManager == null) return appPoolDictionary;

            var iMap = GetInstanceManager("ApplicationPools");
            // A service state becomes 0 only when it equals SERVICE_STOPPED. Anything else,
            // including the 0 from a failed query, counts as 1.
            int w3svcStatus = this.GetW3SVCStatus() == ErrorCodeConstants.SERVICE_STOPPED ? 0 : 1;
            int wasStatus = this.GetWASStatus() == ErrorCodeConstants.SERVICE_STOPPED ? 0 : 1;
            foreach (IApplicationPool appPool in webserverManager.ApplicationPools)
            {
                if (!string.IsNullOrEmpty(instanceName))
                {
                    var appList = webserverManager.GetApplications(appPool.Name);
                    if (!appList.Exists(path => path == instanceName))
                        continue;
                }

                var configDictionary = new Dictionary<string, object>();
                configDictionary["ST"] = appPool.State == ErrorCodeConstants.STARTED ? 1 : 0;
                var appPoolErrorCode = errCodeManager.GetAppPoolErrorCode(appPool.State, w3svcStatus, wasStatus);
                configDictionary["EC"] = appPoolErrorCode;
                configDictionary["Re"] = errCodeManager.GetErrorCodeReason(appPoolErrorCode);
                configDictionary["x86"] = appPool.Is32Bit;
                configDictionary["RT"] = appPool.ManagedRuntimeVersion;
                configDictionary["MP"] = appPool.MaxProcesses;
                double ito;
                // The idle timeout is converted from minutes to milliseconds, so 20 gives 1200000
                // when conversion succeeds. Otherwise the raw value is kept.
                if (!UnitsConverter.TryConvert(appPool.IdleTimeout, "min", "ms", out ito))
                {
                    ito = appPool.IdleTimeout;
                }
                configDictionary["ITO"] = (long)ito;
                // Collects the PIDs of worker processes belonging to this pool, boxed to object
                // for the dictionary.
                var activeProcessList = new List<WebServerManager.Interface.IWorkerProcess>(webserverManager.WorkerProcesses.Values).FindAll(p => p.ApplicationPool == appPool.Name).ConvertAll(p => (object)p.ProcessId);
                configDictionary["PIDs"] = activeProcessList;
                // correlation for app pool instance
                if (iMap != null)
                {
                    // Unregistered pools get an empty correlation ID rather than a missing key.
                    var instanceInfo = iMap.GetInstanceInfo(appPool.Name);
                    if (instanceInfo != null)
                    {
                        configDictionary[iMap.GroupID] = instanceInfo.InstanceID;
                    }
                    else
                    {
                        configDictionary[iMap.GroupID] = "";
                    }
                }

                appPoolDictionary[appPool.Name] = configDictionary;
            }

            // Registered pools that no longer exist are added afterwards as deleted markers.
            UpdateMissingInstanceInfo(appPoolDictionary, iMap);
            return appPoolDictionary;
        }

        /// <summary>
        /// With instanceName, a site is kept only if one of its applications has exactly that full
        /// path, compared case-sensitively.
        /// </summary>
        private Dictionary<string, object> GetSites(string instanceName = null)
        {
            Dictionary<string, object> siteDictionary = new Dictionary<string, object>();
            if (webserverManager == null) return siteDictionary;

            var iMap = GetInstanceManager("Sites");
            var w3svcStatus = this.GetW3SVCStatus() == ErrorCodeConstants.SERVICE_STOPPED ? 0 : 1;
            var wasStatus = this.GetWASStatus() == ErrorCodeConstants.SERVICE_STOPPED ? 0 : 1;
            foreach (SiteModel site in webserverManager.Sites)
            {
                if (!string.IsNullOrEmpty(instanceName))
                {
                    var appPathList = new List<ApplicationModel>(site.Applications);
                    if (!appPathList.Exists(p => string.Equals(p.FullPath, instanceName)))
                        continue;
                }

                Dictionary<string, object> configDictionary = new Dictionary<string, object>();

                var bindingStr = string.Empty;
                foreach (IBinding binding in site.Bindings)
                {
                    // Bindings are concatenated as protocol-info pairs, each ending in ';', for
                    // example "http-*:80:;https-*:443:;".
                    bindingStr += string.Format("{0}-{1};", binding.Protocol, binding.BindingInfo);
                }
                configDictionary["B"] = bindingStr;

                int siteErrCode = errCodeManager.GetHttpSiteErrorCode(site.State, w3svcStatus, wasStatus);
                // ST is derived from the computed error code rather than from the raw site state.
                configDictionary["ST"] = siteErrCode == ErrorCodeConstants.SITE_RUNNING ? 1 : 0;
                configDictionary["EC"] = siteErrCode;
                configDictionary["Re"] = errCodeManager.GetErrorCodeReason(siteErrCode);
                // FRT is present only when the site reports failed-request tracing.
                if (site.HasFailedRequestTracing)
                {
                    configDictionary["FRT"] = site.IsFailedRequestTracingEnabled;
                }
                // correlation for app instance
                if (iMap != null)
                {
                    var instanceInfo = iMap.GetInstanceInfo(site.Name);
                    if (instanceInfo != null)
                    {
                        configDictionary[iMap.GroupID] = instanceInfo.InstanceID;
                    }
                    else
                    {
                        configDictionary[iMap.GroupID] = "";
                    }
                }

                siteDictionary[site.Name] = configDictionary;
            }

            UpdateMissingInstanceInfo(siteDictionary, iMap);
            return siteDictionary;
        }

        /// <summary>
        /// Unlike the pool and site readers, instanceName only gates the result here. If no
        /// application has that full path, the result is empty; otherwise every application is
        /// listed, keyed by full path.
        /// </summary>
        private Dictionary<string, object> GetApplications(string instanceName = null)
        {
            Dictionary<string, object> appDictionary = new Dictionary<string, object>();
            if (webserverManager == null) return appDictionary;

            var appsList = webserverManager.GetApplications();
            if (appsList == null) return appDictionary;

            int serviceStatus = this.GetW3SVCStatus() == ErrorCodeConstants.SERVICE_STOPPED ? 0 : 1;
            int wasStatus = this.GetWASStatus() == ErrorCodeConstants.SERVICE_STOPPED ? 0 : 1;

            if (!string.IsNullOrEmpty(instanceName)) {
                if (!appsList.Exists(p => string.Equals(p.FullPath, instanceName)))
                    return appDictionary;
            }

            var iMap = GetInstanceManager("Applications");
            foreach (ApplicationModel app in appsList)
            {
                var configDictionary = new Dictionary<string, object>();

                configDictionary["ApplicationPools"] = app.ApplicationPool;
                configDictionary["TPs"] = app.EnabledProtocols;
                configDictionary["Path"] = app.Path;

                var workerProcess = webserverManager.GetWorkerProcess(app.FullPath);
                // ST holds the STARTED or STOPPED constant itself, chosen by whether a worker
                // process serves the path.
                int iStatus = workerProcess != null ? ErrorCodeConstants.STARTED : ErrorCodeConstants.STOPPED;
                configDictionary["ST"] = iStatus;
                
                var appPool = webserverManager.GetAppPool(app.ApplicationPool);
                // A missing pool is scored as state 0.
                int poolErrCode = errCodeManager.GetErrorCode(appPool != null ? appPool.State : 0, "ApplicationPools");
                var iPoolStatus = poolErrCode == ErrorCodeConstants.APPPOOL_RUNNING ? 1 : 0;

                var siteConfig = webserverManager.GetSite(app.Site);
                configDictionary["Sites"] = siteConfig.Name;
                int siteErrCode = errCodeManager.GetErrorCode(siteConfig.State, "Sites");
                var iSiteStatus = siteErrCode == ErrorCodeConstants.SITE_RUNNING ? 1 : 0;

                // Combines the WAS, W3SVC, site and pool flags (each 0 or 1) with the worker
                // status constant into one application error code.
                int appErrCode = errCodeManager.GetApplicationErrorCode(wasStatus, serviceStatus, iSiteStatus, iPoolStatus, iStatus);
                configDictionary["EC"] = appErrCode;
                configDictionary["Re"] = errCodeManager.GetErrorCodeReason(appErrCode);

                if (iMap != null)
                {
                    var instanceInfo = iMap.GetInstanceInfo(app.FullPath);
                    if (instanceInfo != null)
                    {
                        configDictionary[iMap.GroupID] = instanceInfo.InstanceID;
                    }
                    else
                    {
                        configDictionary[iMap.GroupID] = "";
                    }
                }

                appDictionary[app.FullPath] = configDictionary;
            }

            UpdateMissingInstanceInfo(appDictionary, iMap);
            return appDictionary;
        }

        /// <summary>
        /// Marks each registered instance missing from the freshly read dictionary as deleted,
        /// keeping its correlation ID. For example, if "A" and "B" are registered and only "A" was
        /// read, "B" is added as {deleted: true, GroupID: its ID}. It does nothing when either
        /// argument or the mapping is null.
        /// </summary>
        private void UpdateMissingInstanceInfo(Dictionary<string, object> instanceDictionary, InstanceManager instanceManager)
        {
            if (instanceDictionary != null && instanceManager != null && instanceManager.InstanceMappings != null)
            {
                var availableInstances = new List<string>(instanceDictionary.Keys);
                var registeredInstances = new List<string>(instanceManager.InstanceMappings.Keys);
                var missingInstances = registeredInstances.FindAll(p => !availableInstances.Contains(p));
                if (missingInstances.Count > 0)
                {
                    foreach (var instance in missingInstances)
                    {
                        var info = instanceManager.GetInstanceInfo(instance);
                        instanceDictionary[instance] = new Dictionary<string, object> { { "deleted", true }, { instanceManager.GroupID, info.InstanceID } };
                    }
                }
            }
        }
    }
}
