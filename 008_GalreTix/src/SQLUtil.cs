using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Xml;
using System.IO;
using System.Text;
using System.Threading;
using System.ServiceProcess;
using System.Management;

namespace GalreTix
{
    /// <summary>
    /// The public collection entry points take executionLock for their whole run, so calls on one
    /// object from several threads run one after another; connectionStrings is shared by all
    /// objects, while rawDataMap keeps deltas only for the lifetime of this object.
    /// </summary>
    class SQLUtil
    {
        // Single sqlWhoAmIQuery
        private const string sqlWhoAmIQuery = "SELECT SUSER_SNAME() AS SqlLogin, SYSTEM_USER AS SystemUser";
        /// <summary>
        /// Column list for the whoami query; TestConnection passes it as both the source and the
        /// display names, so the result rows keep the keys SqlLogin and SystemUser, which
        /// ValidateWinUser reads back.
        /// </summary>
        private static List<string> sqlWhoAmIMetric = new List<string> { "SqlLogin", "SystemUser" };

        // --- P/Invoke ---
        private const int LOGON32_LOGON_INTERACTIVE = 2; // Interactive logon
        /// <summary>
        /// Logon types passed to LogonUser in WindowsAccountConnectionTest: interactive first,
        /// network only as a retry after error 1385, and new-credentials for the token that is
        /// impersonated.
        /// </summary>
        private const int LOGON32_LOGON_NETWORK = 3; // Network logon
        /// <summary>
        /// With type 9 the returned token keeps the caller's local identity and uses the given
        /// credentials only for outbound network authentication, which is how the SQL connection in
        /// the test reaches the server as the service account.
        /// </summary>
        private const int LOGON32_LOGON_NEW_CREDENTIALS = 9; // Network/Same user
        private const int LOGON32_PROVIDER_DEFAULT = 0; // Default provider

        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error read the failure code after a false return;
        /// the failure codes are turned into messages in WindowsAccountConnectionTest.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("advapi32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword, int dwLogonType, int dwLogonProvider, out IntPtr phToken);

        /// <summary>
        /// Releases the tokens LogonUser returns; WindowsAccountConnectionTest closes the
        /// network-logon token at once and the others in its finally block.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// Cache of built connection strings keyed by instance name, static so every SQLUtil for
        /// the same instance reuses it. Only ConstructMSSQLConnectionString adds entries and only
        /// ResetAllConnections removes them, so a configuration change takes effect only after a
        /// reset.
        /// </summary>
        private static Dictionary<string, string> connectionStrings = new Dictionary<string, string>();
        /// <summary>
        /// Key into the SQLINSIGHT configuration section, the connection-string cache and the
        /// cluster data; for local targets it is also the instance part of the data source.
        /// </summary>
        public string instanceName;
        /// <summary>
        /// Server part of the data source. When empty, ConstructMSSQLConnectionString fills it from
        /// cluster data or the configured host; the retry paths clear it so it is chosen again. In
        /// the remote case where it equals the instance name it is rewritten to the tcp:name,port
        /// form.
        /// </summary>
        public string conServName;
        /// <summary>
        /// Path of the XML query definitions; ConnectAndCollectData collects nothing when it is
        /// empty.
        /// </summary>
        public string queryFile;
        /// <summary>
        /// Set by ConstructMSSQLConnectionString only for a remote Windows-authentication entry
        /// with both user name and password; when both fields are set, RemoteSQLConnectionTest runs
        /// the impersonated test, and ValidateWinUser matches the part before '@'.
        /// </summary>
        public string winUserName; // UPN
        /// <summary>
        /// Paired with winUserName and passed to each LogonUser call.
        /// </summary>
        public string winPassword;
        /// <summary>
        /// When true, ParseQueries runs only queries whose IsConfig attribute is true; every
        /// ConnectAndCollectData call overwrites it.
        /// </summary>
        public bool collectConfig;
        /// <summary>
        /// Points at the list the latest caller passed in; failures from queries and database
        /// switches are appended here, so it has to be set before ExecuteAndUpdateJSONString or
        /// CollectIndividualDBDC run.
        /// </summary>
        public List<string> exceptions;
        /// <summary>
        /// Plain text replacements applied to each query's Value attribute in ParseQueries, every
        /// occurrence of a key replaced by its value, before the SELECT check.
        /// </summary>
        public Dictionary<string, string> replacePatterns;
        /// <summary>
        /// Reloaded from queryFile on every LoadQueriesXml call, so edits to the file show up on
        /// the next collection.
        /// </summary>
        public XmlDocument xdoc;
        /// <summary>
        /// Last seen value of each raw counter, keyed by query name, row number and display name;
        /// UpdateRawDataMap reads and replaces entries.
        /// </summary>
        private Hashtable rawDataMap = new Hashtable();
        /// <summary>
        /// Per-object lock held for the whole of GetSQLConnection, ConnectAndCollectData and
        /// ConnectAndExecuteQuery, which also keeps rawDataMap, xdoc and the exceptions field to
        /// one user at a time while those run.
        /// </summary>
        private readonly object executionLock = new Object();
        /// <summary>
        /// Number of SingleThreadDC work items still running; they raise and lower it with
        /// Interlocked and ConnectAndCollectInThreads logs it after its wait.
        /// </summary>
        private int inProgressThreads;
        /// <summary>
        /// Reset to zero at the start of ConnectAndCollectInThreads and raised once per started
        /// work item, never lowered, so it counts how many groups began.
        /// </summary>
        private int totalUsedThreads;

        /// <summary>
        /// Sets the fields ConnectAndCollectData needs; replacePatterns may be null, in which case
        /// ParseQueries makes no substitutions. No connection is made here.
        /// </summary>
        public SQLUtil(string instanceName, string queryFile, Dictionary<string, string> replacePatterns = null)
        {
            try
            {
                this.instanceName = instanceName;
                this.queryFile = queryFile;
                this.replacePatterns = replacePatterns;
            }
            catch (Exception e)
            {
                Global.log.PrintText("SQLUtil :: Exception - " + e.Message, Global.NORMAL_LEVEL);
            }
        }

        /// <summary>
        /// Sets only the instance name, for callers that use GetSQLConnection,
        /// ExecuteAndGetQueryResult or the connection test; queryFile stays null, so
        /// ConnectAndCollectData would collect nothing.
        /// </summary>
        public SQLUtil(string instanceName)
        {
            try
            {
                this.instanceName = instanceName;
            }
            catch (Exception e)
            {
                Global.log.PrintText("SQLUtil :: Exception - " + e.Message, Global.NORMAL_LEVEL);
            }
        }

        /// <summary>
        /// Switches an open connection to another database in place and reports the outcome as
        /// (success, message) instead of throwing: (true, "") on success, (false, "Cannot use
        /// database - name") for an empty name or a null connection, and (false, full exception
        /// text) when ChangeDatabase throws.
        /// </summary>
        public KeyValuePair<bool, string> ChangeDatabaseConnection(SqlConnection sqlCon, string dbName)
        {
            try
            {
                if (!string.IsNullOrEmpty(dbName) && sqlCon != null)
                {
                    sqlCon.ChangeDatabase(dbName);
                    return new KeyValuePair<bool, string>(true, "");
                }
                return new KeyValuePair<bool, string>(false, "Cannot use database - " + dbName);
            }
            catch (Exception e)
            {
                Global.log.PrintText("ChangeDatabaseConnection :: database name - " + dbName + " :: Exception - " + e.ToString(), Global.NORMAL_LEVEL);
                return new KeyValuePair<bool, string>(false, e.ToString());
            }
        }

        /// <summary>
        /// Runs SQLCluster.ps1 once per instance and stores the parsed JSON in
        /// Global.sqlClusterInfo, where ConstructMSSQLConnectionString looks for the IsClustered
        /// and CAN keys. An instance that already holds non-null data returns at once. The ref
        /// error argument is handed to Script.ScriptUtil.ExecuteScript; a missing output file
        /// leaves the instance uncached, so the next call runs the script again.
        /// </summary>
        public static void GetSQLClusterData(string instance, ref string error)
        {
            try
            {
                if (!string.IsNullOrEmpty(instance))
                {
                    if (Global.sqlClusterInfo.ContainsKey(instance) && Global.sqlClusterInfo[instance] != null)
                    {
                        return;
                    }

                    Global.log.PrintText("GetSQLClusterData :: Going to collect cluster Data....." + instance, Global.NORMAL_LEVEL);

                    // Arguments are the quoted instance name, the data directory under
                    // Global.monDir in single quotes, and the timeout; the output is expected in
                    // SQLCluster_<instance>.txt under Global.scriptOutputDir.
                    string argument = "\"" + instance + "\" " + "'" + Global.monDir + "bin\\data' " + Global.scriptTimeout;

                    string result = Script.ScriptUtil.ExecuteScript(Global.scriptDir + "SQLCluster.ps1", argument, null, ref error);
                    Global.log.PrintText("GetSQLClusterData :: script output - " + result, Global.NORMAL_LEVEL);

                    string SQLClusterOutput = Global.scriptOutputDir + "SQLCluster_" + instance + ".txt";

                    if (File.Exists(SQLClusterOutput))
                    {
                        string clusterData = File.ReadAllText(SQLClusterOutput);
                        Global.log.PrintText("GetSQLClusterData :: cluster data - " + clusterData, Global.DEBUG_LEVEL);
                        // The file is removed once read, so each run starts from a fresh script
                        // output; the parsed object is stored as a Hashtable, or as null when it
                        // is not one.
                        File.Delete(SQLClusterOutput);
                        Global.sqlClusterInfo.Add(instance, JSONAdaptor.JSONFormatter.Instance.ToObject(clusterData) as Hashtable);
                    }
                    else
                    {
                        Global.log.PrintText("GetSQLClusterData :: Error :: Output file not found......" + instance, Global.NORMAL_LEVEL);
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
        }

        /// <summary>
        /// Builds the connection string for instanceName from its SQLINSIGHT entry and caches it;
        /// it returns at once when a string is already cached, so later calls, including the
        /// useCompName retry, build nothing until ResetAllConnections clears the cache. authtype
        /// decides the path: "Connection String" takes the configured string unchanged, "Windows
        /// Authentication" uses integrated security, and any other value uses the configured user
        /// name and password.
        /// </summary>
        public void ConstructMSSQLConnectionString(bool useCompName = false)
        {
            string port = null, userName = null, password = null, authType = null, connectionString = null;
            bool isRemote = false;

            try
            {
                Global.log.PrintText("ConstructMSSQLConnectionString -> " + instanceName, Global.NORMAL_LEVEL);
                //Already connection string constructed, just return only.
                if (connectionStrings.ContainsKey(instanceName))
                {
                    Global.log.PrintText("ConstructMSSQLConnectionString :: already connection string present. Hence returning.", Global.NORMAL_LEVEL);
                    return;
                }

                Hashtable sqlConfig = Global.AppConfiguration["SQLINSIGHT"] as Hashtable;
                if (sqlConfig == null || !sqlConfig.ContainsKey(instanceName))
                {
                    Global.log.PrintText("ConstructMSSQLConnectionString :: SQLINSIGHT section or instanceName is not present in configuration!!!", Global.NORMAL_LEVEL);
                    return;
                }

                Hashtable singleInstanceHash = sqlConfig[instanceName] as Hashtable;
                // A missing or null authtype leaves authType null, which ends in the "auth Type is
                // empty" branch with nothing cached.
                if (singleInstanceHash.ContainsKey("authtype") && singleInstanceHash["authtype"] != null)
                {
                    authType = singleInstanceHash["authtype"].ToString();
                }

                if (!string.IsNullOrEmpty(authType))
                {
                    if(authType == "Connection String")
                    {
                        connectionString = singleInstanceHash["ConnectionString"].ToString();
                    }
                    else
                    {
                        //conservName is for remote
                        //if conServName is null or empty try to find in SQLCluster and get the SQLName or the CAN. If we can't find then use host
                        if (string.IsNullOrEmpty(conServName))
                        {
                            // Server choice when conServName is empty: for a clustered instance
                            // with useCompName false, the cluster's CAN value; otherwise the
                            // configured host. With neither, conServName stays empty and no string
                            // is built. Example: IsClustered "True" and CAN "SQLCL1" give SQLCL1;
                            // with useCompName true the host is taken even then.
                            if (!useCompName && Global.sqlClusterInfo.ContainsKey(instanceName))
                            {
                                Hashtable clusterData = Global.sqlClusterInfo[instanceName] as Hashtable;
                                if (clusterData.ContainsKey("IsClustered")
                                    && clusterData["IsClustered"].ToString().Equals("True", StringComparison.OrdinalIgnoreCase)
                                    && clusterData.ContainsKey("CAN"))
                                {
                                    conServName = clusterData["CAN"].ToString();
                                }
                                else if (singleInstanceHash.ContainsKey("host"))
                                {
                                    conServName = singleInstanceHash["host"].ToString();
                                }
                            }
                            else if (singleInstanceHash.ContainsKey("host"))
                            {
                                conServName = singleInstanceHash["host"].ToString();
                            }
                        }

                        if (!string.IsNullOrEmpty(conServName))
                        {
                            Global.log.PrintText("ConstructMSSQLConnectionString :: connection server name :: conServName - " + conServName, Global.NORMAL_LEVEL);

                            // These values are read only for the non-connection-string types; port
                            // appears only in the remote tcp form, and the credentials go into the
                            // string only for non-Windows authentication or into the
                            // service-account fields below.
                            if (singleInstanceHash.ContainsKey("port") && singleInstanceHash["port"] != null)
                            {
                                port = singleInstanceHash["port"].ToString();
                            }
                            if (singleInstanceHash.ContainsKey("UserName") && singleInstanceHash["UserName"] != null)
                            {
                                userName = singleInstanceHash["UserName"].ToString();
                            }
                            if (singleInstanceHash.ContainsKey("password") && singleInstanceHash["password"] != null)
                            {
                                password = singleInstanceHash["password"].ToString();
                            }

                            // isRemote defaults to false; only the text "true", in any case,
                            // selects the remote branch.
                            if (singleInstanceHash.ContainsKey("isRemote") && singleInstanceHash["isRemote"] != null)
                            {
                                if (singleInstanceHash["isRemote"].ToString().Equals("true", StringComparison.OrdinalIgnoreCase))
                                {
                                    Global.log.PrintText("ConstructMSSQLConnectionString :: isRemote is true", Global.NORMAL_LEVEL);
                                    isRemote = true;

                                    // Windows Auth + remote: Impersonation handles credentials in
                                    // WindowsAccountConnectionTest by logging in as the service account
                                    // and using CurrentUser. No SqlCredential needed other than in test.
                                    if (authType == "Windows Authentication" && !string.IsNullOrEmpty(userName) && !string.IsNullOrEmpty(password))
                                    {
                                        Global.log.PrintText("ConstructMSSQLConnectionString :: auth type is windows authentication but username and password is provided. Hence going with Service Account test", Global.NORMAL_LEVEL);
                                        winUserName = userName;
                                        winPassword = password;
                                    }
                                }
                                else
                                {
                                    Global.log.PrintText("ConstructMSSQLConnectionString :: isRemote is false", Global.NORMAL_LEVEL);
                                    isRemote = false;
                                }
                            }

                            if (isRemote)
                            {
                                Global.log.PrintText("ConstructMSSQLConnectionString :: constructing Remote Connnection string.....", Global.NORMAL_LEVEL);
                                // Remote target whose server name equals the instance name: the
                                // data source becomes tcp:<name>,<port> and SQL credentials are
                                // used whatever authType says. Example: name db1 and port 1433
                                // give tcp:db1,1433. CheckIfCloudInstance later recognises this
                                // form in the cached string.
                                if (conServName.Equals(instanceName, StringComparison.OrdinalIgnoreCase))
                                {
                                    conServName = "tcp:" + conServName + "," + port;
                                    connectionString = GetConnectionString(conServName, userName, password, false);
                                }
                                else if (singleInstanceHash.ContainsKey("InstanceName"))
                                {
                                    // Remote target with a separate InstanceName: SQLSERVER, in
                                    // any case, means the default instance and the data source is
                                    // the server name alone; any other value gives
                                    // server\instance. Without InstanceName nothing is built and
                                    // nothing is cached.
                                    string remoteInstanceName = singleInstanceHash["InstanceName"].ToString();
                                    if (remoteInstanceName.Equals("SQLSERVER", StringComparison.OrdinalIgnoreCase))
                                    {
                                        if (authType == "Windows Authentication")
                                        {
                                            connectionString = GetConnectionString(conServName, null, null, true);
                                        }
                                        else
                                        {
                                            connectionString = GetConnectionString(conServName, userName, password, false);
                                        }
                                        Global.log.PrintText("ConstructMSSQLConnectionString :: default instance :: InstanceName - SQLSERVER", Global.NORMAL_LEVEL);
                                    }
                                    else
                                    {
                                        if (authType == "Windows Authentication")
                                        {
                                            connectionString = GetConnectionString(conServName + "\\" + remoteInstanceName, null, null, true);
                                        }
                                        else
                                        {
                                            connectionString = GetConnectionString(conServName + "\\" + remoteInstanceName, userName, password, false);
                                        }
                                        Global.log.PrintText("ConstructMSSQLConnectionString :: named instance :: InstanceName - " + remoteInstanceName, Global.NORMAL_LEVEL);
                                    }
                                }
                                else
                                {
                                    Global.log.PrintText("ConstructMSSQLConnectionString :: InstanceName not present for remote sql!", Global.NORMAL_LEVEL);
                                }
                            }
                            else
                            {
                                // Local target: here the instance name itself decides, and the
                                // comparison with SQLSERVER is case-sensitive. Example: host db01
                                // and instance SALES with Windows authentication give Data
                                // Source=db01\SALES with Integrated Security=True and no user
                                // name.
                                if (instanceName == "SQLSERVER")
                                {
                                    if (authType == "Windows Authentication")
                                    {
                                        connectionString = GetConnectionString(conServName, null, null, true);
                                    }
                                    else
                                    {
                                        connectionString = GetConnectionString(conServName, userName, password, false);
                                    }
                                }
                                else
                                {
                                    if (authType == "Windows Authentication")
                                    {
                                        connectionString = GetConnectionString(conServName + "\\" + instanceName, null, null, true);
                                    }
                                    else
                                    {
                                        connectionString = GetConnectionString(conServName + "\\" + instanceName, userName, password, false);
                                    }
                                }
                            }

                            Global.log.PrintText("ConstructMSSQLConnectionString :: connection string changed successfully ", Global.NORMAL_LEVEL);
                        }
                    }

                    // Only a built string is cached; a null one leaves the cache empty so the next
                    // call tries again, and SqlOpenConnection meanwhile finds no string and
                    // returns null.
                    if (connectionString != null)
                    {
                        connectionStrings.Add(instanceName, connectionString);
                    }
                }
                else
                {
                    Global.log.PrintText("ConstructMSSQLConnectionString :: auth Type is empty!", Global.NORMAL_LEVEL);
                }

            }
            catch (Exception e)
            {
                Global.log.PrintText("ConstructMSSQLConnectionString :: Exception - " + e, Global.NORMAL_LEVEL);
            }
        }

        /// <summary>
        /// Builds a string that always starts in master, with the pool capped at 5 connections per
        /// distinct string and Load Balance Timeout 60, under which a pooled connection older than
        /// 60 seconds is discarded when it is returned to the pool. Credentials are set only when
        /// both are non-null; the Windows paths pass nulls. Returns null if the builder throws.
        /// </summary>
        private string GetConnectionString(string serverName, string userName, string password, bool isWinAuth)
        {
            string connectionString = null;
            try
            {
                System.Data.SqlClient.SqlConnectionStringBuilder builder = new System.Data.SqlClient.SqlConnectionStringBuilder();
                builder.InitialCatalog = "master";
                builder.DataSource = serverName;
                if (isWinAuth)
                {
                    builder.IntegratedSecurity = true;
                }
                else
                {
                    builder.IntegratedSecurity = false;
                }

                if (userName != null && password != null)
                {
                    builder.UserID = userName;
                    builder.Password = password;
                }

                builder.MaxPoolSize = 5;
                builder.LoadBalanceTimeout = 60;
                connectionString = builder.ConnectionString;
            }
            catch (Exception e)
            {
                Global.log.PrintText("GetConnectionString :: Exception - " + e.ToString(), Global.NORMAL_LEVEL);
            }
            return connectionString;
        }

        //Get new SqlConnection and initialize 
        private SqlConnection SqlOpenConnection(string dbName = null)
        {
            // Opens a new connection from the cached string for instanceName, optionally with
            // Initial Catalog replaced by dbName, and returns it open, or null when no string is
            // cached or Open fails. The caller owns the returned connection and must close it, for
            // example with SQLCloseConnection.
            try
            {
                string connectionString = null;
                if (connectionStrings.ContainsKey(instanceName) && !string.IsNullOrEmpty(connectionStrings[instanceName]))
                {
                    connectionString = connectionStrings[instanceName];
                }

                if (!string.IsNullOrEmpty(dbName))
                {
                    Global.log.PrintText("SqlOpenConnection :: connecting to db - " + dbName, Global.NORMAL_LEVEL);
                    // Only the initial catalog changes; server, credentials and pool settings stay
                    // as cached. A different catalog gives a different string and so a separate
                    // connection pool.
                    System.Data.SqlClient.SqlConnectionStringBuilder dbBuilder = new System.Data.SqlClient.SqlConnectionStringBuilder(connectionString);
                    dbBuilder.InitialCatalog = dbName;
                    connectionString = dbBuilder.ConnectionString;
                }

                if (!string.IsNullOrEmpty(connectionString))
                {
                    SqlConnection sqlCon = new SqlConnection(connectionString);
                    if (sqlCon != null)
                    {
                        try
                        {
                            sqlCon.Open();
                            Global.log.PrintText("SqlOpenConnection :: SqlConnection Opened Successfully", Global.NORMAL_LEVEL);
                            return sqlCon;
                        }
                        catch (Exception e)
                        {
                            Global.log.PrintText("SqlOpenConnection :: " + e.ToString(), Global.NORMAL_LEVEL);
                        }
                    }
                    else
                    {
                        Global.log.PrintText("SqlOpenConnection :: SQLcon is null!!!", Global.NORMAL_LEVEL);
                    }
                }
                else
                {
                    Global.log.PrintText("SqlOpenConnection :: Connection String is null!!!", Global.NORMAL_LEVEL);
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("SqlOpenConnection :: Exception - " + e.Message, Global.NORMAL_LEVEL);
            }

            return null;
        }

        /// <summary>
        /// Forgets every cached connection string, for all instances, and clears all SqlClient
        /// pools, so the next ConstructMSSQLConnectionString reads the configuration again and new
        /// connections are physically opened.
        /// </summary>
        public static void ResetAllConnections()
        {
            try
            {
                connectionStrings.Clear();
                SqlConnection.ClearAllPools();
            }
            catch (Exception e)
            {
                Global.log.PrintText("ResetAllConnections :: " + e.ToString(), Global.NORMAL_LEVEL);
            }
        }

        /// <summary>
        /// Closes and disposes the given connection; with a null argument the call throws inside
        /// and only logs, so it has no other effect.
        /// </summary>
        public void SQLCloseConnection(SqlConnection sqlCon)
        {
            try
            {
                sqlCon.Close();
                sqlCon.Dispose();
                sqlCon = null;
                Global.log.PrintText("SQLCloseConnection :: SqlConnection closed Successfully", Global.NORMAL_LEVEL);
            }
            catch (Exception e)
            {
                Global.log.PrintText("SQLCloseConnection :: " + e.ToString(), Global.NORMAL_LEVEL);
            }
        }

        /// <summary>
        /// Returns an open connection on master for instanceName, or null; the caller must close
        /// it. A first open failure leads to one retry with conServName cleared and useCompName
        /// true, which builds a new string only when none was cached for the instance.
        /// </summary>
        public SqlConnection GetSQLConnection()
        {
            SqlConnection sqlCon = null;
            try
            {
                if (!string.IsNullOrEmpty(instanceName))
                {
                    lock (executionLock)
                    {
                        ConstructMSSQLConnectionString(false);
                        Global.log.PrintText("ConnectAndCollectData ---:: " + instanceName, Global.NORMAL_LEVEL);
                        sqlCon = SqlOpenConnection();
                        if (sqlCon == null)
                        {
                            conServName = null;
                            Global.log.PrintText("ConnectAndCollectData :: useCompName true", Global.NORMAL_LEVEL);
                            ConstructMSSQLConnectionString(true);
                            sqlCon = SqlOpenConnection();
                        }
                    }
                }
                else
                {
                    Global.log.PrintText("GetSQLConnection :: instanceName is null!!!", Global.NORMAL_LEVEL);
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("GetSQLConnection :: " + e.ToString(), Global.NORMAL_LEVEL);
            }
            return sqlCon;
        }

        /// <summary>
        /// Entry point for one collection pass: takes executionLock, stores the caller's exception
        /// list and collectConfig on the object, then runs every query from queryFile on the
        /// caller's connection or on one opened here. With databases given, each database is
        /// collected into its own entry of finalData; otherwise results go into finalData directly
        /// under each query's Name.
        /// </summary>
        public void ConnectAndCollectData(ref Dictionary<string, object> finalData, ref List<string> Exceptions, bool collectConfig = false, Hashtable databases = null, SqlConnection sqlCon = null)
        {
            try
            {
                bool connectionlocallyOpen = false;
                lock (executionLock)
                {   
                    exceptions = Exceptions;
                    this.collectConfig = collectConfig;

                    if (string.IsNullOrEmpty(instanceName))
                    {
                        Global.log.PrintText("ConnectAndCollectData :: instanceName is null", Global.NORMAL_LEVEL);
                        return;
                    }
                    SqlConnection localSqlCon = null;
                    // If sqlCon is null create a new connection
                    if (sqlCon == null)
                    {
                        Global.log.PrintText("ConnectAndCollectData :: creating new connection ...", Global.NORMAL_LEVEL);

                        ConstructMSSQLConnectionString(false);

                        Global.log.PrintText("ConnectAndCollectData ---:: " + instanceName, Global.NORMAL_LEVEL);

                        localSqlCon = SqlOpenConnection();
                        if (localSqlCon == null)
                        {
                            // Retry as in GetSQLConnection: conServName is cleared so the server
                            // is chosen again without cluster names, though a cached string is
                            // reused unchanged.
                            conServName = null;
                            Global.log.PrintText("ConnectAndCollectData :: useCompName true", Global.NORMAL_LEVEL);
                            ConstructMSSQLConnectionString(true);
                            localSqlCon = SqlOpenConnection();
                        }
                        // The connection counts as opened by this call even when both opens
                        // failed; the null check below keeps a null connection from being used or
                        // closed.
                        connectionlocallyOpen = true;
                    }
                    else
                    {
                        Global.log.PrintText("ConnectAndCollectData :: using existing connection ...", Global.NORMAL_LEVEL);
                        localSqlCon = sqlCon;
                    }

                    // A connection passed in by the caller is left open for it; only one opened
                    // above is closed after the queries.
                    if (localSqlCon != null && !string.IsNullOrEmpty(queryFile))
                    {
                        LoadQueriesXml(localSqlCon, ref finalData, databases);
                        //close locally open connection only
                        if (connectionlocallyOpen)
                        {   
                            Global.log.PrintText("ConnectAndCollectData :: closing sql connection", Global.NORMAL_LEVEL);   
                            SQLCloseConnection(localSqlCon);            
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("ConnectAndCollectData :: Exception - " + e.Message, Global.NORMAL_LEVEL);
            }
        }

        /// <summary>
        /// Splits instanceCount indices into ceil(instanceCount / unitsPerMTThread) Hashtables,
        /// filled in order, each holding keys "appsList" + i with value i. Example: 7 instances at
        /// 3 per thread give 3 tables with indices 0-2, 3-5 and 6. The result replaces
        /// instancesList; zero instances give an empty array.
        /// </summary>
        public static void SplitInstanceForMultiThreading(ref Hashtable[] instancesList, int instanceCount)
        {
            try
            {
                int currentInstancelimit = 0;
                int currentHastableIndex = 0;
                int totalThreadsRequired = Convert.ToInt32(Math.Ceiling((instanceCount / (double)Global.unitsPerMTThread)));

                Global.log.PrintText("SplitInstanceForMultiThreading :: instanceCount - " + instanceCount + " :: unitsPerMTThread - " + Global.unitsPerMTThread + " :: totalThreadsRequired - " + totalThreadsRequired, Global.NORMAL_LEVEL);

                Hashtable currentInstL = null;
                instancesList = new Hashtable[totalThreadsRequired];

                for (int i = 0; i < instanceCount; i++)
                {
                    // currentInstancelimit equals i here, so a new table starts at every multiple
                    // of unitsPerMTThread, and the table index never passes the array length
                    // computed above.
                    if ((currentInstancelimit % Global.unitsPerMTThread == 0) || currentInstL == null)
                    {
                        currentInstL = new Hashtable();
                        instancesList[currentHastableIndex++] = currentInstL;
                        Global.log.PrintText("SplitInstanceForMultiThreading :: Created new Hashtable - " + (currentHastableIndex - 1), Global.NORMAL_LEVEL);   
                    }

                    currentInstL.Add("appsList" + i, i);
                    currentInstancelimit++;
                }

                Global.log.PrintText("SplitInstanceForMultiThreading :: Splitting complete - Total thread groups created: " + currentHastableIndex, Global.NORMAL_LEVEL);
            }
            catch (Exception e)
            {
                Global.log.PrintText("SplitInstanceForMultiThreading :: Exception - " + e.Message, Global.NORMAL_LEVEL);
            }
        }

        /// <summary>
        /// Queues one thread-pool work item per Hashtable group on the given monitor's
        /// CollectDataSpecificInstance, passing object[] { group, event }, and blocks until every
        /// event is set. The monitor's method has to Set the event it receives, or this call does
        /// not return.
        /// </summary>
        public static void ScheduleAndCollect(Hashtable[] inputLists, int inProgressThreads, int totalUsedThreads, object sqlMonitorInstance)
        {
            try
            {
                if (inputLists == null || inputLists.Length == 0)
                {
                    Global.log.PrintText("ScheduleAndCollect :: inputLists is null or empty", Global.NORMAL_LEVEL);
                    return;
                }

                Global.log.PrintText("ScheduleAndCollect :: Starting scheduling for thread groups - " + inputLists.Length, Global.NORMAL_LEVEL);

                // Local variables for diagnostics (avoid shared state)
                int workerThreadsFinal = 0;
                int completionPortThreadsFinal = 0;

                // Configure ThreadPool limits
                ThreadPool.SetMaxThreads(Global.maxMTThreads, Global.maxMTThreads);

                // Reset counters before scheduling
                inProgressThreads = totalUsedThreads = 0;

                // Schedule all work items dynamically
                var doneEvents = new ManualResetEvent[inputLists.Length];
                // SetMaxThreads above changes the limit for the whole process thread pool, not
                // just this call; it returns false and leaves the limits unchanged when given
                // fewer than the processor count, and that result is not checked.
                for (int i = 0; i < inputLists.Length; i++)
                {
                    Global.log.PrintText("ScheduleAndCollect :: Scheduling thread -  " + (i + 1) + "/" + inputLists.Length, Global.NORMAL_LEVEL);
                    doneEvents[i] = new ManualResetEvent(false);

                    // sqlMonitorInstance must be one of these three types; for any other type
                    // nothing is queued for the group, its event is never set and the wait below
                    // blocks.
                    if (sqlMonitorInstance is Apps.SQLMonitor)
                    {
                        Apps.SQLMonitor instance = sqlMonitorInstance as Apps.SQLMonitor;
                        ThreadPool.QueueUserWorkItem(instance.CollectDataSpecificInstance, new object[] { inputLists[i], doneEvents[i] });
                    }
                    else if (sqlMonitorInstance is Apps.SQLInsight)
                    {
                        Apps.SQLInsight instance = sqlMonitorInstance as Apps.SQLInsight;
                        ThreadPool.QueueUserWorkItem(instance.CollectDataSpecificInstance, new object[] { inputLists[i], doneEvents[i] });
                    }
                    else if (sqlMonitorInstance is Apps.OracleMonitor)
                    {
                        Apps.OracleMonitor instance = sqlMonitorInstance as Apps.OracleMonitor;
                        ThreadPool.QueueUserWorkItem(instance.CollectDataSpecificInstance, new object[] { inputLists[i], doneEvents[i] });
                    }
                }

                // The events are waited for one by one, as WaitHandle.WaitAll takes at most 64
                // handles and there may be more groups.
                Global.log.PrintText("ScheduleAndCollect :: All threads scheduled, waiting for completion...", Global.NORMAL_LEVEL);

                // Wait for all jobs to complete
                foreach (ManualResetEvent doneEvent in doneEvents)
                {
                    // Waiting in array order is enough: the loop ends only after every event has
                    // been set, whatever order the work items finish in.
                    doneEvent.WaitOne();
                }

                Global.log.PrintText("ScheduleAndCollect :: All threads completed.", Global.NORMAL_LEVEL);

                // Optional diagnostics (once, not inside threads)
                ThreadPool.GetAvailableThreads(out workerThreadsFinal, out completionPortThreadsFinal);

                Global.log.PrintText($"After thread DC completed :: inputList - {inputLists.Length} :: inProgressThreads - {inProgressThreads} :: Total Opened Threads - {inputLists.Length} :: Used and Closed Threads - " + totalUsedThreads + " :: WorkerThreads - " + workerThreadsFinal + " :: CompletionPortThreads - " + completionPortThreadsFinal, Global.NORMAL_LEVEL);
            }catch(Exception e)
            {
                Global.log.PrintText("ScheduleAndCollect :: Exception - " + e.Message, Global.NORMAL_LEVEL);
            }
        }

        /// <summary>
        /// Splits the databases into groups of Global.dbPerThread, queues SingleThreadDC for each
        /// group on the thread pool, and waits for all of them. Every group writes into the same
        /// finalThreadData and exceptions objects; each work item runs ConnectAndCollectData, which
        /// holds executionLock for its whole run, so on one SQLUtil the groups are collected one at
        /// a time, each on its own connection.
        /// </summary>
        public void ConnectAndCollectInThreads(ref Dictionary<string, object> finalThreadData, ref List<string> exceptions, bool collectConfig = false, Hashtable databases = null)
        {
            try
            {
                if (databases == null || databases.Count == 0)
                {
                    Global.log.PrintText("ConnectAndCollectInThreads :: databases is null for the instance - " + instanceName, Global.NORMAL_LEVEL);
                    return;
                }
                int dbCount = 0;
                int groupCount = 0;

                //Find total number of threads required
                int totalThreadsRequired = Convert.ToInt32(Math.Ceiling((databases.Count) / (double)Global.dbPerThread));

                // Diagnostics variables
                int workerThreadsFinal = 0;
                int completionPortThreadsFinal = 0;
                // Group count is ceil(databases / dbPerThread): 10 databases with dbPerThread 4
                // give 3 groups of 4, 4 and 2, with one event per group.
                var doneEvents = new ManualResetEvent[totalThreadsRequired];

                //Temporary Hashtable list to split databases into particular amount of threads based on the configuration.
                Hashtable dbGroup = null;
                Hashtable[] dbGroups = new Hashtable[totalThreadsRequired];

                inProgressThreads = totalUsedThreads = 0;

                //Segregate databases with the given threads
                foreach (object dName in databases.Keys)
                {
                    // dbCount counts databases already placed, so a new group starts at every
                    // multiple of dbPerThread; Hashtable key order decides which databases share a
                    // group.
                    if ((dbCount % Global.dbPerThread == 0) || dbGroup == null)
                    {
                        dbGroup = new Hashtable();
                        dbGroups[groupCount++] = dbGroup;
                    }
                    dbGroup.Add(dName, databases[dName]);
                    dbCount++;
                }

                //Set MaxThreads in threadpool based on user configured setting.
                ThreadPool.SetMaxThreads(Global.maxThreads, Global.maxThreads);
                Global.log.PrintText("Going to create threads for individual databases DC for instance - " + instanceName, Global.NORMAL_LEVEL);

                //Create each thread for each Hashtable containing group of databases for DC
                for (int i = 0; i < totalThreadsRequired; i++)
                {
                    doneEvents[i] = new ManualResetEvent(false);
                    // Each work item gets the shared result dictionary, the shared exception list,
                    // its own group and its own event, in the order SingleThreadDC unpacks them.
                    ThreadPool.QueueUserWorkItem(SingleThreadDC, new object[] { finalThreadData, exceptions, dbGroups[i], doneEvents[i] });
                }
                // Waited for one by one too, so more than 64 groups are fine.
                Global.log.PrintText("Queued all the required thread for data collection :: instance - " + instanceName, Global.NORMAL_LEVEL);

                //Wait for all threads to be completed
                foreach (ManualResetEvent doneEvent in doneEvents)
                {
                    // Waiting in array order covers every group, since each event has to be set
                    // before the loop can finish.
                    doneEvent.WaitOne();
                }
                Global.log.PrintText("Threads are closed and DC is completed for individual databases :: instance - " + instanceName, Global.NORMAL_LEVEL);

                // Final diagnostic
                ThreadPool.GetAvailableThreads(out workerThreadsFinal, out completionPortThreadsFinal);

                Global.log.PrintText($"After thread DC completed :: Instance - {instanceName} :: inProgressThreads - {inProgressThreads} :: Total Opened Threads - {totalThreadsRequired} :: Used and Closed Threads - {totalUsedThreads} :: WorkerThreads - {workerThreadsFinal} :: CompletionPortThreads - {completionPortThreadsFinal}", Global.NORMAL_LEVEL);

            }
            catch (Exception e)
            {
                Global.log.PrintText("ConnectAndCollectInThreads :: Exception - " + e.Message, Global.NORMAL_LEVEL);
            }
        }

        //SingleThreaded DC
        private void SingleThreadDC(Object threadInput)
        {
            // Work-item body for one database group: unpacks object[] { results, exceptions,
            // databases, event }, collects that group through ConnectAndCollectData on its own
            // connection, then signals the event the queuing method waits on.
            try
            {
                Global.log.PrintText($" Thread started :: Instance - {instanceName} :: Thread ID - {Thread.CurrentThread.ManagedThreadId} :: inProgressThreads - {inProgressThreads} :: totalUsedThreads - {totalUsedThreads}", Global.NORMAL_LEVEL);
                // The counters change through Interlocked because several work items may start at
                // once, before any of them reaches executionLock in ConnectAndCollectData.
                Interlocked.Increment(ref inProgressThreads);
                Interlocked.Increment(ref totalUsedThreads);

                object[] inputPara = threadInput as object[];
                Dictionary<string, object> singleThreadData = inputPara[0] as Dictionary<string, object>;
                List<string> singleThreadExceptions = inputPara[1] as List<string>;
                Hashtable singleThreadDatabases = inputPara[2] as Hashtable;
                ManualResetEvent singleThreadResetEvent = inputPara[3] as ManualResetEvent;

                string databaseNames = "";
                foreach (object dName in singleThreadDatabases.Keys)
                {
                    databaseNames += dName + ",";
                }

                Global.log.PrintText("Thread ID - " + Thread.CurrentThread.ManagedThreadId + " :: instance name - " + instanceName + " :: databases - " + databaseNames, Global.NORMAL_LEVEL);

                // collectConfig is false here, so every query in the file runs for these
                // databases, not only the IsConfig ones.
                ConnectAndCollectData(ref singleThreadData, ref singleThreadExceptions, false, singleThreadDatabases);

                Global.log.PrintText("Thread ended :: Thread ID - " + Thread.CurrentThread.ManagedThreadId, Global.NORMAL_LEVEL);
                Interlocked.Decrement(ref inProgressThreads);
                // Set comes last so the waiting caller resumes only after this group's results are
                // in the shared dictionary.
                singleThreadResetEvent.Set();
            }
            catch(Exception e)
            {
                Global.log.PrintText("SingleThreadDC :: Exception - " + e.Message, Global.NORMAL_LEVEL);
            }
        }

        /// <summary>
        /// Treats the instance as cloud when its cached string contains tcp:&lt;instanceName&gt;,
        /// which is the form ConstructMSSQLConnectionString builds for a remote target named by the
        /// instance itself. The match is case-sensitive, and the result is false when nothing is
        /// cached.
        /// </summary>
        private bool CheckIfCloudInstance()
        {
            bool isCloud = false;
            try
            {
                if (connectionStrings.ContainsKey(instanceName) && !string.IsNullOrEmpty(connectionStrings[instanceName]))
                {
                    string conStr = connectionStrings[instanceName];
                    if (conStr.Contains("tcp:"+instanceName+","))
                    {
                        Global.log.PrintText("CheckIfCloudInstance :: cloud instance true - " + instanceName, Global.NORMAL_LEVEL);
                        isCloud = true;
                    }
                }
            }
            catch(Exception e)
            {
                Global.log.PrintText("CheckIfCloudInstance :: Exception - " + e.Message, Global.NORMAL_LEVEL);
            }
            return isCloud;
        }

        //Change the Actual Connection to database wise connection and get data seperately
        private void CollectIndividualDBDC(SqlConnection sqlCon, XmlNode queriesNode, ref Dictionary<string, object> finalData, Hashtable databases)
        {
            // For each database, switches the shared connection with ChangeDatabase and runs all
            // queries into a fresh dictionary stored as finalData[dbName], holding cid (the value
            // from databases, or null if it is not a string), ConST and the query results. ConST
            // is 1 when the queries ran and 0 when the database could not be used; a failed switch
            // is recorded in exceptions.
            try
            {
                bool isCloud = CheckIfCloudInstance();
                Global.log.PrintText("CollectIndividualDBDC :: instanceName - " + instanceName + " isCloud - " + isCloud, Global.NORMAL_LEVEL);
                // foreach casts each key to string, so a non-string key throws, ends the loop in
                // the catch with the remaining databases skipped, and leaves the connection on
                // whatever database it last used.
                foreach (string dbName in databases.Keys)
                {
                    KeyValuePair<bool, string> isChanged = ChangeDatabaseConnection(sqlCon, dbName);
                    Dictionary<string, object> dbInstData = new Dictionary<string, object>();
                    dbInstData["cid"] = databases[dbName] as string;

                    if (isChanged.Key)
                    {
                        ParseQueries(sqlCon, queriesNode, ref dbInstData);
                        dbInstData.Add("ConST", 1);
                    }
                    else
                    {
                        // Only for a cloud instance is a failed switch retried through a separate
                        // connection with the database as initial catalog; otherwise the database
                        // just gets ConST 0.
                        if (isCloud)
                        {
                            Global.log.PrintText("CollectIndividualDBDC :: iscloud - True", Global.NORMAL_LEVEL);
                            //Remaining amazon replica's specific to particular db can't change the connection from master instance to other database. So open newly and collect
                            try
                            {
                                // The new connection gets its own pool because its string differs
                                // in Initial Catalog; it is closed after its queries while the
                                // instance connection stays where it was.
                                SqlConnection newConn = SqlOpenConnection(dbName);
                                if (newConn != null)
                                {
                                    Global.log.PrintText("CollectIndividualDBDC :: Connection made successfully for database with name - " + dbName + " :: instanceName - " + instanceName, Global.NORMAL_LEVEL);
                                    ParseQueries(newConn, queriesNode, ref dbInstData);
                                    dbInstData.Add("ConST", 1);
                                    newConn.Close();
                                }
                                else
                                {
                                    Global.log.PrintText("CollectIndividualDBDC :: Connection failed for database with name - " + dbName + " :: instanceName - " + instanceName, Global.NORMAL_LEVEL);
                                    dbInstData.Add("ConST", 0);
                                }
                            }
                            catch(Exception e)
                            {
                                Global.log.PrintText("CollectIndividualDBDC :: New database connection :: instanceName - " + instanceName + " :: Exception - " + e.Message, Global.NORMAL_LEVEL);
                                // The indexer, not Add, is used because ConST may already be
                                // present when the failure comes after it was added.
                                dbInstData["ConST"] = 0;
                                exceptions.Add(e.ToString());
                            }
                        }
                        else
                        {
                            dbInstData.Add("ConST", 0);
                            exceptions.Add(isChanged.Value);
                            Global.log.PrintText("CollectIndividualDBDC :: Can't ChangeDatabaseConnection - " + isChanged.Value, Global.NORMAL_LEVEL);
                        }
                    }
                    finalData[dbName] = dbInstData;
                }
                // Returns the shared connection to master so later queries on it do not run in the
                // last database of the loop; the outcome is not checked.
                ChangeDatabaseConnection(sqlCon, "master");
            }
            catch (Exception e)
            {
                Global.log.PrintText("ConnectAndCollectThreads :: Exception - " + e.Message, Global.NORMAL_LEVEL);
            }
        }

        /// <summary>
        /// Runs one query on an existing connection under executionLock and stores its rows as a
        /// list of dictionaries under JSONKeyName in finalData, renaming columns from orgMetricName
        /// to newMetricName by position. No raw-data, root or group handling applies. The
        /// exceptions field is repointed to the caller's list first, so failures land there.
        /// </summary>
        public void ConnectAndExecuteQuery(SqlConnection sqlCon, string query, List<string> orgMetricName, List<string> newMetricName, string JSONKeyName, ref Dictionary<string, object> finalData, ref List<string> Exceptions)
        {
            try
            {
                if (string.IsNullOrEmpty(query))
                {
                    Global.log.PrintText("ConnectAndCollectData :: query is null", Global.NORMAL_LEVEL);
                    return;
                }

                if (string.IsNullOrEmpty(instanceName))
                {
                    Global.log.PrintText("ConnectAndCollectData :: instanceName is null", Global.NORMAL_LEVEL);
                    return;
                }

                lock (executionLock)
                {
                    exceptions = Exceptions;

                    if (sqlCon != null)
                    {
                        ExecuteAndUpdateJSONString(sqlCon, query, orgMetricName, newMetricName, null, JSONKeyName, ref finalData);
                    }
                    else
                    {
                        Global.log.PrintText("ConnectAndExecuteQuery :: sqlCon is null", Global.NORMAL_LEVEL);
                    }
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("ConnectAndExecuteQuery :: Exception - " + e.Message, Global.NORMAL_LEVEL);
            }
        }

        /// <summary>
        /// Loads the XML fresh on each call and selects the top-level Queries element; when it is
        /// absent ParseQueries receives null, logs and collects nothing.
        /// </summary>
        private void LoadQueriesXml(SqlConnection sqlCon, ref Dictionary<string, object> finalData, Hashtable databases = null)
        {
            try
            {
                Util.LoadXmlFile(ref xdoc, queryFile);
                if (xdoc != null)
                {
                    XmlNode queriesNode = xdoc.SelectSingleNode("Queries");
                    //Separate collection for each database
                    if (databases != null)
                    {
                        CollectIndividualDBDC(sqlCon, queriesNode, ref finalData, databases);
                    }
                    else //Normal collection
                    {
                        ParseQueries(sqlCon, queriesNode, ref finalData);
                    }
                }
                else
                {
                    Global.log.PrintText("LoadQueriesXml :: xdoc is null .. ", Global.NORMAL_LEVEL);
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("LoadQueriesXml ::"+e.Message, Global.NORMAL_LEVEL);
            }
        }

        //Query DC
        private void ParseQueries(SqlConnection sqlCon, XmlNode queriesNode, ref Dictionary<string, object> finalData)
        {
            // Walks each non-comment child of Queries, reads its attributes and Col children, and
            // hands each accepted query to ExecuteAndUpdateJSONString. A query is skipped when
            // collectConfig is set and IsConfig is not true, when any semicolon-separated part
            // does not start with select, when onStart is true while Global.onStart is false, or
            // when Name, Value or column names are missing.
            try
            {
                if (queriesNode == null)
                {
                    Global.log.PrintText("ParseQueries :: Queries Node is NULL", Global.NORMAL_LEVEL);
                    return;
                }

                // Index n in these three lists describes the same column: source name, display
                // name (falling back to the source name) and the IsRawData text.
                List<string> orgMetricNameList = new List<string>();
                List<string> newMetricNameList = new List<string>();
                List<string> isRawDataList = new List<string>();
                
                Global.log.PrintText("ParseQueries :: collectConfig - " + collectConfig, Global.NORMAL_LEVEL);
                foreach (XmlNode queryNode in queriesNode)
                {
                    // rootVal and groupMetricVal are declared per query, so root and group
                    // settings never carry over to the next query.
                    string rootVal = string.Empty;
                    string groupMetricVal = string.Empty;
                    if (queryNode.NodeType != XmlNodeType.Comment)
                    {
                        string jsonName = XMLUtil.GetAttributeValue(queryNode, "Name", null);
                        Global.log.PrintText("ParseQueries :: Name - " + jsonName, Global.NORMAL_LEVEL);

                        string executeQuery = XMLUtil.GetAttributeValue(queryNode, "Value", Global.queryReplacePatterns);

                        if (collectConfig)
                        {
                            string isConfig = XMLUtil.GetAttributeValue(queryNode, "IsConfig", null);
                            Global.log.PrintText("ParseQueries :: isConfig - " + isConfig, Global.NORMAL_LEVEL);

                            if (string.IsNullOrEmpty(isConfig) || !string.Equals(isConfig, "true", StringComparison.OrdinalIgnoreCase))
                            {
                                continue;
                            }
                            else
                            {
                                Global.log.PrintText("ParseQueries :: going to collect config - " + jsonName, Global.NORMAL_LEVEL);
                            }
                        }

                        string addNum = XMLUtil.GetAttributeValue(queryNode, "AddNumbering", null);
                        bool addNumbering = false;
                        if (!string.IsNullOrEmpty(addNum) && string.Equals(addNum, "true", StringComparison.OrdinalIgnoreCase))
                        {
                            Global.log.PrintText("ParseQueries :: addNumbering - true", Global.DEBUG_LEVEL);
                            addNumbering = true;
                        }

                        // A query-level IsRoot sets rootVal to the query's own Name. Unless a
                        // column has that same display name, no row supplies a root value, so
                        // ExecuteAndUpdateJSONString stores each row directly under Name, which
                        // suits a single-row result.
                        string isRootNode = XMLUtil.GetAttributeValue(queryNode, "IsRoot", null);
                        if (!string.IsNullOrEmpty(isRootNode) && string.Equals(isRootNode, "true", StringComparison.OrdinalIgnoreCase))
                        {
                            Global.log.PrintText("ParseQueries :: isRoot - true , return as dict", Global.DEBUG_LEVEL);
                            rootVal = jsonName;
                        }

                        if (replacePatterns != null)
                        {
                            // Keys are plain text replaced wherever they occur; with _DB_ mapped
                            // to sales, "SELECT * FROM _DB_.sys.tables" becomes "SELECT * FROM
                            // sales.sys.tables". This runs before the select check below, so the
                            // substituted text is checked too.
                            foreach (string parameter in replacePatterns.Keys)
                            {
                                if (executeQuery.Contains(parameter))
                                {
                                    Global.log.PrintText("ParseQueries :: replacing - " + parameter + " with - " + replacePatterns[parameter], Global.NORMAL_LEVEL);
                                    executeQuery = executeQuery.Replace(parameter, replacePatterns[parameter]);
                                }
                            }
                        }

                        bool isOnStartQuery = false;
                        string onstart = XMLUtil.GetAttributeValue(queryNode, "onStart", null);

                        Global.log.PrintText("Name - " + jsonName, Global.NORMAL_LEVEL);

                        if (!string.IsNullOrEmpty(executeQuery))
                        {
                            // Each part between semicolons has to begin with select at its very
                            // first character, in any case. Parts are not trimmed, so "SELECT 1;
                            // SELECT 2" fails on " SELECT 2", and a trailing semicolon leaves an
                            // empty last part that fails as well.
                            string[] statements = executeQuery.Split(';');
                            int failCount = 0;

                            foreach (string stmt in statements)
                            {
                                if (!stmt.StartsWith("select", StringComparison.OrdinalIgnoreCase))
                                {
                                    Global.log.PrintText("SECURITY ERROR ParseQueries :: query segment - " + stmt, Global.NORMAL_LEVEL);
                                    failCount++;
                                    break;
                                }
                            }

                            if(failCount != 0)
                            {
                                Global.log.PrintText("SECURITY ERROR ParseQueries :: skipping non SELECT query - " + executeQuery, Global.NORMAL_LEVEL);
                                continue;
                            }
                        }

                        //onstart - query has to be executed only on first cycle.
                        if (!string.IsNullOrEmpty(onstart))
                        {
                            // Only "true" or "false", in any case, parse; anything else leaves
                            // isOnStartQuery false, so the query runs every cycle.
                            bool.TryParse(onstart, out isOnStartQuery);
                        }

                        // An onStart query runs only while Global.onStart is true; every other
                        // query runs each time.
                        if ((!isOnStartQuery) || Global.onStart)
                        {
                            XmlNodeList queryColumns = queryNode.SelectNodes("Col");
                            string maintainDataType = XMLUtil.GetAttributeValue(queryNode, "MaintainDataType", null);

                            foreach (XmlNode colNode in queryColumns)
                            {
                                string orgMName = XMLUtil.GetAttributeValue(colNode, "Name", null);
                                if (!string.IsNullOrEmpty(orgMName))
                                {
                                    orgMetricNameList.Add(orgMName);

                                    string newMetricName = XMLUtil.GetAttributeValue(colNode, "DisplayName", null);

                                    //If displayName is null or empty use orgMetricName to ensure metric name is always present
                                    if (!string.IsNullOrEmpty(newMetricName))
                                    {
                                        newMetricNameList.Add(newMetricName);
                                    }
                                    else
                                    {
                                        newMetricNameList.Add(orgMName);
                                    }

                                    // The IsRawData text is kept as given; only "true", in any
                                    // case, makes ExecuteAndUpdateJSONString compute deltas for
                                    // the column.
                                    string isRawD = XMLUtil.GetAttributeValue(colNode, "IsRawData", null);
                                    if (!string.IsNullOrEmpty(isRawD))
                                    {
                                        isRawDataList.Add(isRawD);
                                    }
                                    else
                                    {
                                        isRawDataList.Add("false");
                                    }

                                    // isRootNode is reused for the column's IsRoot. Root and Group
                                    // take the DisplayName attribute as read, not the fallback
                                    // name, so without a DisplayName the value is null and the
                                    // column acts as an ordinary one. A later root or group column
                                    // replaces an earlier one.
                                    isRootNode = XMLUtil.GetAttributeValue(colNode, "IsRoot", null);
                                    if (!string.IsNullOrEmpty(isRootNode) && string.Equals(isRootNode, "true", StringComparison.OrdinalIgnoreCase))
                                    {
                                        Global.log.PrintText("ParseQueries :: isRoot true - " + newMetricName, Global.NORMAL_LEVEL);
                                        rootVal = newMetricName;
                                    }

                                    string groupData = XMLUtil.GetAttributeValue(colNode, "Group", null);
                                    if (!string.IsNullOrEmpty(groupData) && string.Equals(groupData, "true", StringComparison.OrdinalIgnoreCase))
                                    {
                                        Global.log.PrintText("ParseQueries :: Group true - " + newMetricName, Global.NORMAL_LEVEL);
                                        groupMetricVal = newMetricName;
                                    }
                                }
                            }

                            // maintainDataType is true only for MaintainDataType "True" in any
                            // case; the three lists are passed as they are and cleared right after
                            // the call.
                            if (!string.IsNullOrEmpty(executeQuery) && !string.IsNullOrEmpty(jsonName))
                            {
                                if (orgMetricNameList.Count != 0 && newMetricNameList.Count != 0)
                                {
                                    ExecuteAndUpdateJSONString(sqlCon, executeQuery, orgMetricNameList, newMetricNameList, isRawDataList, jsonName, ref finalData, rootVal, groupMetricVal, addNumbering, maintainDataType != null && maintainDataType.Equals("True", StringComparison.OrdinalIgnoreCase));
                                }
                                else
                                {
                                    Global.log.PrintText("Error ParseQueries :: Invalid cols specified.....", Global.NORMAL_LEVEL);
                                }
                            }
                            else
                            {
                                Global.log.PrintText("Error ParseQueries :: Invalid name and value attributes specified for query......", Global.NORMAL_LEVEL);
                            }
                            // Clearing here is enough because the skipped queries continue before
                            // any column has been added.
                            orgMetricNameList.Clear();
                            newMetricNameList.Clear();
                            isRawDataList.Clear();
                        }
                        else
                        {
                            Global.log.PrintText("ParseQueries :: name - " + jsonName + " onstart - " + isOnStartQuery + " Global.onStart - " + Global.onStart, Global.NORMAL_LEVEL);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("ParseQueries :: Exception - " + e.Message, Global.NORMAL_LEVEL);
            }
        }

        /// <summary>
        /// Runs one query and stores its result under JSONKeyName in one of four shapes. With
        /// rootName matching a column: a dictionary from that column's value to its row. With
        /// groupName: a dictionary from each group value to its list of rows. With rootName that no
        /// column matches: the row dictionary itself. Otherwise: a list of row dictionaries,
        /// possibly empty. Errors, including a key already in finalData, are logged and added to
        /// exceptions.
        /// </summary>
        public void ExecuteAndUpdateJSONString(SqlConnection sqlCon, string query, List<string> orgMetricName, List<string> newMetricName, List<string> isRawData, string JSONKeyName, ref Dictionary<string, object> finalData, string rootName = "", string groupName = "", bool addNumbering = false, bool maintainDataType = false)
        {
            try
            {
                int rowsCount = 0;
                string rootMetric = string.Empty;
                string groupMetricVal = string.Empty;
                List<object> rowList;
                Dictionary<string, object> metric, metricRoot;
                Dictionary<string, object> rootDictionary = new Dictionary<string, object>();
                SqlConnection reopenedCon = null;

                // Display and source names are paired by index, so different counts would misalign
                // columns and the query is not run; isRawData, when given, is indexed the same
                // way.
                if (orgMetricName.Count != newMetricName.Count)
                {
                    Global.log.PrintText("ERROR  ExecuteAndUpdateJSONString :: orgMetricName and newMetricName count mismatch for " + JSONKeyName, Global.NORMAL_LEVEL);
                    return;
                }
                else
                {
                    try
                    {
                        if (sqlCon != null && query != null)
                        {
                            // A closed or broken connection is replaced by a fresh one built from
                            // the cached instance string for this query only: it is closed below,
                            // and the caller keeps its own reference. It starts in the
                            // string's Initial Catalog, not in any database chosen earlier with
                            // ChangeDatabase.
                            if (sqlCon.State == System.Data.ConnectionState.Broken || sqlCon.State == System.Data.ConnectionState.Closed)
                            {
                                try
                                {
                                    SQLCloseConnection(sqlCon);
                                    sqlCon = reopenedCon = SqlOpenConnection();
                                    Global.log.PrintText("ExecuteAndUpdateJSONString :: Reopening connection - " + JSONKeyName, Global.NORMAL_LEVEL);
                                }
                                catch (Exception e)
                                {
                                    Global.log.PrintText("ExecuteAndUpdateJSONString :: Reopening connection - " + JSONKeyName + "...... " + e.ToString(), Global.NORMAL_LEVEL);
                                    exceptions.Add(e.ToString());
                                }
                            }

                            // The command runs on the caller's connection or its replacement, with
                            // Global.sqlCmdTimeOut as the command timeout in seconds.
                            using (SqlCommand sqlCmd = new SqlCommand(query, sqlCon))
                            {
                                sqlCmd.CommandTimeout = Global.sqlCmdTimeOut;
                                rowList = new List<object>();
                                metricRoot = new Dictionary<string, object>();
                                using (SqlDataReader sqlReader = sqlCmd.ExecuteReader())
                                {
                                    // Row numbers start at 1; they feed the id column when
                                    // addNumbering is set and the raw-data keys, so the third row
                                    // of query waits with display name cpu uses key waits_3_cpu.
                                    rowsCount = 1; // this is for giving row id
                                    while (sqlReader.Read())
                                    {
                                        metric = new Dictionary<string, object>();

                                        //Adds row number only when numbering is requested for the query
                                        if (addNumbering)
                                        {
                                            metric.Add("id", rowsCount.ToString());
                                        }

                                        // Columns are read by source name, not position, so the
                                        // query has to return every listed name; a name it lacks
                                        // throws IndexOutOfRangeException and the query ends in
                                        // the catch.
                                        for (int colIndex = 0; colIndex < newMetricName.Count; colIndex++)
                                        {
                                            if (isRawData != null && isRawData[colIndex].Equals("true", StringComparison.OrdinalIgnoreCase))
                                            {
                                                // The value is unboxed straight to double, so an
                                                // IsRawData column must come back as SQL float. Any
                                                // other type, DBNull included, throws
                                                // InvalidCastException. The whole query then ends in
                                                // the catch below, with nothing written to
                                                // finalData. Each query's row keeps its own slot, by
                                                // its position in the result.
                                                metric.Add(newMetricName[colIndex], UpdateRawDataMap(JSONKeyName + "_" + rowsCount + "_" + newMetricName[colIndex], (double)sqlReader[orgMetricName[colIndex]]).ToString());
                                            }
                                            else
                                            {
                                                // ToString turns DBNull into an empty string, so
                                                // NULL values arrive as "" in non-raw columns.
                                                string result = sqlReader[orgMetricName[colIndex]].ToString();
                                                // A column whose display name is query, in any case,
                                                // has its text masked by GetMaskedSql; it never acts
                                                // as root or group and never keeps a numeric type.
                                                if (newMetricName[colIndex].ToLower() == "query")
                                                {
                                                    Global.log.PrintText("ExecuteAndUpdateJSONString :: masking sql query.....", Global.DEBUG_LEVEL);
                                                    metric.Add(newMetricName[colIndex], GetMaskedSql(result));
                                                }
                                                else
                                                {
                                                    // An ip column, matched case-sensitively, keeps only
                                                    // digits and dots; spaces, colons and any other
                                                    // characters are removed.
                                                    if (newMetricName[colIndex].Equals("ip"))
                                                    {
                                                        result = System.Text.RegularExpressions.Regex.Replace(result, "[^0-9.]", "");
                                                    }

                                                    // The root column still goes into the row; its value
                                                    // also becomes the row's key in rootDictionary.
                                                    if (!string.IsNullOrEmpty(rootName) && newMetricName[colIndex].Equals(rootName))
                                                    {
                                                        rootMetric = result;
                                                    }

                                                    // The group column's value becomes the group key and
                                                    // is left out of the row itself.
                                                    if (!string.IsNullOrEmpty(groupName) && newMetricName[colIndex].Equals(groupName))
                                                    {
                                                        groupMetricVal = result;
                                                        Global.log.PrintText("ExecuteAndUpdateJSONString :: groupMetricVal - " + groupMetricVal, Global.DEBUG_LEVEL);
                                                    }
                                                    else
                                                    {
                                                        Type type = (sqlReader[orgMetricName[colIndex]].GetType());

                                                        // With MaintainDataType, byte, decimal, float, int
                                                        // and double values are stored as their boxed types
                                                        // so they serialise as numbers; every other type,
                                                        // such as long for bigint, short for smallint or
                                                        // DateTime, stays a string. NULL is DBNull, so it
                                                        // stays an empty string.
                                                        if (maintainDataType)
                                                        {
                                                            if (type == typeof(byte) || type == typeof(decimal) || type == typeof(float) || type == typeof(int) || type == typeof(double))
                                                            {
                                                                metric.Add(newMetricName[colIndex], sqlReader[orgMetricName[colIndex]]);
                                                                continue;
                                                            }
                                                        }

                                                        metric.Add(newMetricName[colIndex], result);
                                                    }
                                                }
                                            }
                                        }

                                        // Per-row placement: a row with a root value goes into
                                        // rootDictionary, where a repeated value makes Add throw;
                                        // else into its group; else, when rootName is set but
                                        // unmatched, straight into finalData under JSONKeyName;
                                        // else into rowList.
                                        if (!string.IsNullOrEmpty(rootMetric))
                                        {
                                            rootDictionary.Add(rootMetric, metric);
                                            rootMetric = string.Empty;
                                        }
                                        else if (!string.IsNullOrEmpty(groupMetricVal))
                                        {
                                            //Add to groupList and groupName as Key
                                            AddToGroupData(ref metricRoot, metric, groupMetricVal);
                                        }
                                        else if (!string.IsNullOrEmpty(rootName))
                                        {
                                            finalData.Add(JSONKeyName, metric);
                                        }
                                        else
                                        {
                                            rowList.Add(metric);
                                        }

                                        rowsCount++;
                                    }

                                    // Final store: rootDictionary if any row had a root value,
                                    // else the group dictionary if any row was grouped, else the
                                    // row list when no rootName was given. With rootName set and
                                    // no rows, nothing is stored under JSONKeyName.
                                    if (rootDictionary.Count > 0 && !string.IsNullOrEmpty(rootName))
                                    {
                                        finalData.Add(JSONKeyName, rootDictionary);
                                    }
                                    else if (metricRoot.Count > 0)
                                    {
                                        Global.log.PrintText("ExecuteAndUpdateJSONString :: adding groupDic - " + JSONKeyName, Global.NORMAL_LEVEL);
                                        finalData.Add(JSONKeyName, metricRoot);
                                    }
                                    else if (string.IsNullOrEmpty(rootName))
                                    {
                                        finalData.Add(JSONKeyName, rowList);
                                    }

                                    Global.log.PrintText("ExecuteAndUpdateJSONString :: " + JSONKeyName + " data collected Successfully", Global.DEBUG_LEVEL);
                                }
                            }
                        }
                        else
                        {
                            Global.log.PrintText("ExecuteAndUpdateJSONString :: sqlCon or query is null", Global.NORMAL_LEVEL);
                        }
                    }
                    catch (Exception e)
                    {
                        Global.log.PrintText("ExecuteAndUpdateJSONString :: Exception - " + JSONKeyName + "...... " + e.ToString(), Global.NORMAL_LEVEL);
                        exceptions.Add(e.ToString());
                    }
                    finally
                    {
                        // Only a connection this method opened is closed here; a connection passed
                        // in stays open for its owner.
                        if (reopenedCon != null)
                        {
                            SQLCloseConnection(reopenedCon);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("ExecuteAndUpdateJSONString :: Exception - " + e.Message, Global.NORMAL_LEVEL);
            }
        }

        /// <summary>
        /// Appends a row to the list stored under its group value, creating the list for a new
        /// value; an existing entry that is not a List&lt;object&gt; is left alone and the row is
        /// not added.
        /// </summary>
        private void AddToGroupData(ref Dictionary<string, object> groupDic, Object metric, string groupMetricVal)
        {
            try
            {
                if (groupDic == null || metric == null)
                {
                    Global.log.PrintText("AddToGroupData :: input params null ... hence returning", Global.NORMAL_LEVEL);
                    return;
                }

                if (!string.IsNullOrEmpty(groupMetricVal))
                {
                    List<object> groupList = null;
                    //if already there is a data for the same group - add it to the same List
                    if (groupDic.ContainsKey(groupMetricVal))
                    {
                        groupList = groupDic[groupMetricVal] as List<object>;
                        if (groupList != null)
                        {
                            groupList.Add(metric);
                        }
                    }
                    else //create a new group and add it
                    {
                        groupList = new List<object>();
                        groupList.Add(metric);
                        groupDic.Add(groupMetricVal, groupList);
                    }
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("AddToGroupData:: Exception - " + e.Message, Global.NORMAL_LEVEL);
            }
        }

        //RawData will be Last_Exec_Elapsed_Time,Total_Elapsed_Time which is always incrementing
        //Raw data can be searched with is_RawData true enabled in column
        //Result will be the difference between 2 execution cycles
        private double UpdateRawDataMap(string metricName, double value)
        {
            // Turns an ever-growing counter into the change since the last call. The first call
            // for a name returns 0 and only stores the value. Later calls return the value minus
            // the stored one, e.g. 1500 then 1800 gives 300. The map is keyed by the name the
            // caller gives (query, row and display name) and lives on this SQLUtil, so the
            // history lasts only while the same object is reused.
            double result = 0;
            try
            {
                //Already metric will be present for all processes except for first time
                if (rawDataMap.Contains(metricName))
                {
                    //previous data should be always less than the current value
                    double previousVal = (double)rawDataMap[metricName];
                    //difference between the 2 continous cycles of DC
                    result = value - previousVal;
                }

                //Store the newly fetched value to compare in next DC cycle
                rawDataMap[metricName] = value;
            }
            catch (Exception e)
            {
                Global.log.PrintText("UpdateRawDataMap :: Exception - " + e.Message, Global.NORMAL_LEVEL);
            }

            // A value lower than the stored one gives a negative result, e.g. 1800 then 200 gives
            // -1600, and 200 becomes the new baseline.
            return result;
        }

        /// <summary>
        /// Replaces literals in SQL text with '?' while keeping identifiers, keywords, operators
        /// and whitespace. Example: SELECT * FROM t1 WHERE id = 42 AND name = 'bob' becomes SELECT
        /// * FROM t1 WHERE id = ? AND name = ?. Returns null for null, the text unchanged when
        /// Global.disableSQLQueryMasking is set, and whatever was built so far if an exception
        /// occurs.
        /// </summary>
        private string GetMaskedSql(string sql)
        {
            if (sql == null)
                return null;
            StringBuilder result = new StringBuilder();
            try
            {
                if(Global.disableSQLQueryMasking)
                {
                    //If masking is disabled, return the original SQL query
                    return sql;
                }

                int len = sql.Length;
                for (int i = 0; i < len; i++)
                {
                    char ch = sql[i];
                    // Handle quoted strings FIRST
                    if (ch == '\'' || ch == '"')
                    {
                        // A quoted run, single or double quoted, becomes one '?'. The inner loop
                        // stops on the closing quote, which the outer for's i++ then skips. A
                        // backslash skips the next character. SQL's doubled quote closes and
                        // reopens the string, so 'it''s' gives ??. An unterminated quote masks
                        // everything to the end.
                        char quote = ch;
                        result.Append('?');   // one placeholder only
                        i++; // move past opening quote

                        while (i < len)
                        {
                            ch = sql[i];

                            if (ch == '\\' && i < len - 1)
                            {
                                i++; // skip escaped char
                            }
                            else if (ch == quote)
                            {
                                break; // closing quote
                            }
                            i++;
                        }

                        if (i >= len)
                            break;

                        continue;
                    }

                    // Number literal check
                    if (char.IsDigit(ch) || (ch == '.' && i < len - 1 && char.IsDigit(sql[i + 1])))
                    {
                        // Digits, letters and dots are consumed as one literal, so 3.14, 0x1F and
                        // 1.5E-3 (with its exponent's sign) each give a single '?'. A leading dot
                        // counts only when a digit follows it, so "t.col" keeps its dot. A sign
                        // before the literal is not part of it: -5 becomes -?.
                        result.Append('?');

                        // consume numeric literal
                        while (i < len)
                        {
                            // The sign test reads sql[i - 1] only after the first character, a
                            // digit or dot, has already passed the first two tests, so it never
                            // looks before the literal. Letters are consumed too, so 12abc becomes
                            // a single ?.
                            ch = sql[i];
                            if (!char.IsLetterOrDigit(ch) && ch != '.' && !((ch == '+' || ch == '-') && (sql[i - 1] == 'e' || sql[i - 1] == 'E')))
                                break;
                            i++;
                        }

                        if (i >= len)
                            break;

                        i--; // step back one char for outer loop
                        continue;
                    }

                    // Identifiers: keep table/column names intact
                    if (char.IsLetter(ch) || ch == '_')
                    {
                        // Digits inside a name are copied with it because this branch consumes
                        // them before the number check sees them. So "t1" stays "t1", while "1t"
                        // becomes "?".
                        while (i < len)
                        {
                            // Identifiers are copied character by character, so keywords and names
                            // survive; the N before N'abc' is copied here and the quote then
                            // masked, giving N?. The @ of a variable is copied by the last branch,
                            // so @p1 stays @p1.
                            ch = sql[i];
                            if (!char.IsLetter(ch) && ch != '_' && !char.IsDigit(ch))
                                break;
                            result.Append(ch);
                            i++;
                        }

                        if (i >= len)
                            break;

                        i--;
                        continue;
                    }

                    // Everything else (SQL keywords, operators, brackets, spaces, etc.)
                    result.Append(ch);
                }
            }
            catch(Exception e)
            {
                Global.log.PrintText("GetMaskedSql :: Exception - " + e.Message, Global.NORMAL_LEVEL);
            }

            return result.ToString();
        }

        /// <summary>
        /// Runs one ad hoc query after validateQuery and returns a dictionary: availability 1 or 0,
        /// reason on failure, db_type, let (the time in milliseconds taken before running), nor
        /// (row count), ctypes (column name to SQL type name) and data (rows as name-to-string
        /// dictionaries). Returns null when query, dbType or the connection is missing; a rejected
        /// query returns only availability 0 and reason.
        /// </summary>
        public Dictionary<string, object> ExecuteAndGetQueryResult(SqlConnection sqlCon, string query, string dbType, string dbName)
        {
            Dictionary<string, object> resultData = null;
            try
            {
                long executedTime = Util.GetCurrentMillis();
                if (!string.IsNullOrEmpty(query) && !string.IsNullOrEmpty(dbType) && sqlCon != null)
                {
                    resultData = new Dictionary<string, object>();
                    resultData["availability"] = 1;
                    Global.log.PrintText("ExecuteAndGetQueryResult - going to execute query for dbType - " + dbType + " :: dbName - " + dbName, Global.NORMAL_LEVEL);
                    Global.log.PrintText("ExecuteAndGetQueryResult - query to be executed - " + query, Global.NORMAL_LEVEL);

                    bool isValid = validateQuery(query);
                    if (!isValid)
                    {
                        Global.log.PrintText("ExecuteAndGetQueryResult - query is not valid to execute - " + query, Global.NORMAL_LEVEL);
                        resultData.Add("reason", "Invalid Query");
                        resultData["availability"] = 0;
                    }
                    else
                    {
                        Global.log.PrintText("ExecuteAndGetQueryResult - query is valid to execute - " + query, Global.DEBUG_LEVEL);

                        int rowsCount = 0;
                        Dictionary<string, string> colTypeMap = new Dictionary<string, string>();
                        List<object> resultList = new List<object>();

                        try
                        {
                            if (!string.IsNullOrEmpty(dbName))
                            {
                                // The caller's connection is left in this database afterwards;
                                // nothing here switches it back. A database that cannot be used
                                // fails the query, which then does not run in another one.
                                if (!ChangeDatabaseConnection(sqlCon, dbName).Key)
                                {
                                    throw new Exception("Cannot use database - " + dbName);
                                }

                                Global.log.PrintText("ExecuteAndGetQueryResult :: connection set to dbName - " + dbName + " :: instanceName - " + instanceName, Global.NORMAL_LEVEL);
                            }
                            else
                            {
                                Global.log.PrintText("ExecuteAndGetQueryResult :: connection set to dbName - master :: instanceName - " + instanceName, Global.NORMAL_LEVEL);
                                // With no dbName the connection is switched to master and the
                                // outcome ignored, so the query runs there whenever the switch
                                // works.
                                ChangeDatabaseConnection(sqlCon, "master");
                            }

                            using (SqlCommand sqlCmd = new SqlCommand(query, sqlCon))
                            {
                                sqlCmd.CommandTimeout = Global.sqlCmdTimeOut;
                                using (SqlDataReader sqlReader = sqlCmd.ExecuteReader())
                                {
                                    // Column types come from the reader's schema before any row is
                                    // read. Duplicate column names make Add throw; SELECT 1, 2
                                    // gives two unnamed columns sharing the empty name, and the
                                    // query then reports availability 0 with the exception
                                    // message.
                                    DataTable schemaTable = sqlReader.GetSchemaTable();

                                    foreach (DataRow row in schemaTable.Rows)
                                    {
                                        colTypeMap.Add(row["ColumnName"].ToString(), row["DataTypeName"].ToString());
                                    }

                                    while (sqlReader.Read())
                                    {
                                        Dictionary<string, string> rowResult = new Dictionary<string, string>();

                                        for (int i = 0; i < sqlReader.FieldCount; i++)
                                        {
                                            string columnName = sqlReader.GetName(i);
                                            // NULL becomes an empty string and every other value
                                            // its ToString text, so numbers and dates lose their
                                            // type here; ctypes carries the SQL type name for the
                                            // receiver.
                                            string columnValue = sqlReader.IsDBNull(i) ? "" : sqlReader.GetValue(i).ToString();

                                            rowResult.Add(columnName, columnValue);
                                        }

                                        resultList.Add(rowResult);
                                        rowsCount++;
                                    }

                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Global.log.PrintText("ExecuteAndGetQueryResult :: Exception while executing query :: Exception - " + e.Message, Global.NORMAL_LEVEL);
                            resultData["reason"] = e.Message;
                            resultData["availability"] = 0;
                        }

                        // These fields are written even after an execution failure, so a failed
                        // run still returns let, nor and the rows read before the error.
                        resultData["db_type"] = dbType;
                        resultData["let"] = executedTime;
                        resultData["nor"] = rowsCount;
                        resultData["ctypes"] = colTypeMap;
                        resultData["data"] = resultList;

                        Global.log.PrintText("ExecuteAndGetQueryResult :: dbType - " + dbType + " :: dbName - " + dbName + " :: executedTime - " + executedTime + " :: rowsCount - " + rowsCount, Global.NORMAL_LEVEL);
                        Global.log.PrintText("ExecuteAndGetQueryResult :: resultData - " + JSONAdaptor.JSONFormatter.Instance.ToJSON(resultData), Global.DEBUG_LEVEL);
                    }
                }
                else
                {
                    Global.log.PrintText("ExecuteAndGetQueryResult :: query or dbType or sqlCon is null. dbType - " + dbType + " :: sqlCon - " + sqlCon, Global.NORMAL_LEVEL);
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("ExecuteAndGetQueryResult :: Exception - " + e.Message, Global.NORMAL_LEVEL);
            }

            return resultData;
        }

        /// <summary>
        /// Accepts a query only if, after trimming, it starts with select, contains no semicolon
        /// anywhere (even inside a string literal), and contains none of the listed words. Example:
        /// SELECT name FROM sys.databases passes; SELECT 1; SELECT 2 fails on the semicolon. A null
        /// query throws inside and returns false.
        /// </summary>
        private bool validateQuery(string query)
        {
            try
            {
                Global.log.PrintText("validateQuery :: query - " + query, Global.DEBUG_LEVEL);
                string queryToValidate = query.Trim();

                if (string.IsNullOrEmpty(queryToValidate))
                {
                    Global.log.PrintText("validateQuery :: queryToValidate - " + queryToValidate, Global.NORMAL_LEVEL);
                    return false;
                }

                // Lower-casing makes the select check case-insensitive; leading whitespace has
                // already been removed by Trim.
                if (!queryToValidate.ToLower().StartsWith("select"))
                {
                    Global.log.PrintText("validateQuery :: queryToValidate not starts with select ", Global.NORMAL_LEVEL);
                    return false;
                }

                if (queryToValidate.Contains(";"))
                {
                    Global.log.PrintText("validateQuery :: queryToValidate contains semicolon. Ignoring execution to prevent Multi-statements execution ", Global.NORMAL_LEVEL);
                    return false;
                }

                string[] dangerousKeywords = { "INSERT", "UPDATE", "DELETE", "MERGE", "DROP", "ALTER", "TRUNCATE", 
                                       "EXEC", "EXECUTE", "GRANT", "REVOKE", "CREATE", "COMMIT", "DENY", 
                                       "sp_executesql", "ROLLBACK", "DBCC", "OPENROWSET", "OPENDATASOURCE", 
                                       "KILL", "ROLLBACK", "SAVE TRANSACTION", "BEGIN TRANSACTION" };

                // Keywords match as case-insensitive substrings anywhere in the text, including
                // inside names and string literals, so a column such as LastUpdated or exec_count
                // also rejects the query.
                foreach (string keyword in dangerousKeywords)
                {
                    if (queryToValidate.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        Global.log.PrintText("validateQuery :: dangerous keyword is found. Hence ignoring query execution :: keyword - " + keyword, Global.NORMAL_LEVEL);
                        return false;
                    }
                }

                Global.log.PrintText(" validateQuery :: successfully validated the query ", Global.NORMAL_LEVEL);
                return true;
            }
            catch(Exception e)
            {
                Global.log.PrintText("validateQuery :: Exception - " + e.Message, Global.NORMAL_LEVEL);
                return false;
            }
        }

        /// <summary>
        /// Opens a separate connection from the cached string, records the server version, and for
        /// major version 11 or later runs the availability-group discovery query and writes its
        /// result to &lt;instance&gt;_AG_Discovery.txt. With whoami it first checks through
        /// ValidateWinUser that the server sees the expected account, returning before Version is
        /// added if not. Failures put the message in result["message"]; the connection made here is
        /// closed in finally, including after the early returns.
        /// </summary>
        private void TestConnection(ref Dictionary<string, object> result, bool whoami = false)
        {
            string connectionString = null;
            try
            {
                if (connectionStrings.ContainsKey(instanceName) && !string.IsNullOrEmpty(connectionStrings[instanceName]))
                {
                    connectionString = connectionStrings[instanceName];
                }
                if (!string.IsNullOrEmpty(connectionString))
                {
                    SqlConnection sqlCon = new SqlConnection(connectionStrings[instanceName]);
                    if (sqlCon != null)
                    {
                        try
                        {
                            sqlCon.Open();
                            Global.log.PrintText("TestConnection :: SqlConnection Opened Successfully", Global.NORMAL_LEVEL);
                            // Reading ServerVersion needs the connection open; an empty value
                            // skips the whoami check, the version and the discovery, leaving
                            // result without Version.
                            string version = sqlCon.ServerVersion;
                            if (!string.IsNullOrEmpty(version))
                            {
                                if(whoami)
                                {
                                    //whoami proves which user SQL Server sees as logged on.
                                    ConnectAndExecuteQuery(sqlCon, sqlWhoAmIQuery, sqlWhoAmIMetric, sqlWhoAmIMetric, "SQLUSER", ref result, ref exceptions);
                                    if(result.ContainsKey("SQLUSER"))
                                    {
                                        if(!ValidateWinUser(ref result))
                                        {
                                            Global.log.PrintText("TestConnection :: whoami query execution failed or SQLUSER not found in result", Global.NORMAL_LEVEL);
                                            return;
                                        }
                                        Global.log.PrintText("TestConnection :: whoami query executed successfully and SQLUSER ", Global.NORMAL_LEVEL);
                                    }
                                    else
                                    {
                                        Global.log.PrintText("TestConnection :: whoami query execution failed or SQLUSER not found in result", Global.NORMAL_LEVEL);
                                        return;
                                    }
                                }

                                result.Add("Version", version);
                                // ServerVersion has the form major.minor.build, e.g. 15.00.2000,
                                // which gives major 15. Below 11 no discovery runs, 11 to 13 use
                                // discoveryQueryWithDefaultCTD and 14 or later use discoveryQuery,
                                // each with _INSTANCE_ replaced by the instance name.
                                int majorVersionNum = int.Parse(version.Split('.')[0]);
                                Dictionary<string, object> discDict = new Dictionary<string, object>();
                                if (majorVersionNum < 11)
                                {
                                    Global.log.PrintText("TestConnection :: SQLInstance Version not compatible - " + instanceName, Global.NORMAL_LEVEL);
                                }
                                else if (majorVersionNum >= 11 && majorVersionNum < 14)
                                {
                                    string discQuery = Apps.SQLAG.discoveryQueryWithDefaultCTD.Replace("_INSTANCE_", instanceName);
                                    ConnectAndExecuteQuery(sqlCon, discQuery, Apps.SQLAG.discMetric, Apps.SQLAG.discMetric, "AGDATA", ref discDict, ref exceptions);
                                }
                                else if (majorVersionNum >= 14)
                                {
                                    string discQuery = Apps.SQLAG.discoveryQuery.Replace("_INSTANCE_", instanceName);
                                    ConnectAndExecuteQuery(sqlCon, discQuery, Apps.SQLAG.discMetric, Apps.SQLAG.discMetric, "AGDATA", ref discDict, ref exceptions);
                                }

                                // Discovery results are reduced to rows carrying an AGN key; with
                                // at least one, the file says isAG TRUE and lists them, otherwise
                                // isAG FALSE with an empty list. Nothing is written when the
                                // discovery query stored no AGDATA entry.
                                if (discDict != null && discDict.ContainsKey("AGDATA"))
                                {
                                    string data = JSONAdaptor.JSONFormatter.Instance.ToJSON(discDict);
                                    Global.log.PrintText("TestConnection :: New data - " + data, Global.DEBUG_LEVEL);
                                    //got the AGData
                                    List<object> agFinaList = discDict["AGDATA"] as List<object>;
                                    List<object> agNameData = new List<object>();
                                    Dictionary<string, object> discDictNW = new Dictionary<string, object>();
                                    foreach (object metric in agFinaList)
                                    {
                                        var metricNew = metric as Dictionary<string, object>;
                                        if (metricNew != null && metricNew.ContainsKey("AGN"))
                                        {
                                            Global.log.PrintText("TestConnection :: going to add AGN - " + metricNew["AGN"], Global.NORMAL_LEVEL);
                                            agNameData.Add(metric);
                                        }
                                    }

                                    if (agNameData.Count > 0)
                                    {
                                        Global.log.PrintText("TestConnection :: adding agFinalList to discDict", Global.NORMAL_LEVEL);
                                        discDictNW.Add("isAG", "TRUE");
                                        discDictNW.Add("AGDATA", agNameData);
                                    }
                                    else
                                    {
                                        discDictNW.Add("isAG", "FALSE");
                                        discDictNW.Add("AGDATA", new List<string>());
                                    }

                                    Global.log.PrintText("TestConnection :: going to write AGDiscovery.txt", Global.NORMAL_LEVEL);
                                    // Written as UTF-16 little-endian without a byte-order mark,
                                    // replacing any earlier file for the instance.
                                    File.WriteAllText(Global.scriptOutputDir + instanceName + "_AG_Discovery.txt", JSONAdaptor.JSONFormatter.Instance.ToJSON(discDictNW), new UnicodeEncoding(false, false));
                                }
                                
                            }
                        }
                        catch (Exception e)
                        {
                            Global.log.PrintText("TestConnection :: " + e.ToString(), Global.NORMAL_LEVEL);
                            result["message"] = e.Message;
                        }
                        finally
                        {
                            SQLCloseConnection(sqlCon);
                        }
                    }
                    else
                    {
                        Global.log.PrintText("TestConnection :: SQLcon is null!!!", Global.NORMAL_LEVEL);
                    }
                }
                else
                {
                    Global.log.PrintText("TestConnection :: Connection String is null!!!", Global.NORMAL_LEVEL);
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("TestConnection :: Exception - " + e.Message, Global.NORMAL_LEVEL);
                result["message"] = e.Message;
            }
        }

        /// <summary>
        /// Confirms the identity SQL Server sees on the current connection: it takes the first
        /// SQLUSER row and succeeds if either SqlLogin or SystemUser contains the part of
        /// winUserName before '@', compared case-insensitively. Example: winUserName svcmon@corp
        /// and SystemUser CORP\svcmon match. A mismatch or an empty value writes result["message"];
        /// a result without rows returns false with no message.
        /// </summary>
        private bool ValidateWinUser(ref Dictionary<string, object> result)
        {
            try
            {
                Global.log.PrintText("ValidateWinUser :: whoami query executed successfully under impersonated context and SQLUSER -> " + JSONAdaptor.JSONFormatter.Instance.ToJSON(result), Global.NORMAL_LEVEL);
                string svcAccPrefix;

                //Validate Identity directly from SQL Server's own view.
                //SUSER_SNAME() returns the SQL login (mapped to the service account when properly configured).
                //SYSTEM_USER returns the Windows identity as resolved by SQL Server (CurrentUser/service account).
                //If either contains the expected service account name, impersonation worked.
                //If EITHER contains something else (e.g. the machine name), fallback happened and we must abort.
                if (result["SQLUSER"] is List<object> sqluserList && sqluserList.Count > 0 && sqluserList[0] is Dictionary<string, object> sqluserEntry)
                {
                    string systemUser = sqluserEntry.ContainsKey("SystemUser") ? sqluserEntry["SystemUser"].ToString() : string.Empty;
                    string sqlLogin = sqluserEntry.ContainsKey("SqlLogin") ? sqluserEntry["SqlLogin"].ToString() : string.Empty;

                    if (!string.IsNullOrEmpty(systemUser) && !string.IsNullOrEmpty(sqlLogin))
                    {
                        Global.log.PrintText("ValidateWinUser :: SystemUser - " + systemUser + " :: SqlLogin - " + sqlLogin, Global.NORMAL_LEVEL);
                        svcAccPrefix = winUserName.Split('@')[0];
                        //Match either the SQL login OR the Windows system user against the expected service account prefix
                        bool identityConfirmed = sqlLogin.IndexOf(svcAccPrefix, StringComparison.OrdinalIgnoreCase) >= 0 ||
                                                 systemUser.IndexOf(svcAccPrefix, StringComparison.OrdinalIgnoreCase) >= 0;

                        if (!identityConfirmed)
                        {   
                            result["message"] = $"IDENTITY MISMATCH! Expected service account '{winUserName}' but SQL Server sees '{sqlLogin}'. Connection may have fallen back to the local account. Aborting to prevent running with wrong permissions.";
                        }
                        else
                        {
                            Global.log.PrintText($"ValidateWinUser :: Identity CONFIRMED: {sqlLogin} matches {winUserName}", Global.NORMAL_LEVEL);
                            return true;
                        }
                    }
                    else
                    {
                        Global.log.PrintText("ValidateWinUser :: SystemUser or SqlLogin not found in SQLUSER query result after impersonation", Global.NORMAL_LEVEL);
                        result["message"] = "SystemUser or SqlLogin not found in SQLUSER query result after impersonation";
                    }
                }
            }catch(Exception e)
            {
                Global.log.PrintText("ValidateWinUser :: Exception - " + e.Message, Global.NORMAL_LEVEL);
            }
            return false;
        }

        /// <summary>
        /// Checks a service-account user name and password, then runs TestConnection while
        /// impersonating a new-credentials token so the SQL connection authenticates as that
        /// account. An interactive logon checks the credentials first; only error 1385 (logon type
        /// not granted) falls back to a network logon for that check. The known failures write
        /// result["message"] and return; every token obtained is closed in finally.
        /// </summary>
        private void WindowsAccountConnectionTest(ref Dictionary<string, object> result)
        {
            IntPtr primaryToken = IntPtr.Zero;
            IntPtr impersonateToken = IntPtr.Zero;
            try
            {
                if (string.IsNullOrEmpty(winUserName))
                {
                    Global.log.PrintText("WindowsAccountConnectionTest :: UPN is null or empty.", Global.NORMAL_LEVEL);
                    result["message"] = "UPN is null or empty.";
                    return;
                }
                // LogonUser is called with a null domain, which needs the name in UPN form, so a
                // name without @ is refused before any logon.
                if (!winUserName.Contains("@"))
                {
                    Global.log.PrintText("WindowsAccountConnectionTest :: UPN format is invalid - " + winUserName, Global.NORMAL_LEVEL);
                    result["message"] = "Expected UPN format: username@domain.com. Received :" + winUserName;
                    return;
                }

                // 1. Attempt Interactive Logon Primary, 
                bool loginSuccess = LogonUser(winUserName, null, winPassword, LOGON32_LOGON_INTERACTIVE, LOGON32_PROVIDER_DEFAULT, out primaryToken);
                if (!loginSuccess)
                {
                    int error = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
                    Global.log.PrintText("WindowsAccountConnectionTest :: LogonUser failed with error code - " + error + "and error message - " + new System.ComponentModel.Win32Exception(error).Message, Global.NORMAL_LEVEL);

                    // Error codes outside this list get no message in result, only the log line,
                    // and end the test below.
                    switch (error)
                    {
                        case 1326: // Logon failure: The user name or password is incorrect
                            Global.log.PrintText("WindowsAccountConnectionTest :: ERROR_LOGON_FAILURE: Bad username or password.", Global.NORMAL_LEVEL);
                            result["message"] = "Logon failure: Bad username or password."; break;
                        case 1327: // Account restrictions are preventing this user from signing in
                            Global.log.PrintText("WindowsAccountConnectionTest :: ERROR_ACCOUNT_RESTRICTION: Account policy restriction.", Global.NORMAL_LEVEL);
                            result["message"] = "Logon failure: Account policy restriction."; break;
                        case 1328: // Logon time restriction
                            Global.log.PrintText("WindowsAccountConnectionTest :: ERROR_INVALID_LOGON_HOURS: Logon time restriction.", Global.NORMAL_LEVEL);
                            result["message"] = "Logon failure: Logon time restriction."; break;
                        case 1330: // Password has expired
                            Global.log.PrintText("WindowsAccountConnectionTest :: ERROR_PASSWORD_EXPIRED: Password has expired.", Global.NORMAL_LEVEL);
                            result["message"] = "Logon failure: Password has expired."; break;
                        case 1331: // Account is disabled
                            Global.log.PrintText("WindowsAccountConnectionTest :: ERROR_ACCOUNT_DISABLED: Account is disabled.", Global.NORMAL_LEVEL);
                            result["message"] = "Logon failure: Account is disabled."; break;
                        case 1385: // The user has not been granted the requested logon type at this computer
                            Global.log.PrintText("WindowsAccountConnectionTest :: ERROR_LOGON_TYPE_NOT_GRANTED: 'Allow log on locally' right not granted.", Global.NORMAL_LEVEL);
                            result["message"] = "Logon failure: 'Allow log on locally' right not granted."; break;
                    }

                    // For error 1385 a network logon is tried instead, only to prove the user name
                    // and password. Any other error ends the test here.
                    if (error == 1385)
                    {
                        // 2. Attempt Network Logon Retry (Fallback)
                        Global.log.PrintText("WindowsAccountConnectionTest:: Retrying with LOGON_NETWORK...", Global.NORMAL_LEVEL);
                        // The network-logon token is closed straight away: it only shows that the
                        // user name and password are accepted.
                        loginSuccess = LogonUser(winUserName, null, winPassword, LOGON32_LOGON_NETWORK, LOGON32_PROVIDER_DEFAULT, out primaryToken);

                        if (!loginSuccess)
                        {
                            error = System.Runtime.InteropServices.Marshal.GetLastWin32Error();

                            Global.log.PrintText("WindowsAccountConnectionTest :: LOGON_NETWORK failed with error code - " + error + "and error message - " + new System.ComponentModel.Win32Exception(error).Message, Global.NORMAL_LEVEL);
                            result["message"] = ("LOGON_NETWORK failed" + new System.ComponentModel.Win32Exception(error).Message);
                            return;
                        }
                        else
                        {
                            Global.log.PrintText("WindowsAccountConnectionTest :: LogonUser succeeded with LOGON_NETWORK for account - " + winUserName, Global.NORMAL_LEVEL);

                            // Close the token
                            CloseHandle(primaryToken);
                            primaryToken = IntPtr.Zero;
                        }
                    }
                    else
                    {
                        return;
                    }
                }

                // At this point, LogonUser succeeded under one of the conditions.
                Global.log.PrintText("WindowsAccountConnectionTest :: LogonUser succeeded for account - " + winUserName, Global.NORMAL_LEVEL);

                //3. Create an impersonation token using LOGON32_LOGON_NEW_CREDENTIALS.
                bool success = LogonUser(winUserName, null, winPassword, LOGON32_LOGON_NEW_CREDENTIALS, LOGON32_PROVIDER_DEFAULT, out impersonateToken);

                // This token, not the earlier one, is impersonated. A new-credentials logon keeps
                // the local identity, so the current-user names logged below show the agent's own
                // account; the whoami query in TestConnection is what shows the account SQL Server
                // sees.
                if (!success)
                {
                    int error = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
                    Global.log.PrintText("WindowsAccountConnectionTest :: LogonUser failed with error code - " + error + "and error message - " + new System.ComponentModel.Win32Exception(error).Message, Global.NORMAL_LEVEL);
                    result["message"] = "Logon failure with LOGON_NEW_CREDENTIALS: " + new System.ComponentModel.Win32Exception(error).Message;
                    return;
                }

                using (var newIdentity = new System.Security.Principal.WindowsIdentity(impersonateToken))
                using (var impersonatedUser = newIdentity.Impersonate())
                {
                    // 4. Impersonation succeeded - credentials are valid.
                    Global.log.PrintText("WindowsAccountConnectionTest :: Impersonation successful. " +"Current user context - " + System.Security.Principal.WindowsIdentity.GetCurrent().Name, Global.NORMAL_LEVEL);

                    // whoami true makes TestConnection verify the identity before it records the
                    // version.
                    TestConnection(ref result, true);

                    // Revert impersonation after test
                    impersonatedUser.Undo();
                    Global.log.PrintText("WindowsAccountConnectionTest :: Reverted impersonation. " +"Current user context - " + System.Security.Principal.WindowsIdentity.GetCurrent().Name, Global.NORMAL_LEVEL);

                }
            }
            catch (Exception ex)
            {
                result["message"] = ex.Message;
                Global.log.PrintText("WindowsAccountConnectionTest :: Exception - " + ex.Message, Global.NORMAL_LEVEL);
            }
            finally
            {
                // Clean up logon tokens
                if (primaryToken != IntPtr.Zero)
                {
                    CloseHandle(primaryToken);
                }
                if (impersonateToken != IntPtr.Zero)
                {
                    CloseHandle(impersonateToken);
                }
            }
        }

        /// <summary>
        /// Tests a single connection described by instanceHash and returns the result as JSON, with
        /// keys such as Version, SQLUSER and message. It replaces Global.AppConfiguration with a
        /// SQLINSIGHT section holding only this instance and empties Global.sqlClusterInfo, so any
        /// other code reading them afterwards sees only this test's data.
        /// </summary>
        public string RemoteSQLConnectionTest(Hashtable instanceHash)
        {
            Dictionary<string, object> result = new Dictionary<string, object>();
            try
            {
                if (Global.AppConfiguration == null)
                    Global.AppConfiguration = new Hashtable();
                else
                    Global.AppConfiguration.Clear();
                
                if (Global.sqlClusterInfo == null)
                    Global.sqlClusterInfo = new Dictionary<string, object>();
                else
                    Global.sqlClusterInfo.Clear();

                //To use this, ConstructMSSQLConnectionString method
                string sqlNS = "SQLINSIGHT";
                Hashtable instances = new Hashtable();
                // The entry is keyed by ElementName, but ConstructMSSQLConnectionString looks up
                // this.instanceName, so the two have to match for a string to be built.
                instances.Add(instanceHash["ElementName"], instanceHash);
                Global.AppConfiguration.Add(sqlNS, instances);

                // Cluster data was just emptied, so the configured host is used unless conServName
                // is already set. A string cached earlier for the instance is reused without
                // reading instanceHash; ResetAllConnections forces a rebuild.
                ConstructMSSQLConnectionString();

                // If service account credentials are present, use Impersonation via LogonUser
                if (!string.IsNullOrEmpty(winUserName) && !string.IsNullOrEmpty(winPassword))
                {
                    Global.log.PrintText("RemoteSQLConnectionTest :: Using Service Account Windows Authentication for connection test", Global.NORMAL_LEVEL);
                    WindowsAccountConnectionTest(ref result);
                }
                else
                {
                    //Testing with local account of the Agent
                    TestConnection(ref result);
                }

                Global.log.PrintText("RemoteSQLConnectionTest :: Connection test completed", Global.NORMAL_LEVEL);
            }
            catch (Exception e)
            {
                Global.log.PrintText("RemoteSQLConnectionTest :: Exception - " + e.Message, Global.NORMAL_LEVEL);
            }

            // When no connection string could be built, nothing was tested and the JSON is an
            // empty object.
            return JSONAdaptor.JSONFormatter.Instance.ToJSON(result);
        }
    }
}
