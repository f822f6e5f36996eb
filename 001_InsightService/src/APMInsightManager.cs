/*
 * Maps each IIS application to the APM Insight monitor that watches it and builds that mapping
 * list for export. Initialize checks the installer registration and fixes the agent data folder.
 * It then reads service.conf to choose between one monitor and one monitor per subfolder, loads
 * the IIS applications and the optional app filter, and builds the monitor list. ToJson walks the
 * gathered applications and asks GetMonitorForApp for each, which reads all of that shared state,
 * so ToJson yields an empty dictionary until Initialize has found the product installed. Clear
 * resets the lists, flag and dictionary between rounds.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Collections;
using System.IO;

using WebServerManager;
using DotNetAgent.Util;

namespace InsightService
{
    public class APMInsightManager
    {
        /// <summary>
        /// Agent data folder set by UpdateAPMStatus; service.conf, appfilter.conf and the
        /// single-monitor files are looked up directly in it, and its subfolders hold per-monitor
        /// files.
        /// </summary>
        private string apmInsightPath = string.Empty;

        /// <summary>
        /// Set only by UpdateAPMStatus from the installer check; it gates both the gathering in
        /// Initialize and the output of ToJson.
        /// </summary>
        private bool isAPMx86Installed = false;

        /// <summary>
        /// Monitors found by the last Initialize; in single-monitor mode it holds at most one
        /// entry.
        /// </summary>
        private List<APMInsightMonitor> apmX86Monitors = null;

        /// <summary>
        /// Null until Initialize reads service.conf, and null again after Clear; GetMonitorForApp
        /// treats null the same as false.
        /// </summary>
        private bool? x86MultiMonitor = null;

        /// <summary>
        /// IIS applications loaded by UpdateAppDetails; ToJson emits one mapping for each entry
        /// that resolves to a monitor.
        /// </summary>
        private List<WebServerManager.Model.ApplicationModel> x86Apps = null;

        private bool isAppFilterEnabled = false;

        /// <summary>
        /// Keys are IIS application full paths in lower case and values are monitor names, so the
        /// lowercased path in GetMonitorForApp can index it directly.
        /// </summary>
        private Dictionary<string, string> appFilterDict = null;

        public bool IsAPMInsightInstalled
        {
            get
            {
                return isAPMx86Installed;
            }

        }

        public bool IISCompatible
        {
            get
            {
                return IsIISCompatible();
            }
        }

        /// <summary>
        /// Lists and dictionary start empty rather than null, so Clear and ToJson can run before
        /// Initialize; the installed flag stays false until Initialize.
        /// </summary>
        public APMInsightManager()
        {
            apmX86Monitors = new List<APMInsightMonitor>();

            x86Apps = new List<WebServerManager.Model.ApplicationModel>();

            x86MultiMonitor = null;

            isAppFilterEnabled = false;
            appFilterDict = new Dictionary<string, string>();
        }

        /// <summary>
        /// Clears what an earlier call gathered, so each call holds the apps and monitors once.
        /// </summary>
        public void Initialize()
        {
            Clear();
            // Must run before the check below, since it sets both the installed flag and the
            // folder that every later step reads.
            UpdateAPMStatus();
            if (IsAPMInsightInstalled)
            {
                string x86Path = this.apmInsightPath;

                // Decided before any monitors are built, because it picks which branch below scans
                // the folder.
                this.x86MultiMonitor = IsMultiInstance(x86Path);

                UpdateAppDetails();
                UpdateAppFilterDict(this.apmInsightPath);

                if (this.x86MultiMonitor.Value)
                {
                    // Multi-monitor mode: each subfolder that holds both monitor files becomes one
                    // monitor.
                    apmX86Monitors.AddRange(EnumerateMonitors(x86Path));
                }
                else
                {
                    // Single-monitor mode: the monitor files sit directly in the agent folder.
                    APMInsightMonitor monitor = GetAPMMonitor(x86Path);
                    if (monitor != null)
                    {
                        apmX86Monitors.Add(monitor);
                    }
                }
            }
        }

        /// <summary>
        /// Resets gathered state but leaves apmInsightPath and the installed flag alone; the next
        /// UpdateAPMStatus rewrites those.
        /// </summary>
        public void Clear()
        {
            if (this.apmX86Monitors != null)
            {
                this.apmX86Monitors.Clear();
            }

            this.x86MultiMonitor = null;

            if (this.x86Apps != null)
            {
                this.x86Apps.Clear();
            }
            this.isAppFilterEnabled = false;
            if (this.appFilterDict != null)
            {
                this.appFilterDict.Clear();
            }
        }

        /// <summary>
        /// Builds one entry per IIS application that resolves to a monitor, holding site, path,
        /// monitor name and instance id. The mappings key is added only when at least one entry
        /// exists, so an empty dictionary means there is nothing to report.
        /// </summary>
        public Dictionary<string, object> ToJson(string instanceName)
        {
            Dictionary<string, object> data = new Dictionary<string, object>();
            try
            {
                if (IsAPMInsightInstalled)
                {
                    List<object> mappings = new List<object>();

                    APMInsightMonitor monitor = null;
                    foreach (WebServerManager.Model.ApplicationModel app in x86Apps)
                    {
                        monitor = GetMonitorForApp(app.FullPath);

                        if (monitor != null)
                        {
                            mappings.Add(new Hashtable { { APMConstants.MONITOR_SITE, app.Site }, { APMConstants.MONITOR_PATH, app.Path }, { APMConstants.MONITOR_NAME, monitor.Name }, { APMConstants.MONITOR_ID, monitor.InstanceID } });
                        }
                    }

                    if (mappings.Count > 0)
                    {
                        data.Add(APMConstants.MONITOR_MAPPINGS, mappings);
                    }
                }
            }
            catch (Exception)
            {
                // A failure drops any partial results, so callers see an empty dictionary instead
                // of an incomplete mapping list.
                data.Clear();
            }

            return data;
        }

        private void UpdateAppDetails()
        {
            if (IsIISCompatible())
            {
                // LoadSites must run before GetApplications reads the loaded sites; the manager is
                // disposed when the block ends.
                using (WebServerManager.IISManager manager = new WebServerManager.IISManager(null))
                {
                    manager.LoadSites();
                    List<WebServerManager.Model.ApplicationModel> apps = manager.GetApplications();

                    if (apps != null) x86Apps.AddRange(apps);
                }
            }
        }
        /// <summary>
        /// Any exception from the compatibility check counts as incompatible, which makes
        /// UpdateAppDetails load no applications and leaves ToJson with no mappings.
        /// </summary>
        private bool IsIISCompatible()
        {
            bool result = false;
            try
            {
                result = IISManager.IsIISCompatible();
            }
            catch (Exception)
            {
                result = false;
            }

            return result;
        }

        private void UpdateAPMStatus()
        {
            // The upgrade code alone decides whether the product counts as installed; the path is
            // fixed under the common application data folder either way.
            isAPMx86Installed = IsProductInstalled(APMConstants.PRODUCT_CODE);
            apmInsightPath = GetAppPath();
        }

        private string GetAppPath()
        {
            string path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            return Path.Combine(path, APMConstants.DOTNETAGENT);
        }

        private string GetConfigFile(string folderName)
        {
            return GetFile(folderName, APMConstants.CONFIG_FILENAME);
        }

        private string GetInfoFile(string folderName)
        {
            return GetFile(folderName, APMConstants.APMINSIGHT_INFOFILE);
        }

        /// <summary>
        /// Returns the first file matching fileName in folderName itself, without searching
        /// subfolders. It returns an empty string when folderName is empty, the folder is missing
        /// or the file is absent, so callers test for empty rather than null.
        /// </summary>
        private static string GetFile(string folderName, string fileName)
        {
            string result = string.Empty;

            if (string.IsNullOrEmpty(folderName)) return result;

            if (Directory.Exists(folderName))
            {
                string[] files = Directory.GetFiles(folderName, fileName);

                if (files != null && files.Length > 0)
                {
                    result = files[0];
                }
            }
            return result;

        }

        /// <summary>
        /// Scans only direct subfolders and skips the log folder by an exact, case-sensitive name
        /// match; folders missing either monitor file or failing to parse are left out, and a
        /// missing folder gives an empty list.
        /// </summary>
        private List<APMInsightMonitor> EnumerateMonitors(string folderName)
        {
            List<APMInsightMonitor> monitors = new List<APMInsightMonitor>();
            if (Directory.Exists(folderName))
            {
                string dirName;
                APMInsightMonitor monitor;
                string[] dirList = Directory.GetDirectories(folderName);
                foreach (string dir in dirList)
                {
                    dirName = Path.GetFileName(dir);
                    if (!dirName.Equals(APMConstants.LOG_DIR))
                    {
                        monitor = GetAPMMonitor(dir);

                        if (monitor != null)
                        {
                            monitors.Add(monitor);
                        }
                    }
                }
            }

            return monitors;
        }

        /// <summary>
        /// Both apminsight.conf and apminsight.net.info must be present in dir. The name comes from
        /// the first file, and the instance id and the shutdown and managed flags come from the
        /// second. Any read error yields null rather than a partial monitor.
        /// </summary>
        private APMInsightMonitor GetAPMMonitor(string dir)
        {
            APMInsightMonitor ret = null;

            string apmConfigFile = GetConfigFile(dir);
            string apmInfo = GetInfoFile(dir);

            if (string.IsNullOrEmpty(apmInfo) || string.IsNullOrEmpty(apmConfigFile))
            {
                return ret;
            }

            try
            {
                string name = GetAPMName(apmConfigFile);

                PropertyFileReader apmInfoReader = PropertyFileReader.ReadFromFile(apmInfo);

                string instanceId = apmInfoReader.GetStringProperty(APMConstants.INSTANCE_ID);
                bool isInstanceShutDown = apmInfoReader.GetBooleanProperty(APMConstants.INSTANCESHUTDOWN);
                bool isInstanceManaged = apmInfoReader.GetBooleanProperty(APMConstants.INSTANCE_MANAGED);

                ret = new APMInsightMonitor(name, instanceId, isInstanceManaged, isInstanceShutDown);
            }
            catch (Exception)
            {
                ret = null;
            }

            return ret;
        }

        /// <summary>
        /// Derives the expected monitor name from a path: trailing slashes are trimmed, then
        /// slashes and spaces become underscores. For example, "default web site/shop/" becomes
        /// "default web site/shop" and then "default_web_site_shop". A leading slash stays as an
        /// underscore, so "/shop" gives "_shop".
        /// </summary>
        private string GetDefaultAPMInsightName(string appPath)
        {
            if (string.IsNullOrEmpty(appPath)) return string.Empty;

            return appPath.TrimEnd(new char[] { '/' }).Replace("/", "_").Replace(" ", "_").Trim();
        }

        /// <summary>
        /// Reads the multimonitor flag from service.conf in the agent root; a missing file, a
        /// missing key and a read error all mean single-monitor mode.
        /// </summary>
        private bool IsMultiInstance(string dir)
        {
            bool result = false;

            string serviceConfigFile = GetFile(dir, APMConstants.SERVICE_CONF);

            if (string.IsNullOrEmpty(serviceConfigFile))
            {
                return false;
            }

            try
            {
                PropertyFileReader apmSettings = PropertyFileReader.ReadFromFile(serviceConfigFile);

                result = apmSettings.GetBooleanProperty(APMConstants.MULTI_MONITORS, false);
            }
            catch (Exception)
            {
                result = false;
            }

            return result;

        }

        /// <summary>
        /// Installer API lookup; GetMonitorForApp does not use it, only IsProductInstalled.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("msi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int MsiEnumRelatedProducts(string upgradeCode, int dwReserved, int index, [System.Runtime.InteropServices.Out] System.Text.StringBuilder valueBuf);


        private bool IsProductInstalled(string upgradeCode)
        {
            System.Text.StringBuilder sb = new StringBuilder(512);

            // Index 0 asks for the first product registered under the upgrade code; the buffer
            // receives that product code, which is not read.
            int error = MsiEnumRelatedProducts(upgradeCode, 0, 0, sb);

            // Success means an entry exists at index 0; any other return code counts as not
            // installed.
            return (error == ErrorConstants.ERROR_SUCCESS);
        }

        /// <summary>
        /// Returns the application.name property, or an empty string when the file is missing,
        /// unreadable or lacks the key; a monitor can still be created with that empty name.
        /// </summary>
        private string GetAPMName(string apmConfigFile)
        {
            if (string.IsNullOrEmpty(apmConfigFile)) return string.Empty;

            if (!File.Exists(apmConfigFile))
            {
                return string.Empty;
            }

            string apmName = string.Empty;
            try
            {
                PropertyFileReader apmConfigReader = PropertyFileReader.ReadFromFile(apmConfigFile);
                apmName = apmConfigReader.GetStringProperty(APMConstants.APPLICATION_NAME, string.Empty);
            }
            catch (Exception)
            {
                apmName = string.Empty;
            }

            return apmName;

        }

        /// <summary>
        /// Filtering applies only when appfilter.conf exists and sets use.app.filters. In that case
        /// include.app.names is parsed as a JSON object whose keys are app paths and whose values
        /// are monitor names. Keys are lowercased, so two keys differing only in case end up as one
        /// entry, with the later one winning.
        /// </summary>
        private void UpdateAppFilterDict(string apmInsightPath)
        {
            if (string.IsNullOrEmpty(apmInsightPath)) return;

            string appFilterFile = GetFile(apmInsightPath, APMConstants.APPFILTER_CONF);

            if (string.IsNullOrEmpty(appFilterFile)) return;

            try
            {
                PropertyFileReader appFilter = PropertyFileReader.ReadFromFile(appFilterFile);

                this.isAppFilterEnabled = appFilter.GetBooleanProperty(APMConstants.USE_APP_FILTER, false);

                if (this.isAppFilterEnabled)
                {
                    string apps = appFilter.GetStringProperty(APMConstants.MONITORED_APP_NAMES);

                    System.Collections.Hashtable appObj = JSONAdaptor.JSONFormatter.Instance.ToObject(apps) as System.Collections.Hashtable;

                    foreach (string key in appObj.Keys)
                    {
                        this.appFilterDict[key.ToLower()] = Convert.ToString(appObj[key]);
                    }
                }
            }
            catch (Exception)
            {
                // The dictionary is emptied but the enabled flag keeps any value already read, so
                // with filtering on, no application then finds a monitor.
                this.appFilterDict.Clear();
            }
        }

        /// <summary>
        /// Resolves a monitor in four cases. In multi-monitor mode with the filter, it finds the
        /// monitor named by the filter for the path. Without the filter, it matches the name from
        /// GetDefaultAPMInsightName. In single-monitor mode it returns the first non-null monitor,
        /// and with filtering on it does so only for listed paths. Names compare ignoring case.
        /// </summary>
        private APMInsightMonitor GetMonitorForApp(string iisAppPath)
        {
            APMInsightMonitor ret = null;

            // Lowercased so it matches the lowercased filter keys and feeds
            // GetDefaultAPMInsightName in lower case.
            iisAppPath = iisAppPath.ToLower();

            // Only paths present in the gathered application list are resolved; any other path
            // gives null.
            if (!string.IsNullOrEmpty(iisAppPath) && this.x86Apps != null && this.x86Apps.Exists(p => string.Equals(p.FullPath, iisAppPath, StringComparison.OrdinalIgnoreCase)))
            {
                if (this.x86MultiMonitor.HasValue && this.x86MultiMonitor.GetValueOrDefault())
                {
                    if (this.isAppFilterEnabled)
                    {
                        ret = this.appFilterDict.ContainsKey(iisAppPath) ? this.apmX86Monitors.Find(p => string.Equals(p.Name, this.appFilterDict[iisAppPath], StringComparison.OrdinalIgnoreCase)) : null;
                    }
                    else
                    {
                        ret = this.apmX86Monitors.Find(p => string.Equals(p.Name, GetDefaultAPMInsightName(iisAppPath), StringComparison.OrdinalIgnoreCase));
                    }
                }
                else
                {
                    if (this.isAppFilterEnabled)
                    {
                        ret = this.appFilterDict.ContainsKey(iisAppPath) ? this.apmX86Monitors.Find(p => p != null) : null;
                    }
                    else
                    {
                        ret = this.apmX86Monitors.Find(p => p != null);
                    }
                }
            }

            return ret;
        }

    }
}
