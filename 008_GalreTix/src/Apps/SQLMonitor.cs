/*
 * Monitors local and remote SQL Server instances and writes their status and metrics as JSON
 * through per-instance App objects. Init reads the instance list from the registry, cleans each
 * name, and builds parallel static arrays indexed by the instance's position in instances, so Init
 * must run before CollectData. CollectData splits those indexes into groups once and passes the
 * groups, the thread counters and this monitor to SQLUtil.ScheduleAndCollect.
 * CollectDataSpecificInstance is the per-group worker: for each activated instance it collects
 * remotely or locally, writes either a full metrics payload or a down payload built from service
 * status, then gathers database data and custom query results for a second App. The static arrays,
 * counters and caches are shared by every worker thread.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Data.SqlClient;
using System.Security.Principal;
using System.Threading;
using System.Management;
using System.Text.RegularExpressions;
using PerfMonitor.Services;
using JSONAdaptor;
using GalreTix.APPInterfaces;

namespace GalreTix.Apps
{
    /// <summary>
    /// Index i in sqlApp, sqlDBApp, sqlService, sqlRemoteObj, sqlConfigInfoFile and
    /// sqlConfigInfoHash always refers to instances[i], so any code that reorders or resizes
    /// instances must rebuild all of them together, as Init does.
    /// </summary>
    class SQLMonitor : IAPPMonitor
    {
        /// <summary>
        /// One perfmon collector per instance, created in Init, run and drained on each local poll
        /// whose status is up, and stopped in UpdateAppConfig.
        /// </summary>
        IPerformanceMonitorService[] sqlService;
        /// <summary>
        /// Remote collectors per instance, left null by Init, created on the first remote poll for
        /// that index and then reused by later polls.
        /// </summary>
        SQLRemote[] sqlRemoteObj;
        /// <summary>
        /// Per-instance App that receives the main SQLSERVER JSON and holds the DCErrors gathered
        /// while one instance is polled.
        /// </summary>
        private static App[] sqlApp;
        /// <summary>
        /// Per-instance App for database-level data and custom query results, initialised with
        /// Global.dbFilePath.
        /// </summary>
        private static App[] sqlDBApp;
        private int instanceNumber = 0;
        /// <summary>
        /// Collects database data from the DATABASES group; a single object shared by all instances
        /// and worker threads.
        /// </summary>
        private SQLDB sqldb;
        private static Hashtable rawDataMemMap = new Hashtable();
        /// <summary>
        /// Holds each instance's LastCreatedJSONNum in Init order; because Init stops at the first
        /// instance without one, entry i always matches instances[i].
        /// </summary>
        List<string> lastCreatedJSONNumList = new List<string>();
        /// <summary>
        /// Instance names, local ones from SQLINSTANCES first and then remote ones from
        /// SQLREMOTEINSTANCES; Init rewrites each entry in place with its cleaned form.
        /// </summary>
        internal static string[] instances;
        /// <summary>
        /// Name of the ID info file per instance, read from Global.binAppDir when a poll has a
        /// DATABASES group.
        /// </summary>
        internal static string[] sqlConfigInfoFile;
        /// <summary>
        /// Parsed ID info file per instance; null until the first poll that has DATABASES data,
        /// then reread whenever Util.IsFileUpdated reports a change.
        /// </summary>
        internal static Hashtable[] sqlConfigInfoHash;
        internal static string sqlConfigStr = null;
        /// <summary>
        /// Counters shared across worker threads and changed only through Interlocked.
        /// inProgressThreads is incremented on entry and decremented in finally.
        /// </summary>
        internal static int inProgressThreads = 0;
        /// <summary>
        /// Only incremented in this class, so it counts worker runs started since load rather than
        /// threads alive.
        /// </summary>
        internal static int totalUsedThreads = 0;
        /// <summary>
        /// Number of entries in instances after a successful GetSQLInstances; zero until then.
        /// </summary>
        internal static int instanceCount;
        /// <summary>
        /// Groups of instance indexes handed to the workers, built lazily by CollectData and reset
        /// to null by Init so a new instance list is split again.
        /// </summary>
        internal static Hashtable[] instancesList = null;

        #region overriden interface methods
        /// <summary>
        /// Resetting the static count means a freshly built monitor reports no instances until Init
        /// runs.
        /// </summary>
        public SQLMonitor()
        {
            instanceCount = 0;
        }

        public string monitorType
        {
            get;
            set;
        }

        //To be overridden by individual Apps
        public int AppPollInterval
        {
            get;
            set;
        }

        // To be overridden by individual Apps
        public DateTime lastAppDCTime
        {
            get;
            set;
        }

        /// <summary>
        /// Builds every per-instance structure from the registry list. Returns false on the first
        /// instance that has no LastCreatedJSONNum or on any exception, leaving the arrays partly
        /// filled up to that instance.
        /// </summary>
        public bool Init()
        {
            try
            {
                Global.log.PrintText("Init SQL....", Global.NORMAL_LEVEL);

                // When no instances are found, nothing below is allocated and Init still returns
                // true with AppPollInterval set.
                if (GetSQLInstances())
                {
                    // Arrays are reallocated on every Init, which drops remote collectors and
                    // cached ID info from an earlier run.
                    instanceCount = instances.Length;
                    sqlApp = new App[instanceCount];
                    sqlDBApp = new App[instanceCount];
                    sqlRemoteObj = new SQLRemote[instanceCount];
                    sqlService = new IPerformanceMonitorService[instanceCount];
                    sqlConfigInfoFile = new string[instanceCount];
                    sqlConfigInfoHash = new Hashtable[instanceCount];
                    instancesList = null;
                    sqldb = new SQLDB();

                    for (int i = 0; i < instanceCount; i++)
                    {
                        Global.log.PrintText("Init instanceNumber = " + i, Global.NORMAL_LEVEL);
                        sqlApp[i] = new App();
                        sqlRemoteObj[i] = null;
                        sqlService[i] = new PerformanceMonitorService();
                        Global.log.PrintText("Before regular Expression ...... " + instances[i], Global.NORMAL_LEVEL);
                        // Strips every character outside U+0021 to U+007F, including spaces, tabs
                        // and line breaks, so a registry entry such as ' INST1\r' becomes 'INST1'
                        // before it is used as a JSON key, file name or service name.
                        instances[i] = Regex.Replace(instances[i], @"[^\u0021-\u007F]", string.Empty);
                        Global.log.PrintText("After regular Expression ...... " + instances[i], Global.NORMAL_LEVEL);

                        // Read from the data collection JSON under SQLSERVER and the instance
                        // name; an empty or null value marks the instance as not set up and aborts
                        // Init.
                        string lastCreatedJSONNum = DataCollection.GetJSONElementKey("SQLSERVER", instances[i], "LastCreatedJSONNum");
                        if(!string.IsNullOrEmpty(lastCreatedJSONNum))
                        {
                            // Added before the name checks so that lastCreatedJSONNumList[i],
                            // passed to Initialise below, is this instance's value.
                            lastCreatedJSONNumList.Add(lastCreatedJSONNum);
                            Dictionary<string, string> allElementDic = new Dictionary<string, string>();
                            
                            // The element map is handed to App.Initialise with
                            // SQLMetricsConfig.xml: keys [0] and [1] carry the instance service
                            // name and [2] the agent name. Example: INST1 gives MSSQL$INST1,
                            // MSSQL$INST1, SQLAgent$INST1 and the file MSSQL$INST1_ID.info.
                            if (instances[i].Equals("SQLSERVER"))
                            {
                                Global.log.PrintText("Init :: Current instance: " + instances[i] + " - Default Instance", Global.NORMAL_LEVEL);
                                allElementDic["[0]"] = "SQLServer";
                                allElementDic["[1]"] = "SQLServer";
                                allElementDic["[2]"] = "SQLAgent";
                                sqlConfigInfoFile[i] = "SQLServer_ID.info";                                             
                            }
                            else
                            {
                                Global.log.PrintText("Init :: Current instance: " + instances[i] + " - Named Instance", Global.NORMAL_LEVEL);
                                // _SQLSERVER is special-cased: [0] and the info file keep the
                                // leading underscore, while [1] and [2] use SQLSERVER without it,
                                // the same service names GetStatus checks for that instance.
                                if (instances[i].Equals("_SQLSERVER"))
                                {
                                    allElementDic["[0]"] = "MSSQL$_SQLSERVER";
                                    allElementDic["[1]"] = "MSSQL$SQLSERVER";
                                    allElementDic["[2]"] = "SQLAgent$SQLSERVER";
                                    sqlConfigInfoFile[i] = "MSSQL$_SQLSERVER_ID.info";
                                }
                                else
                                {
                                    allElementDic["[0]"] = "MSSQL$" + instances[i];
                                    allElementDic["[1]"] = "MSSQL$" + instances[i];
                                    allElementDic["[2]"] = "SQLAgent$" + instances[i];
                                    sqlConfigInfoFile[i] = "MSSQL$" + instances[i] + "_ID.info";
                                }
                            }
                            // Cleared here so the first poll with DATABASES data reads the ID info
                            // file.
                            sqlConfigInfoHash[i]= null;
                            // The App name wraps the instance in @ signs, for example
                            // SQLSERVER_@INST1@ for INST1.
                            sqlApp[i].Initialise("SQLSERVER_" + "@" + instances[i] + "@", lastCreatedJSONNumList[i], "SQLMetricsConfig.xml", allElementDic, null);
                            sqlDBApp[i] = new App();
                            // The database App gets "0" as its number, no metrics config, no
                            // element map and Global.dbFilePath.
                            sqlDBApp[i].Initialise("MSSQLDB_" + "@" + instances[i] + "@", "0", "", null, Global.dbFilePath);
                        }
                        else
                        {
                            Global.log.PrintText("Init :: ERROR in " + instances[i], Global.NORMAL_LEVEL);
                            return false;
                        }

                    }
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("SQL :: Init :: Exception - " + e.Message, Global.NORMAL_LEVEL);
                return false;
            }
            // Reached on success and when no instances exist; for example Global.pollInterval 60
            // gives 60000.
            AppPollInterval = Global.pollInterval * 1000;
            return true;
        }

        /// <summary>
        /// Entry point for a poll. The split into groups is done once per Init; exceptions are
        /// logged and that poll is skipped for every instance.
        /// </summary>
        public void CollectData()
        {
            try
            {
                if (instancesList == null)
                {
                    Global.log.PrintText("SQLCollectData :: instancesList is NULL", Global.NORMAL_LEVEL);
                    Global.log.PrintText("SQLCollectData instanceCount :: Count - " + instanceCount, Global.NORMAL_LEVEL);

                    // instancesList is passed by ref so SQLUtil can replace it with the grouped
                    // hashtables for instanceCount instances.
                    SQLUtil.SplitInstanceForMultiThreading(ref instancesList, instanceCount);
                }
                // The two counters are ints passed by value, so ScheduleAndCollect receives their
                // values at this moment, not live references.
                SQLUtil.ScheduleAndCollect(instancesList, inProgressThreads, totalUsedThreads, this);
                
            }
            catch(Exception e)
            {
                Global.log.PrintText("SQLCollectData :: Exception - " + e.Message, Global.NORMAL_LEVEL);
            }
        }

        /// <summary>
        /// Worker for one group. threadInput must be an object[] whose element 0 is a Hashtable
        /// mapping an instance key to its int index in instances and whose element 1 is the
        /// ManualResetEvent to signal. The finally block lowers inProgressThreads and sets the
        /// event on every exit once the event has been read, so the waiting side is released even
        /// when an instance fails.
        /// </summary>
        public void CollectDataSpecificInstance(object threadInput)
        {
            ManualResetEvent doneEvent = null;

      
            try
            {
                // The counters logged here are read before this thread increments them.
                Global.log.PrintText(string.Format("SQLMonitor :: Thread started :: inProgressThreads - {0} :: totalUsedThreads - {1}", inProgressThreads, totalUsedThreads), Global.NORMAL_LEVEL);
                Interlocked.Increment(ref inProgressThreads);
                Interlocked.Increment(ref totalUsedThreads);

                object[] input = threadInput as object[];
                doneEvent = input[1] as ManualResetEvent;
                // Collects the status fields for the current instance; it becomes the whole
                // payload when the instance is down.
                Dictionary<string, object> FinalSQLDC = new Dictionary<string, object>();
                
                if (input  == null || input.Length < 2)
                {
                    Global.log.PrintText("SQLMonitor :: CollectAppsDataForTheList :: Invalid thread arguments", Global.NORMAL_LEVEL);
                    return ;
                }
                //Getting inputs sent by main thread
                Hashtable inputInstanceHash = input[0] as Hashtable;
                // A group without a Hashtable or an event is dropped; the finally block still
                // runs.
                if (inputInstanceHash == null || doneEvent == null)
                {
                    Global.log.PrintText("SQLMonitor :: CollectAppsDataForTheList :: inputAppsList or doneEvent is null", Global.NORMAL_LEVEL);
                    return ;
                }

                // The keys are joined with a trailing comma, for example 'A,B,', only for the log
                // line.
                string keys = "";
                foreach (object appKey in inputInstanceHash.Keys)
                {
                    keys = keys + appKey + ",";
                }
                Global.log.PrintText("SQLMonitor :: appKeys - " + keys, Global.NORMAL_LEVEL);
                

                //Start of SQL Poll               
                int sqlStatus = 0;
                string currentInstance = "";
                string currentInstanceMonkey = "";
                string strjson = "";
                Global.log.PrintText("SQLMonitor :: CollectDataSpecificInstance Count :: " + instanceCount, Global.NORMAL_LEVEL);
                // Instances in the group run one after another on this thread; each iteration
                // reads its own settings and writes its own files.
                foreach (Object instanceKey in inputInstanceHash.Keys)
                {
                    // The value is the index into instances and every per-instance array; a value
                    // that is not a boxed int throws and ends the rest of the group through the
                    // outer catch.
                    int instanceNumber = (int)inputInstanceHash[instanceKey];
                    // currentInstance is the cleaned name written by Init, so settings lookups use
                    // the same key Init used.
                    currentInstance = instances[instanceNumber];
                    Global.log.PrintText("SQLMonitor :: Instance - " + instances[instanceNumber] + " :: CollectDataSpecificInstance :: instanceNumber - " + instanceNumber, Global.NORMAL_LEVEL);
                    
                    Global.log.PrintText("SQLMonitor :: Instance - " + instances[instanceNumber] + " :: CollectDataSpecificInstance Current instance: " + currentInstance, Global.NORMAL_LEVEL);

                    // Monitoring runs only when this value is exactly TRUE in upper case; 'true'
                    // or 'True' skip the instance.
                    string monitorActivated = DataCollection.GetJSONElementKey("SQLSERVER", currentInstance, "MONITORACTIVATED");
                    // MONKEY is read once per instance and used as the mid of both the main
                    // payload and the database payload.
                    currentInstanceMonkey = DataCollection.GetJSONElementKey("SQLSERVER", currentInstance, "MONKEY");
                   
                    // A missing MONITORACTIVATED value reads as an empty string and skips the
                    // instance.
                    if (monitorActivated.Equals("TRUE"))
                    {
                        Dictionary<string, object> mssqlGroupMetrics = null;
                        Global.jsonOuter.Clear();
                        // FinalSQLDC is filled with Add, which throws on a repeated key, so it
                        // must be emptied before each instance in the group.
                        FinalSQLDC.Clear();
                        // Status and JSON start afresh for each instance, so a failure below
                        // never reports the previous instance's status or JSON.
                        sqlStatus = 0;
                        strjson = "";
                        // Compared case-insensitively, so 'true' and 'TRUE' both take the remote
                        // path; an empty or any other value is collected locally.
                        string isRemote = DataCollection.GetJSONElementKey("SQLSERVER", currentInstance, "isRemote");
                        if (!string.IsNullOrEmpty(isRemote) && isRemote.Equals("true", StringComparison.OrdinalIgnoreCase))
                        {
                            Global.log.PrintText("SQLMonitor :: Instance - " + currentInstance + " :: SQL :: CollectData :: isRemote true for instance - " + instances[instanceNumber], Global.NORMAL_LEVEL);
                            try
                            {
                                Dictionary<string, object> sqlData = null;
                                List<string> sqlPerfmonErrors = null;
                                Global.log.PrintText("SQLMonitor :: Instance - " + instances[instanceNumber] + " :: SQL 1", Global.NORMAL_LEVEL);
                                // Built once per index and kept across polls, since Init is the
                                // only place that resets it.
                                if (sqlRemoteObj[instanceNumber] == null)
                                {
                                    Global.log.PrintText("SQLMonitor :: Instance - " + instances[instanceNumber] + " :: SQL :: CollectData :: Remote :: initialising object for remote instance - " + currentInstance, Global.NORMAL_LEVEL);
                                    sqlRemoteObj[instanceNumber] = new SQLRemote(currentInstance);
                                }
                                else
                                {
                                    Global.log.PrintText("SQLMonitor :: Instance - " + instances[instanceNumber] + " :: SQL :: CollectData :: Remote :: sqlRemoteObj already initialised", Global.NORMAL_LEVEL);
                                }
                                Global.log.PrintText("SQLMonitor :: Instance - " + instances[instanceNumber] + " :: SQL 2", Global.NORMAL_LEVEL);
                                // The remote collector fills sqlData and sqlPerfmonErrors through
                                // ref parameters and returns the status; -1 adds no ST and later
                                // takes the down path.
                                sqlStatus = sqlRemoteObj[instanceNumber].CollectData(ref sqlData,ref sqlPerfmonErrors);
                                if (sqlStatus != -1)
                                {
                                    // Only ST is recorded for remote instances, so EC, SAST and
                                    // SBST never appear in their payloads.
                                    FinalSQLDC.Add("ST", sqlStatus);
                                    Global.log.PrintText("SQLMonitor :: Instance - " + instances[instanceNumber] + " :: SQL :: CollectData :: Remote :: sqlStatus is " + sqlStatus.ToString(), Global.NORMAL_LEVEL);
                                    
                                }
                                else
                                {
                                    Global.log.PrintText("SQLMonitor :: Instance - " + instances[instanceNumber] + " :: SQL :: CollectData :: Remote :: sqlStatus is -1", Global.NORMAL_LEVEL);
                                }

                                Global.log.PrintText("SQLMonitor :: Instance - " + instances[instanceNumber] + " :: SQL 3", Global.NORMAL_LEVEL);
                                if (sqlData != null)
                                {
                                    mssqlGroupMetrics = sqlData;
                                }
                                // Empty error lists are not recorded under Perfmon.
                                if (sqlPerfmonErrors != null && sqlPerfmonErrors.Count > 0)
                                {
                                    sqlApp[instanceNumber].DCErrors.Add("Perfmon", sqlPerfmonErrors);
                                }
                            }
                            catch (Exception e)
                            {
                                Global.log.PrintText("SQLMonitor :: Instance - " + instances[instanceNumber] + " :: SQL :: CollectData :: Remote :: Exception - " + e.Message, Global.NORMAL_LEVEL);
                            }
                        }

                        else
                        {
                            try
                            {

                                // GetStatus adds ST, EC, SAST and SBST to FinalSQLDC and returns
                                // the instance service check; -1 comes back only when GetStatus
                                // itself caught an exception.
                                sqlStatus = GetStatus(instances[instanceNumber], FinalSQLDC);

                                Global.log.PrintText("SQLMonitor :: Instance - " + currentInstance + " :: SQL :: CollectData :: sqlStatus is " + sqlStatus, Global.NORMAL_LEVEL);


                                // Counters are read only when the status is neither 0 nor -1. The
                                // calls run in order: Start with the instance config, RecordData,
                                // Export to a JSON string, then ResetData once the export is
                                // taken.
                                if (sqlStatus != 0 && sqlStatus != -1)
                                {
                                    sqlService[instanceNumber].Start(sqlApp[instanceNumber].config);
                                    sqlService[instanceNumber].RecordData();
                                    string sqlDC = sqlService[instanceNumber].Export();
                                    sqlService[instanceNumber].ResetData();


                                    if (!string.IsNullOrEmpty(sqlDC))
                                    {
                                        // The exported JSON is parsed into a Hashtable and
                                        // converted to a Dictionary, which becomes the payload;
                                        // perfmon errors found inside it are recorded under
                                        // DCErrors Perfmon.
                                        Hashtable htable = JSONFormatter.Instance.ToObject(sqlDC) as Hashtable;
                                        mssqlGroupMetrics = Util.HashTableToDictionary(htable);
                                        sqlApp[instanceNumber].DCErrors.Add("Perfmon", Util.GetPerfmonErrorFromPerfDic(mssqlGroupMetrics));

                                        //Adding cluster data
                                        if (Global.sqlClusterInfo.ContainsKey(instances[instanceNumber]) && Global.sqlClusterInfo[instances[instanceNumber]] != null)
                                        {
                                            // Cluster data comes from the shared
                                            // Global.sqlClusterInfo cache keyed by instance name;
                                            // a cached non-null entry is added directly.
                                            mssqlGroupMetrics.Add("SQLCluster", Global.sqlClusterInfo[instances[instanceNumber]]);
                                        }
                                        else
                                        {
                                            // On a cache miss SQLUtil.GetSQLClusterData runs and
                                            // the cache is checked again, so cluster data reaches
                                            // the payload only if that call stored it in
                                            // Global.sqlClusterInfo; errors returned through
                                            // dcerrors go under S247SQLCluster.ps1.
                                            string dcerrors = string.Empty;
                                            SQLUtil.GetSQLClusterData(instances[instanceNumber], ref dcerrors);
                                            if (!string.IsNullOrEmpty(dcerrors))
                                            {
                                                sqlApp[instanceNumber].DCErrors.Add("S247SQLCluster.ps1", dcerrors);
                                            }

                                            if (Global.sqlClusterInfo.ContainsKey(instances[instanceNumber]) && Global.sqlClusterInfo[instances[instanceNumber]] != null)
                                            {
                                                mssqlGroupMetrics.Add("SQLCluster", Global.sqlClusterInfo[instances[instanceNumber]]);
                                            }
                                            else
                                            {
                                                Global.log.PrintText("SQLMonitor :: Instance - " + currentInstance + " :: CollectData :: SQL Cluster Data is null!!!", Global.NORMAL_LEVEL);
                                            }

                                        }
                                    }

                                }
                            }
                            catch (Exception e)
                            {
                                Global.log.PrintText("SQLMonitor :: Instance - " + currentInstance + " :: SQL :: CollectData :: Exception - " + e.Message, Global.NORMAL_LEVEL);
                            }
                        }



                        // Any status other than 0 or -1 builds the full metrics payload, otherwise
                        // FinalSQLDC alone is sent. Example: a remote status of 1 with null
                        // sqlData logs that perfmonHT is null and leaves strjson empty.
                        if (sqlStatus != 0 && sqlStatus != -1)
                        {
                            if (mssqlGroupMetrics != null)
                            {
                                try
                                {
                                    Global.log.PrintText("SQLMonitor :: Instance - " + currentInstance + " :: SQL collect data :: updating databases", Global.NORMAL_LEVEL);

                                    //Updating Databases
                                    if (mssqlGroupMetrics.ContainsKey("DATABASES"))
                                    {
                                        // The ID info file is read on first use and again whenever
                                        // Util.IsFileUpdated, called with 300, reports a change
                                        // for it.
                                        if (sqlConfigInfoHash[instanceNumber] == null || Util.IsFileUpdated(Global.binAppDir + sqlConfigInfoFile[instanceNumber], 300))
                                        {
                                            Global.log.PrintText("SQLMonitor :: Instance - " + currentInstance + " :: SQL collect data :: ID config file updated - " + sqlConfigInfoFile[instanceNumber], Global.NORMAL_LEVEL);
                                            sqlConfigInfoHash[instanceNumber] = Util.ReadConfigFile(sqlConfigInfoFile[instanceNumber]);
                                        }
                                        // UpdateDatabases returns null when the ID info has no
                                        // DATABASES section or fails; the collected DATABASES
                                        // group is then kept as it was.
                                        Dictionary<string, object> updatedDic = UpdateDatabases(mssqlGroupMetrics["DATABASES"] as Dictionary<string, object>, sqlConfigInfoHash[instanceNumber]);
                                        if (updatedDic != null)
                                        {
                                            mssqlGroupMetrics["DATABASES"] = updatedDic;
                                        }
                                        Global.log.PrintText("SQLMonitor :: Instance - " + currentInstance + " :: SQL collect data :: databases updated", Global.NORMAL_LEVEL);
                                    }

                                    // DCErrors is attached by reference; it is serialized below
                                    // before ClearDCErrors runs after the write, so the string
                                    // keeps this poll's errors.
                                    mssqlGroupMetrics.Add("DCError", sqlApp[instanceNumber].DCErrors);
                                    Global.log.PrintText("SQLMonitor :: Instance - " + currentInstance + " :: SQL collect data :: dc errors added", Global.NORMAL_LEVEL);

                                    // Version, pn and the status fields are merged into the SQL
                                    // group, which is created when the counters produced none; Add
                                    // throws if the group already holds one of these keys, sending
                                    // control to the catch below.
                                    Dictionary<string, object> sqlDic;
                                    if (mssqlGroupMetrics.ContainsKey("SQL"))
                                    {
                                        Global.log.PrintText("SQLMonitor :: Instance - " + currentInstance + " :: SQLCollectData :: Adding version and status .....",Global.DEBUG_LEVEL);
                                        sqlDic = mssqlGroupMetrics["SQL"] as Dictionary<string, object>;

                                    }
                                    else
                                    {
                                        Global.log.PrintText("SQLMonitor :: Instance - " + currentInstance + " :: SQL collect data :: new sql group", Global.DEBUG_LEVEL);
                                        sqlDic = new Dictionary<string, object>();
                                    }
                                    Global.log.PrintText("SQLMonitor :: Instance - " + currentInstance + " :: SQL collect data :: adding version", Global.DEBUG_LEVEL);
                                    string version = DataCollection.GetJSONElementKey("SQLSERVER", currentInstance, "VERSION");
                                    // Version and pn are skipped only when the lookup returns
                                    // null.
                                    if (version != null)
                                    {
                                        sqlDic.Add("Version", version);
                                    }
                                    Global.log.PrintText("SQLMonitor :: Instance - " + currentInstance + " :: SQL collect data :: adding pn", Global.DEBUG_LEVEL);
                                    string productName = DataCollection.GetJSONElementKey("SQLSERVER", currentInstance, "PRODUCTNAME");
                                    if (productName != null)
                                    {
                                        sqlDic.Add("pn", productName);

                                    }

                                    Global.log.PrintText("SQLMonitor :: Instance - " + currentInstance + " :: SQL collect data :: adding status", Global.DEBUG_LEVEL);
                                    // Each status field is copied only if GetStatus or the remote
                                    // branch stored it for this instance.
                                    if (FinalSQLDC.ContainsKey("ST"))
                                    {
                                        sqlDic.Add("ST", FinalSQLDC["ST"]);
                                    }
                                    if (FinalSQLDC.ContainsKey("SAST"))
                                    {
                                        sqlDic.Add("SAST", FinalSQLDC["SAST"]);
                                    }
                                    if (FinalSQLDC.ContainsKey("SBST"))
                                    {
                                        sqlDic.Add("SBST", FinalSQLDC["SBST"]);
                                    }
                                    if (FinalSQLDC.ContainsKey("EC"))
                                    {
                                        sqlDic.Add("EC", FinalSQLDC["EC"]);
                                    }
                                    Global.log.PrintText("SQLMonitor :: Instance - " + currentInstance + " :: SQL collect data :: status added", Global.DEBUG_LEVEL);
                                    mssqlGroupMetrics["SQL"] = sqlDic;
                                    Global.log.PrintText("SQLMonitor :: Instance - " + currentInstance + " :: SQL collect data :: adding mid", Global.DEBUG_LEVEL);
                                    // A non-null mid already produced by the collector is kept;
                                    // otherwise MONKEY is used.
                                    if (!mssqlGroupMetrics.ContainsKey("mid") || mssqlGroupMetrics["mid"] == null)
                                    {
                                        mssqlGroupMetrics["mid"] = currentInstanceMonkey;
                                    }

                                    //Adding Applist
                                    mssqlGroupMetrics["Applist"] = instanceKey;
                                    

                                    // If an exception occurs above, strjson stays empty and no
                                    // file is written for this instance.
                                    strjson = JSONFormatter.Instance.ToJSON(mssqlGroupMetrics);
                                    Global.log.PrintText("SQLMonitor :: Instance - " + currentInstance + " :: CollectData :: strjson - " + strjson, Global.DEBUG_LEVEL);
                                }
                                catch (Exception e)
                                {
                                    Global.log.PrintText("SQLMonitor :: Instance - " + currentInstance + " :: SQL :: CollectData :: updating perfmonHT - Exception - " + e.Message, Global.NORMAL_LEVEL);
                                }
                            }
                            else
                                Global.log.PrintText("SQLMonitor :: Instance - " + currentInstance + " :: CollectData :: perfmonHT is null!!!", Global.NORMAL_LEVEL);
                        }
                        else
                        {
                            Global.log.PrintText("SQLMonitor :: Instance - " + currentInstance + " :: SQLCollectData :: status down ......", Global.NORMAL_LEVEL);
                            // FinalSQLDC already holds whatever status fields this poll stored;
                            // Version, mid and DCError are added. Example: a remote status of -1
                            // yields a payload with only Version, mid and DCError.
                            FinalSQLDC.Add("Version", DataCollection.GetJSONElementKey("SQLSERVER", currentInstance, "VERSION"));
                            FinalSQLDC.Add("mid", currentInstanceMonkey);
                            FinalSQLDC.Add("DCError", sqlApp[instanceNumber].DCErrors);
                            
                            // The down payload is not inside an inner try, so an exception here
                            // ends the rest of the group through the outer catch.
                            strjson = JSONFormatter.Instance.ToJSON(FinalSQLDC);
                            Global.log.PrintText("SQLMonitor :: Instance - " + currentInstance + " :: CollectData :: strjson - " + strjson, Global.NORMAL_LEVEL);
                        }
                        Global.log.PrintText("SQLMonitor :: Instance - " + currentInstance + " :: CollectData :: update data over", Global.NORMAL_LEVEL);

                        // Runs on every activated poll, including an empty strjson when building
                        // the up payload failed.
                        sqlApp[instanceNumber].WriteFile(strjson, false);

                        Global.log.PrintText("SQLMonitor :: Instance - " + currentInstance + " :: CollectData :: write data over",Global.NORMAL_LEVEL);
                       
                        // Clearing happens after the string has been built and written, so the
                        // next instance or poll starts its own error set.
                        sqlApp[instanceNumber].ClearDCErrors();

                        // sqldb.CollectData runs whenever a DATABASES group exists, which on the
                        // local path needs the up branch; otherwise only custom queries can fill
                        // finalDBData.
                        Dictionary<string, object> finalDBData = null;
                        if (mssqlGroupMetrics != null && mssqlGroupMetrics.ContainsKey("DATABASES"))
                        {
                            // Receives the DATABASES group after any filtering and size conversion
                            // done above.
                            finalDBData = sqldb.CollectData(instances[instanceNumber], mssqlGroupMetrics["DATABASES"] as Dictionary<string, object>);
                        }
                        else
                        {
                            Global.log.PrintText("SQLMonitor :: Instance - " + currentInstance + " :: CollectData :: Collect DB Data :: Db data not present",Global.NORMAL_LEVEL);
                        }

                        // Execute Custom Queries
                        Hashtable queryChildKeys = Util.GetDatabaseChildKeys("SQLSERVER", instances[instanceNumber], "QUERY_MONITOR");
                        // Custom queries are configured under QUERY_MONITOR for this instance;
                        // each poll makes a new SQLUtil and connection for them.
                        if ( queryChildKeys != null)
                        {
                            Global.log.PrintText("Going to execute custom queries :: instance - " + instances[instanceNumber], Global.NORMAL_LEVEL);
                            SQLUtil SQLUtilObj = new SQLUtil(instances[instanceNumber], "", null);
                            // CollectCustomQueryData returns null or an empty list when nothing
                            // ran, and neither is added.
                            List<Object> customQueryData = CollectCustomQueryData(SQLUtilObj, instances[instanceNumber], queryChildKeys);
                            if (customQueryData != null && customQueryData.Count > 0)
                            {
                                // Custom query results can exist without database data, so
                                // finalDBData is created on demand to carry them.
                                if (finalDBData == null)
                                {
                                    finalDBData = new Dictionary<string, object>();
                                    Global.log.PrintText("finalDBData is null :: instance - " + instances[instanceNumber], Global.DEBUG_LEVEL);
                                }
                                finalDBData.Add("QUERY_MONITOR", customQueryData);
                            }
                            else
                                Global.log.PrintText("SQLMonitor :: customQueryData is null or empty :: instance - " + instances[instanceNumber], Global.NORMAL_LEVEL);
                        }
                        else
                            Global.log.PrintText("SQLMonitor :: No custom query present to be executed :: instance - " + instances[instanceNumber], Global.NORMAL_LEVEL);
                            

                        if (finalDBData != null)
                        {
                            // mid is added only if sqldb did not already supply one.
                            if (!finalDBData.ContainsKey("mid"))
                            {
                                finalDBData.Add("mid", currentInstanceMonkey);
                                Global.log.PrintText("Adding mid to finalDBData :: instance - " + instances[instanceNumber], Global.DEBUG_LEVEL);
                            }
                            // Hands the payload to the database App, naming DATABASES as the key
                            // used to split it by size.
                            sqlDBApp[instanceNumber].SplitDataBasedOnSize(finalDBData, "DATABASES");
                            Global.log.PrintText("CollectData :: finalDBData persisted for instance - " + instances[instanceNumber], Global.NORMAL_LEVEL);
                        }
                        else
                            Global.log.PrintText("CollectData :: finalDBData is null :: instance - " + instances[instanceNumber], Global.NORMAL_LEVEL);
                    }
                    else
                    {
                        // Instances not activated write nothing to either App on this poll.
                        Global.log.PrintText("SQLMonitor :: Instance - " + currentInstance + " :: CollectData :: " + instances[instanceNumber] + " Monitor Activated is " + monitorActivated, Global.NORMAL_LEVEL);
                    }
                    
                }

                Global.log.PrintText("SQLMonitor :: Thread ended :: Thread ID - " + Thread.CurrentThread.ManagedThreadId,Global.NORMAL_LEVEL);
            }
            catch (Exception e)
            {
                Global.log.PrintText("SQLCollectData :: Exception - " + e.Message, Global.NORMAL_LEVEL);
            }
            finally
            {
                // Runs on every exit, including the early returns and caught exceptions, balancing
                // the increment made at the start.
                Interlocked.Decrement(ref inProgressThreads);
                // Setting the event tells the waiting side this group is finished; it is skipped
                // only when the event could not be read from the input.
                if (doneEvent != null)
                    doneEvent.Set();
            }
        }

        /// <summary>
        /// Stops each instance's perfmon service; the next local poll whose status is up calls
        /// Start again with sqlApp[i].config.
        /// </summary>
        public void UpdateAppConfig()
        {
            for (int i = 0; i < instanceCount; i++)
            {
                sqlService[i].Stop();

                Global.log.PrintText("UpdateAppConfig :: Updated conf file for ...... " + instances[i], Global.NORMAL_LEVEL);
            }
        }

        #endregion

        /// <summary>
        /// Reads the local and remote instance lists from two comma-separated registry values and
        /// joins them with local names first. Example: SQLINSTANCES 'SQLSERVER,INST1' and
        /// SQLREMOTEINSTANCES 'R1' give ['SQLSERVER','INST1','R1'] and true. A value that is empty
        /// or the word NULL in any case counts as no instances; false is returned when both are
        /// absent or reading fails. Names are not trimmed here, since Init strips spaces later.
        /// </summary>
        private bool GetSQLInstances()
        {
            bool result = false;
            try
            {
                string sqlInstances = null;
                string sqlRemoteInstances = null;
                string[] strInstances = null;
                string[] strRemoteInstances = null;
                int curInstanceCount = 0, remoteInstanceCount = 0, allInstanceCount = 0;
                
                sqlInstances = Util.ReadReg(Global.sqlMonitoringRegKey, "SQLINSTANCES", true);
                sqlRemoteInstances = Util.ReadReg(Global.sqlMonitoringRegKey, "SQLREMOTEINSTANCES", true);
                
                if (!string.IsNullOrEmpty(sqlInstances) && !string.Equals(sqlInstances,"NULL",StringComparison.OrdinalIgnoreCase))
                {
                    Global.log.PrintText("GetSQLInstances :: SQL Instances....." + sqlInstances, Global.NORMAL_LEVEL);
                    
                    // Split keeps empty entries, so 'A,,B' gives three names, one of them empty.
                    strInstances = sqlInstances.Split(',');
                    curInstanceCount = strInstances.Length;
                }

                if(!string.IsNullOrEmpty(sqlRemoteInstances) && !string.Equals(sqlRemoteInstances,"NULL",StringComparison.OrdinalIgnoreCase))
                {
                    Global.log.PrintText("GetSQLInstances :: SQL Instances....." + sqlRemoteInstances, Global.NORMAL_LEVEL);
                    
                    strRemoteInstances = sqlRemoteInstances.Split(',');
                    remoteInstanceCount = strRemoteInstances.Length;
                }
                
                allInstanceCount = (curInstanceCount + remoteInstanceCount);
                if (allInstanceCount > 0)
                {
                    instances = new string[allInstanceCount];
                    if (strInstances != null)
                    { 
                        strInstances.CopyTo(instances, 0);
                    }
                    if (strRemoteInstances != null)
                    { 
                        // Remote names start right after the local ones, at index
                        // curInstanceCount.
                        strRemoteInstances.CopyTo(instances, curInstanceCount);
                    }
                    Global.log.PrintText("GetSQLInstances :: OverallInstances - " + string.Join(" ",instances), Global.NORMAL_LEVEL);
                    result = true;
                }
                else
                {
                    Global.log.PrintText("GetSQLInstances :: No SQL Instances found!", Global.NORMAL_LEVEL);
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("GetSQLInstances :: Exception - " + e.Message, Global.NORMAL_LEVEL);
            }
            return result;
        }

        /// <summary>
        /// Maps an instance name to its service name and returns Util.IsServiceRunning's result:
        /// SQLSERVER checks MSSQLSERVER, _SQLSERVER checks MSSQL$SQLSERVER, and INST1 checks
        /// MSSQL$INST1. An exception is logged and 0 is returned.
        /// </summary>
        internal static int GetOverallStatus(string instance)
        {
            int overallState = 0;
            try
            {
                if (instance == "SQLSERVER")
                {
                    overallState = Util.IsServiceRunning("MSSQLSERVER");

                }
                else if (instance.Equals("_SQLSERVER"))
                {
                    overallState = Util.IsServiceRunning("MSSQL$SQLSERVER");

                }
                else
                {
                    overallState = Util.IsServiceRunning("MSSQL$" + instance);
                }
                

            }
            catch (Exception e)
            {
                Global.log.PrintText("SQL :: GetOverallStatus :: Exception - " + e.Message,Global.NORMAL_LEVEL);
            }
            return overallState;
        }

        #region SQL_Data_Collection
        /// <summary>
        /// Adds ST from the instance service, EC, SAST from the agent service and SBST from
        /// SQLBrowser to the given dictionary and returns ST; the dictionary must not already hold
        /// these keys, since Add is used. EC is 10002 when ST is 0 and '-' otherwise. Agent names
        /// follow the instance: SQLSERVER uses SQLSERVERAGENT, _SQLSERVER uses SQLAgent$SQLSERVER,
        /// others SQLAgent$ plus the name. Only an exception thrown here yields -1, and then
        /// nothing is added; GetOverallStatus catches its own errors, so a failed instance check
        /// reads as 0.
        /// </summary>
        private int GetStatus(string instance, Dictionary<string, object> mssqlGroupMetrics)
        {
            int sqlStatus = 0;
            int browserState = 0;
            int agentState = 0;
            try
            {


                string agentName;
                if (instance.Equals("SQLSERVER"))
                {
                    agentName = "SQLSERVERAGENT";
                }
                else if (instance.Equals("_SQLSERVER"))
                {
                    agentName = "SQLAgent$SQLSERVER";
                }
                else
                {
                    agentName = "SQLAgent$" + instance;
                }
                string browserName = "SQLBrowser";

                //Getting status for SQLAgent, SQLBrowser
                sqlStatus = GetOverallStatus(instance);
                agentState = Util.IsServiceRunning(agentName);
                browserState = Util.IsServiceRunning(browserName);
            }
            catch (Exception e)
            {
                Global.log.PrintText("SQLGetStatus :: " + e.ToString(), Global.NORMAL_LEVEL);
                sqlStatus = -1;
            }
            if (sqlStatus != -1)
            {
                mssqlGroupMetrics.Add("ST", sqlStatus);
                if (sqlStatus == 0)
                {
                    mssqlGroupMetrics.Add("EC", 10002);
                }
                else
                {
                    mssqlGroupMetrics.Add("EC", "-");
                }
                mssqlGroupMetrics.Add("SAST", agentState);
                mssqlGroupMetrics.Add("SBST", browserState);
            }

            return sqlStatus;
        }
        /// <summary>
        /// Runs S247SQLCluster.ps1 for one instance with the double-quoted instance name, the
        /// single-quoted bin\data directory under Global.monDir and Global.scriptTimeout, then
        /// reads SQLCluster_&lt;instance&gt;.txt from Global.scriptOutputDir. The file is deleted
        /// after reading, its JSON is stored in Global.sqlClusterInfo and parsed again for the
        /// return value. Returns null on an empty name, a missing file or any exception;
        /// Hashtable.Add throws when the instance is already cached, and that case also returns
        /// null.
        /// </summary>
        private Hashtable GetSQLClusterData(string instance)
        {
            try
            {
                if (!string.IsNullOrEmpty(instance))
                {
                    Global.log.PrintText("GetSQLClusterData :: Going to collect cluster Data....." + instance, Global.NORMAL_LEVEL);

                    string args = "\"" + instance + "\" '" + Global.monDir + "bin\\data' " + Global.scriptTimeout;
                    string errors = string.Empty;
                    string result = Script.ScriptUtil.ExecuteScript(Global.scriptDir + "S247SQLCluster.ps1", args, null, ref errors);
                    Global.log.PrintText("GetSQLClusterData :: script output - " + result, Global.NORMAL_LEVEL);   
                   

                    if(!string.IsNullOrEmpty(errors))
                    {
                        sqlApp[instanceNumber].DCErrors.Add("S247SQLCluster.ps1", errors);
                    }  

                    string outputFile = Global.scriptOutputDir + "SQLCluster_" + instance + ".txt";
                    if (File.Exists(outputFile))
                    {
                        string outputData = File.ReadAllText(outputFile);
                        Global.log.PrintText("GetSQLClusterData :: cluster data - " + outputData, Global.DEBUG_LEVEL);
                        File.Delete(outputFile);
                        Global.sqlClusterInfo.Add(instance,JSONAdaptor.JSONFormatter.Instance.ToObject(outputData) as Hashtable);
                        return JSONAdaptor.JSONFormatter.Instance.ToObject(outputData) as Hashtable;
                    }
                    else
                    {
                        Global.log.PrintText("GetSQLClusterData :: Error :: Output file not found......"+instance, Global.NORMAL_LEVEL);  
                    }

                }
                else
                {
                    Global.log.PrintText("GetSQLClusterData :: instance is NULL!!!", Global.NORMAL_LEVEL);
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("GetSQLClusterData :: Exception -> " + e.Message, Global.NORMAL_LEVEL);
            }
            return null;
        }
        /// <summary>
        /// Runs each configured query whose status is '0' over one shared connection and returns
        /// one dictionary per query holding the result plus cid, taken from the query's mid, and
        /// templateId. Returns null when an input is missing or no connection is obtained; an empty
        /// list means no entry had status '0', and on an exception inside the loop the list built
        /// so far is returned.
        /// </summary>
        private List<Object> CollectCustomQueryData(SQLUtil SQLUtilObj, string instanceName, Hashtable queryChildKeys)
        {
            List<Object> customQueryData = null;

            try
            {
                Global.log.PrintText("Going to execute custom query in instance - " + instanceName, Global.NORMAL_LEVEL);
                if (SQLUtilObj != null && queryChildKeys != null && !string.IsNullOrEmpty(instanceName))
                {
                    SqlConnection sqlCon = SQLUtilObj.GetSQLConnection();
                    if (sqlCon == null)
                    {
                        Global.log.PrintText(" sqlCon is null. Custom query execution failed :: instance - " + instanceName, Global.NORMAL_LEVEL);
                        return null;
                    }
                    
                    customQueryData = new List<Object>();

                    foreach (string queryName in queryChildKeys.Keys)
                    {
                        Global.log.PrintText("CollectCustomQueryData :: processing custom query with queryName - " + queryName + " :: instanceName - " + instanceName, Global.NORMAL_LEVEL);
                        Dictionary<string, object> queryOutputData = new Dictionary<string, object>();

                        Hashtable htquery = queryChildKeys[queryName] as Hashtable;

                        //status check? - Successfully processed?
                        if (htquery.ContainsKey("status") && (htquery["status"] as string).Equals("0"))
                        {
                            // Hashtable returns null for a missing key, so a query without query
                            // or mid passes null on as it is.
                            string query = htquery["query"] as string;
                            string customQueryMonitorID = htquery["mid"] as string;
                            String templateId = string.Empty;
                            // templateId stays an empty string when absent.
                            if (htquery.ContainsKey("templateId"))
                                templateId = htquery["templateId"] as string;
                            else
                                Global.log.PrintText("CollectCustomQueryData :: templateId doesn't exist :: instanceName - " + instanceName, Global.NORMAL_LEVEL);
                            string isDB = htquery["isDB"] as string;
                            string dbName = null;
                            // A database name is used only when isDB is 'true' in any case and
                            // DBName exists; otherwise null is passed as the database.
                            if (htquery.ContainsKey("DBName") && !string.IsNullOrEmpty(isDB) && isDB.ToLower().Equals("true"))
                            {
                                dbName = htquery["DBName"] as string;
                                Global.log.PrintText("CollectCustomQueryData :: isDB - true :: dbName - " + dbName + " :: instanceName - " + instanceName, Global.NORMAL_LEVEL);
                            }
                            else
                                Global.log.PrintText("CollectCustomQueryData :: dbName doesn't exist :: dbName - " + dbName + " :: instanceName - " + instanceName, Global.NORMAL_LEVEL);
                            
                            Global.log.PrintText("CollectCustomQueryData :: isDB - " + isDB + " :: instanceName - " + instanceName, Global.NORMAL_LEVEL);
                            queryOutputData = SQLUtilObj.ExecuteAndGetQueryResult(sqlCon, query, "SQLSERVER", dbName);

                            // A failed query is recorded with availability 0, so it still appears
                            // in the list with its cid.
                            if (queryOutputData == null)
                            {
                                Global.log.PrintText("CollectCustomQueryData :: queryOutputData is null :: instanceName - " + instanceName + " :: dbName - " + dbName, Global.NORMAL_LEVEL);
                                queryOutputData = new Dictionary<string, object>();
                                queryOutputData.Add("availability", 0);
                            }

                            queryOutputData.Add("cid", customQueryMonitorID);
                            queryOutputData.Add("templateId", templateId);
                            customQueryData.Add(queryOutputData);
                            Global.log.PrintText("CollectCustomQueryData :: DC completed for queryName - " + queryName + " :: instanceName - " + instanceName + " :: dbName - " + dbName, Global.NORMAL_LEVEL);
                        }
                        else
                            Global.log.PrintText("CollectCustomQueryData :: skipping query as status is not 0", Global.NORMAL_LEVEL);
                    }
                    // The connection opened before the loop is closed once all queries have run.
                    SQLUtilObj.SQLCloseConnection(sqlCon);
                }
                else
                {
                    Global.log.PrintText("CollectCustomQueryData :: queryChildKeys or instanceName is null :: instanceName - " + instanceName, Global.NORMAL_LEVEL);
                }

            }
            catch (Exception e)
            {
                Global.log.PrintText("CollectCustomQueryData :: Exception - " + e.ToString(), Global.NORMAL_LEVEL);
            }
            return customQueryData;
        }
        #endregion

        #region DB_Data_Collection

        /// <summary>
        /// Applies the ID info file's DATABASES section to the collected DATABASES group: both go
        /// with Global.appChildDataCount to Util.FilterChildDataDic, and the result has its size
        /// columns converted. Returns null when either input is null, the config has no DATABASES
        /// key or an exception occurs.
        /// </summary>
        public Dictionary<string, object> UpdateDatabases(Dictionary<string, object> dataDic, Hashtable configInfoHash)
        {
            Dictionary<string, object> updatedDic = null;

            try
            {
                if (dataDic != null && configInfoHash != null && configInfoHash.ContainsKey("DATABASES"))
                {
                    Hashtable configDBHash = configInfoHash["DATABASES"] as Hashtable;
                    Dictionary<string, object> infoDic = Util.HashTableToDictionary(configDBHash);
                    updatedDic = Util.FilterChildDataDic(dataDic, Global.appChildDataCount, infoDic);

                    if (updatedDic != null)
                    {
                        Global.log.PrintText("SQL :: UpdateDatabases :: updating dataDic.....", Global.NORMAL_LEVEL);
                        UpdateDatabasesFileSize(ref updatedDic);
                    }
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("SQL :: UpdateDatabases - Exception - " + e.Message, Global.NORMAL_LEVEL);
            }

            return updatedDic;
        }

        /// <summary>
        /// Divides LFS, LFUS and DFS of every database entry by 1024 and rounds to four decimals,
        /// in place. Example: DFS '5120' becomes 5.0 and LFS 1000.0 becomes 0.9766. String values
        /// go through double.Parse, which follows the current culture; other values must be boxed
        /// doubles, since the cast unboxes. An exception stops the loop, leaving earlier entries
        /// converted and later ones unchanged.
        /// </summary>
        private void UpdateDatabasesFileSize (ref Dictionary<string, object> updatedDic)
        {
            string[] coloumnList = { "LFS", "LFUS", "DFS" };

            try
            {
                if (updatedDic != null)
                {
                    foreach (string key in updatedDic.Keys)
                    {
                        Dictionary<string, object> dataDic = updatedDic[key] as Dictionary<string, object>;

                        foreach (string coloumnName in coloumnList)
                        {
                            if (dataDic.ContainsKey(coloumnName))
                            {
                                object columnValue = dataDic[coloumnName];
                                //Logic to convert to MB
                                double bVal;
                                if (columnValue.GetType() == typeof(string))
                                {
                                    bVal = double.Parse(columnValue.ToString());
                                }
                                else
                                {
                                    bVal = (double)columnValue;
                                }
                                double newVal = Math.Round((bVal / 1024), 4);
                                dataDic[coloumnName] = newVal;
                            }
                        }
                    }
                }
                else
                {
                    Global.log.PrintText("UpdateDatabasesFileSize :: updatedDic is null",Global.NORMAL_LEVEL);
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("SQL :: UpdateDatabasesFileSize - Exception -> " + e.Message,Global.NORMAL_LEVEL);
            }
        }
        #endregion

    }
}
