/*
 * Tests a SQL Server connection and gathers facts about the server. The parameterized constructor
 * builds a connection string to the master database. It uses the network name when one is given,
 * otherwise the host. ConnecttoMSSQLGetVersion opens that string, retrying once against the host
 * if the network-name attempt fails. It then collects the local IP, @@SERVERNAME and the server
 * version into a Hashtable. DiscoverSQLAG works on a connection the caller has already opened,
 * picks a query variant by major version through ExecuteAGQueryAndUpdateHT, and writes the
 * availability-group rows as JSON to a file.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Text;
using System.Data.SqlClient;
using System.Windows;
using System.IO;
using JSONAdaptor;

namespace TorvoMex.Utils
{
    class SQLConnectionTest
    {
        String instance { get; set; }
        String host { get; set; }
        String port { get; set; }
        String userName { get; set; }
        String password { get; set; }
        bool isWinAuth { get; set; }
        String connectionString { get; set; }
        /// <summary>
        /// Only the seven-argument constructor sets this. The other constructors leave it null,
        /// which turns off the host retry in ConnecttoMSSQLGetVersion.
        /// </summary>
        String networkName { get; set; }

        public SQLConnectionTest()
        {
            try
            {
                instance = null;
                host = null;
                port = null;
                userName = null;
                password = null;
                isWinAuth = false;
                connectionString = null;
            }
            catch (Exception e)
            {
                MainWindow.PrintText("SQLConnectionTest :: Default Constructor :: Error Message -> " + e.Message);
            }
        }

        /// <summary>
        /// The given string is used as is. host and networkName stay null, so a failed open has no
        /// other server to retry.
        /// </summary>
        public SQLConnectionTest(String connectionStr)
        {
            try
            {
                instance = null;
                host = null;
                port = null;
                userName = null;
                password = null;
                isWinAuth = false;
                connectionString = connectionStr;
            }
            catch (Exception e)
            {
                MainWindow.PrintText("SQLConnectionTest :: Constructor with Connection String :: Error Message -> " + e.Message);
            }
        }

        public SQLConnectionTest(String instanceName, String hostName, String portVal, String userName, String password, bool iswinAuth, String networkName)
        {
            try
            {
                instance = instanceName;
                host = hostName;
                port = portVal;
                this.userName = userName;
                this.password = password;
                isWinAuth = iswinAuth;
                this.networkName = networkName;
                MainWindow.PrintText("SQLConnectionTest :: while testing connection - Instance Name - " + instanceName + " : Network Name - " + networkName);
                // The network name wins over the host for the first attempt. host is kept so that
                // ConnecttoMSSQLGetVersion can rebuild the string from it.
                if (!string.IsNullOrEmpty(this.networkName))
                    ConstructMSSQLConnectionString(this.networkName);
                else
                    ConstructMSSQLConnectionString(host);
            }
            catch (Exception e)
            {
                MainWindow.PrintText("SQLConnectionTest :: Paramaterized Constructor :: Error Message -> " + e.Message);
            }
        }


        private void ConstructMSSQLConnectionString(String serverName)
        {
            try
            {
                // An instance named exactly "SQLSERVER" (case-sensitive) counts as the default
                // instance, and the data source is the bare server. Any other value is appended:
                // server db01 with instance SALES gives db01\SALES, and a null instance gives
                // db01\.
                if (IsDefaultMSSQLInstance())
                {
                    if (isWinAuth)
                        connectionString = BuildMSSQLConnectionString(serverName, true);
                    else
                        connectionString = BuildMSSQLConnectionString(serverName, false);
                }
                else
                {
                    if (isWinAuth)
                        connectionString = BuildMSSQLConnectionString(serverName + "\\" + instance, true);
                    else
                        connectionString = BuildMSSQLConnectionString(serverName + "\\" + instance, false);
                }
            }
            catch (Exception e)
            {
                MainWindow.PrintText("ErrorOn -> SQLConnectionTest :: ConstructMSSQLConnectionString :: Error Message - " + e.Message);
            }

        }

        private String BuildMSSQLConnectionString(String dataSource, bool integratedSecurity)
        {
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
            // Nulls become empty strings before they reach the builder, whose setters reject null.
            builder.DataSource = dataSource ?? String.Empty;
            builder.InitialCatalog = "master";
            builder.IntegratedSecurity = integratedSecurity;
            // With integrated security no user or password is written, so the Windows identity of
            // the process is used.
            if (!integratedSecurity)
            {
                builder.UserID = userName ?? String.Empty;
                builder.Password = password ?? String.Empty;
            }
            return builder.ConnectionString;
        }

        private bool IsDefaultMSSQLInstance()
        {
            try
            {
                return instance == "SQLSERVER";
            }
            catch (Exception e)
            {
                MainWindow.PrintText("SQLConnectionTest :: IsDefaultMSSQLInstance :: Error Message - " + e.Message);
                return false;
            }
        }

        public Hashtable ConnecttoMSSQLGetVersion()
        {
            SqlConnection connection = null;
            Hashtable data = null;
            String serverVersion = null;
            try
            {
                // A malformed connection string throws here and lands in the outer catch, so the
                // method returns null.
                connection = new SqlConnection(connectionString);
                if (connection != null)
                {
                    try
                    {
                        // The first open is tried on its own so that a failure can choose between
                        // the host retry and giving up.
                        int isOpen = 0;
                        string openConnException = string.Empty;
                        string ipquery = "SELECT CONNECTIONPROPERTY('local_net_address') as ip";
                        try
                        {
                            connection.Open();
                            isOpen = 1;
                        }
                        catch (Exception e)
                        {
                            openConnException = e.Message;
                        }
                        // Rebuilding from host overwrites the connectionString field, so later
                        // calls on this object also go to the host. If this second open fails, the
                        // error goes to the inner catch below.
                        if (isOpen == 0 && !string.IsNullOrEmpty(networkName))
                        {
                            connection.Close();
                            connection.Dispose();
                            ConstructMSSQLConnectionString(host);
                            connection = new SqlConnection(connectionString);
                            connection.Open();
                        }
                        else if (isOpen == 0)
                        {
                            // Without a network name there is no fallback: the error is shown,
                            // logged, and null is returned.
                            MessageBox.Show(openConnException, "MSSQL Connection Error", MessageBoxButton.OK, MessageBoxImage.Error);
                            MainWindow.PrintText("MSSQL :: Can't open connection - " + openConnException);
                            return null;
                        }
                        // The keys are "ip", "host" and "version". Each query value is stored as
                        // the raw reader object, so a NULL column is stored as DBNull.
                        data = new Hashtable();
                        using (SqlCommand command = new SqlCommand(ipquery, connection))
                        {
                            using (SqlDataReader reader = command.ExecuteReader())
                            {
                                if (reader.Read())
                                {
                                    data.Add("ip", reader["ip"]);
                                }
                            }
                        }

                        string hostquery = "SELECT @@SERVERNAME as host";

                        using (SqlCommand command = new SqlCommand(hostquery, connection))
                        {
                            using (SqlDataReader reader = command.ExecuteReader())
                            {
                                if (reader.Read())
                                {
                                    data.Add("host", reader["host"]);
                                }
                            }
                        }

                        // ServerVersion is dotted text such as "15.00.2000". DiscoverSQLAG reads
                        // the part before the first dot as the major version.
                        serverVersion = connection.ServerVersion;

                        data.Add("version", serverVersion);
                        connection.Close();
                    }
                    catch (Exception e)
                    {
                        MessageBox.Show(e.Message, "MSSQL Connection Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        MainWindow.PrintText("MSSQL :: Connection Error :: Error Message - " + e.Message);
                    }
                    connection.Dispose();
                }

            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, "MSSQL Connection Error");
                MainWindow.PrintText("SQLConnectionTest :: ConnecttoMSSQLGetVersion :: Error Message - " + e.Message);
            }
            // Null when the string could not be parsed or the connection could not be opened.
            // Otherwise the table may still lack later keys if an error followed a successful
            // open.
            return data;
        }

        /// <summary>
        /// Parses the string only and opens no connection. Returns its Data Source part, for
        /// example db01\SALES, or null if parsing throws.
        /// </summary>
        public static string GetHostNameFromConnectionString(string connectionString)
        {
            string hostName = null;
            try
            {
                SqlConnection conn = new SqlConnection(connectionString);
                hostName = conn.DataSource;
            }
            catch (Exception e)
            {
                MainWindow.PrintText("SQLConnectionTest :: GetHostNameFromConnectionString :: Error Message - " + e.Message);
            }
            return hostName;
        }

        public static void DiscoverSQLAG(SqlConnection sqlCon, string serverVersion, string instanceName)
        {
            Dictionary<string, object> metricOuter = new Dictionary<string, object>();
            List<object> metricEach = new List<object>();

            try
            {

                // Returns one row per availability-group replica on this server. IsPrimary is
                // mapped from the role to 'TRUE', 'FALSE' or NULL.
                string sqlquery = "SELECT CASE WHEN role_desc = 'PRIMARY' THEN 'TRUE' WHEN role_desc = 'SECONDARY' THEN 'FALSE' ELSE NULL END as IsPrimary, cluster_type_desc as CTD, cluster_name as CN, name as AGN, replica_server_name as RSN, join_state_desc as JSD from sys.dm_hadr_cluster, sys.availability_groups a inner join sys.dm_hadr_availability_replica_cluster_states b on b.group_id = a.group_id inner join sys.dm_hadr_availability_replica_states c on (c.group_id = b.group_id  and b.replica_id = c.replica_id) where replica_server_name = @@servername;";

                // A fresh list is built on every call because ExecuteAGQueryAndUpdateHT removes
                // "CTD" from the list it is given.
                List<string> metricName = new List<string> { "AGN", "RSN", "JSD", "CTD", "CN", "IsPrimary" };

                if (sqlCon != null)
                {
                    // Parse and query errors are swallowed here, so a failure still writes a file
                    // with isAG FALSE.
                    try
                    {
                        if (!string.IsNullOrEmpty(serverVersion))
                        {
                            // The major version picks the query variant. "12.00.5000" gives 12,
                            // which runs without the cluster-type column. 14 and above run the
                            // query whole. Below 11 nothing runs and the file reports isAG FALSE.
                            int versionNo = int.Parse(serverVersion.Split('.')[0]);

                            if (versionNo >= 11 && versionNo < 14)
                            {
                                ExecuteAGQueryAndUpdateHT(sqlquery, metricName, instanceName, sqlCon, ref metricEach, true);
                            }
                            else if (versionNo >= 14)
                            {
                                ExecuteAGQueryAndUpdateHT(sqlquery, metricName, instanceName, sqlCon, ref metricEach, false);
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                // metricEach is never null here. Any collected rows make isAG TRUE, and AGDATA
                // holds the list in both cases.
                if (metricEach != null && metricEach.Count > 0)
                {
                    metricOuter.Add("isAG", "TRUE");
                    metricOuter.Add("AGDATA", metricEach);
                }
                else
                {
                    metricOuter.Add("isAG", "FALSE");
                    metricOuter.Add("AGDATA", metricEach);
                }
                // The path is scriptOutputDir + instanceName + "_AG_Discovery.txt" with no
                // separator added, so scriptOutputDir must end in one. The text is written as
                // UTF-16 little-endian with no byte-order mark.
                File.WriteAllText(Global.scriptOutputDir + instanceName + "_AG_Discovery.txt", JSONAdaptor.JSONFormatter.Instance.ToJSON(metricOuter), new UnicodeEncoding(false, false));
            }
            catch (Exception)
            {
            }
        }

        public static void ExecuteAGQueryAndUpdateHT(String query, List<String> metricName, string instanceName, SqlConnection sqlCon, ref List<object> metricOuter, bool toCollectCluster)
        {
            // Errors are swallowed, and rows already added to metricOuter stay there.
            try
            {
                string versionWiseQuery = query;
                if (toCollectCluster)
                {
                    // For versions 11 to 13 the column is removed from the SQL, and each row gets
                    // CTD set to "wsfc" below. Removing "CTD" changes the caller's list.
                    versionWiseQuery = versionWiseQuery.Replace("cluster_type_desc as CTD, ", "");
                    metricName.Remove("CTD");
                }
                Dictionary<string, string> eachAGDB;
                using (SqlCommand agCommand = new SqlCommand(versionWiseQuery, sqlCon))
                {
                    using (SqlDataReader agReader = agCommand.ExecuteReader())
                    {
                        if (agReader.HasRows)
                        {
                            while (agReader.Read())
                            {
                                eachAGDB = new Dictionary<string, string>();
                                // Each row becomes a dictionary keyed by the column aliases, plus
                                // "Instance". ToString turns a NULL column into an empty string.
                                for (int i = 0; i < metricName.Count; i++)
                                {
                                    String metricVal = agReader[metricName[i]].ToString();
                                    eachAGDB.Add(metricName[i], metricVal);
                                }
                                if (toCollectCluster)
                                {
                                    eachAGDB.Add("CTD", "wsfc");
                                }
                                eachAGDB.Add("Instance", instanceName);
                                metricOuter.Add(eachAGDB);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
