using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Text;
using System.Xml;
using JSONAdaptor;
using Microsoft.Win32;

namespace GalreTix
{
    /// <summary>
    /// Helpers the apps share: registry, services, time, dictionaries, the ID info files in
    /// Global.binAppDir and child processes.
    /// </summary>
    internal class Util
    {
        /// <summary>
        /// The value under HKEY_LOCAL_MACHINE\key as text, or null when the key or value is missing.
        /// </summary>
        internal static string ReadReg(string key, string value, bool printLog = false)
        {
            string regValue = null;
            try
            {
                using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(key))
                {
                    if (regKey != null && regKey.GetValue(value) != null)
                    {
                        regValue = regKey.GetValue(value).ToString();
                    }
                }
                if (printLog && Global.log != null)
                {
                    Global.log.PrintText("Util :: ReadReg :: " + value + " - " + regValue, Global.NORMAL_LEVEL);
                }
            }
            catch (Exception e)
            {
                if (Global.log != null)
                {
                    Global.log.PrintText("Util :: ReadReg :: " + key + "\\" + value + " :: Exception - " + e.Message, Global.NORMAL_LEVEL);
                }
            }
            return regValue;
        }

        /// <summary>
        /// Returns 1 when running, 0 for any other state and -1 for an empty name or any error, such
        /// as a service that is not installed.
        /// </summary>
        internal static int IsServiceRunning(string serviceName)
        {
            int serviceStatus = -1;
            try
            {
                if (String.IsNullOrEmpty(serviceName))
                    return serviceStatus;

                using (ServiceController sc = new ServiceController(serviceName))
                {
                    serviceStatus = sc.Status.Equals(ServiceControllerStatus.Running) ? 1 : 0;
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("Util :: IsServiceRunning :: " + serviceName + " :: Exception - " + e.Message, Global.DEBUG_LEVEL);
            }
            return serviceStatus;
        }

        /// <summary>
        /// For each service name of servicesList, adds its IsServiceRunning state under the key it
        /// maps to.
        /// </summary>
        internal static void GetServicesStatus(Dictionary<string, string> servicesList, Dictionary<string, object> serviceStDic)
        {
            if (servicesList == null)
            {
                return;
            }
            foreach (KeyValuePair<string, string> service in servicesList)
            {
                serviceStDic[service.Value] = IsServiceRunning(service.Key);
            }
        }

        /// <summary>
        /// Unix epoch milliseconds in UTC, shifted by Global.timeDiff.
        /// </summary>
        internal static long GetCurrentMillis()
        {
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds + Global.timeDiff;
        }

        internal static long GetCurrentSeconds()
        {
            return GetCurrentMillis() / 1000;
        }

        /// <summary>
        /// Copies a Hashtable into a Dictionary, converting nested Hashtables too.
        /// </summary>
        internal static Dictionary<string, object> HashTableToDictionary(Hashtable dataHash)
        {
            Dictionary<string, object> values = new Dictionary<string, object>();
            if (dataHash == null)
            {
                return values;
            }
            foreach (DictionaryEntry entry in dataHash)
            {
                Hashtable child = entry.Value as Hashtable;
                values[entry.Key.ToString()] = (child != null) ? HashTableToDictionary(child) : entry.Value;
            }
            return values;
        }

        /// <summary>
        /// A new dictionary with the entries of the first and then the second, whose values win;
        /// either may be null.
        /// </summary>
        internal static Dictionary<string, object> MergeDictionaries(Dictionary<string, object> first, Dictionary<string, object> second)
        {
            Dictionary<string, object> merged = (first != null) ? new Dictionary<string, object>(first) : new Dictionary<string, object>();
            if (second != null)
            {
                foreach (KeyValuePair<string, object> pair in second)
                {
                    merged[pair.Key] = pair.Value;
                }
            }
            return merged;
        }

        /// <summary>
        /// A JSON object as a Dictionary (nested objects too, arrays as ArrayList); null when the
        /// text is no JSON object.
        /// </summary>
        internal static Dictionary<string, object> JSONStringToDictionary(string json)
        {
            Hashtable dataHash = JSONFormatter.Instance.ToObject(json) as Hashtable;
            return (dataHash != null) ? HashTableToDictionary(dataHash) : null;
        }

        /// <summary>
        /// The perfmon errors ("Err") of a PerformanceMonitorService export, or an empty string.
        /// </summary>
        internal static object GetPerfmonErrorFromPerfDic(Dictionary<string, object> perfDic)
        {
            object error;
            if (perfDic != null && perfDic.TryGetValue("Err", out error) && error != null)
            {
                return error;
            }
            return string.Empty;
        }

        /// <summary>
        /// Loads an XML file that ships beside the program; xdoc is null when it cannot be read.
        /// </summary>
        internal static void LoadXmlFile(ref XmlDocument xdoc, string fileName)
        {
            try
            {
                xdoc = new XmlDocument();
                xdoc.Load(Global.appExecutableDirectory + fileName);
            }
            catch (Exception e)
            {
                xdoc = null;
                Global.log.PrintText("Util :: LoadXmlFile :: " + fileName + " :: Exception - " + e.Message, Global.NORMAL_LEVEL);
            }
        }

        /// <summary>
        /// True when the file was written within the last given seconds.
        /// </summary>
        internal static bool IsFileUpdated(string filePath, int seconds)
        {
            return File.Exists(filePath) && (DateTime.Now - File.GetLastWriteTime(filePath)).TotalSeconds <= seconds;
        }

        /// <summary>
        /// An ID info file of Global.binAppDir (UTF-16 JSON object), or null when missing or invalid.
        /// </summary>
        internal static Hashtable ReadConfigFile(string fileName)
        {
            return ReadJSONFile(Global.binAppDir + fileName) as Hashtable;
        }

        /// <summary>
        /// A UTF-16 JSON file as JSONFormatter gives it, or null when missing or invalid.
        /// </summary>
        internal static object ReadJSONFile(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    return JSONFormatter.Instance.ToObject(File.ReadAllText(path, Encoding.Unicode));
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("Util :: ReadJSONFile :: " + path + " :: Exception - " + e.Message, Global.NORMAL_LEVEL);
            }
            return null;
        }

        /// <summary>
        /// The children of one kind (e.g. QUERY_MONITOR) that Databases.txt lists for an element, or
        /// null.
        /// </summary>
        internal static Hashtable GetDatabaseChildKeys(string appName, string elementName, string childType)
        {
            Hashtable app = (Global.DatabaseKeys != null) ? Global.DatabaseKeys[appName] as Hashtable : null;
            Hashtable element = (app != null) ? app[elementName] as Hashtable : null;
            return (element != null) ? element[childType] as Hashtable : null;
        }

        /// <summary>
        /// The children of dataDic that infoDic maps to an id, each given its "id", then the others
        /// while fewer than maxCount are kept.
        /// </summary>
        internal static Dictionary<string, object> FilterChildDataDic(Dictionary<string, object> dataDic, int maxCount, Dictionary<string, object> infoDic)
        {
            Dictionary<string, object> filtered = new Dictionary<string, object>();
            if (dataDic == null)
            {
                return null;
            }
            foreach (KeyValuePair<string, object> child in dataDic)
            {
                Dictionary<string, object> childData = child.Value as Dictionary<string, object>;
                if (infoDic != null && infoDic.ContainsKey(child.Key) && childData != null)
                {
                    childData["id"] = infoDic[child.Key];
                    filtered[child.Key] = childData;
                }
            }
            foreach (KeyValuePair<string, object> child in dataDic)
            {
                if (filtered.Count >= maxCount)
                {
                    break;
                }
                if (!filtered.ContainsKey(child.Key))
                {
                    filtered[child.Key] = child.Value;
                }
            }
            return filtered;
        }

        /// <summary>
        /// Sets "mid" from the ID info file, else from monKey; with mapChildIds the child groups the
        /// file lists get their ids through FilterChildDataDic.
        /// </summary>
        internal static void MapIds(string infoFile, Dictionary<string, object> dataDic, string monKey, bool mapChildIds)
        {
            Hashtable infoHash = ReadConfigFile(infoFile);
            dataDic["mid"] = (infoHash != null && infoHash["mid"] != null) ? infoHash["mid"] : monKey;
            if (!mapChildIds || infoHash == null)
            {
                return;
            }
            foreach (DictionaryEntry entry in infoHash)
            {
                string group = entry.Key.ToString();
                Hashtable ids = entry.Value as Hashtable;
                if (ids != null && dataDic.ContainsKey(group) && dataDic[group] is Dictionary<string, object>)
                {
                    dataDic[group] = FilterChildDataDic(dataDic[group] as Dictionary<string, object>, Global.appChildDataCount, HashTableToDictionary(ids));
                }
            }
        }

        /// <summary>
        /// The app element's POLLINTERVAL (seconds) of the app details file, else the agent's
        /// AppDCInterval, in milliseconds.
        /// </summary>
        internal static int GetPollInterval(string appName, string elementName)
        {
            int interval;
            if (!int.TryParse(DataCollection.GetJSONElementKey(appName, elementName, "POLLINTERVAL"), out interval) || interval <= 0)
            {
                interval = Global.pollInterval;
            }
            return interval * 1000;
        }

        /// <summary>
        /// Runs an executable with the given arguments and waits for it at most
        /// Global.scriptTimeout seconds; returns what it printed.
        /// </summary>
        internal static string InvokeExecutable(string exePath, string arguments)
        {
            string output = string.Empty;
            try
            {
                using (Process process = new Process())
                {
                    process.StartInfo.FileName = exePath;
                    process.StartInfo.Arguments = arguments;
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.CreateNoWindow = true;
                    process.StartInfo.RedirectStandardOutput = true;
                    process.Start();
                    System.Threading.Tasks.Task<string> reading = process.StandardOutput.ReadToEndAsync();
                    if (process.WaitForExit(Global.scriptTimeout * 1000))
                    {
                        output = reading.Result;
                        Global.log.PrintText("Util :: InvokeExecutable :: " + exePath + " :: exit code - " + process.ExitCode, Global.NORMAL_LEVEL);
                    }
                    else
                    {
                        process.Kill();
                        Global.log.PrintText("Util :: InvokeExecutable :: timeout - " + exePath, Global.NORMAL_LEVEL);
                    }
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("Util :: InvokeExecutable :: " + exePath + " :: Exception - " + e.Message, Global.NORMAL_LEVEL);
            }
            return output;
        }
    }
}
