using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Text;
using GalreTix;
using GalreTix.Apps;
using JSONAdaptor;
using Xunit;

namespace Tests.GalreTix
{
    /// <summary>
    /// G2: SQLMonitor polls the remote instance through SQLRemote and SQLDB: counters, databases
    /// with the ids of the ID info file, per-database queries, custom queries; down once the
    /// server is gone. Then SQLRemoteAG's counter rules, which SQLRemote runs.
    /// </summary>
    public class SQLServerTests
    {
        static string Counters(long batches, long latchWait, long latchBase)
        {
            return SqlStandIn.Perf("'%:Latches%'", "[[`:General Statistics`,`User Connections`,``,12,65792],[`:Buffer Manager`,`Buffer cache hit ratio`,``,990,537003264],"
                + "[`:Buffer Manager`,`Buffer cache hit ratio base`,``,1000,1073939712],[`:Buffer Manager`,`Page life expectancy`,``,3000,65792],"
                + "[`:SQL Statistics`,`Batch Requests/sec`,``," + batches + ",272696576],[`:Latches`,`Average Latch Wait Time (ms)`,``," + latchWait + ",1073874176],"
                + "[`:Latches`,`Average Latch Wait Time Base`,``," + latchBase + ",1073939712],[`:Databases`,`Data File(s) Size (KB)`,`db1`,8192,65792],"
                + "[`:Databases`,`Log File(s) Size (KB)`,`db1`,2048,65792],[`:Databases`,`Log File(s) Size (KB)`,`db2`,1024,65792]]");
        }

        static readonly string DatabaseFiles = SqlStandIn.Result("sys.database_files", "[[`FileName`,`nvarchar`],[`FileType`,`nvarchar`],[`SizeKB`,`int`],[`State`,`nvarchar`]]",
            "[[`data`,`ROWS`,8192,`ONLINE`],[`log`,`LOG`,2048,`ONLINE`]]");

        static SQLMonitor StartMonitor(SqlStandIn sql)
        {
            sql.Setup(SqlStandIn.App("SQLSERVER", SqlStandIn.Instance, ",`isRemote`:`true`,`VERSION`:`15.0.2000`,`PRODUCTNAME`:`SQL Server 2019`"));
            SQLMonitor monitor = new SQLMonitor();
            Assert.True(monitor.Init());
            return monitor;
        }

        [Fact]
        public void RemoteInstanceAndItsDatabasesAreWrittenThenDown()
        {
            using (SqlStandIn sql = new SqlStandIn(Counters(5000, 400, 20), DatabaseFiles,
                SqlStandIn.Result("FROM dbo.orders", "[[`Orders`,`int`]]", "[[17]]")))
            {
                SQLMonitor monitor = StartMonitor(sql);
                SqlStandIn.WriteUnicode(sql.Mon + "bin/AppBin/MSSQL$127.0.0.1_ID.info", "{`DATABASES`:{`db1`:`101`}}");
                Global.DatabaseKeys = JSONFormatter.Instance.ToObject(("{`SQLSERVER`:{`127.0.0.1`:{`QUERY_MONITOR`:{`orders`:{`status`:`0`,`query`:`SELECT COUNT(*) AS Orders FROM dbo.orders`,"
                    + "`mid`:`query-1`,`templateId`:`7`,`isDB`:`true`,`DBName`:`db1`}}}}}").Replace('`', '"')) as Hashtable;
                monitor.CollectData();
                sql.Stop();
                Global.DatabaseKeys = null;
                monitor.CollectData();

                Hashtable[] files = sql.Files("bin/AppData/", "SQLSERVER_@127.0.0.1@_");
                Hashtable server = files[0]["SQL"] as Hashtable, databases = files[0]["DATABASES"] as Hashtable;
                Assert.Equal("12", (server["Total"] as Hashtable)["UC"]);
                Assert.Equal("SQL Server 2019", server["pn"]);
                Assert.Equal(1.0, server["ST"]);
                Assert.Equal(2.0, (databases["db1"] as Hashtable)["LFS"]);
                Assert.Equal(8.0, (databases["db1"] as Hashtable)["DFS"]);
                Assert.Equal("101", (databases["db1"] as Hashtable)["id"]);
                Assert.Equal(1.0, (databases["db2"] as Hashtable)["LFS"]);
                Assert.Equal(0.0, files[1]["ST"]);
                Assert.Equal("sqlserver-key", files[1]["mid"]);
                Assert.False(files[1].ContainsKey("SQL"));

                Hashtable dbData = sql.Files("bin/DBData/", "MSSQLDB_@127.0.0.1@_")[0];
                Hashtable db1 = (dbData["DATABASES"] as Hashtable)["db1"] as Hashtable;
                Assert.Equal("101", db1["cid"]);
                Assert.Equal(1.0, db1["ConST"]);
                Assert.Equal("LOG", ((db1["FILES"] as ArrayList)[1] as Hashtable)["FT"]);
                Assert.True((dbData["DATABASES"] as Hashtable).ContainsKey("db2"));
                Hashtable query = (dbData["QUERY_MONITOR"] as ArrayList)[0] as Hashtable;
                Assert.Equal(1.0, query["availability"]);
                Assert.Equal("query-1", query["cid"]);
                Assert.Equal("17", ((query["data"] as ArrayList)[0] as Hashtable)["Orders"]);
            }
        }

        [Fact]
        public void RemoteCountersGiveRatiosRatesAndAverages()
        {
            using (SqlStandIn sql = new SqlStandIn(Counters(5000, 400, 20)))
            {
                SQLMonitor monitor = StartMonitor(sql);
                monitor.CollectData();
                // No General Statistics this time: the later categories are still reported.
                sql.Write(Counters(5600, 700, 30).Replace("[`:General Statistics`,`User Connections`,``,12,65792],", ""));
                System.Threading.Thread.Sleep(1000);
                monitor.CollectData();
                // No latch wait in the interval: the average is 0.
                monitor.CollectData();

                Hashtable[] files = sql.Files("bin/AppData/", "SQLSERVER_@127.0.0.1@_");
                Hashtable first = (files[0]["SQL"] as Hashtable)["Total"] as Hashtable, second = (files[1]["SQL"] as Hashtable)["Total"] as Hashtable;
                Assert.Equal("99", first["BCHR"]);
                Assert.Equal("0", first["BRPS"]);
                Assert.Equal("0", first["ALWT"]);
                Assert.Equal("3000", second["PLE"]);
                Assert.Equal("30", second["ALWT"]);
                Assert.False(second.ContainsKey("UC"));
                Assert.Equal("0", ((files[2]["SQL"] as Hashtable)["Total"] as Hashtable)["ALWT"]);
                double rate = double.Parse(second["BRPS"] as string);
                Assert.InRange(rate, 600 / 30.0, 600.0);
            }
        }
    }

    /// <summary>
    /// G3: SQLInsight's queries, the jobs split by state, the captured statements masked and the
    /// client addresses reduced to digits and dots.
    /// </summary>
    public class SQLInsightTests
    {
        [Fact]
        public void JobsAreSplitAndStatementsMasked()
        {
            using (SqlStandIn sql = new SqlStandIn(
                SqlStandIn.Result("msdb.dbo.sysjobs", "[[`JobName`,`nvarchar`],[`Status`,`nvarchar`],[`LastRun`,`nvarchar`],[`Duration`,`int`]]",
                    "[[`Backup`,`Succeeded`,`2026-12-13 10:00:00`,30],[`Cleanup`,`Failed`,null,5],[`Index`,`Running`,null,null],[`Old`,`Canceled`,null,1]]"),
                SqlStandIn.Result("sys.dm_exec_query_stats", "[[`QueryText`,`nvarchar`],[`ExecCount`,`bigint`],[`TotalTime`,`bigint`]]",
                    "[[`SELECT name FROM t1 WHERE id = 42 AND code = 'x7'`,3,120],[`UPDATE t SET v = 3.14, b = 0x1F, e = 1.5E-3 WHERE k = -5 AND s = 'it''s'`,1,2],[`SELECT 'open`,1,1]]"),
                SqlStandIn.Result("sys.dm_exec_connections", "[[`SessionId`,`int`],[`LoginName`,`nvarchar`],[`ClientAddress`,`nvarchar`]]",
                    "[[53,`sa`,`<local machine>`],[54,`app`,`10.0.0.5`]]")))
            {
                sql.Setup(SqlStandIn.App("SQLINSIGHT", SqlStandIn.Instance, ""));
                SQLInsight insight = new SQLInsight();
                Assert.True(insight.Init());
                insight.CollectData();

                Hashtable data = sql.Files("bin/AppData/", "SQLINSIGHT_@127.0.0.1@_")[0];
                Assert.Equal("Cleanup", ((data["FAILEDJOBS"] as ArrayList)[0] as Hashtable)["JN"]);
                Assert.Equal("Index", ((data["ACTIVEJOBS"] as ArrayList)[0] as Hashtable)["JN"]);
                Assert.Equal(2, (data["JOBS"] as ArrayList).Count);
                ArrayList queries = data["QUERIES"] as ArrayList;
                Assert.Equal("SELECT name FROM t1 WHERE id = ? AND code = ?", (queries[0] as Hashtable)["query"]);
                Assert.Equal("UPDATE t SET v = ?, b = ?, e = ? WHERE k = -? AND s = ??", (queries[1] as Hashtable)["query"]);
                Assert.Equal("SELECT ?", (queries[2] as Hashtable)["query"]);
                Assert.Equal("3", (queries[2] as Hashtable)["id"]);
                ArrayList sessions = data["SESSIONS"] as ArrayList;
                Assert.Equal("", (sessions[0] as Hashtable)["ip"]);
                Assert.Equal("10.0.0.5", (sessions[1] as Hashtable)["ip"]);
                Assert.Equal("sqlinsight-key", data["mid"]);
            }
        }
    }

    /// <summary>
    /// G4 and G5: SQLAG on the remote instance (queries, counters kept for this AG only, child
    /// discovery once, config on change), and the AG discovery of all configured instances.
    /// </summary>
    public class SQLAGTests
    {
        internal static readonly string DiscoveryRow = SqlStandIn.Result("sys.dm_hadr_cluster",
            "[[`Instance`,`nvarchar`],[`IsPrimary`,`nvarchar`],[`CTD`,`nvarchar`],[`CN`,`nvarchar`],[`AGN`,`nvarchar`],[`RSN`,`nvarchar`],[`JSD`,`nvarchar`]]",
            "[[`127.0.0.1`,`TRUE`,`WSFC`,`CLU1`,`AG1`,`NODE1`,`JOINED_STANDALONE`]]");

        static readonly string[] AGResults =
        {
            SqlStandIn.Perf("'%:Availability Replica%'", "[[`:Availability Replica`,`Bytes Sent to Replica/sec`,`AG1:NODE2`,1000,272696576],"
                + "[`:Availability Replica`,`Bytes Sent to Replica/sec`,`AG2:NODE3`,1000,272696576],[`:Database Replica`,`Log Send Queue`,`db1`,5,65792],[`:Database Replica`,`Log Send Queue`,`db2`,9,65792]]"),
            SqlStandIn.Result("primary_replica", "[[`AGName`,`nvarchar`],[`PrimaryReplica`,`nvarchar`],[`Health`,`nvarchar`]]", "[[`AG1`,`NODE1`,`HEALTHY`]]"),
            SqlStandIn.Result("AS Replicas", "[[`Replicas`,`int`]]", "[[2]]"),
            SqlStandIn.Result("sys.availability_databases_cluster", "[[`Databases`,`int`]]", "[[1]]"),
            SqlStandIn.Result("ar.availability_mode_desc", "[[`ReplicaName`,`nvarchar`],[`Role`,`nvarchar`],[`Mode`,`nvarchar`],[`Failover`,`nvarchar`],[`Connected`,`nvarchar`],[`Health`,`nvarchar`]]",
                "[[`NODE1`,`PRIMARY`,`SYNCHRONOUS_COMMIT`,`AUTOMATIC`,`CONNECTED`,`HEALTHY`],[`NODE2`,`SECONDARY`,`SYNCHRONOUS_COMMIT`,`AUTOMATIC`,`CONNECTED`,`HEALTHY`]]"),
            SqlStandIn.Result("drs.is_local", "[[`DBName`,`nvarchar`],[`SyncState`,`nvarchar`],[`Health`,`nvarchar`],[`LogSendQueue`,`bigint`],[`RedoQueue`,`bigint`]]", "[[`db1`,`SYNCHRONIZED`,`HEALTHY`,0,0]]"),
            SqlStandIn.Result("automated_backup_preference_desc", "[[`AGName`,`nvarchar`],[`BackupPreference`,`nvarchar`],[`FailureLevel`,`int`],[`HealthTimeout`,`int`]]", "[[`AG1`,`SECONDARY`,3,30000]]"),
            DiscoveryRow,
            SqlStandIn.Result("as ReplicaRole", "[[`ReplicaName`,`nvarchar`],[`ReplicaRole`,`nvarchar`],[`AGName`,`nvarchar`]]", "[[`NODE1`,`PRIMARY`,`AG1`],[`NODE2`,`SECONDARY`,`AG1`]]"),
            SqlStandIn.Result("drcs.database_name", "[[`DBName`,`nvarchar`]]", "[[`db1`]]")
        };

        const string ChildFile = "conf/script-output/ChildDiscovery@SQLAG@{0}Discovery@127.0.0.1@AG1&.txt";

        [Fact]
        public void AvailabilityGroupOfARemoteInstanceIsWritten()
        {
            using (SqlStandIn sql = new SqlStandIn(AGResults))
            {
                string mon = sql.Setup(SqlStandIn.App("SQLSERVER", SqlStandIn.Instance, ",`isRemote`:`true`"),
                    SqlStandIn.App("SQLAG", "REMOTE1@AG1", ",`InstanceName`:`127.0.0.1`,`ReplicaName`:`NODE1`,`SendAGConfig`:`TRUE`,`IsChildDiscover`:`TRUE`"));
                SQLAG sqlag = new SQLAG();
                Assert.True(sqlag.Init());
                sqlag.CollectData();
                sqlag.UpdateAppConfig();

                Hashtable data = sql.Files("bin/DBData/", "SQLAG_AG1_")[0];
                Hashtable details = data["AG_Details"] as Hashtable;
                Assert.Equal("NODE1", details["PR"]);
                Assert.Equal("2", details["RC"]);
                Assert.Equal("1", details["DC"]);
                Assert.Equal("SECONDARY", ((data["AG_Replica"] as Hashtable)["NODE2"] as Hashtable)["Rd"]);
                Assert.Equal("SYNCHRONIZED", ((data["AG_Databases"] as Hashtable)["db1"] as Hashtable)["SS"]);
                Hashtable replicaPerf = data["AG_Replica_Perf"] as Hashtable;
                Assert.Equal(1, replicaPerf.Count);
                Assert.Equal("0", (replicaPerf["AG1:NODE2"] as Hashtable)["BSR"]);
                Assert.Equal("5", ((data["AG_Databases_Perf"] as Hashtable)["db1"] as Hashtable)["LSQ"]);
                Assert.False((data["AG_Databases_Perf"] as Hashtable).ContainsKey("db2"));
                Assert.Equal(1.0, data["ST"]);
                Assert.Equal("NODE1", data["repname"]);
                Assert.Equal("FALSE", DataCollection.GetJSONElementKey("SQLAG", "REMOTE1@AG1", "IsChildDiscover"));
                Assert.True(File.Exists(mon + string.Format(ChildFile, "Replica")));
                Assert.Contains("\"ABP\":\"SECONDARY\"", File.ReadAllText(mon + "bin/ClusterData/SQLAG_ConfigOnChange_AG1.txt", Encoding.Unicode));
            }
        }

        [Fact]
        public void DiscoveryWritesTheGroupsAndTheirChildren()
        {
            using (SqlStandIn sql = new SqlStandIn(AGResults))
            {
                string mon = sql.Setup();
                SQLAG.DiscoverSQLAGWithChild();

                Hashtable discovery = JSONFormatter.Instance.ToObject(File.ReadAllText(mon + "conf/script-output/AGDiscovery.txt", Encoding.Unicode)) as Hashtable;
                Assert.Equal("TRUE", discovery["isAG"]);
                Assert.Equal("CLU1", ((discovery["AGDATA"] as ArrayList)[0] as Hashtable)["CN"]);
                ArrayList replicas = JSONFormatter.Instance.ToObject(File.ReadAllText(mon + string.Format(ChildFile, "Replica"), Encoding.Unicode)) as ArrayList;
                Assert.Equal("SECONDARY", (replicas[1] as Hashtable)["ReplicaRole"]);
                Assert.Contains("db1", File.ReadAllText(mon + string.Format(ChildFile, "Database"), Encoding.Unicode));
            }
        }
    }

    /// <summary>
    /// G6: the connection test of one instance, and the rules of SQLUtil the jobs rest on.
    /// </summary>
    public class SQLUtilTests
    {
        [Fact]
        public void ConnectionTestGivesTheVersionOrTheLoginError()
        {
            using (SqlStandIn sql = new SqlStandIn(SQLAGTests.DiscoveryRow))
            {
                string mon = sql.Setup();
                Hashtable good = JSONFormatter.Instance.ToObject(sql.Conf("pw").Replace('`', '"')) as Hashtable;
                Hashtable result = null;
                // More tests than the pool has connections: each gives its connection back.
                for (int i = 0; i < 6; i++)
                {
                    result = JSONFormatter.Instance.ToObject(new SQLUtil(SqlStandIn.Instance).RemoteSQLConnectionTest(good)) as Hashtable;
                }
                Assert.Equal("15.00.2000", result["Version"]);
                Assert.Contains("\"isAG\":\"TRUE\"", File.ReadAllText(mon + "conf/script-output/127.0.0.1_AG_Discovery.txt", Encoding.Unicode));

                SQLUtil.ResetAllConnections();
                Hashtable bad = JSONFormatter.Instance.ToObject(sql.Conf("wrong").Replace('`', '"')) as Hashtable;
                result = JSONFormatter.Instance.ToObject(new SQLUtil(SqlStandIn.Instance).RemoteSQLConnectionTest(bad)) as Hashtable;
                Assert.False(result.ContainsKey("Version"));
                Assert.Contains("Login failed for user 'sa'.", result["message"] as string);
            }
        }

        [Fact]
        public void CustomQueriesMustBeSingleReadOnlySelects()
        {
            using (SqlStandIn sql = new SqlStandIn(SqlStandIn.Result("FROM t", "[[`a`,`int`]]", "[[1]]")))
            {
                sql.Setup();
                SQLUtil util = new SQLUtil(SqlStandIn.Instance);
                SqlConnection con = util.GetSQLConnection();
                Assert.Equal(1, util.ExecuteAndGetQueryResult(con, "  select a FROM t  ", "SQLSERVER", null)["availability"]);
                Assert.Equal(0, util.ExecuteAndGetQueryResult(con, "select a FROM t", "SQLSERVER", "nodb")["availability"]);
                foreach (string query in new[] { "SELECT a FROM t;", "SELECT name, create_date FROM t", "WITH x AS (SELECT 1 AS a) SELECT a FROM t" })
                {
                    Dictionary<string, object> result = util.ExecuteAndGetQueryResult(con, query, "SQLSERVER", null);
                    Assert.Equal(0, result["availability"]);
                    Assert.Equal("Invalid Query", result["reason"]);
                }
                util.SQLCloseConnection(con);
            }
        }

        static string Stats(int first, int second)
        {
            return SqlStandIn.Result("FROM stats", "[[`Name`,`nvarchar`],[`Time`,`float`]]", "[[`q1`," + first + "],[`q2`," + second + "]]");
        }

        [Fact]
        public void RawDataIsTheChangeOfEachRowOverAReopenedConnection()
        {
            using (SqlStandIn sql = new SqlStandIn(Stats(100, 500)))
            {
                sql.Setup();
                SQLUtil util = new SQLUtil(SqlStandIn.Instance);
                SqlConnection con = util.GetSQLConnection();
                util.SQLCloseConnection(con);
                List<string> columns = new List<string> { "Name", "Time" };
                Dictionary<string, object> data = null;
                // More cycles than the pool has connections, each reopening the closed one.
                for (int i = 0; i < 6; i++)
                {
                    if (i == 5)
                    {
                        sql.Write(Stats(150, 600));
                    }
                    data = new Dictionary<string, object>();
                    util.ExecuteAndUpdateJSONString(con, "SELECT Name, Time FROM stats", columns, columns, new List<string> { "false", "true" }, "STATS", ref data);
                }
                List<object> rows = data["STATS"] as List<object>;
                Assert.Equal("50", (rows[0] as Dictionary<string, object>)["Time"]);
                Assert.Equal("100", (rows[1] as Dictionary<string, object>)["Time"]);
            }
        }

        [Fact]
        public void DatabasesAreCollectedInMoreThan64ThreadGroups()
        {
            using (SqlStandIn sql = new SqlStandIn())
            {
                sql.Setup();
                Hashtable databases = new Hashtable();
                for (int i = 0; i < 65; i++)
                {
                    databases["db" + i] = null;
                }
                Dictionary<string, object> data = new Dictionary<string, object>();
                List<string> exceptions = new List<string>();
                Global.dbPerThread = 1;
                new SQLUtil(SqlStandIn.Instance, "SQLDBQueries.xml").ConnectAndCollectInThreads(ref data, ref exceptions, false, databases);
                Global.dbPerThread = 5;
                Assert.Equal(65, data.Count);
            }
        }

        [Fact]
        public void InstancesAreSplitIntoThreadGroups()
        {
            AppAgent.Setup("[]", "{}");
            Hashtable[] groups = null;
            Global.unitsPerMTThread = 2;
            SQLUtil.SplitInstanceForMultiThreading(ref groups, 5);
            Global.unitsPerMTThread = 5;
            Assert.Equal(3, groups.Length);
            Assert.Equal(new[] { 2, 2, 1 }, System.Array.ConvertAll(groups, g => g.Count));
            Assert.Equal(4, groups[2]["appsList4"]);
            SQLUtil.SplitInstanceForMultiThreading(ref groups, 0);
            Assert.Empty(groups);
        }
    }
}
