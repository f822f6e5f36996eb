/*
 * Keeps the per-instance plugin details table (Global.pluginDetails) in memory and in a UTF-16
 * JSON file, loads plugin config files and re-encrypts their values, decides when plugins must be
 * registered again, schedules polled plugins and ends process trees. ReadPluginDetails fills the
 * table and migrates old entries. AddPluginDetails and SetPlugiDetailsElement then change it, and
 * WriteToPluginDetails merges host values from Global.pluginConfig (filled by ReadConfFile) before
 * saving it. Entries are keyed by the plugin name alone, or by "plugin-instance" when the instance
 * name differs. CheckPluginForRegister compares folder and file times with the
 * Global.pluginDirLastChange watermark. ReadPluginAction polls a request folder for instance
 * deletions.
 */
using System;
using System.Collections;
using System.Text;
using System.Collections.Generic;
using JSONAdaptor;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Management;
using System.Threading;
using System.Xml.Serialization;

namespace PelveVik.Utils
{
    internal static class Util
    {
        /// <summary>
        /// Held around reading and writing the details file, around the migration pass and by
        /// ReschedulePlugin. Code that adds or removes table entries locks the Global.pluginDetails
        /// object instead, so the two locks guard different things. Monitor locks are reentrant, so
        /// a thread holding this one can reach ReadPluginDetails again without blocking.
        /// </summary>
        public static object detailsLock = new Object();
        /// <summary>
        /// Held while plugin .cfg/.json files are read or written and while an instance is removed
        /// from the cached config, in ReadConfFile and DeletePluginWithInstance.
        /// </summary>
        private static object configLock = new Object();
        /// <summary>
        /// Replaces Global.pluginDetails with the contents of the details file, or with an empty
        /// table when the file is absent, and then runs the migration pass. register is only
        /// forwarded to the log calls. Any exception is logged and leaves the table as far as it
        /// got.
        /// </summary>
        internal static void ReadPluginDetails(bool register = false)
        {
            try
            {
                string pluginDetails = null;
                lock (detailsLock)
                {
                if (File.Exists(Global.pluginDetailsPath))
                {
                    // Read as UTF-16 because WriteToPluginDetails writes with Encoding.Unicode.
                    // The two must stay in step or the JSON will not convert.
                    pluginDetails = File.ReadAllText(Global.pluginDetailsPath, Encoding.Unicode);
                    Global.log.PrintText("PluginDetails   " + pluginDetails, register);
                    // The `as` cast leaves Global.pluginDetails null when the text does not
                    // convert to a Hashtable. ReconstructPluginDetails then returns at once, and
                    // the next GetPlugiDetailsElement call tries to read the file again.
                    Global.pluginDetails = JSONFormatter.Instance.ToObject(pluginDetails) as Hashtable;
                }
                else
                {
                        Global.pluginDetails = new Hashtable();
                    Global.log.PrintText("ReadPluginDetails :: Details file not found :: " + Global.pluginDetailsPath);
                }
                }
                // Called after the lock block ends. ReconstructPluginDetails takes detailsLock on
                // its own.
                ReconstructPluginDetails(register);
            }
            catch (Exception e)
            {
                Global.log.PrintText("Util ReadPluginDetails " + e.ToString(), register);
            }
        }

        /// <summary>
        /// Moves old-form entries, which carry "pluginName" but no "plugin_name", to the current
        /// form, in which "plugin_name" holds the plugin and "instance_name" holds the instance.
        /// Each is rekeyed by plugin name or "plugin-instance". The table is saved and the
        /// inventory flag set only when at least one new key went in. Entries already in the
        /// current form are left alone, so running the pass twice changes nothing the second time.
        /// </summary>
        internal static void ReconstructPluginDetails(bool register = false)
        {
            try
            {
                bool toWrite = false;
                string name;
                string displayName;
                string displayNameFull;
                ArrayList removeKeys = new ArrayList();
                Hashtable tempHash = new Hashtable();
                Global.log.PrintText("ReconstructPluginDetails :: start");
                // With no table, or an empty one, there is nothing to migrate and nothing is
                // written.
                if (Global.pluginDetails == null || Global.pluginDetails.Count <= 0)
                {
                    Global.log.PrintText("ReconstructPluginDetails :: No valid plugin Details present", register);
                    return;
                }
                lock (detailsLock) {
                Global.log.PrintText("ReconstructPluginDetails :: start with lock");
                foreach (string key in Global.pluginDetails.Keys)
                {
                    Hashtable reConstructedHash = new Hashtable();
                    Hashtable detailset = Global.pluginDetails[key] as Hashtable;
                    // Only tables that have pluginName and lack plugin_name qualify. A non-table
                    // value gives null from the cast and is skipped.
                    if (detailset != null && !detailset.ContainsKey("plugin_name") && detailset.ContainsKey("pluginName"))
                    {
                        displayName = key;
                        name = detailset["pluginName"].ToString();
                        // Example: key "web" with pluginName "apache" gives a new entry
                        // "apache-web" holding plugin_name "apache", instance_name "web" and every
                        // other old field except pluginName.
                        if (displayName != name)
                        {
                            reConstructedHash.Add("plugin_name", name);
                            reConstructedHash.Add("instance_name", displayName);
                            foreach (string hashKey in detailset.Keys)
                            {
                                if (hashKey != "pluginName")
                                {
                                    reConstructedHash.Add(hashKey, detailset[hashKey]);
                                }
                            }
                            displayNameFull = name + "-" + displayName;
                            tempHash.Add(displayNameFull, reConstructedHash);
                            // Keys are collected and removed after the loop, because changing a
                            // Hashtable while enumerating its Keys throws
                            // InvalidOperationException.
                            removeKeys.Add(key);
                        }
                        else
                        {
                            // Here the key equals the plugin name, as in key "apache" with
                            // pluginName "apache". The entry keeps the key "apache" and gains
                            // plugin_name but no instance_name.
                            reConstructedHash.Add("plugin_name", name);
                            foreach (string hashKey in detailset.Keys)
                            {
                                if (hashKey != "pluginName")
                                {
                                    reConstructedHash.Add(hashKey, detailset[hashKey]);
                                }
                            }
                            tempHash.Add(name, reConstructedHash);
                            removeKeys.Add(key);
                        }
                    }
                }
                // Removal runs before the adds, so an entry whose key stays the same is replaced
                // by its migrated form.
                foreach (string key in removeKeys)
                {
                    Global.pluginDetails.Remove(key);
                }
                foreach (string key in tempHash.Keys)
                {
                    // A migrated key that already exists in the table, for example a current-form
                    // "apache-web" next to an old "web", is not added. The old entry was still
                    // removed above.
                    if (!Global.pluginDetails.ContainsKey(key))
                    {
                            toWrite = true;
                        Global.log.PrintText("ReconstructPluginDetails :: " + key);
                        Global.pluginDetails.Add(key, tempHash[key]);
                    }
                }
                }
                Global.log.PrintText("ReconstructPluginDetails :: " + toWrite);
                // toWrite is true only when an add happened. It then saves the file and sets
                // SendPluginInventory to TRUE in the agent registry key.
                if (toWrite)
                {
                    WriteToPluginDetails();
                    RegistryUtil.WriteReg(Global.monAgentKeyPath, "SendPluginInventory", "TRUE");
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("Util ReconstructPluginDetails " + e.ToString(), register);
            }
        }

        /// <summary>
        /// Returns one field of one instance entry as a string. The file is read first if the table
        /// was never loaded. A missing instance, a missing field or any exception gives
        /// String.Empty, never null, so callers can call Equals on the result directly.
        /// </summary>
        internal static string GetPlugiDetailsElement(string name, string key, bool register = false)
        {
            try
            {
                if (Global.pluginDetails == null)
                {
                    ReadPluginDetails();
                }
                if (Global.pluginDetails != null)
                {
                    string returnString = null;
                    // The Hashtable indexer returns null for an absent key, so an unknown name
                    // becomes a null table and falls through to the empty result.
                    Hashtable pluginDetails = Global.pluginDetails[name] as Hashtable;
                    if (pluginDetails != null && pluginDetails.ContainsKey(key))
                    {
                        // Fields are not all strings (AddPluginDetails stores timeout as an int),
                        // so every value goes through ToString.
                        returnString = pluginDetails[key].ToString();
                        Global.log.PrintDebugText("GetPlugiDetailsElement Monitor Name:" + name + "   " + key + ":" + returnString, register);
                        return returnString;
                    }
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("Util GetPlugiDetailsElement " + e.ToString(), register);
            }
            return String.Empty;
        }

        /// <summary>
        /// Lighter variant used by CheckPluginForRegister. It does not load the file and does not
        /// check the field key. A missing field makes ToString throw on null, which is caught and
        /// logged, and the result is String.Empty. An unknown instance name returns String.Empty
        /// without logging.
        /// </summary>
        internal static string GetPlugiDetailsElementReg(string name, string key)
        {
            try
            {
                Hashtable pluginDetails = Global.pluginDetails[name] as Hashtable;
                if (pluginDetails != null)
                {
                    return pluginDetails[key].ToString();
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("Util GetPlugiDetailsElementReg " + e.ToString(), true);
            }
            return string.Empty;
        }

        /// <summary>
        /// Sets or adds one field of an existing instance entry and saves the file unless toWrite
        /// is false. If name has no entry, nothing changes and nothing is logged, so entries must
        /// first be created by AddPluginDetails or by loading the file.
        /// </summary>
        internal static void SetPlugiDetailsElement(string name, string key, string value, bool register = false, bool toWrite = true)
        {
            try
            {
                // Line breaks and tabs are stripped, both real and backslash-escaped, before the
                // value goes in.
                value = RemoveNewLine(value);
                Hashtable pluginDetails = Global.pluginDetails[name] as Hashtable;
                if (pluginDetails != null)
                {
                    if (pluginDetails.ContainsKey(key))
                    {
                        pluginDetails[key] = value;
                    }
                    else
                    {
                        pluginDetails.Add(key, value);
                    }
                    // The entry was already changed in place. This stores the same object back
                    // under the table lock.
                    lock (Global.pluginDetails)
                    {
                    Global.pluginDetails[name] = pluginDetails;
                    }
                    Global.log.PrintDebugText("SetPlugiDetailsElement Monitor Name:" + name + "    " + key + ":" + value, register);
                    // AddHostToDetails passes false. A save from there would call back into
                    // AddHostToDetails and never end.
                    if (toWrite)
                    {
                        WriteToPluginDetails(register);
                    }
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("Util SetPlugiDetailsElement " + e.ToString(), register);
            }
        }

        /// <summary>
        /// Saves the whole details table to the details file as JSON. A null or empty table is not
        /// written, so the file keeps its last non-empty content. Exceptions are logged, not
        /// thrown.
        /// </summary>
        internal static void WriteToPluginDetails(bool register = false)
        {
            string pluginDetails = String.Empty;
            try
            {
                if (Global.pluginDetails != null && Global.pluginDetails.Count > 0)
                {
                    // Host values from the loaded plugin configs are copied into the entries
                    // first, so each save carries the current hosts.
                    AddHostToDetails();
                    lock (Global.pluginDetails)
                    {
                        // Serialized under the table lock, the same lock AddPluginDetails and
                        // UpdatePluginDetails use for adds and removals.
                        pluginDetails = JSONFormatter.Instance.ToJSON(Global.pluginDetails);
                    }
                    Global.log.PrintDebugText("PluginDetails   " + pluginDetails, register);
                    // The folder is created on first save, so a fresh install needs no setup.
                    if (!Directory.Exists(Path.GetDirectoryName(Global.pluginDetailsPath)))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(Global.pluginDetailsPath));
                    }
                    lock (detailsLock)
                    {
                        // Encoding.Unicode writes UTF-16 with a byte order mark. ReadPluginDetails
                        // reads it back with the same encoding.
                        File.WriteAllText(Global.pluginDetailsPath, pluginDetails, Encoding.Unicode);
                    }
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("Util WriteToPluginDetails " + e.ToString(), register);
            }
        }

        /// <summary>
        /// Copies every configured instance's "host" setting into its details entry without saving,
        /// since WriteToPluginDetails saves right after. Global.pluginConfig maps a plugin name to
        /// a table of instance name to settings table. Instances without a host, and instances with
        /// no details entry, are skipped by the checks here and in SetPlugiDetailsElement.
        /// </summary>
        internal static void AddHostToDetails()
        {
            try
            {
                if (Global.pluginConfig != null)
                {
                    string monitorName, displayName;
                    foreach (var configKey in Global.pluginConfig.Keys)
                    {
                        monitorName = (string)configKey;
                        Hashtable instanceTable = Global.pluginConfig[configKey] as Hashtable;
                        foreach (string instanceKey in instanceTable.Keys)
                        {
                            Hashtable finalHash = instanceTable[instanceKey] as Hashtable;
                            if (finalHash != null && finalHash.ContainsKey("host"))
                            {
                                displayName = monitorName;
                                // Builds the same key as AddPluginDetails: plugin "mysql" with
                                // instance "mysql" maps to "mysql", and with instance "db1" to
                                // "mysql-db1".
                                if (monitorName != instanceKey)
                                {
                                    displayName = monitorName + "-" + instanceKey;
                                }
                                // toWrite false keeps SetPlugiDetailsElement from saving, which
                                // would re-enter this method through WriteToPluginDetails.
                                SetPlugiDetailsElement(displayName, "host", finalHash["host"] as string, false, false);
                            }
                        }
                    }
                }
            }
            catch(Exception e)
            {
                Global.log.PrintText("AddHostToDetails " + e.ToString());
            }
        }

        /// <summary>
        /// Writes one result JSON for a monitor to a new, uniquely named file in the plugin data
        /// folder. Empty or null JSON is logged and not written.
        /// </summary>
        internal static void WriteToFile(string monitorName, string jsonStr)
        {
            try
            {
                // The name is generated before the empty check, so the monitor's counter in
                // Global.pluginFiles advances even when nothing is written.
                string fileName = GetFileName(monitorName);

                if (!string.IsNullOrEmpty(jsonStr))
                {
                    if (!Directory.Exists(Global.pluginDataDir))
                    {
                        Directory.CreateDirectory(Global.pluginDataDir);
                    }
                    // UnicodeEncoding(false, false) is little-endian UTF-16 without a byte order
                    // mark, unlike the details file.
                    File.WriteAllText(fileName, jsonStr, new UnicodeEncoding(false, false));
                    Global.log.PrintText("Util writeToFile Successfully written to " + fileName);
                    Global.log.PrintDebugText("Util writeToFile " + jsonStr);
                }
                else {
                    Global.log.PrintText("Util writeToFile Json is empty");
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("Util writeToFile......" + e.ToString());
            }
        }

        /// <summary>
        /// Writes a monitor's JSON to a fixed file named after the monitor in pluginRegDir,
        /// replacing any earlier one. CheckPluginForRegister treats the presence of this file as a
        /// reason not to request registration again.
        /// </summary>
        internal static void WriteToFileReg(string monitorName, string jsonStr)
        {
            try
            {
                string fileName = GetFileNameReg(monitorName);

                if (!string.IsNullOrEmpty(jsonStr))
                {
                    if (!Directory.Exists(Global.pluginRegDir))
                    {
                        Directory.CreateDirectory(Global.pluginRegDir);
                    }

                    if (File.Exists(fileName))
                    {
                        File.Delete(fileName);
                    }

                    File.WriteAllText(fileName, jsonStr, new UnicodeEncoding(false, false));
                    Global.log.PrintText("Util writeToFileReg Successfully written to " + fileName, true);
                    Global.log.PrintDebugText("Util writeToFileReg " + jsonStr, true);
                }
                else
                {
                    Global.log.PrintText("Util writeToFileReg Json is empty", true);
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("Util writeToFileReg......" + e.ToString(), true);
            }
        }

        /// <summary>
        /// Creates a fresh entry for a newly found plugin instance, with status "2" and pluginkey
        /// "NULL", which mark it as unregistered. dirName is the plugin folder and instanceName is
        /// the instance name. The entry is added to the table but not written to disk.
        /// </summary>
        internal static void AddPluginDetails(string dirName, string instanceName, bool register = false)
        {
            // Two guards apply. This one tests the raw instance name as a key. The one before the
            // add tests the display key, so an existing entry under the display key is never
            // overwritten.
            try
            {
                if (!Global.pluginDetails.ContainsKey(instanceName))
                {
                    string pluginDisplayName = dirName;
                    // When the details file is missing or zero length, the in-memory table is
                    // replaced by an empty one before the new entry goes in. The table then holds
                    // only entries added since.
                    if (!File.Exists(Global.pluginDetailsPath))
                    {
                        Global.pluginDetails = new Hashtable();
                    }
                    else
                    {
                        FileInfo fileinfo = new FileInfo(Global.pluginDetailsPath);
                        if (fileinfo.Length <= 0)
                        {
                            Global.pluginDetails = new Hashtable();             
                        }
                    }
                    // A new instance starts unregistered: pluginkey "NULL" and status "2", the
                    // values CheckPluginForRegister looks for.
                    Hashtable detailHash = new Hashtable();
                    detailHash.Add("pluginkey", "NULL");
                    detailHash.Add("status","2");
                    detailHash.Add("JsonCount", "0");
                    detailHash.Add("version", "1");
                    detailHash.Add("displayname", "");
                    detailHash.Add("heartbeat", "True");
                    detailHash.Add("plugin_name", dirName);
                    // Example: folder "apache" with instance "web" is stored under "apache-web"
                    // with instance_name "web". Folder "apache" with instance "apache" is stored
                    // under "apache" without instance_name.
                    if (dirName != instanceName)
                    {
                        pluginDisplayName = dirName + "-" + instanceName;
                        detailHash.Add("instance_name", instanceName);
                    }
                    // timeout is stored as the int from Global.scripttimeout, while dcinterval is
                    // stored as a string. Readers convert through ToString.
                    detailHash.Add("timeout", Global.scripttimeout);
                    detailHash.Add("dcinterval", Global.pollInterval.ToString());
                    if (!Global.pluginDetails.ContainsKey(pluginDisplayName))
                    {
                        lock (Global.pluginDetails)
                        {
                        Global.pluginDetails.Add(pluginDisplayName, detailHash);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("Util AddPluginDetails....." + e.ToString(), register);
            }
        }

        internal static void AddPluginDetails(string dirName, string instanceName, string error, bool register = false)
        {
            // Same as the other overload, with the failure text stored as error_msg. An entry with
            // error_msg is not counted as pending by CheckPluginForRegister.
            try
            {
                if (!Global.pluginDetails.ContainsKey(instanceName))
                {
                    string pluginDisplayName = dirName;

                    // Only a missing file resets the table here. Unlike the other overload, a
                    // zero-length file does not.
                    if (!File.Exists(Global.pluginDetailsPath))
                    {
                        Global.pluginDetails = new Hashtable();
                    }
                    Hashtable detailHash = new Hashtable();
                    detailHash.Add("pluginkey", "NULL");
                    detailHash.Add("status", "2");
                    detailHash.Add("JsonCount", "0");
                    detailHash.Add("version", "1");
                    detailHash.Add("displayname", "");
                    detailHash.Add("heartbeat", "True");
                    detailHash.Add("error_msg", error);
                    detailHash.Add("plugin_name", dirName);
                    if (dirName != instanceName)
                    {
                        pluginDisplayName = dirName + "-" + instanceName;
                        detailHash.Add("instance_name", instanceName);
                    }
                    detailHash.Add("timeout", Global.scripttimeout);
                    detailHash.Add("dcinterval", Global.pollInterval.ToString());
                    if (!Global.pluginDetails.ContainsKey(pluginDisplayName))
                    {
                        lock (Global.pluginDetails)
                        {
                        Global.pluginDetails.Add(pluginDisplayName, detailHash);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("Util AddPluginDetails err....." + e.ToString(), register);
            }
        }

        /// <summary>
        /// Kills only the given process, not its children. Failures such as the process exiting
        /// between the check and the kill are logged with their message only.
        /// </summary>
        internal static void KillProcess(Process process)
        {
            try
            {
                if (!process.HasExited)
                {
                    process.Kill();
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("Util KillProcess....." + e.Message);
            }
        }

        /// <summary>
        /// Kills the process and all its descendants, starting with the deepest. The root call
        /// passes 0 as the expected parent, which turns off the parent check for the root process
        /// only. With killCurrentProcess false the method does nothing.
        /// </summary>
        internal static void KillProcessTree(Process process, bool killCurrentProcess = true)
        {
            try
            {
                if (!process.HasExited)
                {
                    if (killCurrentProcess)
                    {
                        KillProcessAndChildren(process.Id,0);
                    }
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("Util KillProcessTree....." + e.Message);
            }
        }

        /// <summary>
        /// Sets the plugin limits and timeouts from the plugin info JSON file, using defaults for
        /// absent keys. Without the file, maxplugins, maxthreads and both timeouts get fixed values
        /// and disablePlugin keeps whatever it held.
        /// </summary>
        internal static void ReadPluginInfo()
        {
            try
            {
                if (File.Exists(Global.pluginInfoPath))
                {
                    string plugininfo = File.ReadAllText(Global.pluginInfoPath, Encoding.Unicode);
                    Global.log.PrintText("PluginInfo   " + plugininfo);
                    Hashtable info = JSONFormatter.Instance.ToObject(plugininfo) as Hashtable;
                    if (info["maxplugins"] != null)
                    {
                        Global.maxplugins = 5000;
                    }
                    else
                    {
                        Global.maxplugins = 5000;
                    }
                    // Convert.ToInt32 throws on a non-numeric value. The catch below then logs it,
                    // and the settings after this point keep their earlier values.
                    if (info["dlltimeout"] != null)
                    {
                        Global.dlltimeout = Convert.ToInt32(info["dlltimeout"]);
                    }
                    else
                    {
                        Global.dlltimeout = 30;
                    }
                    // scripttimeout is in seconds. GetPythonPath multiplies it by 1000 for
                    // WaitForExit.
                    if (info["scripttimeout"] != null)
                    {
                        Global.scripttimeout = Convert.ToInt32(info["scripttimeout"]);
                    }
                    else
                    {
                        Global.scripttimeout = 30;
                    }
                    // Stored as its text, with "NO" when the key is absent.
                    if (info["DisablePlugin"] != null)
                    {
                        Global.disablePlugin = info["DisablePlugin"].ToString();
                    }
                    else
                    {
                        Global.disablePlugin = "NO";
                    }
                }
                else
                {
                    // No info file: 50 plugins, 5 threads and 30-second timeouts.
                    Global.maxplugins = 50;
                    Global.maxthreads = 5;
                    Global.dlltimeout = 30;
                    Global.scripttimeout = 30;
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("Util ReadPluginInfo " + e.ToString());
            }
        }

        /// <summary>
        /// Removes one field from an instance entry and saves the file. Nothing happens when the
        /// instance or the field is absent.
        /// </summary>
        internal static void RemovePlugiDetailsElement(string name, string key, bool register = false)
        {
            try
            {
                Hashtable pluginDetails = Global.pluginDetails[name] as Hashtable;
                if (pluginDetails != null && pluginDetails.ContainsKey(key))
                {
                    pluginDetails.Remove(key);
                    Global.pluginDetails[name] = pluginDetails;
                    Global.log.PrintText("RemovePlugiDetailsElement Monitor Name:" + name + "    " + key, register);
                    WriteToPluginDetails(register);
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("Util SetPlugiDetailsElement " + e.ToString(), register);
            }
        }

        /// <summary>
        /// Builds "&lt;pluginDataDir&gt;Plugin_&lt;pluginkey&gt;_&lt;epoch
        /// ms&gt;_&lt;counter&gt;.txt" and advances the monitor's counter. Example: pluginkey
        /// "abc", time 1000 and counter 7 give "Plugin_abc_1000_7.txt", and the counter becomes 8.
        /// An instance with no pluginkey gives "Plugin__1000_7.txt".
        /// </summary>
        private static string GetFileName(string monitorName)
        {
            string pluginFile = String.Empty;
            try
            {
                pluginFile = Global.pluginDataDir + "Plugin_" + GetPlugiDetailsElement(monitorName, "pluginkey") + "_" + GetCurrentTimeinMillis() + "_" + Global.pluginFiles[monitorName] + ".txt";
                // The counter runs 0 to 2500 and then wraps. The name with 2500 is used, then the
                // counter goes back to 0, so names differ even within one millisecond until the
                // counter comes round again.
                if (Global.pluginFiles[monitorName] == 2500)
                {
                    Global.pluginFiles[monitorName] = 0;
                }
                else
                {
                    Global.pluginFiles[monitorName]++;
                }
                Global.log.PrintDebugText("Util GetFileName FileName is " + pluginFile);
            }
            catch (Exception e)
            {
                Global.log.PrintText("Util GetFileName " + e.ToString());
            }
            return pluginFile;
        }


        /// <summary>
        /// Milliseconds since 1970-01-01 UTC, shifted by Global.timeDiff, the offset that
        /// UpdateTimeDiff loads. With timeDiff 0 it is the plain local clock value.
        /// </summary>
        internal static long GetCurrentTimeinMillis()
        {
            long epochMs = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds; 
            try { 
                return epochMs + Global.timeDiff; 
            } 
            catch (Exception e) { 
                Global.log.PrintText("GetCurrentTimeinMillis :: " + e.Message); 
            } 
            return epochMs; 
        }

        /// <summary>
        /// Loads the stored clock offset from the PreviousTimeDiff registry value. An absent value
        /// leaves Global.timeDiff unchanged. A non-numeric one throws in Convert.ToInt64, is logged
        /// and also leaves it unchanged.
        /// </summary>
        internal static void UpdateTimeDiff() { 
            try { 
                string timeDiff = RegistryUtil.ReadReg(Global.monAgentKeyPath, "PreviousTimeDiff"); 
                if(timeDiff != null) { 
                    Global.timeDiff = Convert.ToInt64(timeDiff); 
                } 
            } 
            catch (Exception e) { 
                Global.log.PrintText("UpdateTimeDiff :: " + e.Message); 
            } 
        }

        /// <summary>
        /// Thread count from the PluginMaxthread registry value, or 5 when it is absent. A
        /// non-numeric value is logged and leaves maxthreads unchanged.
        /// </summary>
        internal static void GetMaxThread()
        {
            try
            {
                string maxThread = RegistryUtil.ReadReg(Global.monAgentKeyPath, "PluginMaxthread");
                if (maxThread != null)
                {
                    Global.maxthreads = Convert.ToInt32(maxThread);
                }
                else
                {
                    Global.maxthreads = 5;
                }
            }
            catch (Exception exception)
            {
                Global.log.PrintText("GetMaxThread :: " + exception.Message);
            }
        }
        
        /// <summary>
        /// Plain "&lt;pluginRegDir&gt;&lt;monitorName&gt;.txt", with no counter or time.
        /// CheckPluginForRegister builds the same path to test for the file.
        /// </summary>
        private static string GetFileNameReg(string monitorName)
        {
            string pluginFile = String.Empty;
            try
            {
                pluginFile = Global.pluginRegDir + monitorName + ".txt";
                Global.log.PrintDebugText("Util GetFileNameReg FileName is " + pluginFile, true);
            }
            catch (Exception e)
            {
                Global.log.PrintText("Util GetFileNameReg " + e.ToString());
            }
            return pluginFile;
        }

        /// <summary>
        /// Asks WMI (Win32_Process) for the parent id of one process. It returns 0 when the query
        /// returns no row, as when the process has already exited. Only the first row is read.
        /// </summary>
        private static int GetParentProcessId(int processId)
        {
            int parentProcessId = 0;
            using (var searcher = new ManagementObjectSearcher("SELECT ParentProcessId FROM Win32_Process WHERE ProcessId = " + processId))
            using (ManagementObjectCollection results = searcher.Get())
            {
                foreach (ManagementObject mo in results)
                {
                    parentProcessId = Convert.ToInt32(mo["ParentProcessId"]);
                    break;
                }
            }
            return parentProcessId;
        }

        /// <summary>
        /// Depth-first kill: every child found through WMI is handled by a recursive call before
        /// pid itself, so the leaves die first. ppid is the parent the caller found pid under, or 0
        /// for the root. Failures for one process are logged, and its siblings are still processed.
        /// </summary>
        private static void KillProcessAndChildren(int pid, int ppid)
        {
            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select * From Win32_Process Where ParentProcessID=" + pid);
                ManagementObjectCollection moc = searcher.Get();
                int processId;
                int parentProcessId;
                foreach (ManagementObject mo in moc)
                {
                    processId = Convert.ToInt32(mo["ProcessID"]);
                    Global.log.PrintText("KillProcessAndChildren :: " + mo["Name"] + "  :: " + mo["ProcessID"]);
                    // Ids of 10 or lower and wininit.exe are neither recursed into nor killed, and
                    // neither is anything below them.
                    if (processId > 10 && (mo["Name"] as string) != "wininit.exe")
                    {
                        KillProcessAndChildren(processId, pid);
                    }
                    else {
                        Global.log.PrintText("KillProcessAndChildren :: skipping process " + processId + " ---- " + mo["Name"]);
                    }
                }
                try
                {
                    // pid is killed only when it is the root (ppid 0) or its parent is still ppid.
                    // When the parent lookup returns 0 or another id, the process is left running.
                    parentProcessId = GetParentProcessId(pid);
                    Global.log.PrintText("KillProcessAndChildren :: GetParentProcessId :: " + parentProcessId + " ppid:: " + ppid);
                    if (ppid == 0 || parentProcessId == ppid)
                    {
                        // GetProcessById throws ArgumentException when pid is no longer running.
                        // The inner catch logs it, and the outer call continues.
                        Process proc = Process.GetProcessById(pid);
                        // Process names listed in Constants.AgentConstants.systemProcess are never
                        // killed, even when they match.
                        if (!Constants.AgentConstants.systemProcess.Contains(proc.ProcessName))
                        {
                            Global.log.PrintText("KillProcessAndChildren " + proc.ProcessName + " " + proc.Id);
                            proc.Kill();
                        }
                    }
                }
                catch (Exception e)
                {

                    Global.log.PrintText("KillProcessAndChildren.... " + e.Message);
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("Util KillProcessAndChildren.... " + e.ToString());
            }
        }

        /// <summary>
        /// Kills every descendant of pid but not pid itself. Each child is handled as a root (ppid
        /// 0), so no parent check applies to the direct children.
        /// </summary>
        private static void KillProcessChildren(int pid)
        {
            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select * From Win32_Process Where ParentProcessID=" + pid);
                ManagementObjectCollection moc = searcher.Get();
                foreach (ManagementObject mo in moc)
                {
                    KillProcessAndChildren(Convert.ToInt32(mo["ProcessID"]),0);
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("KillProcessChildren.... " + e.ToString());
            }
        }

        /// <summary>
        /// Drops details entries whose plugin folder no longer exists under pluginfileDir, then
        /// saves the table and sets SendPluginInventory when anything was dropped.
        /// </summary>
        internal static void UpdatePluginDetails()
        {
            try
            {
                Global.log.PrintText("In UpdatePluginDetails...", true);
                ArrayList removeKey = new ArrayList();
                ICollection plugins = Global.pluginDetails.Keys;
                foreach (string pluginKey in plugins)
                {
                    string directoryName = GetPlugiDetailsElement(pluginKey, "plugin_name");
                    // An entry without plugin_name gives an empty name. The check then tests
                    // pluginfileDir itself, which exists, so such entries are kept.
                    if (!Directory.Exists(Global.pluginfileDir + directoryName))
                    {
                        // Removal is deferred, because the Keys collection cannot be changed while
                        // it is being enumerated.
                        removeKey.Add(pluginKey);
                    }
                }
                if (removeKey.Count > 0)
                {
                    foreach (String removePluginKey in removeKey)
                    {
                        lock (Global.pluginDetails)
                        {
                        Global.pluginDetails.Remove(removePluginKey);
                        }
                    }
                    WriteToPluginDetails(true);
                    RegistryUtil.WriteReg(Global.monAgentKeyPath, "SendPluginInventory", "TRUE");
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("UpdatePluginDetails.... " + e.ToString());
            }
        }

        /// <summary>
        /// Decides whether a registration pass is needed, checking in order: the reload flag, a
        /// missing details file, a newer plugin folder time, per-folder config and file times, the
        /// folder count against the entry count, and unregistered entries. The first hit returns
        /// true. Hits based on a time move the watermark Global.pluginDirLastChange forward, so the
        /// same change is not reported twice.
        /// </summary>
        internal static Boolean CheckPluginForRegister()
        {
            Global.log.PrintText("CheckPluginForRegister :: Started", true);
            int folderCount = 0;
            string pluginReload = RegistryUtil.ReadReg(Global.monAgentKeyPath, "isPluginReload");
            // A one-shot request: the registry flag is set back to FALSE before returning, so only
            // the next call sees it.
            if (!string.IsNullOrEmpty(pluginReload) && pluginReload.Equals("TRUE"))
            {
                RegistryUtil.WriteReg(Global.monAgentKeyPath, "isPluginReload", "FALSE");
                Global.pluginDirLastChange = DateTime.Now;
                Global.log.PrintText("CheckPluginForRegister :: PluginReload", true);
                return true;
            }
            if (!File.Exists(Global.pluginDetailsPath))
            {
                Global.pluginDirLastChange = DateTime.Now;
                Global.log.PrintText("CheckPluginForRegister :: Detail File Missing", true);
                return true;
            }
            // The top folder's write time changes when a plugin folder is added or removed. Stale
            // entries are pruned here before the pass.
            if (Global.pluginDirLastChange < Directory.GetLastWriteTime(Global.pluginfileDir))
            {
                Global.pluginDirLastChange = Directory.GetLastWriteTime(Global.pluginfileDir);
                UpdatePluginDetails();
                Global.log.PrintText("CheckPluginForRegister :: Plugin Directory time change ", true);
                return true;
            }
            string[] dirs = Directory.GetDirectories(Global.pluginfileDir);
            foreach (string dir in dirs)
            {
                try
                {
                    string dirName = Path.GetFileName(dir);
                    // PluginDetails and PluginsReference are not plugin folders and are handled in
                    // the else branch or skipped.
                    if (!dirName.Equals("PluginDetails") && !dirName.Equals("PluginsReference"))
                    {
                        // A folder is examined when it holds "<name>.json" or "<name>.cfg", or
                        // when it is not yet in pluginFiles and its entry's status is neither "5"
                        // nor "3". A missing entry gives String.Empty, which matches neither.
                        if (File.Exists(dir + "\\" + dirName + ".json") || File.Exists(dir + "\\" + dirName + ".cfg") || (!Global.pluginFiles.ContainsKey(dirName) && !GetPlugiDetailsElementReg(dirName, "status").Equals("5") && !GetPlugiDetailsElementReg(dirName, "status").Equals("3")))
                        {
                            // DateTime.MinValue means no pass has run since start-up, so the first
                            // qualifying folder always triggers one.
                            if (Global.pluginDirLastChange == DateTime.MinValue)
                            {
                                Global.pluginDirLastChange = DateTime.Now;
                                Global.log.PrintText("CheckPluginForRegister :: Instance :: First Plugin", true);
                                return true;
                            }
                            // The watermark is raised to the folder's time first, without
                            // returning. A file below then triggers only when it is newer than
                            // both the old watermark and its folder.
                            if (Global.pluginDirLastChange < Directory.GetLastWriteTime(dir))
                            {
                                Global.pluginDirLastChange = Directory.GetLastWriteTime(dir);
                            }
                            // Only files named after the folder, any extension, such as
                            // apache\apache.ps1 or apache\apache.cfg, are compared.
                            string[] files = Directory.GetFiles(dir, dirName + ".*");
                            if (files.Length > 0)
                            {
                                foreach (string file in files)
                                {
                                    if (Global.pluginDirLastChange < File.GetLastWriteTime(file))
                                    {
                                        Global.pluginDirLastChange = File.GetLastWriteTime(file);
                                        Global.log.PrintText("CheckPluginForRegister :: Instance :: Time Change :: " + file, true);
                                        return true;
                                    }
                                }
                            }
                        }
                        // Expected entry count: one per configured instance, or 1 for a folder
                        // without loaded config. A folder whose config lists 3 instances adds 3.
                        if (Global.pluginConfig.ContainsKey(dirName))
                        {
                            folderCount += (Global.pluginConfig[dirName] as Hashtable).Count;
                        }
                        else
                        {
                            folderCount++;
                        }
                    }
                    else
                    {
                        // A change inside the PluginDetails folder, or the first pass after
                        // start-up, also triggers registration.
                        if (dirName.Equals("PluginDetails"))
                        {
                            if (Global.pluginDirLastChange == DateTime.MinValue)
                            {
                                Global.pluginDirLastChange = DateTime.Now;
                                Global.log.PrintText("CheckPluginForRegister :: Instance :: PluginDetails Restart", true);
                                return true;
                            }
                            if (Global.pluginDirLastChange < Directory.GetLastWriteTime(dir))
                            {
                                Global.pluginDirLastChange = Directory.GetLastWriteTime(dir);
                                Global.log.PrintText("CheckPluginForRegister :: Instance :: PluginDetails time change", true);
                                return true;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Global.log.PrintText("Util CheckPluginForRegister......" + e.ToString(), true);
                }
            }
            Global.log.PrintText("CheckPluginForRegister :: pluginfolderCount :: " + folderCount + "  Global.pluginDetails.Count :: " + (Global.pluginDetails == null ? 0 : Global.pluginDetails.Count), true);
            // Fewer entries than expected instances means some instance has no entry yet. Example:
            // 2 entries against 3 configured instances returns true.
            if (Global.pluginDetails != null && Global.pluginDetails.Count < folderCount)
            {
                Global.log.PrintText("CheckPluginForRegister :: Plugin Folder Count is high", true);
                return true;
            }
            if (Global.pluginDetails != null)
            {
                foreach (string displayName in Global.pluginDetails.Keys)
                {
                    // Pending means status "2" or pluginkey "NULL", the state AddPluginDetails
                    // creates. Such an entry triggers a pass only when it has no error_msg and no
                    // reg output file exists for it yet.
                    if (GetPlugiDetailsElement(displayName, "status").Equals("2") || GetPlugiDetailsElement(displayName, "pluginkey") == null || GetPlugiDetailsElement(displayName, "pluginkey").Equals("NULL"))
                    {
                        string error_msg = GetPlugiDetailsElement(displayName, "error_msg");
                        if (string.IsNullOrEmpty(error_msg))
                        {
                            string regFileName = Global.pluginRegDir + displayName + ".txt";
                            if (!File.Exists(regFileName))
                            {
                                Global.log.PrintText("CheckPluginForRegister :: Key null entry without error message", true);
                                return true;
                            }
                            else
                            {
                                Global.log.PrintText("CheckPluginForRegister :: Key null entry without error message but file exists", true);
                            }
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Copies a Hashtable into a Dictionary, converting nested Hashtables recursively. Other
        /// values, lists included, are copied as they are. A null value makes GetType throw, and
        /// the catch returns the keys added up to that point.
        /// </summary>
        internal static Dictionary<string, object> HashToDictionary(Hashtable dataHash)
        {
            Dictionary<string, object> values = new Dictionary<string, object>();
            try
            {
                foreach (string key in dataHash.Keys)
                {
                    // Only the exact type Hashtable is converted. A subclass would be copied
                    // unchanged.
                    if (dataHash[key].GetType() == typeof(Hashtable))
                    {
                        values.Add(key, HashToDictionary(dataHash[key] as Hashtable));
                    }
                    else {
                        values.Add(key, dataHash[key]);
                    }
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("HashToDictionary - failed......" + e.ToString(), true);
            }
            return values;
        }

        /// <summary>
        /// Loads a plugin's config file into Global.pluginConfig with decrypted values, and
        /// rewrites the file when values need encrypting or converting. configPath has no
        /// extension: ".cfg" wins when present, else ".json". The top-level section
        /// global_configurations goes to Global.pluginGlobalConfig. Every other table-valued
        /// section is one instance. Its keys_to_encrypt list, when present, picks which keys are
        /// kept encrypted, and with no list every key is.
        /// </summary>
        internal static void ReadConfFile(String pluginName, String configPath)
        {
            Dictionary<string, object> instanceHash = null;
            Dictionary<string, object> plainTextHash = null;
            Hashtable instanceEncHash = null;
            Hashtable globalConfigHash = null;
            Hashtable sectionEncHash = null;
            ArrayList encKeys = null;
            Boolean toWrite = false;
            Boolean isJson = false;
            Boolean withEncKeys = false;
            String pluginJson = String.Empty;
            Dictionary<string, object> allData = null;
            try
            {
                if (File.Exists(configPath + ".cfg"))
                {
                    configPath += ".cfg";
                    isJson = false;
                }
                else
                {
                    configPath += ".json";
                    isJson = true;
                }
                if (File.Exists(configPath))
                {
                    if (isJson)
                    {
                        lock (configLock)
                        {
                        pluginJson = File.ReadAllText(configPath);
                        }
                        Global.log.PrintDebugText("ReadConfFile  " + configPath, true);
                        if (!string.IsNullOrEmpty(pluginJson))
                        {
                            // The cached config is serialized again and compared with the file
                            // text. An exact match returns early without parsing, rewriting or
                            // touching the cache.
                            if (Global.pluginConfig.ContainsKey(pluginName))
                            {
                                var configObj = Global.pluginConfig[pluginName] as Hashtable;
                                if (configObj != null)
                                {
                                    string currentJson = JSONFormatter.Instance.ToJSON(configObj);
                                    if (currentJson == pluginJson)
                                    {
                        return;
                    }
                }
                }
                            var fileData = JSONFormatter.Instance.ToObject(pluginJson) as Hashtable;
                            if(fileData != null)
                            {
                                allData = HashToDictionary(fileData);
                            }
                }
                    }
                    else
                    {
                        lock (configLock)
                        {
                        allData = ConfigParser.ConfigToHashTable(configPath);
                        }
                        Global.log.PrintDebugText("ReadConfFile  " + configPath);
                    }
                    if (allData != null)
                    {
                        sectionEncHash = new Hashtable();
                        plainTextHash = new Dictionary<string, object>();
                        foreach (string instanceName in allData.Keys)
                        {
                            // Only table-valued sections are kept. Scalar top-level values are
                            // left out of both the cache and any rewritten file.
                            if (allData[instanceName].GetType() == typeof(Hashtable) || allData[instanceName].GetType() == typeof(Dictionary<string, object>))
                            {
                                if (instanceName == "global_configurations")
                                {
                                    globalConfigHash = new Hashtable();
                                    instanceHash = new Dictionary<string, object>();
                                    Dictionary<string, object> instanceData = allData[instanceName] as Dictionary<string, object>;
                                    foreach (string sectionKey in instanceData.Keys)
                                    {
                                        // Global settings are stored as strings, both in
                                        // pluginGlobalConfig and in the copy written back to the
                                        // file.
                                        AddOrReplaceHashValue(globalConfigHash, sectionKey, instanceData[sectionKey].ToString(), instanceName);
                                        AddOrReplaceDicValue(instanceHash, sectionKey, instanceData[sectionKey].ToString(), instanceName);
                                    }
                                    Global.pluginGlobalConfig[pluginName] = globalConfigHash;
                                }
                                else
                                {
                                    // The list applies only when the global section came earlier
                                    // in allData's enumeration. Sections before it are handled as
                                    // if there were no list.
                                    if (globalConfigHash != null && globalConfigHash.ContainsKey("keys_to_encrypt"))
                                    {
                                        encKeys = new ArrayList();
                                        string[] keysToEncrypt = globalConfigHash["keys_to_encrypt"].ToString().Split(',');
                                        foreach (string key in keysToEncrypt)
                                        {
                                            encKeys.Add(key);
                                        }
                                    }
                                    instanceEncHash = new Hashtable();
                                    instanceHash = new Dictionary<string, object>();
                                    Dictionary<string, object> instanceData = allData[instanceName] as Dictionary<string, object>;
                                    foreach (string key in instanceData.Keys)
                                    {
                                        // withEncKeys becomes true when a list exists and the
                                        // key's base name, with "encrypted_" or "encrypted."
                                        // removed, is not on it. True means the key stays in plain
                                        // text.
                                        if (encKeys != null && encKeys.Count > 0)
                                        {
                                            string newKey = key;
                                            if(key.StartsWith("encrypted_"))
                                            {
                                                newKey = key.Replace("encrypted_", "");
                                            }
                                            else if(key.StartsWith("encrypted."))
                                            {
                                                newKey = key.Replace("encrypted.", "");
                                            }
                                            if (!encKeys.Contains(newKey))
                                            {
                                                withEncKeys = true;
                                            }
                                        }
                                        // Plain key. When it should be encrypted, the file copy
                                        // becomes "encrypted.<key>" and toWrite is set. If
                                        // encryption returns empty, the plain value is kept.
                                        // Example: with keys_to_encrypt "password", {user:u,
                                        // password:p} is written as user:u and
                                        // encrypted.password:<cipher>.
                                        if (!key.StartsWith("encrypted_") && !key.StartsWith("encrypted."))
                                        {
                                            if (!withEncKeys) 
                                            {
                                                toWrite = true;
                                                String encVal = AES.Encrypt(instanceData[key] as String, Global.seckey, "SHA256");
                                                if (!String.IsNullOrEmpty(encVal))
                                                {
                                                    AddOrReplaceDicValue(instanceHash, "encrypted." + key, encVal, instanceName);
                                                }
                                                else
                                                {
                                                    AddOrReplaceDicValue(instanceHash, key, instanceData[key].ToString(), instanceName);
                                                }
                                            }
                                            else {
                                                AddOrReplaceDicValue(instanceHash, key, instanceData[key].ToString(), instanceName);
                                            }
                                            // The cached instance table always holds the plain
                                            // value under the base key, whatever the file ends up
                                            // holding.
                                            AddOrReplaceHashValue(instanceEncHash, key, instanceData[key].ToString(), instanceName);
                                        }
                                        else if (key.StartsWith("encrypted_"))
                                        {
                                            // Older "encrypted_" keys are decrypted with the "MD5"
                                            // mode. The value is then encrypted again with
                                            // "SHA256" under "encrypted.<key>", or kept plain when
                                            // it is not listed, so this form is replaced on the
                                            // next write. If decryption returns empty, the key is
                                            // kept unchanged and nothing goes into the cache.
                                            toWrite = true;
                                            AddOrReplaceDicValue(instanceHash, key, instanceData[key],instanceName);
                                            string decryptedVal = AES.Decrypt(instanceData[key] as String, Global.seckey,"MD5");
                                            if (!String.IsNullOrEmpty(decryptedVal))
                                            {
                                                string newKey = key.Replace("encrypted_", "");
                                                if (!withEncKeys)
                                                {
                                                    string encVal = AES.Encrypt(decryptedVal, Global.seckey, "SHA256");
                                                    if (!String.IsNullOrEmpty(encVal))
                                                    {
                                                        if (instanceHash.ContainsKey(key))
                                                        {
                                                            instanceHash.Remove(key);
                                                        }
                                                        AddOrReplaceDicValue(instanceHash, "encrypted." + newKey, encVal, instanceName);
                                                    }
                                                    else
                                                    {
                                                        AddOrReplaceDicValue(instanceHash, newKey, decryptedVal, instanceName);
                                                    }
                                                }
                                                else
                                                {
                                                    AddOrReplaceDicValue(instanceHash, newKey, decryptedVal, instanceName);
                                                }
                                                AddOrReplaceHashValue(instanceEncHash, newKey, decryptedVal, instanceName);
                                            }
                                            else {
                                                AddOrReplaceDicValue(instanceHash, key, instanceData[key].ToString(), instanceName);
                                            }
                                        }
                                        else {
                                            // A current "encrypted." key is left as it is when
                                            // listed. When the list no longer names it, it is
                                            // decrypted into plain "<key>" and the file is
                                            // rewritten.
                                            string decryptedVal = AES.Decrypt(instanceData[key] as String, Global.seckey, "SHA256");
                                            string newKey = key.Replace("encrypted.", "");
                                            if (!withEncKeys)
                                            {
                                                AddOrReplaceDicValue(instanceHash, key, instanceData[key],instanceName);
                                            }
                                            else {
                                                toWrite = true;
                                                AddOrReplaceDicValue(instanceHash, newKey, decryptedVal, instanceName);
                                            }
                                            AddOrReplaceHashValue(instanceEncHash, newKey, decryptedVal, instanceName);
                                        }
                                        // Reset for every key, because the flag only holds the
                                        // decision for the key just handled.
                                        withEncKeys = false;
                                    }
                                    // The decrypted instance table goes into the section table
                                    // under its instance name. This table becomes the plugin's
                                    // Global.pluginConfig entry.
                                    AddOrReplaceHashValue(sectionEncHash, instanceName, instanceEncHash, instanceName);
                                }
                                AddOrReplaceDicValue(plainTextHash, instanceName, instanceHash, instanceName);
                            }
                        }
                        Global.log.PrintDebugText("ReadConfFile :: loaded " + configPath);
                        // The file form, with encrypted values, as JSON. For a .json config this
                        // exact text is written back.
                        Global.pluginEncConfig = JSONFormatter.Instance.ToJSON(plainTextHash);
                        if (toWrite || !Global.pluginConfig.ContainsKey(pluginName))
                        {
                            Global.pluginConfig[pluginName] = sectionEncHash;
                    }
                        // When anything changed, the file is rewritten in its own format: JSON
                        // text for .json, ConfigParser output for .cfg.
                        if (toWrite)
                            {
                                lock (configLock){
                                    if(isJson){
                                        File.WriteAllText(configPath, Global.pluginEncConfig);
                                    } else {
                                        ConfigParser.HashTableToconfig(plainTextHash, configPath);
                                    }
                                }
                            }
                        }
                        else
                        {
                        Global.log.PrintText("ReadConfFile :: empty tempHash");
                    }
                    }
                }
            catch (Exception e)
            {
                Global.log.PrintText("Util ReadConfFile......" + e.ToString(), true);
            }
        }

        /// <summary>
        /// Builds the command-line argument text for one plugin run from its instance settings.
        /// With agentpython the whole table is passed as one JSON string. Otherwise each pair
        /// becomes " &lt;prefix&gt;&lt;key&gt;&lt;sep&gt;&lt;value&gt;" in the script type's
        /// syntax. A null table or empty extension gives String.Empty.
        /// </summary>
        internal static String CreateArgStr(Hashtable argHash, String extension, Boolean agentpython)
        {
            String argString = String.Empty;
            String prefix = String.Empty;
            String separator = String.Empty;
            String newLine = String.Empty;
            String valqoute = String.Empty;
            String keyqoute = String.Empty;
            try
            {
                if (argHash != null && !String.IsNullOrEmpty(extension))
                {
                    if (agentpython == true)
                    {
                        return JSONFormatter.Instance.ToJSON(argHash);
                    }
                    else
                    {
                        // Examples for {host: a}: .bat gives ` "host=a"`, .vbs gives ` /host:"a"`,
                        // .py/.pyw gives ` --host="a"`.
                        if (extension == ".bat")
                        {
                            prefix = "\"";
                            separator = "=";
                            valqoute = "";
                            newLine = "\"";
                        }
                        else if (extension == ".ps1")
                        {
                            prefix = "-";
                            separator = " ";
                            // .ps1 gives ` -host "a"` when output redirection or PowerShell 6+/7
                            // is in use, else ` -host 'a'`.
                            if (Global.isredirectoutput || Global.isredirectoutputconfig || Global.ps7Default || Global.powershell6andabove)
                                valqoute = "\"";
                            else
                                valqoute = "'";
                        }
                        else if (extension == ".dll")
                        {
                            // .dll gives ` "host":"a",`, a JSON-like pair. The comma follows every
                            // pair, the last one included.
                            prefix = "";
                            separator = ":";
                            valqoute = "\"";
                            keyqoute = "\"";
                            newLine = ",";
                        }
                        else if (extension == ".vbs")
                        {
                            prefix = "/";
                            separator = ":";
                            valqoute = "\"";
                        }
                        else if (extension.Equals(".py") || extension.Equals(".pyw"))
                        {
                            prefix = "--";
                            separator = "=";
                            valqoute = "\"";
                        }
                        foreach (string keyString in argHash.Keys)
                        {
                            // Values are inserted as they are, with no escaping of quotes or
                            // spaces inside them.
                            argString = argString + " " + prefix + keyqoute + keyString + keyqoute + separator + valqoute + argHash[keyString] + valqoute + newLine;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("Util CreateArgStr......" + e.ToString(), true);
            }
            return argString;
        }

        /// <summary>
        /// Takes the key text from conf.txt under the agent's script-output folder and deletes the
        /// file, so it can be read only once. When the file is absent, it sets PluginStatus to TRUE
        /// in the registry and returns String.Empty.
        /// </summary>
        internal static string GetPluginKey()
        {
            string plgkey = string.Empty;
            try
            {
                string confFile = Global.agentInstallDir + "monitoring\\conf\\script-output\\conf.txt";
                if (File.Exists(confFile))
                {
                    plgkey = File.ReadAllText(confFile);
                    File.Delete(confFile);
                }
                else
                {
                    RegistryUtil.WriteReg(Global.monAgentKeyPath, "PluginStatus", "TRUE");
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("Util GetPluginKey......" + e.ToString());
            }
            return plgkey;
        }

        /// <summary>
        /// Blocks the calling thread until a key arrives or the service stops, checking every 30
        /// seconds. It sleeps even after a successful read, so startup takes at least 30 s.
        /// </summary>
        public static void WaitForPluginKey()
        {
            while (string.IsNullOrEmpty(Global.seckey) && !Global.isagentstop)
            {
                Global.log.PrintText("Waiting for Plugin Init");
                Global.seckey = GetPluginKey();
                Thread.Sleep(30000);
            }
        }

        /// <summary>
        /// Adds one scheduler job per instance whose status is "0", using its dcinterval. An
        /// interval of 0 falls back to Global.pollInterval. The scheduler is created on first use
        /// and reused after.
        /// </summary>
        public static void SchedulePlugin()
        {
            try
            {
                Global.log.PrintText("SchedulePlugin :: Start");
                if (Global.pluginScheduler == null)
                {
                    Global.pluginScheduler = new Scheduler();
                }
                int pollInterval;
                foreach (string displayName in Global.pluginDetails.Keys)
                {
                    if (GetPlugiDetailsElement(displayName, "status").Equals("0"))
                    {
                        // Int32.Parse throws on an empty or non-numeric dcinterval. The catch then
                        // logs it, and the instances after it are not scheduled.
                        pollInterval = Int32.Parse(GetPlugiDetailsElement(displayName, "dcinterval"));
                        if (pollInterval == 0)
                        {
                            pollInterval = Convert.ToInt32(Global.pollInterval);
                        }
                        Global.pluginScheduler.CreateAndAddJob(displayName, pollInterval);
                    }
                }
                Global.log.PrintText("SchedulePlugin :: Sleep time - " + Global.pluginScheduler.timeSleep + " Reset Time - " + Global.pluginScheduler.resetTime);
                Global.log.PrintText("SchedulePlugin :: End");
            }
            catch (Exception e)
            {
                Global.log.PrintText("Util GetPluginKey......" + e.ToString());
            }
        }

        /// <summary>
        /// Clears every job and schedules again, holding detailsLock so the details file is not
        /// read or written in between. SchedulePlugin's calls on this thread can take the same lock
        /// again.
        /// </summary>
        public static void ReschedulePlugin()
        {
            lock (detailsLock)
            {
                Global.log.PrintText("ReschedulePlugin :: Start");
                if (Global.pluginScheduler != null)
                {
                    Global.pluginScheduler.ClearSchedule();
                }
                SchedulePlugin();
                Global.log.PrintText("ReschedulePlugin :: End");
            }
        }

        /// <summary>
        /// Returns "path" when python.exe runs and answers --version on stdout with nothing on
        /// stderr. Otherwise it returns the InstallPath read from the SOFTWARE\Python\PythonCore
        /// registry key, or String.Empty. An interpreter that prints its version to stderr
        /// therefore falls through to the registry lookup.
        /// </summary>
        internal static string GetPythonPath()
        {
            Global.log.PrintText("GetPythonPath");
            string pythonPath = string.Empty;
            try
            {
                Process pythonprocess = new Process();
                try
                {
                    
                    pythonprocess.StartInfo.FileName = "python.exe";
                    pythonprocess.StartInfo.Arguments = " --version";
                    pythonprocess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    // Runs in the directory part of Global.binPluginDir. The executable is looked
                    // up by name.
                    pythonprocess.StartInfo.WorkingDirectory = Path.GetDirectoryName(Global.binPluginDir);
                    pythonprocess.StartInfo.CreateNoWindow = true;
                    pythonprocess.StartInfo.UseShellExecute = false;
                    pythonprocess.StartInfo.RedirectStandardError = true;
                    pythonprocess.StartInfo.RedirectStandardOutput = true;
                    pythonprocess.Start();
                    Global.log.PrintText("GetPythonPath python Global.scripttimeout " + Global.scripttimeout);
                    // The wait is scripttimeout seconds. For example 30 becomes 30000 ms, after
                    // which the process is killed.
                    if (!pythonprocess.WaitForExit(Global.scripttimeout * 1000))
                    {
                        KillProcess(pythonprocess);
                    }
                    String aStdOut = pythonprocess.StandardOutput.ReadToEnd();
                    String aStdError = pythonprocess.StandardError.ReadToEnd();
                    if (aStdError.Length == 0 && aStdOut.Length > 0)
                    {
                        pythonPath = "path";
                        Global.log.PrintText("GetPythonPath python version " + aStdOut);
                    }
                    else
                    {
                        Global.log.PrintText("GetPythonPath Error On checking python path error  is " + aStdError);
                    }
                }
                catch(Exception e)
                {
                    Global.log.PrintText("Util GetPythonPath " + e.Message);
                }
                finally
                {
                    // Runs whether or not the check succeeded. KillProcessTree does nothing for a
                    // process that has already exited.
                    KillProcessTree(pythonprocess);
                    pythonprocess.Close();
                }
                if (pythonPath != "path")
                {
                    Global.log.PrintText("GetPythonPath From Registry");
                    pythonPath = RegistryUtil.ReadRegwithDoubleCheck(@"SOFTWARE\Python\PythonCore", "InstallPath", "");
                    if (!string.IsNullOrEmpty(pythonPath))
                    {
                        Global.log.PrintText("Init :: python path is " + pythonPath);
                    }
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("Util GetPythonPath......" + e.ToString());
            }
            return pythonPath;
        }

        /// <summary>
        /// Removes line breaks and tabs, both the escaped two-character forms such as backslash-n
        /// and the real control characters. Example: "a\\nb" and "a\nb" both become "ab". Null is
        /// returned as null.
        /// </summary>
        internal static String RemoveNewLine(String value)
        {
            try
            {
                if (value != null)
                {
                    value = value.Replace("\\n", string.Empty);
                    value = value.Replace("\\r", string.Empty);
                    value = value.Replace("\\t", string.Empty);
                    value = value.Replace("\n", string.Empty);
                    value = value.Replace("\r", string.Empty);
                    value = value.Replace("\t", string.Empty);
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("Util RemoveNewLine......" + e.ToString());
            }
            return value;
        }

        /// <summary>
        /// Polls the pluginconf folder under the agent install dir every 10 seconds until the agent
        /// stops. Each file is one JSON request: it is parsed, handled, deleted, and followed by a
        /// one-second pause. The folder is created again when missing.
        /// </summary>
        public static void ReadPluginAction()
        {
            Hashtable requestinfo = null;
            string requestInfoDir;
            string[] files;
            string fileToString;
            Global.log.PrintText("ReadPluginAction :: 1");
            requestInfoDir = Global.agentInstallDir + "monitoring\\conf\\pluginconf\\";
            while (!Global.isagentstop)
            {
                if (!Directory.Exists(requestInfoDir))
                {
                    Directory.CreateDirectory(requestInfoDir);
                }
                files = Directory.GetFiles(requestInfoDir);
                if (files.Length > 0)
                {
                    foreach (string file in files)
                    {
                        Global.log.PrintText("ReadPluginAction :: " + file);
                        fileToString = File.ReadAllText(file);
                        requestinfo = JSONFormatter.Instance.ToObject(fileToString) as Hashtable;
                        Global.log.PrintText("ReadPluginAction :: " + JSONFormatter.Instance.ToJSON(requestinfo));
                        ProcessRequest(requestinfo);
                        // Deleted after handling, so each request runs once. A request that does
                        // not parse gives null and is ignored by ProcessRequest.
                        File.Delete(file);
                        System.Threading.Thread.Sleep(1000);
                    }
                }
                System.Threading.Thread.Sleep(10000);//10 sec
            }
        }

        /// <summary>
        /// Dispatches on REQUEST_TYPE. Only DELETE_PLUGIN is handled, taking PLUGIN_NAME and
        /// INSTANCE_NAME from the request. Every other type is only logged.
        /// </summary>
        private static void ProcessRequest(Hashtable requestInfo)
        {
            String requestType = null;
            if (requestInfo != null)
            {
                requestType = requestInfo["REQUEST_TYPE"] as string;
                switch (requestType)
                {
                    case "DELETE_PLUGIN":
                        string instanceName = requestInfo["INSTANCE_NAME"] as string;
                        string pluginName = requestInfo["PLUGIN_NAME"] as string;
                        DeletePluginWithInstance(pluginName, instanceName);
                        break;
                    default:
                        Global.log.PrintText("ProcessRequest :: Unable to find the type");
                        break;
                }
            }
        }

        /// <summary>
        /// Removes one instance from the cached config and from the plugin's .cfg/.json file. With
        /// no instance name, the folder is deleted only when the plugin has exactly one configured
        /// instance, with all it holds.
        /// </summary>
        private static void DeletePluginWithInstance(String pluginName, String instanceName)
        {
            String pluginDir = null;
            String confFile = null;
            string confData = null;
            Boolean isJson = true;
            Hashtable pluginConfigHash;
            Dictionary<string, object> conf = null;
            if (pluginName != null)
            {
                Global.log.PrintText("DeletePluginWithInstance pluginName :: " + pluginName);
                // The config file sits in the plugin folder and is named after the plugin, for
                // example <pluginfileDir>\apache\apache with .cfg or .json added.
                pluginDir = Global.pluginfileDir + '\\' + pluginName;
                confFile = pluginDir + '\\' + pluginName;
                if (Global.pluginConfig != null && Global.pluginConfig.ContainsKey(pluginName))
                {
                    pluginConfigHash = Global.pluginConfig[pluginName] as Hashtable;
                    if (instanceName != null)
                    {
                        Global.log.PrintText("DeletePluginWithInstance instanceName :: " + instanceName);
                        // The cached config loses the instance first, and the file follows. Later
                        // scheduling and host copying no longer see it.
                        lock (configLock)
                        {
                        pluginConfigHash.Remove(instanceName);
                    }
                        // Same choice as ReadConfFile: .cfg when it exists, otherwise .json.
                        if (File.Exists(confFile + ".cfg"))
                        {
                            confFile = confFile + ".cfg";
                            isJson = false;
                        }
                        else
                        {
                            confFile = confFile + ".json";
                            isJson = true;
                        }
                        if (File.Exists(confFile))
                        {
                            if (isJson)
                            {
                                lock (configLock)
                                {
                                confData = File.ReadAllText(confFile);
                            }
                                Global.log.PrintText("DeletePluginWithInstance  " + confFile + "  " + confData);
                                Global.log.PrintDebugText("DeletePluginWithInstance  " + confFile + "  " + confData);
                                if (!string.IsNullOrEmpty(confData))
                                {
                                    Hashtable allJsonData = JSONFormatter.Instance.ToObject(confData) as Hashtable;
                                    if (allJsonData != null)
                                    {
                                        conf = HashToDictionary(allJsonData);
                                    }
                                }
                            }
                            else
                            {
                                lock (configLock)
                                {
                                conf = ConfigParser.ConfigToHashTable(confFile);
                            }
                            }
                            // The file is written back in its own format even when it had no such
                            // instance.
                            if (conf != null && conf.ContainsKey(instanceName))
                            {
                                conf.Remove(instanceName);
                            }
                            lock (configLock)
                            {
                            Global.log.PrintText("DeletePluginWithInstance configPath :: " + confFile);
                            Global.log.PrintText("DeletePluginWithInstance configPath :: " + JSONFormatter.Instance.ToJSON(conf));
                            if (isJson)
                            {
                                    File.WriteAllText(confFile, JSONFormatter.Instance.ToJSON(conf));
                            } else {
                                    ConfigParser.HashTableToconfig(conf, confFile);
                            }
                        }
                    }
                }
                    else if (pluginConfigHash.Count == 1)
                    {
                        // Recursive delete: the folder's scripts, configs and subfolders all go.
                        // Nothing here removes the matching details entries. UpdatePluginDetails
                        // drops them once the folder is gone.
                        Directory.Delete(pluginDir, true);
                    }
                }
            }
        }

        /// <summary>
        /// Sets a dictionary key whether or not it exists. A replacement is logged with the
        /// instance name, which is used only for that log line. Exceptions such as a null key are
        /// logged, not thrown.
        /// </summary>
        internal static void AddOrReplaceDicValue(Dictionary<string, object> dic, string key, object value,string intanceName)
        {
            try
            {
                if (dic.ContainsKey(key))
                {
                    dic[key] = value;
                    Global.log.PrintText("AddOrRplaceHashValue :: replaced value with key :: " + key + " for instance :: " + intanceName, true);
                }
                else
                {
                    dic.Add(key, value);
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("Util AddOrRplaceDicValue......" + e.ToString(), true);
            }
        }

        /// <summary>
        /// Hashtable version of AddOrReplaceDicValue, with the same behaviour.
        /// </summary>
        internal static void AddOrReplaceHashValue(Hashtable dic, string key, object value, string intanceName)
        {
            try
            {
                if (dic.ContainsKey(key))
                {
                    dic[key] = value;
                    Global.log.PrintText("AddOrRplaceHashValue :: replaced value with key :: " + key + " for instance :: " + intanceName, true);
                }
                else
                {
                    dic.Add(key, value);
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("Util AddOrRplaceHashValue......" + e.ToString(), true);
            }
        }

        /// <summary>
        /// Builds "&lt;pluginoutputDir&gt;Plugin_&lt;script name without extension&gt;_&lt;epoch
        /// ms&gt;[_&lt;instance&gt;]" with no extension added. Example: "C:\p\check.ps1", instance
        /// "db1" and time 123 give "Plugin_check_123_db1". A null path gives String.Empty.
        /// </summary>
        public static string GeneratePluginOutputFileName(string pluginpath, string instanceName)
        {
            string pluginfile = String.Empty;
            try
            {
                if (pluginpath != null)
                {
                    string pluginNameWithoutExtension = Path.GetFileNameWithoutExtension(pluginpath);
                    pluginfile = Global.pluginoutputDir + "Plugin_" + pluginNameWithoutExtension + "_" + GetCurrentTimeinMillis();
                    if (instanceName != null)
                    {
                        pluginfile = pluginfile + "_" + instanceName;
                    }
                    Global.log.PrintText("Util GeneratePluginOutputFileName FileName is " + pluginfile);
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("Util GeneratePluginOutputFileName " + e.ToString());
            }
            return pluginfile;
        }
    }
}
