/*
 * Monitors the database instances listed under the "ORACLE" entry of the app-details JSON file by
 * launching an external executable for each instance and each kind of collection. Init loads the
 * instance names, builds one App per instance and sets the library path and poll interval;
 * CollectData and the worker index into instances and oracleApp, so Init must succeed first.
 * CollectData splits instance indexes into groups once, caches them in static instancesList and
 * passes them with this monitor to SQLUtil.ScheduleAndCollect. CollectDataSpecificInstance builds
 * a parameter table per instance and sends it to the executable as Base64-encoded JSON, tracking
 * threads with Interlocked counters.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.ServiceProcess;
using DotNetAgent.Util;
using GalreTix.APPInterfaces;
using GalreTix.Utils;

namespace GalreTix.Apps
{
    /// <summary>
    /// Class to handle Oracle related monitoring activities
    /// </summary>
    class OracleMonitor : IAPPMonitor
    {

        /// <summary>
        /// One App per entry in instances, at the same index; static, so all OracleMonitor objects
        /// share it, and each Init replaces it.
        /// </summary>
        private static App[] oracleApp;

        /// <summary>
        /// inProgressThreads is raised when a worker starts and lowered in its finally block;
        /// totalUsedThreads below is only ever raised. Both change only through Interlocked.
        /// </summary>
        internal static int inProgressThreads = 0;
        internal static int totalUsedThreads = 0;

        /// <summary>
        /// Loop cursor for Init; the worker declares a local of the same name, so this field is not
        /// read there.
        /// </summary>
        int instanceNumber;
        /// <summary>
        /// Set only when UpdateOracleLibPath takes the path from the registry; otherwise it stays
        /// null and the worker sends an empty "oracle_lib_path" instead of "ld_library_path".
        /// </summary>
        string oracleLibPath;
        public string monitorType { get; set; }    //No I18N

        public int AppPollInterval { get; set; }

        public DateTime lastAppDCTime { get; set; }

        /// <summary>
        /// ELEMENTNAME values in file order; a position in this list is the instance number used by
        /// oracleApp and by the values stored in instancesList.
        /// </summary>
        internal static ArrayList instances;

        /// <summary>
        /// LastCreatedJSONNum values appended by Init, one per instance that has one.
        /// </summary>
        private List<string> lastCreatedJSONNumList = new List<string>();

        /// <summary>
        /// Groups built by SQLUtil.SplitInstanceForMultiThreading; each Hashtable maps a key to an
        /// int index into instances, and each group is handed to one worker call.
        /// </summary>
        internal static Hashtable[] instancesList=null;

        /// <summary>
        /// Empty body; the worker reads per-instance settings from Global.AppConfiguration on every
        /// run instead.
        /// </summary>
        public void UpdateAppConfig()
        {
        }


        Dictionary<string, object> oracleConfDic = new Dictionary<string, object>();


        public OracleMonitor()
        {
            instanceNumber = 0;
        }

        /// <summary>
        /// Returns true only if every listed instance has a non-empty LastCreatedJSONNum. The first
        /// instance without one stops the loop and returns false, leaving later oracleApp slots
        /// null; any exception, such as a missing app-details file, also yields false.
        /// </summary>
        public bool Init()
        {
            try
            {
                Global.log.PrintText("Init Oracle Insight....", (int)OutputLevel.Error); //No I18N

                // The same folder is later sent to the executable as "output_path" and given to
                // each App.
                if (Directory.Exists(Global.dbFilePath) == false)
                {
                    Directory.CreateDirectory(Global.dbFilePath);
                }

                UpdateOracleLibPath();

                
                // Clearing it makes the next CollectData re-split groups for the instance count
                // loaded below.
                instancesList = null;
                //To Get instance Name from Json App.data file
                ArrayList outerList = null, elements = null;
                // Read as UTF-16; ReadAllText throws if the file is missing, which lands in the
                // outer catch and returns false.
                string jsonText = File.ReadAllText(Global.appDetailsFilePath, Encoding.Unicode);
                if (jsonText != null)
                {
                    instances = new ArrayList();
                    outerList = JSONAdaptor.JSONFormatter.Instance.ToObject(jsonText) as ArrayList;
                    // Only the first entry whose NAME is exactly "ORACLE" is used, then the loop
                    // breaks. An entry that throws, such as one whose Elements is not a list, is
                    // logged and the scan moves on, keeping any names already added from it.
                    foreach (Hashtable outerdata in outerList)
                    {
                        try
                        {
                            string appName = outerdata["NAME"] as string;
                            if (appName == "ORACLE")
                            {

                                elements = outerdata["Elements"] as ArrayList;

                                foreach (Hashtable innerdata in elements)
                                {
                                    instances.Add(innerdata["ELEMENTNAME"]);
                                }
                                break;
                            }
                        }
                        catch (Exception ex)
                        {
                            Global.log.PrintText("Oracle :: CheckForJSONApp   " + ex.ToString(), (int)OutputLevel.Error);
                        }
                    }
                }
                // With zero instances the array is empty, the loop is skipped and Init still
                // returns true.
                oracleApp = new App[instances.Count];
                instanceNumber = 0;
                while (instanceNumber < instances.Count)
                {
                    oracleApp[instanceNumber] = new App();

                    string oracleRecNo = "";
                    // For an instance named PROD1, the App below is initialised with the tag
                    // "ORACLE_@PROD1@".
                    oracleRecNo = DataCollection.GetJSONElementKey("ORACLE", instances[instanceNumber].ToString(), "LastCreatedJSONNum");
                    if (!string.IsNullOrEmpty(oracleRecNo))
                    {
                        lastCreatedJSONNumList.Add(oracleRecNo);
                        oracleApp[instanceNumber].Initialise("ORACLE_@" + instances[instanceNumber].ToString() + "@", lastCreatedJSONNumList[instanceNumber], null, null, Global.dbFilePath);
                    }
                    else
                    {
                        Global.log.PrintText("Oracle :: Init :: ERROR in " + instances[instanceNumber].ToString(), (int)OutputLevel.Error);
                        return false;
                    }

                    instanceNumber++;
                }

                // Global.pollInterval is in seconds and this is in milliseconds, e.g. 300 becomes
                // 300000.
                AppPollInterval = Global.pollInterval * 1000;
                return true;
            }
            catch (Exception e)
            {

                Global.log.PrintText("Oracle :: Init :: Exception - " + e.Message, (int)OutputLevel.Error);
            }
            return false;
        }

        /// <summary>
        /// Builds the thread groups on the first call after Init, then hands scheduling to SQLUtil;
        /// exceptions are logged and not rethrown.
        /// </summary>
        public void CollectData()
        {
            try
            {
                if (instancesList == null)
                {

                    Global.log.PrintText("Oracle :: instancesList is NULL", (int)OutputLevel.Error);
                    Global.log.PrintText("Oracle instanceCount :: Count - " + instances.Count, (int)OutputLevel.Error);
                    // Splits instance indexes 0 to Count-1 into groups, filling instancesList
                    // through ref.
                    SQLUtil.SplitInstanceForMultiThreading(ref instancesList, instances.Count);
                }

                // The counters are ints passed by value, so the callee gets their values at this
                // moment, not live references.
                SQLUtil.ScheduleAndCollect(instancesList, inProgressThreads, totalUsedThreads, this);
            }
            catch (Exception e)
            {
                Global.log.PrintText("Oracle :: Exception - " + e.Message, (int)OutputLevel.Error);
            }
        }

        /// <summary>
        /// threadInput is expected to be object[] { Hashtable of instance indexes, ManualResetEvent
        /// }. The counters are raised before any check, and the finally block always lowers
        /// inProgressThreads and sets doneEvent when it was obtained, so early returns and
        /// exceptions still release whoever waits on it.
        /// </summary>
        public void CollectDataSpecificInstance(object threadInput)
        {
            ManualResetEvent doneEvent = null;
            try
            {
                Global.log.PrintText(string.Format("OracleInsight :: Thread started :: inProgressThreads - {0} :: totalUsedThreads - {1}", inProgressThreads, totalUsedThreads), (int)OutputLevel.Error);
                Interlocked.Increment(ref inProgressThreads);
                Interlocked.Increment(ref totalUsedThreads);

                int instanceNumber;

                object[] lPassData = threadInput as object[];

				// Read before the checks below, so later early returns still reach the finally
				// block with the event set; a null or too-short array throws here and is handled
				// by the catch.
				doneEvent = lPassData[1] as ManualResetEvent;

                if (lPassData == null || lPassData.Length < 2)
                {
                    Global.log.PrintText("OracleInsight :: CollectAppsDataForTheList :: Invalid thread arguments", (int)OutputLevel.Error);
                    return;
                }

                Hashtable inputAppsList = lPassData[0] as Hashtable;

                if (inputAppsList == null || doneEvent == null)
                {
                    Global.log.PrintText("OracleInsight :: CollectAppsDataForTheList :: inputAppsList or doneEvent is null", (int)OutputLevel.Error);
                    return;
                }


                Global.log.PrintText("Oracle :: CollectDataSpecificInstance Count :: Thread ID - " + Thread.CurrentThread.ManagedThreadId + instances.Count, (int)OutputLevel.Error);

                foreach (object key in inputAppsList.Keys)
                {
                    // The value is the position in instances and oracleApp; the key only appears
                    // in the log lines.
                    instanceNumber = (int)inputAppsList[key];
                    Global.log.PrintText("Oracle :: Instance - " + instances[instanceNumber] + " Applist  Started =>" + key, (int)OutputLevel.Error); //No I18N
                    Global.log.PrintHeader("Oracle :: Instance - " + instances[instanceNumber] + " :: Current instance: " + instances[instanceNumber], (int)OutputLevel.Error);

                    string monitorActivated = DataCollection.GetJSONElementKey("ORACLE", instances[instanceNumber].ToString(), "MONITORACTIVATED");
                    // Only the exact, case-sensitive string "TRUE" enables collection; any other
                    // value is logged and the instance is skipped.
                    if (monitorActivated.Equals("TRUE"))
                    {

                        Hashtable stdHash = null;
                        GetOracleStdHash(ref stdHash, instances[instanceNumber].ToString());
                        if (stdHash != null)
                        {
                            // GetOracleStdHash adds none of these keys, so these Adds do not meet
                            // a duplicate key.
                            stdHash.Add("mid", DataCollection.GetJSONElementKey("ORACLE", instances[instanceNumber].ToString(), "MONKEY"));
                            stdHash.Add("Version", DataCollection.GetJSONElementKey("ORACLE", instances[instanceNumber].ToString(), "VERSION"));
                            stdHash.Add("os", "windows");
                            stdHash.Add("enabled", "true");
                            stdHash.Add("db_per_thread", "5");
                            stdHash.Add("application", "oracledb");
                            stdHash.Add("action", "oracledb");
                            stdHash.Add("output_path", Global.dbFilePath);
                            stdHash.Add("child_config_path", Global.databasesFilePath);  
                            stdHash.Add("time_diff",Global.timeDiff);
                            stdHash.Add("agent_key",Global.monAgentKey);
                            // The registry path goes out as "ld_library_path"; without one, an
                            // empty "oracle_lib_path" is sent instead.
                            if(!string.IsNullOrEmpty(oracleLibPath)){
                                stdHash.Add("ld_library_path", oracleLibPath);
                            }
                            else {
                                stdHash.Add("oracle_lib_path", "");
                            }

                            // A per-App flag asking for a one-time type "3" run with collect_conf
                            // 0; clearing it means it runs once until something sets it again.
                            if (oracleApp[instanceNumber].skipDC)
                            {

                                Global.log.PrintText("Oracle :: Instance - " + instances[instanceNumber] + " Collecting Dummy Data", (int)OutputLevel.Error);
                                oracleApp[instanceNumber].skipDC = false;
                                OracleExeInvoker("3", 0, stdHash);
                            }
                            // Global.skipDC suppresses the type "0" run for every instance;
                            // collect_conf comes from IsOracleCollectConf, which may also update
                            // this App's lastConfRunTime.
                            if (!Global.skipDC)
                            {
                                Global.log.PrintText("Oracle :: Instance - " + instances[instanceNumber] + " Collecting Perf Data", (int)OutputLevel.Error);
                                OracleExeInvoker("0", IsOracleCollectConf(instances[instanceNumber].ToString(), ref oracleApp[instanceNumber].lastConfRunTime), stdHash);
                            }

                            string insightActivated = DataCollection.GetJSONElementKey("ORACLE", instances[instanceNumber].ToString(), "INSIGHTMONITORACTIVATED");
                            if (insightActivated.Equals("TRUE"))
                            {
                                Global.log.PrintText("Oracle :: Instance - " + instances[instanceNumber] + " Collecting Insight Data", (int)OutputLevel.Error);

                                // Added to the shared table after the earlier runs, so only the
                                // type "4" run carries these keys; earlier runs got clones made
                                // before this point.
                                stdHash.Add("insights_mid", DataCollection.GetJSONElementKey("ORACLE", instances[instanceNumber].ToString(), "INSIGHTMONKEY"));
                                stdHash.Add("insights_enabled", "true");
  
                                OracleExeInvoker("4", 0, stdHash);
                            }
                            else
                            {
                                Global.log.PrintText("Oracle :: Instance - " + instances[instanceNumber] + " Insight Monitor Activated is " + insightActivated, (int)OutputLevel.Error);
                            }
                        }
                        else
                        {
                            Global.log.PrintText("Oracle :: GetOracleStdHash returned NULL for instance "+instances[instanceNumber].ToString(), (int)OutputLevel.Error);
                        }
                    }
                    else
                    {
                        Global.log.PrintText("Oracle :: CollectData :: " + instances[instanceNumber] + " Monitor Activated is " + monitorActivated, (int)OutputLevel.Error);
                    }

                    Global.log.PrintText("Oracle :: Instance - " + instances[instanceNumber] + " Applist  Ended  =>" + key, (int)OutputLevel.Error); //No I18N
                }

                Global.log.PrintText("Oracle :: Thread ended :: Thread ID - " + Thread.CurrentThread.ManagedThreadId, (int)OutputLevel.Error);
            }
            catch (Exception e)
            {
                Global.log.PrintText("Oracle :: CollectDataSpecificInstance :: Exception - " + e.Message, (int)OutputLevel.Error);
            }
            finally
            {
                // Runs on every exit path, matching the increment at the top; totalUsedThreads is
                // left as is.
                Interlocked.Decrement(ref inProgressThreads);
                //Signal for the thread completion
                if (doneEvent != null)
                    doneEvent.Set();
            }
            return;
        }

        /// <summary>
        /// Acts only when the process has no LD_LIBRARY_PATH. The value comes from the
        /// LDLIBRARYPATH registry value under Global.oracleKeyName and is set for this process
        /// only, so processes started from it later see the same setting. When the variable already
        /// exists, oracleLibPath stays null.
        /// </summary>
        void UpdateOracleLibPath()
        {
            try
            {                                
                if (String.IsNullOrEmpty(Environment.GetEnvironmentVariable("LD_LIBRARY_PATH")))
                {                
                    String oracleLibraryPath = Util.ReadReg(Global.oracleKeyName, "LDLIBRARYPATH", false);
                    if (!String.IsNullOrEmpty(oracleLibraryPath))
                    {
                        Global.log.PrintText("GetOracleLibraryPath :: Oracle Library Path from registry : " + oracleLibraryPath, (int)OutputLevel.Error);
                        oracleLibPath = oracleLibraryPath;
                        Environment.SetEnvironmentVariable("LD_LIBRARY_PATH", oracleLibraryPath, EnvironmentVariableTarget.Process);
                    }
                }
                
            }
            catch (Exception e)
            {
                Global.log.PrintText("Oracle :: UpdateOracleLibPath :: Exception - " + e.Message, (int)OutputLevel.Error);
            }
        }


        /// <summary>
        /// Clones stdHash so "collect_conf" and "collection_type" never land in the caller's table;
        /// otherwise the next call with the same table would fail on duplicate Adds. The table is
        /// turned into JSON, then Base64, and passed as one argument. Failures are logged and the
        /// run is not retried.
        /// </summary>
        void OracleExeInvoker(string collectionType, int collectConf, Hashtable stdHash)
        {
            try
            {
                Hashtable hashWithCollection = stdHash.Clone() as Hashtable;
                hashWithCollection.Add("collect_conf", collectConf);
                hashWithCollection.Add("collection_type", collectionType);
                Util.InvokeExecutable(Global.OracleEXEPath, Base64.Base64Encode(JSONAdaptor.JSONFormatter.Instance.ToJSON(hashWithCollection)));
            }
            catch (Exception e)
            {
                Global.log.PrintText("Oracle :: OracleExeInvoker :: Exception - " + e.Message, (int)OutputLevel.Error);
            }

        }

        /// <summary>
        /// Returns 1 on the first call (lastConfRunTime 0) or once at least 1440*60 = 86400 seconds
        /// have passed, and records the current time through ref. Example: last run 1000, now 87400
        /// gives 86400, so 1 is returned; now 87399 gives 0.
        /// </summary>
        int IsOracleCollectConf(string instanceName, ref long lastConfRunTime)
        {
            if (lastConfRunTime == 0 || (Util.GetCurrentSeconds() - lastConfRunTime) >= 1440 * 60)
            {
                lastConfRunTime = Util.GetCurrentSeconds();
                Global.log.PrintText("Oracle :: Instance - " + instanceName + " Collect Conf - TRUE", (int)OutputLevel.Error);
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Leaves stdHash null unless Global.AppConfiguration has an "ORACLE" table with an entry
        /// for this instance; the caller logs that case. Only present, non-null settings are
        /// copied, as strings, and "UserName" is renamed to "user". If the "ORACLE" value is not a
        /// Hashtable, the lookup throws, the exception is logged and stdHash stays null.
        /// </summary>
        void GetOracleStdHash(ref Hashtable stdHash, string instanceName)
        {
            try
            {
                if (Global.AppConfiguration != null && Global.AppConfiguration.ContainsKey("ORACLE"))
                {
                    Hashtable configHash = Global.AppConfiguration["ORACLE"] as Hashtable;
                    Hashtable argsHash = configHash[instanceName] as Hashtable;
                    if (argsHash != null)
                    {
                        stdHash = new Hashtable();
                        if (argsHash.ContainsKey("port") && argsHash["port"] != null)
                        {
                            stdHash.Add("port", argsHash["port"].ToString());
                        }
                        if (argsHash.ContainsKey("host") && argsHash["host"] != null)
                        {
                            stdHash.Add("host", argsHash["host"].ToString());
                        }
                        if (argsHash.ContainsKey("service_name") && argsHash["service_name"] != null)
                        {
                            stdHash.Add("service_name", argsHash["service_name"].ToString());
                        }
                        if (argsHash.ContainsKey("password") && argsHash["password"] != null)
                        {
                            stdHash.Add("password", argsHash["password"].ToString());
                        }
                        if (argsHash.ContainsKey("UserName") && argsHash["UserName"] != null)
                        {
                            stdHash.Add("user", argsHash["UserName"].ToString());
                        }
                        if (argsHash.ContainsKey("instance_name") && argsHash["instance_name"] != null)
                        {
                            stdHash.Add("instance_name", argsHash["instance_name"].ToString());
                        }
                        if (argsHash.ContainsKey("CDB_ROOT") && argsHash["CDB_ROOT"] != null)
                        {
                            stdHash.Add("CDB_ROOT", argsHash["CDB_ROOT"].ToString());
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                Global.log.PrintText("Oracle :: GetOracleStdHash :: Exception - " + ex.Message, (int)OutputLevel.Error);
            }

        }

    }
}
