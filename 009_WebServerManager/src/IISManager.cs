/*
 * Builds an in-memory snapshot of an IIS server through Microsoft.Web.Administration's
 * ServerManager: sites and their applications, each application's appSettings entries, application
 * pools and worker processes. Loader methods open a ServerManager against the host name, which
 * defaults to localhost, then clear and refill three shared collections: sites, applicationPools
 * and workerProcesses. Query methods read only those cached models, so a load has to run first or
 * they return null or empty results. The AddConfiguration, RemoveConfiguration and
 * ResetConfigurationValue methods change only the models and queue the changed elements. Save
 * replays that queue against the live configuration and writes it with one commit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WebServerManager.EventArgs;
using WebServerManager.Interface;
using WebServerManager.Model;
using Microsoft.Web.Administration;
using System.Diagnostics.Contracts;

namespace WebServerManager
{
    /// <summary>
    /// Owns the cached models and the pending-change queue. Errors go to ExceptionEvent and, in
    /// most paths, are then rethrown to the caller.
    /// </summary>
    public class IISManager : IDisposable
    {
        #region Constants

        /// <summary>
        /// Name of the only configuration section that is read into models and written back by the
        /// save path.
        /// </summary>
        public const string APPSETTINGS = "appSettings";
        /// <summary>
        /// Host used by IsIISCompatible and by every OpenRemote call whose hostName is null.
        /// </summary>
        public const string LOCALHOST = "localhost";

        #endregion Constants

        #region Events Declarations

        /// <summary>
        /// Raised by LogException before it decides whether to rethrow. Handlers therefore see
        /// errors that are swallowed as well as errors that reach the caller.
        /// </summary>
        public event EventHandler<ExceptionEventArgs> ExceptionEvent;

        #endregion


        #region Members

        /// <summary>
        /// Keys for the indexer that GetSiteModel reads to decide whether, and how many, site
        /// bindings are copied into each SiteModel.
        /// </summary>
        public class ConfigurationConstants
        {
            /// <summary>
            /// Bindings load only when this key's value, turned into a string, parses as a bool
            /// true. An unset key reads as 0 through the indexer, and "0" does not parse, so
            /// bindings are skipped by default.
            /// </summary>
            public const string BINDINGS_INFO = "bindings.enabled";

            public const bool BINDINGS_INFO_DV = true;

            /// <summary>
            /// A value of 0, or one that does not parse as an int, means no limit: every binding of
            /// the site is examined.
            /// </summary>
            public const string BINDINGS_LIMIT = "bindings.limit";

            public const int BINDINGS_LIMIT_DV = 20;
        }

        /// <summary>
        /// A missing key returns a boxed int 0 rather than null, so readers must parse the string
        /// form. Writes with a null or empty key are ignored.
        /// </summary>
        public object this[string key]
        {
            get { return (configSettings.ContainsKey(key)) ? configSettings[key] : 0; }
            set
            {
                if (!String.IsNullOrEmpty(key))
                    configSettings[key] = value;
            }
        }

        /// <summary>
        /// Exposes the live list, so callers see it emptied and refilled by later loads.
        /// </summary>
        public IEnumerable<SiteModel> Sites {get { return sites; }}

        /// <summary>
        /// Keyed by process id and refilled by LoadW3WPModels.
        /// </summary>
        public IDictionary<int, IWorkerProcess> WorkerProcesses { get { return workerProcesses; } }

        public IEnumerable<IApplicationPool> ApplicationPools { get { return applicationPools; } }

        /// <summary>
        /// Queue of edited model elements waiting for Save. RegisterChange keeps only elements
        /// whose change type is not None, and Save empties the queue once a commit succeeds.
        /// </summary>
        private List<IChange> changes = new List<IChange>();

        #endregion Members


        #region Ctor

        /// <summary>
        /// A null or empty host becomes localhost. All three collections are created here, empty,
        /// and no load has run yet.
        /// </summary>
        public IISManager(string hostName = null)
        {
            sites = new List<SiteModel>();
            workerProcesses = new Dictionary<int, IWorkerProcess>();
            applicationPools = new List<IApplicationPool>();
            this.hostName = string.IsNullOrEmpty(hostName) ? LOCALHOST : hostName;
        }

        #endregion

        #region Interface Methods


        /// <summary>
        /// Full reload. If IIS cannot be read, LogException raises the event and then rethrows, so
        /// the caller still gets the exception.
        /// </summary>
        public void LoadIIS()
        {
            try
            {
                // Clearing first means a failed reload leaves empty collections rather than a mix
                // of old and new models.
                ClearData();                
                LoadIIS7();
            }
            catch (Exception e)
            {
                LogException(e);
            }
        }


        /// <summary>
        /// A null or empty filter list falls back to the full load. Filters are lowercase "site
        /// name + application path" strings: site "Default Web Site" with application "/Shop" gives
        /// "default web site/shop".
        /// </summary>
        public void LoadIIS(List<string> appFilters)
        {
            if (appFilters == null || appFilters.Count == 0)
            {
                LoadIIS();
                return;
            }
            LoadIIS7(appFilters);
        }

        /// <summary>
        /// Returns false without touching sites when the compatibility probe fails. That probe
        /// always opens localhost, whatever hostName is set to.
        /// </summary>
        public bool LoadSites()
        {
            bool retVal = false;
            if (!IsIISCompatible())
            {
                return retVal;
            }
            try
            {
                // The connection is disposed as soon as the models are built, so SiteModel objects
                // hold copied values rather than live IIS objects.
                using (ServerManager iisManager = ServerManager.OpenRemote(hostName))
                {
                    LoadSites(iisManager);
                }
                retVal = true;
            }
            catch (Exception e)
            {
                LogException(e);
                retVal = false;
            }
            return retVal;
        }

        /// <summary>
        /// Replaces sites with only the applications named by the filters. A null or empty filter
        /// list leaves sites untouched.
        /// </summary>
        public bool LoadSites(List<string> appFilters)
        {
            bool retVal = false;
            if (appFilters != null && appFilters.Count > 0)
            {
                try
                {
                    // The new list is built before sites is cleared, so a failure inside
                    // EnumerateSites leaves the previous sites in place.
                    List<SiteModel> siteModels = EnumerateSites(appFilters);
                    sites.Clear();
                    sites.AddRange(siteModels);
                }
                catch (Exception e)
                {
                    LogException(e);
                }
            }
            return retVal;
        }

        /// <summary>
        /// Same pattern as LoadSites(): probe localhost, then rebuild applicationPools from the
        /// host.
        /// </summary>
        public bool LoadApplicationPools()
        {
            bool retVal = false;
            if (!IsIISCompatible())
            {
                return retVal;
            }
            try
            {
                using (var iisManager = ServerManager.OpenRemote(hostName ?? LOCALHOST))
                {
                    LoadApplicationPools(iisManager);
                }
                retVal = true;
            }
            catch (Exception e)
            {
                LogException(e);
                retVal = false;
            }
            return retVal;
        }

        /// <summary>
        /// Filters are compared with lowercased pool names, so they must be lowercase.
        /// "DefaultAppPool" matches only the filter "defaultapppool".
        /// </summary>
        public bool LoadApplicationPools(IList<string> appPoolFilters)
        {
            bool retVal = false;
            try
            {
                List<IApplicationPool> appPools = EnumerateAppPools(appPoolFilters);
                applicationPools.Clear();
                applicationPools.AddRange(appPools);
            }
            catch (Exception e)
            {
                LogException(e);
            }
            return retVal;
        }

        /// <summary>
        /// Only enumerates worker processes if there are active worker processes
        /// </summary>
        /// <returns></returns>
        public bool LoadWorkerProcesses()
        {
            // The probe runs first; LoadW3WPModels then replaces the workerProcesses dictionary
            // with a fresh read.
            bool retVal = false;
            if (!IsIISCompatible())
            {
                return retVal;
            }
            try
            {
                LoadW3WPModels();
                retVal = true;
            }
            catch (Exception e)
            {
                LogException(e);
                retVal = false;
            }
            return retVal;
        }



        /// <summary>
        /// Keeps the queue in step with each element's Change value. A queued element whose change
        /// has fallen back to None is dropped. A new element is added only if it carries a change.
        /// An element already queued is never added twice.
        /// </summary>
        internal void RegisterChange(IChange element)
        {
            if (element == null)
            {
                return;
            }
            if (changes.Contains(element))
            {
                if (element.Change == Enumerations.ChangeType.None)
                {
                    changes.Remove(element);
                }
            }
            else
            {
                if (element.Change != Enumerations.ChangeType.None)
                {
                    changes.Add(element);
                }
            }
        }

        /// <summary>
        /// Returns how many queued changes were committed. With an empty queue it still opens the
        /// host and commits, and returns 0.
        /// </summary>
        public int Save()
        {
            int result = 0;
            try
            {
                // Nulls and unchanged entries are pruned first, so the returned count reflects
                // only real edits.
                changes.RemoveAll(p=>p == null || p.Change == Enumerations.ChangeType.None);
                // Changes are saved through a connection to the host this instance was built with.
                using (var iisManager = ServerManager.OpenRemote(hostName))
                {
                    // Shares its lock with LoadSites(ServerManager), so a save and a site reload
                    // on another thread do not overlap.
                    lock (sites)
                    {
                        foreach (var site in iisManager.Sites)
                        {
                            // Changes are matched to live sites by an exact, case-sensitive site
                            // name.
                            var siteChanges = changes.FindAll(p => p.Site == site.Name);
                            for (int index = 0; index < siteChanges.Count; index++)
                            {
                                SaveApplicationChanges(site, siteChanges);
                            }
                        }
                        // A single commit writes every site's edits together. If any step before
                        // it throws, the pending list is kept, so a later Save can write it.
                        iisManager.CommitChanges();
                    }

                    // The count is taken after the commit. The queue is cleared only on that
                    // success path.
                    result = changes.Count;
                    changes.Clear();
                }
            }
            catch (Exception e)
            {
                LogException(e);
                result = -1;
            }
            return result;
        }


        /// <summary>
        /// Flattens the applications of every cached site. Returns null, not an empty list, when no
        /// sites are loaded, so callers must check.
        /// </summary>
        public List<ApplicationModel> GetApplications()
        {
            if (sites == null || sites.Count == 0)
            {
                return null;
            }
            List<ApplicationModel> apps = new List<ApplicationModel>();
            foreach (SiteModel site in sites)
            {
                apps.AddRange(site.Applications);
            }
            return apps;
        }


        /// <summary>
        /// If the key exists, its value is updated and the element is marked Update, but only when
        /// UpdateValue reports a change. A missing key becomes a new element with key and value
        /// attributes, marked Add. RegisterChange then queues the element. Nothing reaches IIS
        /// until Save.
        /// </summary>
        public void AddConfiguration(string key, string value, string configSection, string appPath, string siteName)
        {
            if (sites == null)
            {
                return;
            }
            try
            {
                ConfigElementModel element = QueryConfiguration(key, configSection, appPath, siteName);
                if (element != null)
                {
                    if (element.ValueAttribute.UpdateValue(value))
                    {
                        element.Change = Enumerations.ChangeType.Update;
                    }
                }
                else
                {
                    // The section is missing when the application had no appSettings section or
                    // loading it failed. The call then ends silently, with nothing queued.
                    ConfigSectionModel section = QueryConfigSection(configSection, appPath, siteName);
                    if (section == null)
                    {
                        return;
                    }
                    element = new ConfigElementModel(section);
                    element.AddAttribute(Constants.KEY, key);
                    element.AddAttribute(Constants.VALUE, value);
                    section.AddElement(element);
                    element.Change = Enumerations.ChangeType.Add;
                }
                RegisterChange(element);
            }
            catch (Exception e)
            {
                LogException(e);
            }
        }

        /// <summary>
        /// The element is detached from its cached section and marked Delete, so Save removes the
        /// matching entry. For an absent key, a null element goes to RegisterChange, which ignores
        /// it.
        /// </summary>
        public void RemoveConfiguration(string key, string configSection, string appPath, string siteName)
        {
            if (sites == null)
            {
                return;
            }
            try
            {
                ConfigElementModel element = QueryConfiguration(key, configSection, appPath, siteName);
                if (element != null)
                {
                    ConfigSectionModel section = element.Parent;
                    section.RemoveElement(element);
                    element.Change = Enumerations.ChangeType.Delete;
                }
                RegisterChange(element);
            }
            catch (Exception e)
            {
                LogException(e);
            }
        }

        /// <summary>
        /// Reads only the cached model. Returns null when the site, the application, the section or
        /// the key is not cached.
        /// </summary>
        public string QueryConfigurationValue(string key, string configSection, string appPath, string siteName)
        {
            if (sites == null)
            {
                return null;
            }
            ConfigElementModel element = QueryConfiguration(key, configSection, appPath, siteName);
            return (element == null)?null:Convert.ToString(element.ValueAttribute.Value);
        }


        /// <summary>
        /// RegisterChange afterwards drops the element from the queue if Reset leaves its change
        /// type at None. Otherwise the queue entry stays current.
        /// </summary>
        public void ResetConfigurationValue(string key, string configSection, string appPath, string siteName)
        {
            if (sites == null)
            {
                return;
            }
            ConfigElementModel element = QueryConfiguration(key, configSection, appPath, siteName);
            if (element != null)
            {
                element.Reset();
                RegisterChange(element);
            }
        }

        /// <summary>
        /// Returns applications, from every cached site, whose pool is the pool of the cached
        /// worker process with this id. Unknown ids and unloaded data give an empty list.
        /// </summary>
        public List<ApplicationModel> GetApplications(int processId)
        {
            List<ApplicationModel> list = new List<ApplicationModel>();
            if (workerProcesses != null && sites != null && workerProcesses.Count > 0 && sites.Count > 0)
            {
                if (workerProcesses.ContainsKey(processId))
                {
                    IWorkerProcess workerProcess = workerProcesses[processId];
                    if (workerProcess != null)
                    {
                        foreach (SiteModel site in sites)
                        {
                            list.AddRange(site.GetApplicationsBasedOnAppPool(workerProcess.ApplicationPool));
                        }
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Returns the first cached worker process whose application-domain ids include the
        /// AppDomainId of the application at appPath. Returns null when nothing is loaded or
        /// nothing matches.
        /// </summary>
        public IWorkerProcess GetWorkerProcess(string appPath)
        {
            IWorkerProcess result = null;
            if (workerProcesses != null && workerProcesses.Count > 0 && sites != null && sites.Count > 0)
            {
                var list = new List<IWorkerProcess>(workerProcesses.Values);
                result = list.Find(p =>
                {
                    bool bRes = false;
                    if (p != null && p.ApplicationDomains != null)
                    {
                        // The flattened application list is rebuilt for every process tested. This
                        // FullPath match is case-sensitive, unlike the match in
                        // GetApplication(string).
                        ApplicationModel appModel = GetApplications().Find(app => app.FullPath == appPath);
                        foreach (string appDomainId in p.ApplicationDomains)
                        {
                            bRes = appModel != null && appModel.AppDomainId == appDomainId;
                            if (bRes)
                            {
                                break;
                            }
                        }
                    }
                    return bRes;
                });
            }
            return result;
        }

        /// <summary>
        /// Returns the full paths of applications whose pool name matches exactly, including case.
        /// A null or empty pool name gives an empty list.
        /// </summary>
        public List<string> GetApplications(string applicationPool)
        {
            List<string> apps = new List<string>();
            if (!String.IsNullOrEmpty(applicationPool))
            {
                List<ApplicationModel> models = GetApplications();
                if (models != null && models.Count > 0)
                {
                    models = models.FindAll(p => p.ApplicationPool == applicationPool);
                    apps = models.ConvertAll(p => p.FullPath);
                }
            }
            return apps;
        }

        /// <summary>
        /// Compares full paths case-insensitively. When several sites hold a matching path, the
        /// first site in load order wins.
        /// </summary>
        public ApplicationModel GetApplication(string appPath)
        {
            if (sites == null || sites.Count == 0 || String.IsNullOrEmpty(appPath))
            {
                return null;
            }
            ApplicationModel app = null;
            foreach (SiteModel site in sites)
            {
                List<ApplicationModel> appModels = new List<ApplicationModel>(site.Applications);
                app = appModels.Find(p => String.Equals(p.FullPath, appPath, StringComparison.OrdinalIgnoreCase));
                if (app != null)
                {
                    break;
                }
            }
            return app;
        }

        /// <summary>
        /// Splits applications by their pool's Is32Bit flag. Each application's pool is looked up
        /// in the cached applicationPools, so pools must be loaded as well as sites.
        /// </summary>
        public List<ApplicationModel> GetApplications(bool x86)
        {
            var all = GetApplications();
            return (!x86) ? all.FindAll(p => !GetAppPool(p.ApplicationPool).Is32Bit) : all.FindAll(p => GetAppPool(p.ApplicationPool).Is32Bit);
        }


        /// <summary>
        /// Matches site names case-insensitively. Returns null for an empty name or when no sites
        /// are loaded.
        /// </summary>
        public SiteModel GetSite(string siteName)
        {
            return (sites == null || sites.Count == 0 || String.IsNullOrEmpty(siteName))
                ? null
                : sites.Find(p => string.Equals(p.Name, siteName, StringComparison.OrdinalIgnoreCase));
        }


        /// <summary>
        /// Matches pool names case-insensitively against the cached pools only. Returns null when
        /// there is no match.
        /// </summary>
        public IApplicationPool GetAppPool(string applicationPoolName)
        {
            IApplicationPool retVal = null;
            if (applicationPools != null)
            {
                retVal = applicationPools.Find(p => string.Equals(p.Name, applicationPoolName, StringComparison.OrdinalIgnoreCase));
            }
            return retVal;
        }


        /// <summary>
        /// Unlike ClearData, this also empties configSettings, so the binding options go back to
        /// their unset behaviour.
        /// </summary>
        public void Clear()
        {
            ClearData();
            configSettings.Clear();
        }

        /// <summary>
        /// Reads live data rather than the cache. It finds pools that have a running worker
        /// process, then loads, from every site, the applications in those pools. Returns null when
        /// no worker process is running. The cached sites are not changed.
        /// </summary>
        public List<ApplicationModel> GetActiveApps()
        {
            List<ApplicationModel> retVal = null;
            // get the active app pools
            var activeAppPools = GetActiveAppPools();
            if (activeAppPools != null && activeAppPools.Count > 0)
            {
                // Lowercased because FilterAppsByAppPools lowercases each application's pool name
                // before comparing.
                var activeApppoolFilters = activeAppPools.ConvertAll(p => p.Name.ToLower());
                var siteModels = FilterAppsByAppPools(activeApppoolFilters);
                if (siteModels != null)
                {
                    retVal = new List<ApplicationModel>();
                    foreach (var siteModel in siteModels)
                    {
                        retVal.AddRange(siteModel.Applications);
                    }
                }
            }
            return retVal;
        }

        
        /// <summary>
        /// Uses a fresh worker-process read, not the cached dictionary. Two workers in one pool
        /// give the same name twice, which the Contains check in EnumerateAppPools tolerates.
        /// Returns null when no worker process is running.
        /// </summary>
        public List<IApplicationPool> GetActiveAppPools()
        {
            List<IApplicationPool> result = null;
            if (workerProcesses != null)
            {
                var wpModels = EnumerateWorkerProcess();
                if (wpModels != null && wpModels.Count > 0)
                {
                    var appPoolFilters = wpModels.ConvertAll(p => p.ApplicationPool.ToLower());
                    result = EnumerateAppPools(appPoolFilters);
                }
            }
            return result;
        }

        #endregion

        #region Static Methods

        /// <summary>
        /// Succeeds when the site collection on localhost can be read. Any exception, such as IIS
        /// or the administration API being unavailable, yields false.
        /// </summary>
        public static bool IsIISCompatible()
        {
            try
            {
                int count = -1;
                using (var iisManager = ServerManager.OpenRemote(LOCALHOST))
                {
                    count = iisManager.Sites.Count;
                }
                // A count read without error is never negative, so this is true whenever the read
                // succeeds.
                return count >= 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Counts by enumerating. Returns 0 when the localhost probe fails. Exceptions from opening
        /// the given host are not caught here.
        /// </summary>
        public static int GetSitesCount(string hostName = null)
        {
            var len = 0;
            if (IsIISCompatible())
            {
                using (var iisManager = ServerManager.OpenRemote(hostName ?? LOCALHOST))
                {
                    foreach (var site in iisManager.Sites)
                    {
                        len++;
                    }
                }
            }
            return len;
        }

        /// <summary>
        /// Same pattern as GetSitesCount, over application pools.
        /// </summary>
        public static int GetAppPoolsCount(string hostName = null)
        {
            var len = 0;
            if (IsIISCompatible())
            {
                using (var iisManager = ServerManager.OpenRemote(hostName ?? LOCALHOST))
                {
                    foreach (var applicationPool in iisManager.ApplicationPools)
                    {
                        len++;
                    }
                }
            }
            return len;
        }

        /// <summary>
        /// Counts applications across all sites, so a site with only its root application adds 1.
        /// </summary>
        public static int GetApplicationsCount(string hostName = null)
        {
            var len = 0;
            if (IsIISCompatible())
            {
                using (var iisManager = ServerManager.OpenRemote(hostName ?? LOCALHOST))
                {
                    foreach (var site in iisManager.Sites)
                    {
                        foreach (var app in site.Applications)
                        {
                            len++;
                        }
                    }
                }
            }
            return len;
        }


        /// <summary>
        /// Recycles only pools that are Started or Starting. Returns true only when Recycle was
        /// called. Any exception is swallowed and the result stays false.
        /// </summary>
        public static bool RecycleAppPool(string appPoolName, string hostName = null)
        {
            bool bRes = false;
            try
            {
                if (!String.IsNullOrEmpty(appPoolName) && IsIISCompatible())
                {
                    using (ServerManager sm = ServerManager.OpenRemote(hostName ?? LOCALHOST))
                    {
                        ApplicationPool appPool = sm.ApplicationPools[appPoolName];
                        if (appPool != null)
                        {
                            if (appPool.State == ObjectState.Started || appPool.State == ObjectState.Starting)
                            {
                                appPool.Recycle();
                                bRes = true;
                            }
                        }
                    }
                }
            }
            catch
            {

            }
            return bRes;
        }

        #endregion Static Methods

        #region Internal Members

        /// <summary>
        /// Builds the application model together with its appSettings section. AddSection receives
        /// null when the section is absent or failed to load.
        /// </summary>
        internal ApplicationModel LoadApplication(SiteModel siteModel, Application app)
        {
            if (siteModel == null || app == null)
            {
                return null;
            }
            var appModel = new ApplicationModel(siteModel, app.Path, app.ApplicationPoolName, app.EnabledProtocols);
            appModel.AddSection(LoadConfigSection(appModel, app));
            return appModel;
        }


        /// <summary>
        /// Reads the appSettings collection from the application's web configuration and turns each
        /// entry into an element. Errors are reported with rethrow turned off and yield null, so
        /// one unreadable configuration does not abort a whole load.
        /// </summary>
        internal ConfigSectionModel LoadConfigSection(ApplicationModel appModel, Application app)
        {
            if (app == null || appModel == null)
            {
                return null;
            }
            Configuration config = app.GetWebConfiguration();
            if (config == null)
            {
                return null;
            }
            try
            {
                ConfigurationSection section = config.GetSection(APPSETTINGS);
                if (section == null)
                {
                    return null;
                }
                ConfigSectionModel sectionModel = new ConfigSectionModel(appModel, APPSETTINGS);
                var list = section.GetCollection();
                foreach (ConfigurationElement item in list)
                {
                    ConfigElementModel element = LoadConfigElement(sectionModel, item);
                    sectionModel.AddElement(element);
                }
                return sectionModel;
            }
            catch (Exception ex)
            {
                LogException(ex, false);
                return null;
            }
        }

        /// <summary>
        /// Copies every attribute name and value of the entry, such as key and value, into the
        /// element model.
        /// </summary>
        internal ConfigElementModel LoadConfigElement(ConfigSectionModel section, ConfigurationElement item)
        {
            if (section == null || item == null)
            {
                return null;
            }
            ConfigElementModel element = new ConfigElementModel(section);
            foreach (ConfigurationAttribute attribute in item.Attributes)
            {
                element.AddAttribute(attribute.Name, attribute.Value);
            }
            return element;
        }
        #endregion

        #region Private Methods

        #region Loader Methods

        /// <summary>
        /// When no site matched, GetApplications returns null and no pool is loaded.
        /// </summary>
        private void LoadIIS7(List<string> appFilters)
        {
            try
            {
                ClearData();
                LoadSites(appFilters);
                var appModels = GetApplications() ?? new List<ApplicationModel>();
                // Lowercased because EnumerateAppPools compares against lowercased pool names.
                // Applications sharing a pool produce repeated names, which do not matter to that
                // check.
                var appPools = appModels.ConvertAll(p => p.ApplicationPool.ToLower());
                LoadApplicationPools(appPools);
                // Worker processes are not filtered: every running process on the host is loaded.
                LoadWorkerProcesses();
            }
            catch (Exception e)
            {
                LogException(e);
            }
        }

        /// <summary>
        /// Sites and pools are read through one connection. Worker processes are then read through
        /// a separate connection opened inside EnumerateWorkerProcess.
        /// </summary>
        private void LoadIIS7()
        {
            try
            {
                hostName = (String.IsNullOrEmpty(hostName)) ? LOCALHOST : hostName;
                using (ServerManager iisManager = ServerManager.OpenRemote(hostName))
                {
                    LoadSites(iisManager);
                    LoadApplicationPools(iisManager);
                }
                LoadW3WPModels();
            }
            catch (Exception)
            {
                throw;
            }
        }

        private void LoadIIS6()
        {

        }

        /// <summary>
        /// Clears and refills sites under the same lock Save takes, so the list is never iterated
        /// by Save while half rebuilt.
        /// </summary>
        private void LoadSites(ServerManager manager)
        {
            try
            {
                lock (sites)
                {
                    sites.Clear();
                    foreach (Site site in manager.Sites)
                    {
                        var siteModel = GetSite(site);
                        sites.Add(siteModel);
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }


        /// <summary>
        /// With no filter, every application is loaded. Otherwise only applications whose
        /// lowercased site name plus path is in the filter are loaded: "Default Web Site" with
        /// "/Shop" must appear as "default web site/shop". The root path "/" gives "default web
        /// site/".
        /// </summary>
        private SiteModel GetSite(Site site, IList<string> appFilter = null)
        {
            SiteModel siteModel = null;
            if (site != null)
            {
                siteModel = GetSiteModel(site);
                foreach (Application app in site.Applications)
                {
                    if (appFilter == null || appFilter.Contains((site.Name + app.Path).ToLower()))
                    {
                        var appModel = LoadApplication(siteModel, app);
                        siteModel.AddApplication(appModel);
                    }
                }
            }
            return siteModel;
        }
        /// <summary>
        /// Builds the site model without applications: name, id, optional bindings, state and
        /// failed-request-tracing flags.
        /// </summary>
        private SiteModel GetSiteModel(Site site)
        {
            SiteModel siteModel = null;
            if (site != null)
            {
                siteModel = new SiteModel(this, site.Name, site.Id);
                
                object objBind = this[IISManager.ConfigurationConstants.BINDINGS_INFO];
                bool bLoadBinding = false;
                // "True" or "true" turn bindings on. A missing key reads as 0, which fails to
                // parse and leaves the flag false.
                bool.TryParse((objBind ?? "").ToString(), out bLoadBinding);
                if (bLoadBinding)
                {
                    int iLimit;
                    var objLimit = this[IISManager.ConfigurationConstants.BINDINGS_LIMIT];
                    int.TryParse((objLimit ?? 0).ToString(), out iLimit);
                    if (0 == iLimit)
                        iLimit = site.Bindings.Count;

                    // Every binding examined decrements the counter, including bindings that are
                    // not copied, and the loop stops once the counter drops below zero.
                    foreach (var binding in site.Bindings)
                    {
                        // Only bindings with an endpoint that are IP/port/host bindings become
                        // BindingModel entries.
                        if (binding != null && binding.EndPoint != null && binding.IsIPPortHostBinding)
                        {
                            var bindingModel = new BindingModel(binding.Protocol, binding.Host, binding.EndPoint.Port, binding.EndPoint.Address.ToString(), binding.BindingInformation);
                            siteModel.AddBinding(bindingModel);
                        }

                        iLimit--;
                        if (0 > iLimit)
                            break;
                    }
                }
                // Set to Unknown first, so that value remains if reading site.State throws.
                siteModel.State = (int)ObjectState.Unknown;
                try
                {
                    siteModel.State = (int) site.State;
                }
                catch (Exception)
                {
                }

                // The tracing section may be absent. The Enabled flag is read only when it is
                // present.
                siteModel.HasFailedRequestTracing = (site.TraceFailedRequestsLogging != null);
                if (siteModel.HasFailedRequestTracing)
                {
                    siteModel.IsFailedRequestTracingEnabled = site.TraceFailedRequestsLogging.Enabled;
                }
            }
            return siteModel;
        }



        /// <summary>
        /// Rebuilds applicationPools from every pool on the connection, with no filtering.
        /// </summary>
        private void LoadApplicationPools(ServerManager manager)
        {
            if (manager == null)
            {
                return;
            }
            try
            {
                applicationPools.Clear();
                foreach (ApplicationPool appPool in manager.ApplicationPools)
                {
                    IApplicationPool poolModel = GetAppPool(appPool);
                    applicationPools.Add(poolModel);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }


        private IApplicationPool GetAppPool(ApplicationPool appPool)
        {
            IApplicationPool retVal = null;
            // A pool without a ProcessModel gives null, and the caller LoadApplicationPools still adds that null
            // to the list.
            if (appPool != null && appPool.ProcessModel != null)
            {
                // As for sites, the state stays Unknown if reading it throws.
                int state = (int) ObjectState.Unknown;
                try
                {
                    state = (int) appPool.State;
                }
                catch (Exception)
                {
                }

                // IdleTimeout in whole minutes: a 1h30m timeout gives 90.
                retVal = new ApplicationPoolModel(appPool.Name, appPool.AutoStart, appPool.Enable32BitAppOnWin64,
                    appPool.ManagedRuntimeVersion,
                    (long)appPool.ProcessModel.IdleTimeout.TotalMinutes, appPool.ProcessModel.LoadUserProfile,
                    appPool.ProcessModel.MaxProcesses,
                    appPool.ProcessModel.PingingEnabled, state);
            }
            return retVal;
        }


        /// <summary>
        /// The processes are read before the lock is taken, and the dictionary is then replaced
        /// under it. If two entries share a process id, the later one wins.
        /// </summary>
        private void LoadW3WPModels()
        {
            try
            {
                var wpms = EnumerateWorkerProcess();
                lock (workerProcesses)
                {
                    workerProcesses.Clear();
                    foreach (var wpm in wpms)
                    {
                        workerProcesses[wpm.ProcessId] = wpm;
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        #endregion

        #region Save Methods

        /// <summary>
        /// For each live application, selects the changes whose Path exactly equals that
        /// application's path, then hands them to SaveSectionChanges.
        /// </summary>
        private void SaveApplicationChanges(Site site, List<IChange> siteChanges)
        {
            if (site == null || siteChanges == null || siteChanges.Count == 0)
            {
                return;
            }
            try
            {
                foreach (Application application in site.Applications)
                {
                    var appChanges = siteChanges.FindAll(p=>p != null && p.Path == application.Path);
                    for (int index = 0; index < appChanges.Count; index++)
                    {
                        SaveSectionChanges(application, appChanges);
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Opens the application's web configuration and applies only changes that are also
        /// IElement and belong to the appSettings section.
        /// </summary>
        private void SaveSectionChanges(Application application, List<IChange> appChanges)
        {
            if (application == null || appChanges == null || appChanges.Count == 0)
            {
                return;
            }


            Configuration configuration = application.GetWebConfiguration();
            try
            {
                //GetSection
                ConfigurationSection appSection = configuration.GetSection(APPSETTINGS);
                // Changes that are not IElement are filtered out first. Nulls left by the
                // conversion are removed on the next line.
                List<IElement> result = appChanges.FindAll(p => p is IElement).ConvertAll(WebServerManager.Extensions.Extensions.Converter<IChange, IElement>);
                result.RemoveAll(p=>p == null);

                //SaveSection
                List<IElement> appSectionChanges = result.FindAll(p => p.Section == APPSETTINGS);
                // The whole list is applied once per entry, as in Save. The passes repeat but write
                // the same result.
                for (int index = 0; index < appSectionChanges.Count; index++)
                {
                    SaveElementChanges(appSection, appSectionChanges);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Edits the section collection in place; the commit happens later in Save. Each change
        /// with a key and a real change type is matched to an existing entry by key.
        /// </summary>
        private void SaveElementChanges(ConfigurationSection section, List<IElement> sectionChanges)
        {
            if (section == null || sectionChanges== null || sectionChanges.Count == 0)
            {
                return;
            }
            try
            {
                ConfigurationElementCollection list = section.GetCollection();
                var changes = sectionChanges.FindAll(p=>p != null && !String.IsNullOrEmpty(p.Key) && p.Change != Enumerations.ChangeType.None);
                for (int index = 0; index < changes.Count; index++)
                {
                    ConfigurationElement item = null;
                    ConfigurationAttributeCollection attributes = null;
                    for (int i = 0; i < list.Count; i++)
                    {
                        attributes = list[i].Attributes;
                        // Equals(object, object) compares the stored key value with the change's
                        // key, so the match is exact and case-sensitive.
                        if (attributes[Constants.KEY] != null && Equals(attributes[Constants.KEY].Value, changes[index].Key))
                        {
                            item = list[i];
                            // A matched entry takes the new value first. For Delete, it is then
                            // removed on the following step.
                            attributes[Constants.VALUE].Value = changes[index].Value;
                            break;
                        }
                    }
                    // A Delete with no matching entry does nothing. Add or Update for a missing
                    // key creates the entry. Add for a key that already exists only overwrites its
                    // value, so no duplicate key is written.
                    if (item != null && changes[index].Change == Enumerations.ChangeType.Delete)
                    {
                        list.Remove(item);
                    }
                    else if (item == null)
                    {
                        if (changes[index].Change == Enumerations.ChangeType.Add ||
                            changes[index].Change == Enumerations.ChangeType.Update)
                        {
                            item = list.CreateElement();
                            item.SetAttributeValue(Constants.KEY, changes[index].Key);
                            item.SetAttributeValue(Constants.VALUE, changes[index].Value);
                            list.Add(item);
                        }
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }


        #endregion

        #region Query Methods


        /// <summary>
        /// Returns the cached element for the key, or null when any argument is empty or any level
        /// is missing. Errors are reported without rethrow.
        /// </summary>
        private ConfigElementModel QueryConfiguration(string key, string configSection, string appPath, string siteName)
        {
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(configSection) || string.IsNullOrEmpty(appPath) || string.IsNullOrEmpty(siteName))
            {
                return null;
            }
            try
            {
                ConfigSectionModel section = QueryConfigSection(configSection, appPath, siteName);
                if (section == null)
                {
                    return null;
                }
                return section.GetElement(key);
            }
            catch (Exception ex)
            {
                LogException(ex, false);
            }
            return null;
        }

        private ConfigSectionModel QueryConfigSection(string configSection, string appPath, string siteName)
        {
            if (sites == null)
            {
                return null;
            }
            if (string.IsNullOrEmpty(configSection) || string.IsNullOrEmpty(appPath) || string.IsNullOrEmpty(siteName))
            {
                return null;
            }
            // The site name must match exactly, including case, unlike the match in
            // GetSite(string).
            SiteModel siteModel = sites.Find(p => p.Name == siteName);
            if (siteModel == null)
            {
                return null;
            }
            ApplicationModel appModel = siteModel.GetApplicationByPath(appPath);
            return QueryConfigSection(configSection, appModel);
        }

        private ConfigSectionModel QueryConfigSection(string configSection, ApplicationModel app)
        {
            if (app == null || string.IsNullOrEmpty(configSection))
            {
                return null;
            }
            return app.GetSection(configSection);
        }

        #endregion

        #region Misc Methods

        /// <summary>
        /// Passes the exception to ExceptionEvent, then rethrows unless the caller passes false.
        /// Callers that pass false rely on their own return value to signal the failure.
        /// </summary>
        private void LogException(Exception e, bool bThrowExceptions = true)
        {
            if (e == null)
            {
                return;
            }
            if (ExceptionEvent != null)
            {
                ExceptionEvent.Invoke(this, (ExceptionEventArgs)e);
            }
            if (bThrowExceptions)
            {
                throw e;
            }
        }

        /// <summary>
        /// Reads live data and returns every site, even sites with no matching applications. Each
        /// application's pool name is lowercased and compared with the given names.
        /// </summary>
        private List<SiteModel> FilterAppsByAppPools(List<string> activeApppools)
        {
            var models = new List<SiteModel>();
            try
            {
                using (var iisManager = ServerManager.OpenRemote(hostName ?? LOCALHOST))
                {
                    foreach (var site in iisManager.Sites)
                    {
                        SiteModel siteModel = GetSiteModel(site);
                        foreach (var application in site.Applications)
                        {
                            if (activeApppools.Contains(application.ApplicationPoolName.ToLower()))
                            {
                                var appModel = LoadApplication(siteModel, application);
                                siteModel.AddApplication(appModel);
                            }
                        }
                        models.Add(siteModel);
                    }
                }

            }
            catch (Exception e)
            {
                LogException(e);
                models = null;
            }

            return models;
        }

        /// <summary>
        /// A site is picked when any filter contains "sitename/", compared case-insensitively.
        /// GetSite then keeps only exact matches, so a site picked by a substring with no exactly
        /// matching application is returned with an empty application list.
        /// </summary>
        private List<SiteModel> EnumerateSites(List<string> appFilters)
        {
            var models = new List<SiteModel>();
            try
            {
                using (var iisManager = ServerManager.OpenRemote(hostName ?? LOCALHOST))
                {
                    foreach (var site in iisManager.Sites)
                    {
                        var sitePath = site.Name + "/";
                        if (appFilters.Exists(p => p.ToLower().Contains(sitePath.ToLower())))
                        {
                            SiteModel siteModel = GetSite(site, appFilters);
                            if (sites != null)
                            {
                                models.Add(siteModel);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogException(e);
            }
            return models;
        }

        /// <summary>
        /// Pools whose model is null, because they have no ProcessModel, are skipped here, so the
        /// returned list holds no nulls.
        /// </summary>
        private List<IApplicationPool> EnumerateAppPools(IList<string> appPoolFilters)
        {
            var appPools = new List<IApplicationPool>();
            try
            {
                using (var iisManager = ServerManager.OpenRemote(hostName ?? LOCALHOST))
                {
                    foreach (var applicationPool in iisManager.ApplicationPools)
                    {
                        if (appPoolFilters.Contains(applicationPool.Name.ToLower()))
                        {
                            IApplicationPool appPool = GetAppPool(applicationPool);
                            if (appPool != null)
                            {
                                appPools.Add(appPool);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogException(e);
            }
            return appPools;
        }

        /// <summary>
        /// Has no try block, so connection or enumeration errors reach the caller. Each model holds
        /// the process id, the pool name and the ids of its application domains.
        /// </summary>
        private List<WorkerProcessModel> EnumerateWorkerProcess()
        {
            var wpms = new List<WorkerProcessModel>();

            using (ServerManager iisManager = ServerManager.OpenRemote(hostName ?? LOCALHOST))
            {
                //only load worker processes if they exist
                if (CanLoadW3WPModels(iisManager))
                {
                    foreach (WorkerProcess wp in iisManager.WorkerProcesses)
                    {
                        if (wp != null)
                        {
                            var wpm = new WorkerProcessModel(wp.ProcessId, wp.AppPoolName);
                            if (wp.ApplicationDomains != null)
                            {
                                foreach (ApplicationDomain ad in wp.ApplicationDomains)
                                {
                                    wpm.AddAppDomain(ad.Id);
                                }
                            }
                            wpms.Add(wpm);
                        }
                    }
                }
            }
            return wpms;
        }


        /// <summary>
        /// Returns false when the manager is null or when reading WorkerProcesses throws, so in
        /// both cases no models are built.
        /// </summary>
        private bool CanLoadW3WPModels(ServerManager manager)
        {
            bool retVal = false;
            if (manager == null)
            {
                return retVal;
            }
            try
            {
                retVal = manager.WorkerProcesses.Count > 0;
            }
            catch (Exception)
            {
                retVal = false;
            }
            return retVal;
        }

        /// <summary>
        /// Calls Clear on each site and worker-process model before emptying the lists.
        /// configSettings is kept, so binding options survive reloads.
        /// </summary>
        private void ClearData()
        {
            if (sites != null)
            {
                try
                {
                    sites.ForEach(p => p.Clear());
                    sites.Clear();
                }
                catch (Exception e)
                {
                    LogException(e);
                }
            }
            if (workerProcesses != null)
            {
                try
                {
                    foreach (var workerProcess in workerProcesses)
                    {
                        workerProcess.Value.Clear();
                    }
                    workerProcesses.Clear();
                }
                catch (Exception e)
                {
                    LogException(e);
                }
            }
            if (applicationPools != null)
            {
                applicationPools.Clear();
            }
        }


        /// <summary>
        /// Only empties the cached data and settings. Each ServerManager in this class is disposed
        /// inside its own using block.
        /// </summary>
        public void Dispose()
        {
            Clear();
        }

        #endregion
        #endregion Private Methods

        #region Private Members

        /// <summary>
        /// Options read through the indexer. ClearData keeps them and Clear empties them.
        /// </summary>
        private Dictionary<string, object> configSettings = new Dictionary<string, object>();
        private List<SiteModel> sites;
        private Dictionary<int, IWorkerProcess> workerProcesses;
        private List<IApplicationPool> applicationPools;
        /// <summary>
        /// Target of most OpenRemote calls. The constructor sets it to localhost when none is
        /// given.
        /// </summary>
        private string hostName;

        #endregion
    }
}
