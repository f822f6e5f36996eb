using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace GalreTix.Apps
{
    /// <summary>
    /// Performance data of a SQL Server instance that is not local, read by SQL from
    /// sys.dm_os_performance_counters (SQLRemoteMetricsConfig.xml) instead of from performance
    /// counters, and returned in the groups of SQLMetricsConfig.xml. One object lives per instance
    /// across cycles, as SQLRemoteAG does for availability groups.
    /// </summary>
    class SQLRemote : SQLRemoteAG
    {
        private const string SQLREMOTEMETRICSCONFIGXML = "SQLRemoteMetricsConfig.xml";
        private const string SQLMETRICSCONFIGXML = "SQLMetricsConfig.xml";
        private string instanceName;

        public SQLRemote(String instanceName) : base(instanceName, SQLREMOTEMETRICSCONFIGXML, SQLMETRICSCONFIGXML)
        {
            this.instanceName = instanceName;
        }

        /// <summary>
        /// Opens its own connection. Returns 1 when the instance answered, 0 when no connection
        /// could be opened, and -1 for a missing instance name or an exception. overallData holds
        /// group -&gt; instance ("Total" without one) -&gt; counter display name -&gt; value.
        /// </summary>
        public int CollectData(ref Dictionary<String, Object> overallData, ref List<String> overallExceptions)
        {
            //return 1 - SUCCESS.
            //return 0 - FAILED.
            //return -1 - CONF ERROR
            int ret = -1;
            try
            {
                if (String.IsNullOrEmpty(instanceName))
                {
                    Global.log.PrintText("SQLRemote :: CollectData :: instanceName is null. Hence returning", Global.NORMAL_LEVEL);
                    return ret;
                }
                SQLUtil sqlutil = new SQLUtil(instanceName);
                SqlConnection sqlCon = sqlutil.GetSQLConnection();
                if (sqlCon == null)
                {
                    Global.log.PrintText("SQLRemote :: CollectData :: sqlCon is null for instance - " + instanceName, Global.NORMAL_LEVEL);
                    overallExceptions = new List<string>();
                    overallExceptions.Add("SQLRemote :: unable to connect to the instance - " + instanceName);
                    return 0;
                }
                ret = CollectData(sqlCon, ref overallData, ref overallExceptions);
                // A connection from the pool whose server has gone is closed by the first query
                // that fails on it, so the instance did not answer.
                if (sqlCon.State != ConnectionState.Open)
                {
                    Global.log.PrintText("SQLRemote :: CollectData :: connection lost for instance - " + instanceName, Global.NORMAL_LEVEL);
                    ret = 0;
                }
                sqlutil.SQLCloseConnection(sqlCon);
                // SQLMonitor adds its own keys to the groups it is handed, so it gets a copy
                // rather than the dictionary that the next call refills.
                if (overallData != null)
                {
                    overallData = new Dictionary<String, Object>(overallData);
                }
            }
            catch (Exception ex)
            {
                Global.log.PrintText("SQLRemote :: CollectData :: Exception - " + ex.ToString(), Global.NORMAL_LEVEL);
            }
            return ret;
        }
    }
}
