using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using GalreTix.APPInterfaces;

namespace GalreTix
{
    /// <summary>
    /// The poll loop: keeps the app details file (configJSONObj), AppConfDetails.txt and
    /// Databases.txt loaded, creates and inits one IAPPMonitor per NAME the app details file lists,
    /// and calls CollectData and UpdateAppConfig on each app whose poll interval has passed.
    /// </summary>
    internal class DataCollection
    {
        internal static ArrayList configJSONObj = null;
        private static readonly object configLock = new object();

        private readonly Dictionary<string, IAPPMonitor> apps = new Dictionary<string, IAPPMonitor>();
        private readonly List<string> failedApps = new List<string>();
        private readonly Dictionary<string, DateTime> lastPollTime = new Dictionary<string, DateTime>();
        private static readonly Dictionary<string, DateTime> fileTimes = new Dictionary<string, DateTime>();
        private readonly ManualResetEvent stopEvent = new ManualResetEvent(false);

        /// <summary>
        /// The app class for a NAME of the app details file; null for a name with no class here.
        /// </summary>
        private static IAPPMonitor CreateApp(string appName)
        {
            switch (appName)
            {
                case "WINBACKUP":
                    return new Apps.WinBackup();
                case "ORACLE":
                    return new Apps.OracleMonitor();
                case "OFFICE365":
                    // the REST version watches the tenant of TENANTID; without one, the PowerShell version signs in
                    return string.IsNullOrEmpty(GetJSONElementKey("OFFICE365", "OFFICE365", "TENANTID")) ? (IAPPMonitor)new Model.Office365() : new Model.Office365Rest();
                case "SQLSERVER":
                    return new Apps.SQLMonitor();
                case "SQLINSIGHT":
                    return new Apps.SQLInsight();
                case "SQLAG":
                    return new Apps.SQLAG();
                default:
                    return null;
            }
        }

        /// <summary>
        /// Runs the poll cycles until StopDataCollection.
        /// </summary>
        internal void StartDataCollection()
        {
            Global.log.PrintText("DataCollection :: started", Global.NORMAL_LEVEL);
            while (!stopEvent.WaitOne(0))
            {
                try
                {
                    LoadConfiguration();
                    CreateApps();
                    PollApps();
                }
                catch (Exception e)
                {
                    Global.log.PrintText("DataCollection :: Exception - " + e.ToString(), Global.NORMAL_LEVEL);
                }
                Global.onStart = false;
                stopEvent.WaitOne(1000);
            }
            Global.log.PrintText("DataCollection :: stopped", Global.NORMAL_LEVEL);
        }

        internal void StopDataCollection()
        {
            stopEvent.Set();
        }

        /// <summary>
        /// (Re)reads each of the three files when it is new or was written since the last read; a
        /// changed app details file inits the running apps again, so they take its elements.
        /// </summary>
        private void LoadConfiguration()
        {
            bool appsChanged = IsChanged(Global.appDetailsFilePath);
            if (appsChanged)
            {
                configJSONObj = Util.ReadJSONFile(Global.appDetailsFilePath) as ArrayList;
                failedApps.Clear();
                Global.log.PrintText("DataCollection :: app details loaded - " + (configJSONObj == null ? 0 : configJSONObj.Count) + " apps", Global.NORMAL_LEVEL);
            }
            if (Global.AppConfiguration == null || IsChanged(Global.appConfigFilePath))
            {
                Global.AppConfiguration = Util.ReadJSONFile(Global.appConfigFilePath) as Hashtable;
            }
            if (Global.DatabaseKeys == null || IsChanged(Global.databasesFilePath))
            {
                Global.DatabaseKeys = Util.ReadJSONFile(Global.databasesFilePath) as Hashtable;
            }
            if (appsChanged)
            {
                foreach (string appName in new List<string>(apps.Keys))
                {
                    if (!apps[appName].Init())
                    {
                        apps.Remove(appName);
                        failedApps.Add(appName);
                        Global.log.PrintText("DataCollection :: " + appName + " Init failed", Global.NORMAL_LEVEL);
                    }
                }
            }
        }

        private static bool IsChanged(string path)
        {
            lock (configLock)
            {
                DateTime lastRead;
                DateTime writeTime = File.Exists(path) ? File.GetLastWriteTime(path) : DateTime.MinValue;
                bool changed = writeTime != DateTime.MinValue && (!fileTimes.TryGetValue(path, out lastRead) || lastRead != writeTime);
                fileTimes[path] = writeTime;
                return changed;
            }
        }

        /// <summary>
        /// Creates and inits the apps newly listed; one whose Init fails is tried again when the app
        /// details file changes.
        /// </summary>
        private void CreateApps()
        {
            ArrayList appList = configJSONObj;
            if (appList == null)
            {
                return;
            }
            foreach (object entry in appList)
            {
                Hashtable appHash = entry as Hashtable;
                string appName = (appHash != null) ? appHash["NAME"] as string : null;
                if (string.IsNullOrEmpty(appName) || apps.ContainsKey(appName) || failedApps.Contains(appName))
                {
                    continue;
                }
                IAPPMonitor app = CreateApp(appName);
                if (app == null)
                {
                    failedApps.Add(appName);
                    Global.log.PrintText("DataCollection :: no monitor for " + appName, Global.NORMAL_LEVEL);
                    continue;
                }
                app.monitorType = appName;
                if (app.Init())
                {
                    apps.Add(appName, app);
                    Global.log.PrintText("DataCollection :: " + appName + " initialised", Global.NORMAL_LEVEL);
                }
                else
                {
                    failedApps.Add(appName);
                    Global.log.PrintText("DataCollection :: " + appName + " Init failed", Global.NORMAL_LEVEL);
                }
            }
        }

        /// <summary>
        /// Polls each app whose AppPollInterval (milliseconds; apps without one use the agent's
        /// AppDCInterval) has passed since its last poll.
        /// </summary>
        private void PollApps()
        {
            foreach (KeyValuePair<string, IAPPMonitor> app in apps)
            {
                if (stopEvent.WaitOne(0))
                {
                    return;
                }
                DateTime lastTime;
                lastPollTime.TryGetValue(app.Key, out lastTime);
                PropertyInfo intervalProperty = app.Value.GetType().GetProperty("AppPollInterval");
                int interval = (intervalProperty != null) ? (int)intervalProperty.GetValue(app.Value) : 0;
                if (interval <= 0)
                {
                    interval = Global.waitInterval;
                }
                if (lastTime != DateTime.MinValue && (DateTime.Now - lastTime).TotalMilliseconds < interval)
                {
                    continue;
                }
                Global.dctime = DateTime.Now;
                lastPollTime[app.Key] = Global.dctime;
                PropertyInfo timeProperty = app.Value.GetType().GetProperty("lastAppDCTime");
                if (timeProperty != null)
                {
                    timeProperty.SetValue(app.Value, Global.dctime);
                }
                Global.log.PrintHeader("DataCollection :: polling " + app.Key, Global.NORMAL_LEVEL);
                app.Value.CollectData();
                app.Value.UpdateAppConfig();
            }
        }

        /// <summary>
        /// A key of one element of the app details file as text; empty when the app, the element
        /// or the key is missing.
        /// </summary>
        internal static string GetJSONElementKey(string appName, string elementName, string key)
        {
            Hashtable element = FindElement(appName, elementName);
            return (element != null && element[key] != null) ? element[key].ToString() : string.Empty;
        }

        /// <summary>
        /// Sets a key of one element and writes the app details file back.
        /// </summary>
        internal static void SetJSONElementKey(string appName, string elementName, string key, string value)
        {
            lock (configLock)
            {
                Hashtable element = FindElement(appName, elementName);
                if (element == null)
                {
                    Global.log.PrintText("DataCollection :: SetJSONElementKey :: no element " + appName + "/" + elementName, Global.NORMAL_LEVEL);
                    return;
                }
                element[key] = value;
                try
                {
                    File.WriteAllText(Global.appDetailsFilePath, JSONAdaptor.JSONFormatter.Instance.ToJSON(configJSONObj), Encoding.Unicode);
                    IsChanged(Global.appDetailsFilePath); // the service's own write is no change
                }
                catch (Exception e)
                {
                    Global.log.PrintText("DataCollection :: SetJSONElementKey :: Exception - " + e.Message, Global.NORMAL_LEVEL);
                }
            }
        }

        private static Hashtable FindElement(string appName, string elementName)
        {
            ArrayList appList = configJSONObj;
            if (appList == null)
            {
                return null;
            }
            foreach (object entry in appList)
            {
                Hashtable appHash = entry as Hashtable;
                if (appHash == null || !appName.Equals(appHash["NAME"] as string) || !(appHash["Elements"] is ArrayList))
                {
                    continue;
                }
                foreach (object item in (ArrayList)appHash["Elements"])
                {
                    Hashtable element = item as Hashtable;
                    if (element != null && elementName.Equals(element["ELEMENTNAME"] as string))
                    {
                        return element;
                    }
                }
            }
            return null;
        }
    }
}
