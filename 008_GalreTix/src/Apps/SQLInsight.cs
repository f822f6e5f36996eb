/*
 * Monitors a list of SQL instances read from the SQLINSIGHT entry of the app-details JSON file and
 * writes one JSON data-collection record per active instance on each poll. Init reads the instance
 * names and builds an App and a SQLUtil for each one, stored at the same index as the name in
 * instances; Init must succeed before CollectData runs. CollectData splits the instance indices
 * into groups once and caches them in the static instancesList, then passes the groups and this
 * object to SQLUtil.ScheduleAndCollect. CollectDataSpecificInstance takes the shape of a thread
 * callback: an object[] holding one group and a ManualResetEvent. Static counters, changed with
 * Interlocked, track running and used workers.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Xml.Serialization;
using Microsoft.Win32;
using JSONAdaptor;
using System.Threading;
using GalreTix.APPInterfaces;
using GalreTix.Utils;
  



namespace GalreTix.Apps
{
    /// <summary>
    /// Most state is static, so every SQLInsight object shares the instance list, the per-instance
    /// arrays and the thread counters, and a later Init replaces them for all objects.
    /// </summary>
    class SQLInsight : APPInterfaces.IAPPMonitor
    {
        public String monitorType { get; set; }
        public int AppPollInterval { get; set; }
        public DateTime lastAppDCTime { get; set; }
        /// <summary>
        /// Filled in instance order during Init, so within one Init entry i is the last created
        /// JSON number of instances[i].
        /// </summary>
        private List<string> lastCreatedJSONNumList = new List<string>();
        /// <summary>
        /// Both arrays run parallel to instances: index i holds the App that stores errors and
        /// writes files for instances[i], and the SQLUtil that runs its queries.
        /// </summary>
        private static App[] sqlInsightApp = null;
        private static SQLUtil[] sqlUtil = null;
        private int instanceNumber = 0;
        /// <summary>
        /// Workers increment both counters on entry and decrement only inProgressThreads in their
        /// finally block, so totalUsedThreads only grows. CollectData passes both by value, so
        /// ScheduleAndCollect receives a snapshot and not the live fields.
        /// </summary>
        internal static int inProgressThreads = 0;
        internal static int totalUsedThreads = 0;
        /// <summary>
        /// Built lazily by CollectData and set to null by Init, so the groups are rebuilt after the
        /// instance list changes. The worker casts each group value to int and uses it as an index
        /// into instances.
        /// </summary>
        internal static Hashtable[] instancesList = null; // A list, in which the instances are grouped based on the number of threads.
        public static Hashtable rawDataMemMap = new Hashtable();
        /// <summary>
        /// Element names in the order they appear in the JSON; a name's position is the index used
        /// by every per-instance array.
        /// </summary>
        internal static ArrayList instances = null;

        public SQLInsight()
        {
            instanceNumber = 0;            
            Global.log.PrintHeader("Init :: SQLINSIGHT :: " + instanceNumber, (int)PrintLog.Debug);

        }

        public bool Init()
        {
            Global.log.PrintText("Init SQLInsight....", (int)PrintLog.Debug);
            // Cleared so that the next CollectData regroups against the instance list built below.
            instancesList = null;

            ArrayList data = null;
            ArrayList Elements = null;
            // The file is read as UTF-16 (Encoding.Unicode). File.ReadAllText throws on a missing
            // file instead of returning null, so that error leaves Init.
            string jsonString = File.ReadAllText(Global.appDetailsFilePath, Encoding.Unicode);
            if (jsonString != null)
            {
                instances = new ArrayList();
                // The top level must be an array of app objects. The foreach cast to Hashtable
                // happens outside the try, so an entry that is not an object ends Init with an
                // exception.
                data = JSONFormatter.Instance.ToObject(jsonString) as ArrayList;
                foreach (Hashtable app in data)
                {
                    // An error inside one app entry is logged, and the scan moves on to the next
                    // entry.
                    try
                    {
                        string appName = app["NAME"] as string;
                        if (appName == "SQLINSIGHT")
                        {
                            // Each element adds its ELEMENTNAME. The break stops at the first
                            // SQLINSIGHT entry, so any later SQLINSIGHT entries are ignored.
                            Elements = app["Elements"] as ArrayList;
                            foreach (Hashtable element in Elements)
                            {
                                instances.Add(element["ELEMENTNAME"]);
                            }

                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        Global.log.PrintText("CheckForJSONApp   " + ex.ToString(), (int)PrintLog.Debug);
                    }
                }
            }
            // Sized to the instance count so that the arrays line up with instances. With zero
            // instances the loop does not run and Init still returns true.
            sqlInsightApp = new App[instances.Count];
            sqlUtil = new SQLUtil[instances.Count];
            instanceNumber = 0;
            while (instanceNumber < instances.Count)
            {
                sqlInsightApp[instanceNumber] = new App();
                sqlUtil[instanceNumber] = new SQLUtil(instances[instanceNumber].ToString(), "SQLQueries.xml", null);
                // An instance with no stored LastCreatedJSONNum makes Init return false right
                // away; instances after it get no App or SQLUtil.
                string lastCreatedJSONNum = DataCollection.GetJSONElementKey("SQLINSIGHT", instances[instanceNumber].ToString(), "LastCreatedJSONNum");
                if (!string.IsNullOrEmpty(lastCreatedJSONNum))
                {
                    lastCreatedJSONNumList.Add(lastCreatedJSONNum);
                    // The App name wraps the instance name in @ markers; for example, instance DB1
                    // gives SQLINSIGHT_@DB1@.
                    sqlInsightApp[instanceNumber].Initialise("SQLINSIGHT_@" + instances[instanceNumber].ToString() + "@", lastCreatedJSONNumList[instanceNumber],
                    null, null, null);
                }
                else
                {
                    Global.log.PrintText("SQLInsight :: Init :: ERROR in " + instances[instanceNumber].ToString(), (int)PrintLog.Debug);
                    return false;
                }
                ++instanceNumber;
            }
            // Global.pollInterval is scaled by 1000; for example, 300 becomes 300000.
            AppPollInterval = Global.pollInterval * 1000;
                        
            return true;
        }

        public void CollectData()
        {
            try
            {
                // Only the first call after Init builds the groups; later calls reuse the cached
                // instancesList.
                if (instancesList == null)
                {
                    Global.log.PrintText("SQLInsightCollectData :: instancesList is NULL", (int)PrintLog.Debug);
                    Global.log.PrintText("SQLInsightCollectData instanceCount :: Count - " + instances.Count, (int)PrintLog.Debug);
                    SQLUtil.SplitInstanceForMultiThreading(ref instancesList, instances.Count);
                }

                // Errors from grouping or scheduling are logged and not rethrown, so one failed
                // poll does not stop later ones.
                SQLUtil.ScheduleAndCollect(instancesList, inProgressThreads, totalUsedThreads, this);

            }
            catch (Exception ex)
            {
                Global.log.PrintText("SQLInsightCollectData :: Exception - " + ex.Message, (int)PrintLog.Debug);
            }
        }

        /// <summary>
        /// For each key in the group it reads the instance index, checks MONITORACTIVATED, sets the
        /// up/down status, runs the SQL queries, splits jobs, serialises the result and writes it
        /// through that instance's App. An exception stops the rest of the group.
        /// </summary>
        public void CollectDataSpecificInstance(object threadInput)
        {
            ManualResetEvent doneEvent = null;

            try
            {

                Global.log.PrintText(String.Format("SQLInsight :: Thread started :: inProgressThreads - {0} :: totalUsedThreads - {1}", inProgressThreads, totalUsedThreads), (int)PrintLog.Debug);
                // The counters are incremented before the argument checks, so the decrement in
                // finally balances every call, including the early returns.
                Interlocked.Increment(ref inProgressThreads);
                Interlocked.Increment(ref totalUsedThreads);
                int instanceIndex;
                object[] parameters = threadInput as object[];
                doneEvent = parameters[1] as System.Threading.ManualResetEvent;

                if (parameters == null || parameters.Length < 2)
                {
                    Global.log.PrintText("SQLInsight :: CollectAppsDataForTheList :: Invalid thread arguments", (int)PrintLog.Debug);
                    return;
                }
                Hashtable dictAppNames = parameters[0] as Hashtable;
                // A missing group table or event ends the worker early; the finally block still
                // runs and signals any event it found.
                if ((dictAppNames == null) || (doneEvent == null))
                {
                    Global.log.PrintText("SQLInsight :: CollectAppsDataForTheList :: inputAppsList or doneEvent is null", (int)PrintLog.Debug);
                    return;
                }
                // The keys are joined only for logging; keys A and B give "A,B,".
                string appKeys = "";
                foreach (object key in dictAppNames.Keys)
                {
                    appKeys += key + ",";
                }
                Global.log.PrintText("SQLInsight :: appKeys - " + appKeys, (int)PrintLog.Debug);

                Global.log.PrintText("SQLInsight :: CollectDataSpecificInstance Count :: Thread ID - " + Thread.CurrentThread.ManagedThreadId + instances.Count, (int)PrintLog.Debug);
                {
                    // One dictionary and one error list are reused for the whole group and cleared
                    // at the top of each iteration.
                    Dictionary<string, object> updateDic = new Dictionary<string, object>();
                    {
                        List<string> errorList = new List<string>();

                        foreach (object appKey in dictAppNames.Keys)
                        {
                            // The value stored under each key is the instance's position, which
                            // selects the matching App and SQLUtil.
                            instanceIndex = (int)dictAppNames[appKey];
                            updateDic.Clear();
                            errorList.Clear();
                            Global.log.PrintText("SQLInsight :: Instance - " + instances[instanceIndex] + " Applist  Started =>" + appKey, (int)PrintLog.Debug);
                            Global.log.PrintHeader("SQLInsight :: Instance - " + instances[instanceIndex] + " :: Current instance: " + instances[instanceIndex], (int)PrintLog.Debug);
                            // Only an instance whose value equals AgentConstants.TRUE is
                            // collected. A null value throws on Equals, and the catch then skips
                            // the rest of the group.
                            string appActivated = DataCollection.GetJSONElementKey("SQLINSIGHT", instances[instanceIndex].ToString(), "MONITORACTIVATED");

                            if (appActivated.Equals(AgentConstants.TRUE))
                            {
                                Global.log.PrintText("SQLInsight :: Instance - " + instances[instanceIndex] + " :: CollectData :: 1", (int)PrintLog.Debug);
                                int st = SQLMonitor.GetOverallStatus(instances[instanceIndex].ToString());

                                // Any nonzero overall status counts as up, with EC set to the
                                // hyphen placeholder. Zero counts as down, with error code 1003.
                                if (st != 0)
                                {
                                    updateDic.Add("St", (int)STATUS.UP);
                                    updateDic.Add(AgentConstants.EC, AgentConstants.HYPHEN);                                    
                                }
                                else
                                {
                                    Global.log.PrintText("SQLInsightCollectData :: status down ......", (int)PrintLog.Debug);
                                    updateDic.Add("St", (int)STATUS.DOWN);
                                    updateDic.Add(AgentConstants.EC, "1003");
                                }
                                Global.log.PrintText("SQLInsight :: Instance - " + instances[instanceIndex] + " :: CollectData :: 2", (int)PrintLog.Debug);
                                // Query results and query errors are added to updateDic and
                                // errorList, which are passed by reference.
                                sqlUtil[instanceIndex].ConnectAndCollectData(ref updateDic, ref errorList, false, null, null);
                                Global.log.PrintText("SQLInsight :: Instance - " + instances[instanceIndex] + " :: CollectData :: 3", (int)PrintLog.Debug);
                                // This poll's query errors are stored in the instance's DCErrors
                                // under Exceptions. They are serialised with the record below and
                                // cleared only after the write.
                                sqlInsightApp[instanceIndex].DCErrors.Add("Exceptions", errorList);

                                // JOBS must be split before ToJSON so that the record carries
                                // FAILEDJOBS and ACTIVEJOBS.
                                UpdateJobs(ref updateDic);

                                Global.log.PrintText("SQLInsight :: Instance - " + instances[instanceIndex] + " :: CollectData :: 4", (int)PrintLog.Debug);
                                // mid carries the instance's MONKEY value from the app-details
                                // store.
                                updateDic.Add("mid", DataCollection.GetJSONElementKey("SQLINSIGHT", instances[instanceIndex].ToString(), "MONKEY"));
                                updateDic.Add("DCError", sqlInsightApp[instanceIndex].DCErrors);
                                String strjson = JSONFormatter.Instance.ToJSON(updateDic);
                                Global.log.PrintText("SQLInsight :: Instance - " + instances[instanceIndex] + " :: CollectData :: strjson - " + strjson, (int)PrintLog.Info);
                                Global.log.PrintText("SQLInsight :: Instance - " + instances[instanceIndex] + " :: CollectData :: Record data over", (int)PrintLog.Debug);
                                sqlInsightApp[instanceIndex].WriteFile(strjson, false);
                                Global.log.PrintText("SQLInsight :: Instance - " + instances[instanceIndex] + " :: CollectData :: write data over", (int)PrintLog.Debug);
                                // The logged size is twice the character count, which is bytes at
                                // two per UTF-16 char; 1000 characters log as 2000.
                                Global.log.PrintText("SQLInsight :: DC File size - " + (strjson.Length * 2) + " :: instance - " + instances[instanceIndex], (int)PrintLog.Debug);

                                sqlInsightApp[instanceIndex].ClearDCErrors();
                            }
                            else
                            {
                                Global.log.PrintText("SQLInsight :: CollectData :: " + instances[instanceIndex] + " Monitor Activated is " + appActivated, (int)PrintLog.Debug);
                            }
                            Global.log.PrintText("SQLInsight :: Instance - " + instances[instanceIndex] + " Applist  Ended  =>" + appKey, (int)PrintLog.Debug);
                        }

                        Global.log.PrintText("SQLInsight :: Thread ended :: Thread ID - " + Thread.CurrentThread.ManagedThreadId, (int)PrintLog.Debug);
                    }
                }
            }
            catch (Exception ex)
            {
                Global.log.PrintText("SQLInsightCollectData :: Exception - " + ex.Message, (int)PrintLog.Debug);
            }
            finally
            {
                // Runs on every exit path, so a caller waiting on doneEvent is released even after
                // an early return or an exception.
                Interlocked.Decrement(ref inProgressThreads);
                if (doneEvent != null) doneEvent.Set();
            }
        }

        /// <summary>
        /// When data has JOBS, it sorts each job by status: Failed goes to FAILEDJOBS, Succeeded or
        /// Canceled goes to JOBS, and anything else goes to ACTIVEJOBS. For example, jobs with
        /// statuses Failed, Running and Succeeded leave one job in each list.
        /// </summary>
        private void UpdateJobs(ref Dictionary<string, object> data)
        {
            try
            {
                if (data.ContainsKey("JOBS"))
                {
                    List<Object> failedList = new List<Object>();
                    List<Object> activeList = new List<Object>();
                    List<Object> successList = new List<Object>();
                    // The copy is taken before JOBS is overwritten. A JOBS value that is not a
                    // List<Object> gives a null source, so the copy throws, and the catch leaves
                    // data unchanged.
                    List<Object> jobsList = new List<Object>(data["JOBS"] as List<Object>);
                    string status;
                    data["JOBS"] = new List<string>();

                    foreach (Dictionary<string, object> job in jobsList)
                    {
                        // A missing or non-string status throws. By then JOBS has already been
                        // replaced by an empty list, so the record carries no jobs and no
                        // FAILEDJOBS or ACTIVEJOBS.
                        status = job[AgentConstants.ST] as string;
                        if (status.Equals("Failed"))
                        {
                            failedList.Add(job);
                        }
                        else if (status.Equals("Succeeded") || status.Equals("Canceled"))
                        {
                            successList.Add(job);
                        }
                        else
                        {
                            activeList.Add(job);
                        }
                    }
                    data["FAILEDJOBS"] = failedList;
                    data["ACTIVEJOBS"] = activeList;
                    data["JOBS"] = successList;
                }
            }
            catch (Exception ex)
            {
                Global.log.PrintText("SQLInsightCollectData :: UpdateJobs :: Exception - " + ex.Message, (int)PrintLog.Debug);
            }
        }
        public void UpdateAppConfig()
        {
            
        }

        
    }
}
