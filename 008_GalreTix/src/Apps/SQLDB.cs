using System;
using System.Collections;
using System.Collections.Generic;

namespace GalreTix.Apps
{
    /// <summary>
    /// Per-database data of one SQL Server instance: the queries of SQLDBQueries.xml run in each
    /// database that the instance's DATABASES data names, several databases per thread.
    /// </summary>
    class SQLDB
    {
        private const string SQLDBQUERIESXML = "SQLDBQueries.xml";

        /// <summary>
        /// Returns { DATABASES: { name: { cid, ConST, query results } }, DCError }, or null when
        /// there is no instance or no database. The cid of each database is the id that
        /// SQLMonitor.UpdateDatabases gave it from the instance's ID info file, when it has one.
        /// </summary>
        public Dictionary<string, object> CollectData(string instanceName, Dictionary<string, object> databases)
        {
            Dictionary<string, object> dbData = null;
            try
            {
                if (string.IsNullOrEmpty(instanceName) || databases == null || databases.Count == 0)
                {
                    Global.log.PrintText("SQLDB :: CollectData :: instanceName or databases is null", Global.NORMAL_LEVEL);
                    return null;
                }

                Hashtable dbIds = new Hashtable();
                foreach (KeyValuePair<string, object> db in databases)
                {
                    Dictionary<string, object> dbValues = db.Value as Dictionary<string, object>;
                    dbIds[db.Key] = (dbValues != null && dbValues.ContainsKey("id")) ? dbValues["id"].ToString() : null;
                }

                Dictionary<string, object> threadData = new Dictionary<string, object>();
                List<string> exceptions = new List<string>();
                SQLUtil sqlUtil = new SQLUtil(instanceName, SQLDBQUERIESXML, null);
                sqlUtil.ConnectAndCollectInThreads(ref threadData, ref exceptions, false, dbIds);
                Global.log.PrintText("SQLDB :: CollectData :: instance - " + instanceName + " :: databases collected - " + threadData.Count, Global.NORMAL_LEVEL);

                dbData = new Dictionary<string, object>();
                dbData.Add("DATABASES", threadData);
                dbData.Add("DCError", new Dictionary<string, object>() { { "Exceptions", exceptions } });
            }
            catch (Exception e)
            {
                Global.log.PrintText("SQLDB :: CollectData :: Exception - " + e.Message, Global.NORMAL_LEVEL);
            }
            return dbData;
        }
    }
}
