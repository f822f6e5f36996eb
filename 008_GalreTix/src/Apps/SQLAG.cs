using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Threading;
using System.IO;
using System.Management;
using System.ServiceProcess;
using System.Collections;
using System.Collections.Generic;
using GalreTix;
using GalreTix.APPInterfaces;
using JSONAdaptor;

namespace GalreTix.Apps
{
    /// <summary>
    /// Most state here is static, so every SQLAG instance and the static discovery methods share
    /// one set of per-AG arrays and one databaseDict; the constructor and Init overwrite that
    /// shared state.
    /// </summary>
    class SQLAG : IAPPMonitor
    {
        #region member variables

        /// <summary>
        /// Maps SQL instance name to a Dictionary keyed by AG name whose value is the
        /// List&lt;string&gt; of that AG's database names on this server's replica, e.g. {"PROD":
        /// {"AG1": ["Sales", "HR"]}}. UpdateSQLAGDatabaseDict fills it; CollectData reads it to
        /// decide when to rediscover databases and to keep only matching entries of
        /// AG_Databases_Perf.
        /// </summary>
        public static Dictionary<string, object> databaseDict = new Dictionary<string, object>();

        /// <summary>
        /// Loop flag for ConfigOnChange. It is set just before the thread starts and cleared by
        /// StopConfigThread or by the thread itself after an exception. The loop checks it only
        /// once per pass, so clearing it does not cut a sleep short.
        /// </summary>
        private bool runConfigOnchange;        
        /// <summary>
        /// Folder under Global.monDir where ConfigOnChange writes
        /// SQLAG_ConfigOnChange_&lt;agName&gt;.txt; the constructor creates it when missing.
        /// </summary>
        private String clusterOnChangeDir;
        private Thread configOnChangeThread;
        /// <summary>
        /// Placeholder token for the AG name. Init pairs it with the AG name in the map given to
        /// SQLUtil, and DiscoverSQLAGChild replaces it directly in the child discovery queries.
        /// </summary>
        private static string toReplace = "AG_NAME";
        /// <summary>
        /// Number of AG elements and the bound of every per-AG loop, including the background
        /// thread's. The constructor sets it to zero and Init sets it to agElement.Count before
        /// sizing the arrays.
        /// </summary>
        private static int agCount;
        /// <summary>
        /// Element names from config in the form &lt;instance&gt;@&lt;agName&gt;. The text after
        /// the last '@' is the AG name; the text before the first '@' is the instance token that
        /// Init maps to a service name. List order fixes the index i used in every per-AG array.
        /// </summary>
        private static List<string> agElement;
        /// <summary>
        /// Per-AG application objects, one per element, each holding the instance name, replica
        /// name, DCErrors and the config used by perfmon.
        /// </summary>
        private static App[] sqlAGApp;
        private static SQLUtil[] sqlUtil;
        /// <summary>
        /// Remote collectors are created lazily in CollectData, only for instances whose SQLSERVER
        /// config has isRemote "true", and are then reused across cycles.
        /// </summary>
        private static SQLRemoteAG[] sqlRemoteAGObj;
        /// <summary>
        /// One performance monitor service per AG. It is started with that AG's App config in each
        /// cycle that collects local perfmon data, and stopped in UpdateAppConfig.
        /// </summary>
        private PerfMonitor.Services.IPerformanceMonitorService[] SqlAGService;
        /// <summary>
        /// Per-AG name SQLAG_&lt;element&gt;_ID.info, passed to Util.MapIds once the replica role
        /// is known. It stays null for any AG that Init's loop did not reach.
        /// </summary>
        internal static string[] agConfigInfoFile;

        public string monitorType { get; set; }
        /// <summary>
        /// Poll interval in milliseconds, set at the end of a successful Init from
        /// Global.pollInterval.
        /// </summary>
        public int AppPollInterval { get; set; }
        public DateTime lastAppDCTime { get; set; }

        #endregion

        /// <summary>
        /// AG discovery query used for servers whose major version is 14 or later. '_INSTANCE_' is
        /// replaced with the instance name so every row carries it. IsPrimary is 'TRUE' for
        /// PRIMARY, 'FALSE' for SECONDARY and NULL for any other role. The WHERE clause keeps only
        /// this server's own replica, and the column aliases must match discMetric.
        /// </summary>
        public static string discoveryQuery = "SELECT '_INSTANCE_' as Instance, " +
                                                    "CASE WHEN role_desc = 'PRIMARY' THEN 'TRUE' " +
                                                    "WHEN role_desc = 'SECONDARY' THEN 'FALSE' ELSE NULL END as IsPrimary, cluster_type_desc as CTD, " +
                                                    "cluster_name as CN, name as AGN, replica_server_name as RSN, " +
                                                    "join_state_desc as JSD from sys.dm_hadr_cluster, sys.availability_groups a inner join " +
                                                    "sys.dm_hadr_availability_replica_cluster_states b on b.group_id = a.group_id " +
                                                    "inner join sys.dm_hadr_availability_replica_states c on (c.group_id = b.group_id " +
                                                    " and b.replica_id = c.replica_id) where replica_server_name = @@servername;";

        /// <summary>
        /// Same query for major versions 11 through 13, with the literal 'wsfc' returned as CTD
        /// instead of cluster_type_desc. Everything else matches discoveryQuery, so both fill the
        /// same columns.
        /// </summary>
        public static string discoveryQueryWithDefaultCTD = "SELECT '_INSTANCE_' as Instance, " +
                                                    "CASE WHEN role_desc = 'PRIMARY' THEN 'TRUE' " +
                                                    "WHEN role_desc = 'SECONDARY' THEN 'FALSE' ELSE NULL END as IsPrimary, 'wsfc' as CTD, " +
                                                    "cluster_name as CN, name as AGN, replica_server_name as RSN, " +
                                                    "join_state_desc as JSD from sys.dm_hadr_cluster, sys.availability_groups a inner join " +
                                                    "sys.dm_hadr_availability_replica_cluster_states b on b.group_id = a.group_id " +
                                                    "inner join sys.dm_hadr_availability_replica_states c on ( c.group_id = b.group_id " +
                                                    "and b.replica_id = c.replica_id ) where replica_server_name = @@servername;";

        /// <summary>
        /// Column aliases read from each discovery row; they are passed as both metric-list
        /// arguments of ConnectAndExecuteQuery. A row is accepted only if it has AGN.
        /// </summary>
        public static List<string> discMetric = new List<string>() { "AGN", "RSN", "JSD","CTD","CN","IsPrimary","Instance" };
        /// <summary>
        /// Lists every replica of one AG with its role. 'AG_NAME' sits inside a SQL string literal,
        /// and DiscoverSQLAGChild replaces it with the AG name after doubling any single quotes.
        /// </summary>
        private const string replicaQuery = "select ar.replica_server_name as ReplicaName, ars.role_desc as ReplicaRole,ag.name as AGName " +
                                            "from sys.availability_groups ag inner join sys.availability_replicas ar on ag.group_id = ar.group_id " +
                                            "inner join sys.dm_hadr_availability_replica_states ars on ar.group_id = ars.group_id and ar.replica_id = ars.replica_id " +
											"where ag.name = 'AG_NAME'";
		/// <summary>
		/// Aliases of replicaQuery's columns, in the order the query returns them.
		/// </summary>
		private static List<string> replicaMetric = new List<string>() { "ReplicaName" , "ReplicaRole", "AGName" };

        /// <summary>
        /// Lists the databases that this server's replica holds for the AG named by the 'AG_NAME'
        /// placeholder. UpdateSQLAGDatabaseDict stores its DBName column.
        /// </summary>
        private const string databaseQuery = "select drcs.database_name as DBName from sys.availability_replicas ar join " +
                                            "sys.dm_hadr_database_replica_cluster_states drcs on (ar.replica_id = drcs.replica_id) " +
                                            "join sys.dm_hadr_database_replica_states drs on (drcs.replica_id = drs.replica_id and drcs.group_database_id = drs.group_database_id) " +
                                            "where ar.replica_server_name = @@SERVERNAME and drs.group_id = (select group_id from sys.availability_groups " +
                                            "where name = 'AG_NAME');";

        private static List<string> databaseMetric = new List<string>() { "DBName" };

        /// <summary>
        /// Resets the shared agCount and makes sure the ConfigOnChange folder exists. A failure to
        /// create the folder is only logged, and construction still completes.
        /// </summary>
        public SQLAG()
        {
            agCount = 0;

            try
            {
                runConfigOnchange = false;

                //create data directory for ag agent.....
                clusterOnChangeDir = Global.monDir + "bin\\ClusterData\\";
                if (!Directory.Exists(clusterOnChangeDir))
                {
                    Global.log.PrintText("GetSQLAG :: Going to create Cluster data directory.....", Global.NORMAL_LEVEL);
                    Directory.CreateDirectory(clusterOnChangeDir);
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("GetSQLAG :: Exception - " + e.Message, Global.NORMAL_LEVEL);
            }
        }

        /// <summary>
        /// Builds the per-AG arrays and prepares each AG's App, SQLUtil and perfmon service. It
        /// returns false at the first element without LastCreatedJSONNum or on any exception; in
        /// that case later elements get no objects and AppPollInterval is not set. When
        /// GetSqlAGNames returns false, no arrays are built and Init goes on to return true.
        /// </summary>
        public bool Init()
        {
            // An entry is added only when LastCreatedJSONNum is non-empty, and an empty value
            // makes Init return at once. Because of that, lastCreatedJSONNumList[i] always lines up with
            // agElement[i].
            List<string> lastCreatedJSONNumList = new List<string>();
            try
            {
                Global.log.PrintText("GetSQLAG :: inside init()", Global.NORMAL_LEVEL);
                if (GetSqlAGNames())
                {
                    // Every array is sized from this one count, so index i refers to the same AG
                    // in each of them.
                    agCount = agElement.Count;
                    sqlAGApp = new App[agCount];
                    sqlUtil = new SQLUtil[agCount];
                    sqlRemoteAGObj = new SQLRemoteAG[agCount];
                    SqlAGService = new PerfMonitor.Services.IPerformanceMonitorService[agCount];
                    agConfigInfoFile = new string[agCount];
                    for (int i = 0; i < agCount; i++)
                    {
                        //Create App object
                        sqlAGApp[i] = new App();
                        //resolve perfmon
                        SqlAGService[i] = new PerfMonitor.Services.PerformanceMonitorService();

                        //associate sql  instance name
                        sqlAGApp[i].instanceName = DataCollection.GetJSONElementKey("SQLAG", agElement[i], "InstanceName");
                        Global.log.PrintText("SQLAG :: Perfmon Services " + agElement[i], Global.NORMAL_LEVEL);

                        string lastCreatedJSONNum = DataCollection.GetJSONElementKey("SQLAG", agElement[i], "LastCreatedJSONNum");
                        sqlAGApp[i].repName = DataCollection.GetJSONElementKey("SQLAG", agElement[i], "ReplicaName");

                        Dictionary<string, string> customQueryRplc = new Dictionary<string, string>();
                        // Example: 'PROD@AG1' gives instName 'PROD' and agName 'AG1'. With
                        // 'PROD@X@AG1' the AG name is still the last part, 'AG1'. Without an '@',
                        // both are the whole element name.
                        string[] nameParts = agElement[i].Split('@');

                        string instName = nameParts[0];
                        string agName = nameParts[nameParts.Length - 1];

                        // The map pairs the AG_NAME token with this AG's name and is handed to the
                        // AG's SQLUtil together with SQLAGQueries.xml.
                        customQueryRplc.Add(toReplace, agName);
                        sqlUtil[i] = new SQLUtil(sqlAGApp[i].instanceName, "SQLAGQueries.xml", customQueryRplc);

                        // Because the loop returns on an empty value, one element without
                        // LastCreatedJSONNum stops setup for every element after it as well.
                        if (!string.IsNullOrEmpty(lastCreatedJSONNum))
                        {
                            lastCreatedJSONNumList.Add(lastCreatedJSONNum);

                            Dictionary<string, string> replacements = new Dictionary<string, string>();

                            // Fills the [0] slot with a service name from the instance token.
                            // 'SQLSERVER' in any case gives 'SQLServer', '_SQLSERVER' gives
                            // 'MSSQL$SQLSERVER', and any other token such as 'PROD' gives
                            // 'MSSQL$PROD'.
                            if (instName.Equals("SQLSERVER", StringComparison.OrdinalIgnoreCase))
                            {
                                Global.log.PrintText("SQLAG :: Init :: Current instance: " + sqlAGApp[i].instanceName + " - Default Instance", Global.NORMAL_LEVEL);
                                replacements["[0]"] = "SQLServer"; //default Services
                            }
                            else
                            {
                                Global.log.PrintText("SQLAG :: Init :: Current instance: " + sqlAGApp[i].instanceName + " - Named Instance", Global.NORMAL_LEVEL);
                                if (instName.Equals("_SQLSERVER", StringComparison.OrdinalIgnoreCase))
                                {
                                    replacements["[0]"] = "MSSQL$SQLSERVER";
                                }
                                else
                                {
                                    replacements["[0]"] = "MSSQL$" + instName;//named instance
                                }
                            }

                            replacements["[1]"] = "SQLAG_" + agElement[i] + "_ID"; // ag name

                            agConfigInfoFile[i] = "SQLAG_" + agElement[i] + "_ID.info";

                            // The App is named SQLAG_<agName> from the AG name alone, while the
                            // replacements carry the full element name.
                            sqlAGApp[i].Initialise("SQLAG_" + agName, lastCreatedJSONNumList[i], "SQLAGMetricsConfig.xml", replacements, Global.dbFilePath);
                        }
                        else
                        {
                            Global.log.PrintText("SQLAG :: Init :: ERROR in " + agName + sqlAGApp[i].instanceName, Global.NORMAL_LEVEL);
                            return false;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("GetSQLAG :: Init :: Exception - " + e.Message, Global.NORMAL_LEVEL);
                return false;
            }
            // Global.pollInterval is treated as seconds; e.g. 300 becomes 300000 ms.
            AppPollInterval = Global.pollInterval * 1000;
            return true;
        }

        /// <summary>
        /// Runs one collection cycle and writes one JSON file for each AG whose MONITORACTIVATED
        /// value is TRUE in any case. The main steps are child discovery on request, a status
        /// check, query and perfmon collection while the instance is up, cluster info and ID
        /// mapping, then the write. An exception outside the inner catches ends the cycle for the
        /// remaining AGs and skips the final thread check.
        /// </summary>
        public void CollectData()
        {
            // Becomes true if any AG's instance reports an active status this cycle; otherwise the
            // config thread is stopped after the loop.
            bool sqlActive = false;

            try
            {
                // Keyed by instance name and holding a parsed perfmon sample or remote result, so
                // later AGs on the same instance in this cycle reuse it instead of collecting
                // again.
                Dictionary<string, object> perfDataCombo = new Dictionary<string, object>();
                for (int i = 0; i < agCount; i++)
                {
                    string replicaRole = string.Empty;
                    Dictionary<string, object> finalDict = new Dictionary<string, object>();
                    Dictionary<string, object> sqlDict = new Dictionary<string, object>();
                    List<string> ErrorList = new List<string>();

                    Global.log.PrintHeader("SQLAG :: CollectData :: Current SQLAG :: " + agElement[i], Global.NORMAL_LEVEL);

                    string ischildDiscover = DataCollection.GetJSONElementKey("SQLAG", agElement[i], "IsChildDiscover");

                    // 'PROD@AG1' gives 'AG1'. With no '@', LastIndexOf returns -1 and the whole
                    // name is used, which matches Init's split.
                    string agName = agElement[i].Substring(agElement[i].LastIndexOf('@') + 1);

                    Global.log.PrintText("SQLAG :: CollectData :: ischildDiscover - " + ischildDiscover, Global.NORMAL_LEVEL);

                    // A requested child discovery runs both the Replica and Database queries over
                    // its own connection, then resets IsChildDiscover to FALSE, so it runs once
                    // per request. It is skipped while Global.skipDC is set.
                    if (ischildDiscover.Equals("TRUE", StringComparison.InvariantCultureIgnoreCase) && !Global.skipDC)
                    {
                        Global.log.PrintText("SQLAG :: CollectData :: going to start ConnectAndDiscoverSQLAGChild :: ischilddiscover - true", Global.NORMAL_LEVEL);
                        ConnectAndDiscoverSQLAGChild(agElement[i], agName, sqlUtil[i]);
                    }

                    string monitorActivated = DataCollection.GetJSONElementKey("SQLAG", agElement[i], "MONITORACTIVATED");

                    if (monitorActivated.Equals("TRUE", StringComparison.InvariantCultureIgnoreCase))
                    {
                        Global.log.PrintText("SQLAG :: CollectData :: getting sql connection", Global.NORMAL_LEVEL);

                        // One connection per AG is shared by the remote collector, database
                        // discovery and query collection, and is closed only after the file is
                        // written. A null connection is only logged, and the later steps receive
                        // null.
                        SqlConnection sqlCon = sqlUtil[i].GetSQLConnection();

                        if (sqlCon != null)
                        {
                            Global.log.PrintText("SQLAG :: CollectData :: sqlCon opened successfully", Global.NORMAL_LEVEL);
                        }
                        else
                        {
                            Global.log.PrintText("SQLAG :: CollectData :: sqlCon is null", Global.NORMAL_LEVEL);
                        }
                        Global.log.PrintText("SQLAG :: CollectData :: monitorActivated - TRUE", Global.NORMAL_LEVEL);

                        // Compared further down with 'TRUE' case-sensitively, unlike
                        // MONITORACTIVATED.
                        string sendAgConfig = DataCollection.GetJSONElementKey("SQLAG", agElement[i], "SendAGConfig");

                        // Stays -1 when the remote path throws before returning. The active check
                        // below treats both 0 and -1 as down.
                        int sqlStatus = -1;

                        //check for remote instance...
                        string isRemoteInst = DataCollection.GetJSONElementKey("SQLSERVER", sqlAGApp[i].instanceName, "isRemote");

                        if (!string.IsNullOrEmpty(isRemoteInst) && isRemoteInst.Equals("true", StringComparison.OrdinalIgnoreCase))
                        {
                            Global.log.PrintText("SQLAG :: CollectData :: isRemote true for instance - " + sqlAGApp[i].instanceName, Global.NORMAL_LEVEL);
                            //initiate remote connector
                            try
                            {
                                Dictionary<string, object> perfDataDict = null;
                                List<string> overAllExceptionList = null;

                                //initialise SQLRemoteAG
                                if (sqlRemoteAGObj[i] == null)
                                {
                                    // Created on the first cycle that reaches this AG as remote,
                                    // then kept in sqlRemoteAGObj[i] for later cycles.
                                    Global.log.PrintText("SQLAG :: CollectData :: Remote :: initialising SQLRemoteAG for - " + sqlAGApp[i].instanceName, Global.NORMAL_LEVEL);
                                    sqlRemoteAGObj[i] = new SQLRemoteAG(sqlAGApp[i].instanceName);
                                }
                                else
                                {
                                    Global.log.PrintText("SQLAG :: CollectData :: Remote :: sqlRemoteAGObj already initialised", Global.NORMAL_LEVEL);
                                }
                                //execute query from remote server
                                sqlStatus = sqlRemoteAGObj[i].CollectData(sqlCon, ref perfDataDict, ref overAllExceptionList);

                                if (sqlStatus != -1)
                                {
                                    Global.log.PrintText("SQLAG :: CollectData :: Remote :: sqlStatus is " + sqlStatus.ToString(), Global.NORMAL_LEVEL);
                                }
                                else
                                {
                                    Global.log.PrintText("SQLAG :: CollectData :: Remote :: sqlStatus is -1", Global.NORMAL_LEVEL);
                                }

                                // The first AG on an instance stores the remote result. Later AGs
                                // on the same instance this cycle keep that entry, and a null
                                // result stores nothing.
                                if (perfDataDict != null && !perfDataCombo.ContainsKey(sqlAGApp[i].instanceName))
                                {
                                    perfDataCombo.Add(sqlAGApp[i].instanceName, perfDataDict);
                                    Global.log.PrintText("SQLAG :: CollectData :: remote perfDataDict done", Global.NORMAL_LEVEL);
                                }
                            }
                            catch (Exception e)
                            {
                                Global.log.PrintText("SQLAG :: CollectData :: Remote :: Exception - " + e.Message, Global.NORMAL_LEVEL);
                            }
                        }
                        else
                        {
                            //Get overall status os sql server
                            sqlStatus = SQLMonitor.GetOverallStatus(sqlAGApp[i].instanceName);
                        }

                        // Only a status other than 0 and -1 counts as active. For example, a
                        // remote call that threw leaves -1, and the AG is written with ST -1 and
                        // no query or perf data.
                        if (sqlStatus != 0 && sqlStatus != -1)
                        {
                            Global.log.PrintText("SQLAG :: CollectData :: sql status active", Global.NORMAL_LEVEL);
                            sqlActive = true;

                            //Update Database List and start child discoveries if server is active
                            //check any one of db key is present in databaseDictionary....
                            if (databaseDict.Count < 0 || !databaseDict.ContainsKey(sqlAGApp[i].instanceName) || !
                                    ((Dictionary<string, object>)databaseDict[sqlAGApp[i].instanceName]).ContainsKey(agName))
                            {
                                // Reached when databaseDict has no list for this instance and AG.
                                // Only the Database discovery runs, over the already open
                                // connection, and the stored list is then kept until a Database
                                // discovery runs again.
                                Global.log.PrintText("SQLAG :: CollectData :: Updating DB List for - " + agName, Global.NORMAL_LEVEL);
                                ConnectAndDiscoverSQLAGChild(agElement[i], agName, sqlUtil[i], "Database", sqlCon);
                            }


                            if (sendAgConfig.Equals("TRUE"))
                            {
                                Global.log.PrintText("SQLAG :: CollectData :: going to CheckAndStartConfigThread", Global.NORMAL_LEVEL);
                                // Called in every active cycle with SendAGConfig TRUE, so a poller
                                // that ended after an exception is started again here.
                                CheckAndStartConfigThread();

                                //collect SQLInsight DC data
                                Global.log.PrintText("SQLAG :: CollectData :: SendAgConfig is TRUE", Global.NORMAL_LEVEL);
                                // Runs this AG's SQLUtil queries over the shared connection.
                                // Results arrive in sqlDict keyed by result name, such as
                                // AG_Details, AG_Replica and AG_Databases, and query errors arrive
                                // in ErrorList.
                                sqlUtil[i].ConnectAndCollectData(ref sqlDict, ref ErrorList, false, null, sqlCon);

                                // The query errors go into this AG's DCErrors under Exceptions and
                                // reach the file through the DCError key.
                                sqlAGApp[i].DCErrors.Add("Exceptions", ErrorList);

                                try
                                {
                                    if (sqlDict != null && sqlDict.ContainsKey("AG_Details"))
                                    {
                                        Global.log.PrintText("SQLAG :: CollectData :: adding queryData - AG_Details", Global.NORMAL_LEVEL);
                                        try
                                        {
                                            // Starts from AG_Details passed through
                                            // MergeDictionaries alone, then folds in the
                                            // AG_REP_COUNT and AG_DB_COUNT results when present,
                                            // so the counts travel inside AG_Details.
                                            Dictionary<string, object> mergedDict = Util.MergeDictionaries(sqlDict["AG_Details"] as Dictionary<string, object>, null);

                                            if (sqlDict.ContainsKey("AG_REP_COUNT") && (sqlDict["AG_REP_COUNT"] != null))
                                            {
                                                Global.log.PrintText("SQLAG :: CollectData :: AG_REP_COUNT", Global.NORMAL_LEVEL);
                                                mergedDict = Util.MergeDictionaries(mergedDict, sqlDict["AG_REP_COUNT"] as Dictionary<string, object>);
                                            }
                                            if (sqlDict.ContainsKey("AG_DB_COUNT") && (sqlDict["AG_DB_COUNT"] != null))
                                            {
                                                Global.log.PrintText("SQLAG :: CollectData :: AG_DB_COUNT", Global.NORMAL_LEVEL);
                                                mergedDict = Util.MergeDictionaries(mergedDict, sqlDict["AG_DB_COUNT"] as Dictionary<string, object>);
                                            }
                                            if (mergedDict != null)
                                            {
                                                finalDict.Add("AG_Details", mergedDict);
                                            }
                                            else
                                            {
                                                Global.log.PrintText("SQLAG :: CollectData :: mergedDic is null", Global.NORMAL_LEVEL);
                                            }
                                        }
                                        catch (Exception e)
                                        {
                                            Global.log.PrintText("SQLAG :: CollectData :: Exception - AG_Details merging :: Message - " + e.Message, Global.NORMAL_LEVEL);
                                        }
                                    }

                                    if (sqlDict != null && sqlDict.ContainsKey("AG_Replica"))
                                    {
                                        Global.log.PrintText("SQLAG :: CollectData :: processing AG_Replica", Global.NORMAL_LEVEL);

                                        // Keyed by replica name; only this AG's own replica, found
                                        // by the ReplicaName from config, decides the role and
                                        // whether replica and database data are sent.
                                        Dictionary<string, object> replicaData = sqlDict["AG_Replica"] as Dictionary<string, object>;

                                        Global.log.PrintText("SQLAG :: CollectData :: Replica - " + sqlAGApp[i].repName, Global.NORMAL_LEVEL);

                                        //check for replica data
                                        if (replicaData.ContainsKey(sqlAGApp[i].repName))
                                        {
                                            //check for replica role
                                            Dictionary<string, object> repDict = replicaData[sqlAGApp[i].repName] as Dictionary<string, object>;
                                            // The Rd value of this replica's row becomes
                                            // replicaRole, which later picks the PRIMARY or
                                            // SECONDARY ID mapping.
                                            if (repDict.ContainsKey("Rd"))
                                            {
                                                Global.log.PrintText("SQLAG :: CollectData :: Replica Role - " + replicaRole, Global.NORMAL_LEVEL);
                                                replicaRole = repDict["Rd"].ToString();
                                            }

                                            // AG_Replica and AG_Databases are added only when the
                                            // config's replica name appears in the replica data.
                                            finalDict.Add("AG_Replica", sqlDict["AG_Replica"]);

                                            if (sqlDict != null && sqlDict.ContainsKey("AG_Databases"))
                                            {
                                                Global.log.PrintText("SQLAG :: CollectData :: adding AG_Databases", Global.NORMAL_LEVEL);
                                                finalDict.Add("AG_Databases", sqlDict["AG_Databases"]);
                                            }
                                            else
                                            {
                                                Global.log.PrintText("SQLAG :: CollectData :: AG_Database is empty", Global.NORMAL_LEVEL);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        Global.log.PrintText("SQLAG :: CollectData :: data for replica " + sqlAGApp[i].repName + " is empty", Global.NORMAL_LEVEL);
                                    }

                                }
                                catch (Exception ex)
                                {
                                    Global.log.PrintText("SQLAG :: CollectData :: Exception - AG_Replica" + ex.ToString(), Global.NORMAL_LEVEL);
                                }
                            }
                            else
                            {
                                Global.log.PrintText("SQLAG :: CollectData :: SendAgConfig is False !!!", Global.NORMAL_LEVEL);
                            }


                            // Perfmon runs at most once per instance per cycle and never for
                            // remote instances, whose data comes from SQLRemoteAG instead.
                            if (!perfDataCombo.ContainsKey(sqlAGApp[i].instanceName))
                            {
                                //Collect perfmon data only for current instance and not for childs....
                                if (string.IsNullOrEmpty(isRemoteInst) || !isRemoteInst.Equals("true", StringComparison.OrdinalIgnoreCase))
                                {
                                    Global.log.PrintText("SQLAG :: CollectData :: collecting perfmon data", Global.NORMAL_LEVEL);
                                    // The service is started with this AG's config, sampled, and
                                    // exported before ResetData runs, so the export holds this
                                    // cycle's sample.
                                    SqlAGService[i].Start(sqlAGApp[i].config);
                                    SqlAGService[i].RecordData();
                                    string perfData = SqlAGService[i].Export();

                                    Global.log.PrintText("SQLAG :: CollectData :: perfData - " + perfData, Global.NORMAL_LEVEL);

                                    SqlAGService[i].ResetData();

                                    if (!string.IsNullOrEmpty(perfData))
                                    {
                                        Global.log.PrintText("SQLAG :: CollectData :: perfData to Dict", Global.NORMAL_LEVEL);
                                        // Export returns JSON. It is parsed into a Hashtable and
                                        // converted to a Dictionary so it can be cached and
                                        // filtered the same way as a remote result.
                                        Hashtable perfHash = JSONFormatter.Instance.ToObject(perfData) as Hashtable;
                                        if (perfHash != null)
                                        {
                                            Dictionary<string, object> perfDict = Util.HashTableToDictionary(perfHash);
                                            perfDataCombo.Add(sqlAGApp[i].instanceName, perfDict);
                                            Global.log.PrintText("SQLAG :: CollectData :: perfDataDict done", Global.NORMAL_LEVEL);
                                        }
                                    }
                                }
                            }

                            try
                            {
                                // From here the cached instance data, local or remote, is cut down
                                // to this AG: its entry under SQLAG, its databases under
                                // AG_Databases_Perf and its replicas under AG_Replica_Perf.
                                if (perfDataCombo.ContainsKey(sqlAGApp[i].instanceName) && perfDataCombo[sqlAGApp[i].instanceName] != null)
                                {
                                    Dictionary<string, object> perfDict = perfDataCombo[sqlAGApp[i].instanceName] as Dictionary<string, object>;

                                    if (perfDict.ContainsKey("SQLAG"))
                                    {
                                        Global.log.PrintText("SQLAG :: CollectData :: perfmon - adding SQLAG", Global.NORMAL_LEVEL);
                                        //filter our current ag data
                                        Dictionary<string, object> agDict = perfDict["SQLAG"] as Dictionary<string, object>;
                                        // The SQLAG section is keyed by AG name, so only this AG's
                                        // counters are taken.
                                        if (agDict.ContainsKey(agName))
                                        {
                                            Dictionary<string, object> perfData = agDict[agName] as Dictionary<string, object>;
                                            //check for AG_Details
                                            if (finalDict.ContainsKey("AG_Details"))
                                            {
                                                // Perf values are merged into the query-based
                                                // AG_Details. The old entry is removed first because
                                                // Dictionary.Add throws on an existing key.
                                                Dictionary<string, object> overAllAGDetails = (Dictionary<string, object>)finalDict["AG_Details"];
                                                finalDict.Remove("AG_Details");
                                                Dictionary<string, object> mergedDict = Util.MergeDictionaries(overAllAGDetails, perfData);
                                                if (mergedDict != null)
                                                {
                                                    finalDict.Add("AG_Details", mergedDict);
                                                }
                                                else
                                                {
                                                    Global.log.PrintText("SQLAG :: CollectData :: merging AG_Details - mergedDict is null", Global.NORMAL_LEVEL);
                                                }
                                            }
                                            else
                                            {
                                                finalDict.Add("AG_Details", perfData);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        Global.log.PrintText("GetSQLAG :: SQLAG key not found", Global.NORMAL_LEVEL);
                                    }

                                    //Add AG_Database_Perf
                                    if (databaseDict.ContainsKey(sqlAGApp[i].instanceName))
                                    {
                                        // Database perf data is filtered to the names stored for
                                        // this AG. Without a stored list, AG_Databases_Perf is
                                        // left out of the document.
                                        Dictionary<string, object> dbDict = databaseDict[sqlAGApp[i].instanceName] as Dictionary<string, object>;
                                        if (dbDict != null && dbDict.ContainsKey(agName))
                                        {
                                            if (perfDict.ContainsKey("AG_Databases_Perf"))
                                            {
                                                Global.log.PrintText("SQLAG :: CollectData :: perfmon - adding AG_Databases_Perf", Global.NORMAL_LEVEL);
                                                Dictionary<string, object> dbFilteredPerfDict = returnFilteredDictKeys(perfDict["AG_Databases_Perf"] as Dictionary<string, object>, dbDict[agName] as List<string>);
                                                finalDict.Add("AG_Databases_Perf", dbFilteredPerfDict);
                                            }
                                            else
                                            {
                                                Global.log.PrintText("GetSQLAG :: AGDatabases key not found", Global.NORMAL_LEVEL);
                                            }
                                        }
                                        else
                                        {
                                            Global.log.PrintText("GetSQLAG :: Databases List empty for :: " + agName, Global.NORMAL_LEVEL);
                                        }
                                    }
                                    if (perfDict.ContainsKey("AG_Replica_Perf"))
                                    {
                                        Global.log.PrintText("SQLAG :: CollectData :: perfmon - adding AG_Replica_Perf", Global.NORMAL_LEVEL);
                                        // Keeps replica perf keys whose part before the first ':'
                                        // equals the AG name, e.g. 'AG1:NODE2' for AG1.
                                        Dictionary<string, object> agFilteredPerfDict = returnFilteredDictKeys(perfDict["AG_Replica_Perf"] as Dictionary<string, object>, null, agName);
                                        finalDict.Add("AG_Replica_Perf", agFilteredPerfDict);
                                    }
                                    else
                                    {
                                        Global.log.PrintText("SQLAG :: CollectData :: AGReplicas key not found", Global.NORMAL_LEVEL);
                                    }

                                    // ErrCode and Msg are written whenever perf data exists for
                                    // the instance, as empty strings when perfmon gave none.
                                    if (perfDict.ContainsKey("ErrCode"))
                                    {
                                        finalDict.Add("ErrCode", perfDict["ErrCode"]);
                                    }
                                    else
                                    {
                                        finalDict.Add("ErrCode", "");
                                    }
                                    if (perfDict.ContainsKey("Msg"))
                                    {
                                        finalDict.Add("Msg", perfDict["Msg"]);
                                    }
                                    else
                                    {
                                        finalDict.Add("Msg", "");
                                    }
                                    // Perfmon errors taken from the perf data join the query
                                    // errors in DCErrors.
                                    sqlAGApp[i].DCErrors.Add("Perfmon", Util.GetPerfmonErrorFromPerfDic(perfDict));
                                }
                            }
                            catch (Exception e)
                            {
                                Global.log.PrintText("SQLAG :: CollectData :: Exception - perfmon parse error ......" + e.ToString(), Global.NORMAL_LEVEL);
                            }
                        }
                        else
                        {
                            Global.log.PrintText("SQLAG :: CollectData :: " + sqlAGApp[i].instanceName + " :: status down ......", Global.NORMAL_LEVEL);
                        }

                        // mid, DCError, ST, ct and repname are added for every activated AG,
                        // whether its instance is up or down.
                        finalDict.Add("mid", DataCollection.GetJSONElementKey("SQLAG", agElement[i], "MONKEY"));

                        finalDict.Add("DCError", sqlAGApp[i].DCErrors);

                        string connErr = string.Empty;


                        // Cluster data is read only for local instances; SQLUtil.GetSQLClusterData
                        // fills Global.sqlClusterInfo, which is read right after.
                        if (string.IsNullOrEmpty(isRemoteInst) || !isRemoteInst.Equals("true", StringComparison.OrdinalIgnoreCase))
                        {
                            //Get cluster data from SQL Cluster Data Collector
                            SQLUtil.GetSQLClusterData(sqlAGApp[i].instanceName, ref connErr);

                            if (Global.sqlClusterInfo.ContainsKey(sqlAGApp[i].instanceName) && Global.sqlClusterInfo[sqlAGApp[i].instanceName] != null)
                            {
                                Hashtable sqlClusterInfoList = Global.sqlClusterInfo[sqlAGApp[i].instanceName] as Hashtable;

                                // Hashtable's indexer returns null for a missing key, so
                                // IsClustered is always added, possibly as null; IA is added only
                                // when present.
                                finalDict.Add("IsClustered", sqlClusterInfoList["IsClustered"]);

                                if (sqlClusterInfoList.ContainsKey("IA"))
                                {
                                    finalDict.Add("IA", sqlClusterInfoList["IA"]);
                                }
                            }
                            else
                            {
                                Global.log.PrintText("SQLAG :: CollectData :: SQL Cluster Data is NULL !!!", Global.NORMAL_LEVEL);
                            }
                        }
                        else
                        {
                            Global.log.PrintText("SQLAG :: CollectData :: skipping cluster data for remote instance", Global.NORMAL_LEVEL);
                        }

                        finalDict.Add("ST", sqlStatus);

                        // Collection time from Util.GetCurrentMillis, stored as a string.
                        finalDict.Add("ct", Util.GetCurrentMillis().ToString());
                        finalDict.Add("repname", sqlAGApp[i].repName);

                        // IDs are mapped only when the role was read from AG_Replica: true for
                        // PRIMARY, false for SECONDARY, and any other or empty role skips mapping.
                        // Both comparisons are case-sensitive. MapIds gets finalDict before
                        // serialization, so anything it adds to it is written.
                        Global.log.PrintText("SQLAG :: CollectData :: going to map ids....", Global.NORMAL_LEVEL);

                        //Mapping AG IDs
                        if (!string.IsNullOrEmpty(replicaRole) && replicaRole.Equals("PRIMARY"))
                        {
                            Global.log.PrintText("SQLAG :: CollectData :: replica role - PRIMARY", Global.NORMAL_LEVEL);
                            Util.MapIds(agConfigInfoFile[i], finalDict, DataCollection.GetJSONElementKey("SQLAG", agElement[i], "MONKEY"), true);
                        }
                        else if (!string.IsNullOrEmpty(replicaRole) && replicaRole.Equals("SECONDARY"))
                        {
                            Global.log.PrintText("SQLAG :: CollectData :: replica role - SECONDARY", Global.NORMAL_LEVEL);
                            Util.MapIds(agConfigInfoFile[i], finalDict, DataCollection.GetJSONElementKey("SQLAG", agElement[i], "MONKEY"), false);
                        }

                        string jsonData = JSONAdaptor.JSONFormatter.Instance.ToJSON(finalDict);

                        Global.log.PrintText("SQLAG :: CollectData :: DC Json:: " + jsonData, Global.DEBUG_LEVEL);

                        // The file is written before ClearDCErrors, so this cycle's errors are in
                        // it and the next cycle starts from cleared errors.
                        sqlAGApp[i].WriteFile(jsonData, false);
                        sqlAGApp[i].ClearDCErrors();
                        if (sqlCon != null)
                        {
                            Global.log.PrintText("SQLAG :: CollectData :: closing sqlCon", Global.NORMAL_LEVEL);
                            sqlUtil[i].SQLCloseConnection(sqlCon);
                        }
                        else
                        {
                            Global.log.PrintText("SQLAG :: CollectData :: sqlCon already closed", Global.NORMAL_LEVEL);
                        }
                    }
                    else
                    {
                        Global.log.PrintText("SQLAG :: CollectData :: " + agName + "Monitor Activated is " + monitorActivated, Global.NORMAL_LEVEL);
                    }
                }

                Global.log.PrintText("SQLAG :: CollectData :: clearing perfmonData.....", Global.NORMAL_LEVEL);
                perfDataCombo.Clear();

                // Stops the poller when no AG was active this cycle, including when no AG has
                // monitoring activated.
                if (!sqlActive)
                {
                    //stop onchang thread....
                    StopConfigThread();
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("SQLAG :: CollectData :: Exception - " + e.Message, Global.NORMAL_LEVEL);
            }
        }

        /// <summary>
        /// Filters a perf dictionary by one of two rules. With dbList only, it keeps keys found in
        /// the list. With agName only, it keeps keys whose part before the first ':' equals agName.
        /// Passing both or neither returns an empty dictionary, and an exception midway returns
        /// whatever was copied so far.
        /// </summary>
        private Dictionary<string, object> returnFilteredDictKeys(Dictionary<string, object> unFilterDict, List<string> dbList, string agName = null)
        {
            Dictionary<string, object> filteredDict = new Dictionary<string, object>();

            try
            {
                if (dbList != null && agName == null)
                {
                    foreach (string db in dbList)
                    {
                        if (unFilterDict.ContainsKey(db))
                        {
                            filteredDict.Add(db, unFilterDict[db]);
                        }
                    }
                }
                else if (dbList == null && agName != null)
                {
                    foreach (string replicaName in unFilterDict.Keys)
                    {
                        if (agName.Equals(replicaName.Split(':')[0]))
                        {
                            filteredDict.Add(replicaName, unFilterDict[replicaName]);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("GetSQLAG :: returnFilteredDictKeys :: Exception - " + e.ToString(), Global.NORMAL_LEVEL);
            }
            return filteredDict;
        }

        /// <summary>
        /// Rebuilds agElement from the first config entry named exactly SQLAG that has an Elements
        /// list, taking each element's ELEMENTNAME in order. It returns true even when no such
        /// entry exists, leaving agElement empty. Any exception, such as a NAME value that is not a
        /// string, returns false.
        /// </summary>
        public bool GetSqlAGNames()
        {
            try
            {
                agElement = new List<string>();
                ArrayList elementSet = null;
                if (DataCollection.configJSONObj != null)
                {
                    foreach (Hashtable app in DataCollection.configJSONObj)
                    {
                        if (app.ContainsKey("NAME"))
                        {
                            string appName = app["NAME"] as string;

                            Global.log.PrintText("GetSqlAGNames :: appName - ...." + appName, Global.DEBUG_LEVEL);

                            if (appName.Equals("SQLAG") && app.ContainsKey("Elements"))
                            {
                                elementSet = app["Elements"] as System.Collections.ArrayList;
                                foreach (Hashtable elm in elementSet)
                                {
                                    Global.log.PrintText("GetSqlAGNames :: elm[ELEMENTNAME].ToString() - ...." + elm["ELEMENTNAME"].ToString(), Global.DEBUG_LEVEL);
                                    agElement.Add(elm["ELEMENTNAME"].ToString());
                                }
                                // Only the first matching SQLAG entry is read.
                                break;
                            }
                            else
                            {
                                Global.log.PrintText("GetSqlAGNames :: no AG present....", Global.NORMAL_LEVEL);
                            }
                        }
                        else
                        {
                            Global.log.PrintText("GetSqlAGNames :: AppName is null....", Global.NORMAL_LEVEL);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("GetSqlAGNames :: Exception -  " + e.ToString(), Global.NORMAL_LEVEL);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Stops every AG's perfmon service, then the config thread. An exception from one
        /// service's Stop skips the remaining services and the thread stop.
        /// </summary>
        public void UpdateAppConfig()
        {
            try
            {
                for (int i = 0; i < agCount; i++)
                {
                    SqlAGService[i].Stop();
                }
                StopConfigThread();
            }
            catch (Exception e)
            {
                Global.log.PrintText("GetSQLAG :: UpdateAppConfig :: Exception -> " + e.Message, Global.NORMAL_LEVEL);
            }
        }

        /// <summary>
        /// Starts ConfigOnChange on a new thread when none exists or the old one is in any state
        /// other than Running or WaitSleepJoin. Because the loop spends most of its time sleeping,
        /// a live poller is usually in WaitSleepJoin and is left alone.
        /// </summary>
        private void CheckAndStartConfigThread()
        {
            try
            {
                if ((configOnChangeThread == null) ||
                    (configOnChangeThread.ThreadState != System.Threading.ThreadState.Running && configOnChangeThread.ThreadState != System.Threading.ThreadState.WaitSleepJoin))
                {
                    if (configOnChangeThread != null)
                        Global.log.PrintText("CollectData :: Going to start config on change thread ..... current state - " + configOnChangeThread.ThreadState, Global.NORMAL_LEVEL);

                    // The flag is set before Start so the new thread's loop condition is already
                    // true at its first check.
                    runConfigOnchange = true;
                    configOnChangeThread = new Thread(ConfigOnChange);
                    configOnChangeThread.Start();
                }

            }
            catch (Exception e)
            {
                Global.log.PrintText("GetSQLAG :: CollectData() :: StartConfigThread - Exception - " + e.Message, Global.NORMAL_LEVEL);
            }
        }

        /// <summary>
        /// Clears the loop flag and waits up to 5000 ms for the thread. The loop notices the flag
        /// only between passes and may be in a sleep of up to 120 s, so the wait can time out, and
        /// Abort is then called. Nothing happens when the flag is already false, including after
        /// the thread cleared it itself.
        /// </summary>
        private void StopConfigThread()
        {
            try
            {
                if (runConfigOnchange)
                {
                    Global.log.PrintText("StopConfigThread :: Going to stop onConfigChange thread!!!", Global.NORMAL_LEVEL);
                    runConfigOnchange = false;
                    if (configOnChangeThread.Join(5000) == false)
                    {
                        Global.log.PrintText("StopConfigThread :: Aborting onConfigChange thread!!!", Global.NORMAL_LEVEL);
                        configOnChangeThread.Abort();
                    }
                }
                else
                {
                    Global.log.PrintText("StopConfigThread :: Already Stopped!!!", Global.NORMAL_LEVEL);
                }

            }
            catch (Exception e)
            {
                Global.log.PrintText("StopConfigThread :: Exception - " + e.Message, Global.NORMAL_LEVEL);
            }
        }

        /// <summary>
        /// Background loop. Every 120 seconds it runs each activated AG's queries, takes AG_Config,
        /// renames it AG_Details, adds mid, and writes SQLAG_ConfigOnChange_&lt;agName&gt;.txt when
        /// the JSON differs, ignoring case, from the last one this thread wrote for that AG.
        /// oldConfigData lives only as long as the thread, so each newly started thread writes
        /// every AG's file on its first successful pass. Any exception ends the loop by clearing
        /// the flag.
        /// </summary>
        public void ConfigOnChange()
        {
            // Sized by agCount when the thread starts and indexed like agElement.
            string[] oldConfigData = new string[agCount];
            string currentConfigData = null;
            string fileName = null;
            string ConfigOnchangeFrequency = "120";

            while (runConfigOnchange)
            {
                try
                {
                    DateTime loopStart = System.DateTime.Now;

                    for (int i = 0; i < agCount; i++)
                    {
                        string monitorActivated = DataCollection.GetJSONElementKey("SQLAG", agElement[i], "MONITORACTIVATED");
                        string agName = agElement[i].Substring(agElement[i].LastIndexOf('@') + 1);

                        // Here MONITORACTIVATED must be exactly 'TRUE', while CollectData ignores
                        // case.
                        if (monitorActivated == "TRUE")
                        {
                            Global.log.PrintText("SQLAG :: ConfigOnChange :: going to collect configOnChange data!!! " + agName, Global.NORMAL_LEVEL);
                            // No connection is passed to ConnectAndCollectData here, unlike
                            // CollectData, which hands over its open one.
                            Dictionary<string, object> sqlDict = new Dictionary<string, object>();
                            List<string> exceptionsCheck = new List<string>();

                            //collect SQLInsight query data
                            sqlUtil[i].ConnectAndCollectData(ref sqlDict, ref exceptionsCheck, true);

                            Global.log.PrintText("SQLAG :: ConfigOnChange :: exceptionsCheck.Count - " + exceptionsCheck.Count, Global.NORMAL_LEVEL);
                            Global.log.PrintText("SQLAG :: ConfigOnChange :: exceptions - " + JSONFormatter.Instance.ToJSON(exceptionsCheck), Global.NORMAL_LEVEL);

                            // A pass with any query exception is skipped for that AG, so the last
                            // written file is kept until a clean pass.
                            if ((exceptionsCheck.Count <= 0) && sqlDict != null && sqlDict.ContainsKey("AG_Config"))
                            {
                                // The result is renamed AG_Details before serialization, so the
                                // written JSON uses AG_Details as its key.
                                object ConfigData = sqlDict["AG_Config"];
                                sqlDict.Remove("AG_Config");
                                sqlDict.Add("AG_Details", ConfigData);
                                sqlDict.Add("mid", DataCollection.GetJSONElementKey("SQLAG", agElement[i], "MONKEY"));

                                currentConfigData = JSONAdaptor.JSONFormatter.Instance.ToJSON(sqlDict);
                                Global.log.PrintText("SQLAG :: ConfigOnChange :: currentConfigData - " + currentConfigData, Global.DEBUG_LEVEL);

                                if (!string.IsNullOrEmpty(currentConfigData))
                                {
                                    // The first pass for each AG always writes; after that, only a
                                    // change beyond letter case writes.
                                    if (string.IsNullOrEmpty(oldConfigData[i]) || !string.Equals(currentConfigData, oldConfigData[i], StringComparison.OrdinalIgnoreCase))
                                    {
                                        Global.log.PrintText("SQLAG :: ConfigOnChange ::  AGName :: " + agName + " :: Config change has occured!!! ", Global.NORMAL_LEVEL);

                                        //Config has changed
                                        fileName = clusterOnChangeDir + "SQLAG_ConfigOnChange_" + agName + ".txt";
                                        // One file per AG name in clusterOnChangeDir, e.g.
                                        // SQLAG_ConfigOnChange_AG1.txt.
                                        Global.log.PrintText("SQLAG :: ConfigOnChange :: config file name - " + fileName, Global.NORMAL_LEVEL);
                                        Global.log.PrintText("SQLAG :: ConfigOnChange :: writing config data - " + currentConfigData, Global.DEBUG_LEVEL);

                                        // Written as UTF-16 little-endian without a byte order
                                        // mark; File.WriteAllText replaces any earlier content.
                                        File.WriteAllText(fileName, currentConfigData, new System.Text.UnicodeEncoding(false, false));

                                        oldConfigData[i] = currentConfigData;
                                    }
                                    else
                                    {
                                        Global.log.PrintText("SQLAG :: ConfigOnChange ::  AGName :: " + agName + " :: No Config change has occured ", Global.NORMAL_LEVEL);
                                    }
                                }
                            }
                            else
                            {
                                Global.log.PrintText("SQLAG :: ConfigonChange :: AGName :: " + agName + " :: Config Data is NULL !!!", Global.NORMAL_LEVEL);
                            }
                        }
                        else
                        {
                            Global.log.PrintText("SQLAG :: Config :: Monitored activated : " + monitorActivated, Global.NORMAL_LEVEL);
                        }
                    }
                    // Sleeps for what remains of the 120 s period after the pass. A pass of 35.5 s
                    // leaves 84.5 s, i.e. 84500 ms; a pass of 120 s or more starts the next pass
                    // at once.
                    double difference = Convert.ToDouble(ConfigOnchangeFrequency) - System.DateTime.Now.Subtract(loopStart).TotalSeconds;

                    if (difference > 0)
                    {
                        Thread.Sleep(Convert.ToInt32((difference) * 1000));
                    }
                    else
                    {
                        Global.log.PrintText("SQLAG :: ConfigOnChange :: Error :: timdiff is negative!!!", Global.NORMAL_LEVEL);
                    }
                    Global.log.PrintHeader("SQLAG :: ConfigOnChange :: Next data Collection Started", Global.NORMAL_LEVEL);
                }
                catch (Exception e)
                {
                    Global.log.PrintText("GetSQLAG :: ConfigOnChange :: Exception - " + e.Message, Global.NORMAL_LEVEL);
                    runConfigOnchange = false;
                }
            }

            Global.log.PrintText("GetSQLAG :: ConfigOnChange :: terminated peacefully!!!", Global.NORMAL_LEVEL);
        }

        /// <summary>
        /// Discovers AGs on every instance listed under SQLINSIGHT. It picks the discovery query by
        /// the instance's major version, collects all rows that carry AGN, and runs full child
        /// discovery for each AG found. The combined rows go to AGDiscovery.txt with isAG TRUE, or
        /// FALSE with an empty list when none were found.
        /// </summary>
        public static void DiscoverSQLAGWithChild()
        {
            Global.log.PrintText("inside DiscoverSQLAGWithChild ....", Global.NORMAL_LEVEL);
            try
            {
                List<object> agFinalList = new List<object>();
                Dictionary<string, object> discDict = new Dictionary<string, object>();
                Dictionary<string, object> newDict = new Dictionary<string, object>();

                // Instances come from the SQLINSIGHT section of the app configuration, one
                // Hashtable per instance name.
                if (Global.AppConfiguration != null && Global.AppConfiguration.ContainsKey("SQLINSIGHT"))
                {
                    Hashtable sqlDetails = Global.AppConfiguration["SQLINSIGHT"] as Hashtable;

                    if (sqlDetails != null && sqlDetails.Count > 0)
                    {
                        Global.log.PrintText("DiscoverSQLAGWithChild :: insight cred present....", Global.NORMAL_LEVEL);
                        foreach (string instance in sqlDetails.Keys)
                        {
                            Global.log.PrintText("DiscoverSQLAGWithChild :: instance :: " + instance, Global.NORMAL_LEVEL);
                            // Built without a query file or replacements, since only
                            // ConnectAndExecuteQuery and the connection helpers are used on it.
                            SQLUtil sqlAgUtilObj = new SQLUtil(instance, null, null);

                            if (sqlAgUtilObj != null)
                            {
                                string sqlServerVersion = null;
                                string isRemote = null;

                                List<string> ErrorList = new List<string>();
                                Hashtable sqlInstance = sqlDetails[instance] as Hashtable;

                                // isRemote is read and logged only; remote and local instances
                                // take the same discovery path.
                                if (sqlInstance.ContainsKey("isRemote"))
                                {
                                    isRemote = sqlInstance["isRemote"].ToString();
                                    Global.log.PrintText("isRemote - " + isRemote, Global.NORMAL_LEVEL);
                                }

                                if (sqlInstance.ContainsKey("version"))
                                {
                                    sqlServerVersion = sqlInstance["version"].ToString();
                                }

                                SqlConnection sqlConnection = sqlAgUtilObj.GetSQLConnection();
                                if (sqlConnection != null)
                                {
                                    Global.log.PrintText("DiscoverSQLAGWithChild :: sql connection opened successfully", Global.NORMAL_LEVEL);
                                }
                                else
                                {
                                    Global.log.PrintText("DiscoverSQLAGWithChild :: sqlCon is null", Global.NORMAL_LEVEL);
                                    // Instances without a connection are skipped and contribute no
                                    // rows.
                                    continue;
                                }

                                // newDict is reused across instances and cleared here so one
                                // instance's rows do not carry over to the next.
                                newDict.Clear();
                                if (!string.IsNullOrEmpty(sqlServerVersion))
                                {
                                    // '15.0.4153.1' gives 15 and uses discoveryQuery.
                                    // '12.0.6024.0' gives 12 and uses the fixed 'wsfc' query.
                                    // '10.50.6000.34' gives 10 and runs no query, so newDict stays
                                    // empty. A non-numeric first part makes int.Parse throw into
                                    // the outer catch, which ends discovery for all instances
                                    // without writing AGDiscovery.txt.
                                    int version = int.Parse(sqlServerVersion.Split('.')[0]);
                                    //above 2012
                                    if (version < 11)
                                    {
                                        Global.log.PrintText("DiscoverSQLAGWithChild :: SQLInstance Version not compatible - " + instance, Global.NORMAL_LEVEL);
                                    }
                                    else if ((version >= 11) && (version < 14))
                                    {
                                        //execute AG discovery query with WSFC cluste type by default
                                        string currDiscQuery = discoveryQueryWithDefaultCTD.Replace("_INSTANCE_", instance.Replace("'", "''"));
                                        // Doubling single quotes keeps an instance name that
                                        // contains an apostrophe inside the '_INSTANCE_' string
                                        // literal.
                                        sqlAgUtilObj.ConnectAndExecuteQuery(sqlConnection, currDiscQuery, discMetric, discMetric, "AGDATA", ref newDict, ref ErrorList);
                                    }
                                    else if (version >= 14)
                                    {
                                        //execute AG discovery query
                                        string currDiscQuery = discoveryQuery.Replace("_INSTANCE_", instance.Replace("'", "''"));
                                        sqlAgUtilObj.ConnectAndExecuteQuery(sqlConnection, currDiscQuery, discMetric, discMetric, "AGDATA", ref newDict, ref ErrorList);
                                    }
                                }
                                else
                                {
                                    Global.log.PrintText("DiscoverSQLAGWithChild :: ServerVerion is null !!!", Global.NORMAL_LEVEL);
                                }
                                // Rows come back as a List<object> of Dictionary rows under
                                // AGDATA; rows lacking AGN are dropped.
                                if (newDict != null && newDict.ContainsKey("AGDATA"))
                                {
                                    string jsonText = JSONAdaptor.JSONFormatter.Instance.ToJSON(newDict);
                                    Global.log.PrintText("CollectData :: newDict - " + jsonText, Global.DEBUG_LEVEL);

                                    Global.log.PrintText("DiscoverSQLAGWithChild :: going to start child discovery", Global.NORMAL_LEVEL);
                                    //start child discoveries for AG'S
                                    List<object> agRows = newDict["AGDATA"] as List<object>;

                                    foreach (var agRow in agRows)
                                    {
                                        Dictionary<string, object> agDict = agRow as Dictionary<string, object>;

                                        if (agDict != null && agDict.ContainsKey("AGN"))
                                        {
                                            Global.log.PrintText("DiscoverSQLAGWithChild :: going to add AGN - " + agDict["AGN"], Global.NORMAL_LEVEL);

                                            agFinalList.Add(agRow);

                                            //start child discovery
                                            Global.log.PrintText("DiscoverSQLAGWithChild :: going to discover AG child", Global.NORMAL_LEVEL);
                                            // Full child discovery with no childName runs Replica
                                            // and Database, each only when its output file is
                                            // missing. It writes those files and also refreshes
                                            // databaseDict.
                                            DiscoverSQLAGChild(sqlConnection, sqlAgUtilObj, agDict["AGN"].ToString());
                                        }
                                    }
                                }
                                Global.log.PrintText("DiscoverSQLAGWithChild :: closing sql connection.....", Global.NORMAL_LEVEL);
                                sqlAgUtilObj.SQLCloseConnection(sqlConnection);
                            }
                        }
                    }
                }
                // agFinalList gathers rows from every instance, so one file describes all
                // discovered AGs.
                if (agFinalList.Count > 0)
                {
                    Global.log.PrintText("DiscoverSQLAGWithChild :: adding agFinalList to discDict", Global.NORMAL_LEVEL);
                    discDict.Add("isAG", "TRUE");
                    discDict.Add("AGDATA", agFinalList);
                }
                else
                {
                    discDict.Add("isAG", "FALSE");
                    discDict.Add("AGDATA", new List<string>());
                }

                Global.log.PrintText("DiscoverSQLAGWithChild :: going to write AGDiscovery.txt", Global.NORMAL_LEVEL);
                // Also written when no AG is found, so the file reflects the latest run; the
                // encoding is UTF-16 little-endian without a byte order mark.
                File.WriteAllText(Global.scriptOutputDir + "AGDiscovery.txt",JSONAdaptor.JSONFormatter.Instance.ToJSON(discDict), new System.Text.UnicodeEncoding(false, false));
            }
            catch (Exception e)
            {
                Global.log.PrintText("DiscoverSQLAGWithChild :: Exception - " + e.ToString(), Global.NORMAL_LEVEL);
            }
        }

        /// <summary>
        /// Runs DiscoverSQLAGChild for one AG. It opens and closes its own connection when none is
        /// given, and reuses the caller's otherwise, leaving the caller to close it. Afterwards it
        /// sets IsChildDiscover to FALSE for the element even when no connection could be opened.
        /// It returns early, without resetting the flag, when either name is empty.
        /// </summary>
        private static void ConnectAndDiscoverSQLAGChild(string elementName, string agName, SQLUtil sqlUtilObj, string childName = null, SqlConnection sqlCon = null)
        {
            try
            {
                Global.log.PrintText("inside ConnectAndDiscoverSQLAGChild.....", Global.NORMAL_LEVEL);

                if (string.IsNullOrEmpty(elementName) || string.IsNullOrEmpty(agName))
                {
                    Global.log.PrintText("ConnectAndDiscoverSQLAGChild :: instance name || ag name is null", Global.NORMAL_LEVEL);
                    return;
                }
                if (sqlCon == null)
                {
                    Global.log.PrintText("ConnectAndDiscoverSQLAGChild :: opening new SQL connection .....", Global.NORMAL_LEVEL);
                    SqlConnection sqlAGCon = sqlUtilObj.GetSQLConnection();
                    if (sqlAGCon != null)
                    {
                        Global.log.PrintText("ConnectAndDiscoverSQLAGChild :: sqlCon opened successfully", Global.NORMAL_LEVEL);
                        DiscoverSQLAGChild(sqlAGCon, sqlUtilObj, agName, childName);
                        //close current sql connection.....
                        sqlUtilObj.SQLCloseConnection(sqlAGCon);
                    }
                    else
                    {
                        Global.log.PrintText("SQLAG :: CollectData :: sqlCon is null", Global.NORMAL_LEVEL);
                    }
                }
                else
                {
                    Global.log.PrintText("ConnectAndDiscoverSQLAGChild :: Using existing SQL connection .....", Global.NORMAL_LEVEL);
                    DiscoverSQLAGChild(sqlCon, sqlUtilObj, agName, childName);
                }

                //reset IsChildDiscovery to FALSE in the current config json
                DataCollection.SetJSONElementKey("SQLAG", elementName, "IsChildDiscover", "FALSE");
            }
            catch (Exception e)
            {
                Global.log.PrintText("ConnectAndDiscoverSQLAGChild :: Exception - " + e.ToString(), Global.NORMAL_LEVEL);
            }
        }

        /// <summary>
        /// With childName null, runs every entry of childDiscoveryQueries whose output file is
        /// missing and writes each result to that file. With a childName, runs just that entry
        /// every time and writes no file. In both modes a Database result updates databaseDict.
        /// </summary>
        private static void DiscoverSQLAGChild(SqlConnection sqlCon, SQLUtil sqlUtilObj, string agName, string childName = null)
        {
            try
            {
                if (sqlUtilObj != null)
                {
                    Global.log.PrintText("DiscoverSQLAGChild :: starting", Global.NORMAL_LEVEL);
                    foreach (string currCompName in childDiscoveryQueries.Keys)
                    {
                        if (string.IsNullOrEmpty(childName) || (currCompName.Equals(childName)))
                        {
                            // Example: component Database, instance PROD and AG AG1 give
                            // ChildDiscovery@SQLAG@DatabaseDiscovery@PROD@AG1&.txt in
                            // Global.scriptOutputDir.
                            string outputFile = Global.scriptOutputDir + "ChildDiscovery@SQLAG@" + currCompName + "Discovery@" +
                                                sqlUtilObj.instanceName + "@" + agName + "&.txt";
                            Global.log.PrintText("DiscoverSQLAGChild :: outputFile - " + outputFile, Global.DEBUG_LEVEL);
                            string ChildQuery = string.Empty;
                            Dictionary<string, object> newDictChild = new Dictionary<string, object>();
                            Dictionary<string, object> currCompMetrics = childDiscoveryQueries[currCompName];
                            List<string> exceptionsCheck = new List<string>();

                            //check for file existence
                            if (!File.Exists(outputFile) || !string.IsNullOrEmpty(childName))
                            {
                                // The existing file acts as a marker that full discovery for this
                                // component and AG has already run; a named childName bypasses the
                                // marker.
                                Global.log.PrintText("DiscoverSQLAGChild :: Executing " + currCompName + " Discovery :: AGName :: " + agName, Global.NORMAL_LEVEL);
                                ChildQuery = currCompMetrics["Query"] as string;
                                // Doubling single quotes keeps the AG name inside the quoted
                                // 'AG_NAME' literal of the query.
                                ChildQuery = ChildQuery.Replace(toReplace, agName.Replace("'", "''"));
                                sqlUtilObj.ConnectAndExecuteQuery(sqlCon, ChildQuery, currCompMetrics["Metric"] as List<string>, currCompMetrics["Metric"] as List<string>, "AGChild", ref newDictChild, ref exceptionsCheck);

                                if (newDictChild != null && newDictChild.ContainsKey("AGChild"))
                                {
                                    // Only full discovery writes the file, so a targeted Database
                                    // refresh never creates the marker that full discovery checks.
                                    if (string.IsNullOrEmpty(childName))
                                    {
                                        Global.log.PrintText("DiscoverSQLAGChild :: child discovery data - " + JSONAdaptor.JSONFormatter.Instance.ToJSON(newDictChild["AGChild"]), Global.DEBUG_LEVEL);
                                        File.WriteAllText(outputFile, JSONAdaptor.JSONFormatter.Instance.ToJSON(newDictChild["AGChild"]), new System.Text.UnicodeEncoding(false, false));
                                    }

                                    //save database list....
                                    if (currCompName.Equals("Database"))
                                    {
                                        // Database results update databaseDict in both modes.
                                        Global.log.PrintText("DiscoverSQLAGChild :: Saving Database Names", Global.NORMAL_LEVEL);
                                        UpdateSQLAGDatabaseDict(newDictChild["AGChild"] as List<object>, agName, sqlUtilObj.instanceName);
                                    }
                                }
                            }
                            else
                            {
                                Global.log.PrintText("DiscoverSQLAGChild :: File already exists.... skipping replica child discovery ... :: " + outputFile, Global.NORMAL_LEVEL);
                            }
                        }
                    }
                }
                else
                {
                    Global.log.PrintText("DiscoverSQLAGChild :: sqlUtilObj is NULL", Global.NORMAL_LEVEL);
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("DiscoverSQLAGChild :: Exception - " + e.ToString(), Global.NORMAL_LEVEL);
            }
        }

        /// <summary>
        /// Replaces the database list stored for agName under instanceName with the rows' DBName
        /// values. An empty result leaves any earlier list in place, so for an AG with no stored
        /// list CollectData keeps running Database discovery on each active cycle. A row that is
        /// not a Dictionary or lacks DBName throws into the catch, and nothing is stored.
        /// </summary>
        private static void UpdateSQLAGDatabaseDict(List<object> dbChildList, string agName, string instanceName)
        {
            try
            {
                List<string> databaseList = new List<string>();
                foreach (Dictionary<string, object> dbRow in dbChildList)
                {
                    databaseList.Add(dbRow["DBName"].ToString());
                }
                if (databaseList.Count > 0)
                {
                    if (databaseDict.ContainsKey(instanceName))
                    {
                        Dictionary<string, object> dbDictionary = databaseDict[instanceName] as Dictionary<string, object>;
                        if (dbDictionary.ContainsKey(agName))
                        {
                            // Removed before adding because Dictionary.Add throws on an existing
                            // key.
                            dbDictionary.Remove(agName);
                        }
                        dbDictionary.Add(agName, databaseList);
                    }
                    else
                    {
                        // First AG seen for this instance creates the inner map.
                        Dictionary<string, object> finalInstanceDictionary = new Dictionary<string, object>();
                        finalInstanceDictionary.Add(agName, databaseList);
                        databaseDict.Add(instanceName, finalInstanceDictionary);
                    }
                    Global.log.PrintText("UpdateSQLAGDatabaseDict :: final database dic :: " + JSONAdaptor.JSONFormatter.Instance.ToJSON(databaseDict), Global.DEBUG_LEVEL);
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("UpdateSQLAGDatabaseDict :: Exception -  :: " + e.ToString(), Global.NORMAL_LEVEL);
            }
        }

        /// <summary>
        /// Child discovery table keyed by component name, each entry holding its SQL and column
        /// list. Static field initializers run in textual order, so this field must stay below
        /// replicaMetric and databaseMetric; placed above them, its Metric entries would be null.
        /// </summary>
        private static Dictionary<string, Dictionary<string, object>> childDiscoveryQueries = new Dictionary<string, Dictionary<string, object>>()
        {
            {
                "Replica" , new Dictionary<string,object>() {
                    { "Query" , replicaQuery},
                    { "Metric", replicaMetric}
                }
            },
            {
                "Database" , new Dictionary<string,object>() {
                    { "Query" , databaseQuery},
                    { "Metric", databaseMetric}
                }
            }
        };
    }
}
