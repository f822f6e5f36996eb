/*
 * Reads availability-group performance rows over a supplied SQL connection and reshapes them into
 * a map of group name, then instance name, then counter display name, then value string.
 * CollectData fetches the rows through SQLUtil using the remote metrics file. ProcessPerfData then
 * loads the second XML file once into sqlMetricsConfig, and ProcessAndGetData filters and converts
 * each row against that configuration. Rate and average counters read and rewrite samples in
 * rawDataMap, so the first call for a given counter and instance reports 0. finalPerfData is
 * reused and cleared on every processed cycle, and it is the same object handed back to the caller
 * as overallData.
 */
using DotNetAgent.Util;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Xml;

namespace GalreTix.Apps
{
    /// <summary>
    /// Turns raw availability-group counter samples into reported values, grouped per instance.
    /// rawDataMap keeps the previous sample for rate and average counters, so one object must live
    /// across collection cycles. SQLRemote does the same for a whole instance with its own two files.
    /// </summary>
    class SQLRemoteAG
    {

        private const string SQLAGREMOTEMETRICSCONFIGXML = "SQLAGRemoteMetricsConfig.xml";
        private const string SQLAGMETRICSCONFIGXML = "SQLAGMetricsConfig.xml";
        private string instanceName;
        /// <summary>
        /// remoteMetricsConfigXml is handed to SQLUtil to drive the query side, and
        /// metricsConfigXml describes how the results are shaped. Both start from the constants
        /// above, and only the protected constructor changes them.
        /// </summary>
        private string remoteMetricsConfigXml = SQLAGREMOTEMETRICSCONFIGXML;
        private string metricsConfigXml = SQLAGMETRICSCONFIGXML;
        /// <summary>
        /// Filled by Util.LoadXmlFile and read only while sqlMetricsConfig is being built.
        /// </summary>
        private XmlDocument xdoc;
        /// <summary>
        /// Layout: metrics name, then group name, then category name, then a category dictionary
        /// with displayName, allInstances, hasInstances, instancesList and counters. Its counters
        /// entry maps each counter name to a dictionary holding DisplayName, Type and the optional
        /// Factor, IsRawData and IsVolatile.
        /// </summary>
        private Dictionary<String, object> sqlMetricsConfig;
        /// <summary>
        /// Passed to XMLUtil.GetAttributeValue only when reading a category's Name attribute, so it
        /// affects only the category keys that are matched against perfData.
        /// </summary>
        private Dictionary<String, String> replacePatterns;
        /// <summary>
        /// Category name mapped to a List&lt;object&gt; of row dictionaries, each read through its
        /// Counter, Instance, Value and Type keys.
        /// </summary>
        private Dictionary<String, object> perfData;
        /// <summary>
        /// Result of the last processed cycle: group name, then instance name, then counter display
        /// name, then formatted value string.
        /// </summary>
        private Dictionary<String, object> finalPerfData;
        private Dictionary<String, object> rawDataMap;//key - category name... value - dictionary ... key - instance or counter, value - last raw sample (value & time)

        public SQLRemoteAG(String instanceName)
        {
            try
            {
                // With an empty name, every dictionary stays null. Later processing then throws
                // inside its own try block and produces no data, although CollectData can still
                // return 1.
                if (!String.IsNullOrEmpty(instanceName))
                {
                    Global.log.PrintText("SQLRemoteAG :: instanceName - " + instanceName, Global.NORMAL_LEVEL);
                    this.instanceName = instanceName;
                    sqlMetricsConfig = new Dictionary<String, object>();
                    finalPerfData = new Dictionary<String, object>();
                    if (rawDataMap==null)
                    {
                        Global.log.PrintText("SQLRemoteAG :: Initialising rawDataMap", Global.NORMAL_LEVEL);
                        rawDataMap = new Dictionary<String, object>();
                    }
                    // Each key maps to an empty string. The map is used only for category names,
                    // in ProcessCategories.
                    replacePatterns = new Dictionary<String, String>
                    {
                            { "[0]",""},
                            { "[1]", "" },
                            { "[2]", "" },
                    };
                }
                else
                {
                    Global.log.PrintText("SQLRemoteAG :: Init :: instanceName is null", Global.NORMAL_LEVEL);
                }
            }
            catch (Exception ex)
            {
                Global.log.PrintText("SQLRemoteAG :: Init :: Exception - " + ex.Message, Global.NORMAL_LEVEL);
            }
        }

        /// <summary>
        /// The chained constructor runs first, so these file names replace the defaults even when
        /// it rejected an empty instance name.
        /// </summary>
        protected SQLRemoteAG(String instanceName, String remoteMetricsConfigXml, String metricsConfigXml) : this(instanceName)
        {
            this.remoteMetricsConfigXml = remoteMetricsConfigXml;
            this.metricsConfigXml = metricsConfigXml;
        }
        /// <summary>
        /// Returns -1 when there is no connection or an exception escapes before the status is set.
        /// Returns 1 whenever SQLUtil leaves remoteDataDic non-null, even if later processing
        /// yields nothing, and 0 otherwise.
        /// </summary>
        public int CollectData(SqlConnection sqlCon,ref Dictionary<String, Object> overallData, ref List<String> overallExceptions)
        {
            //return 1 - SUCCESS.
            //return 0 - FAILED.
            //return -1 - CONF ERROR
            int ret = -1;
            try
            {
                Global.log.PrintText("SQLRemoteAG :: inside CollectData",Global.NORMAL_LEVEL);
                if(sqlCon==null)
                {
                    Global.log.PrintText("SQLRemoteAG :: CollectData :: sqlCon is null. Hence returning", Global.NORMAL_LEVEL);
                    return ret;
                }
                // The caller's collections are replaced only after the connection check, so a null
                // connection leaves them as they were.
                overallData = new Dictionary<string, object>();
                overallExceptions = new List<string>();
                Dictionary<String, Object> remoteDataDic = new Dictionary<string, object>();
                SQLUtil sqlutil = new SQLUtil(instanceName, remoteMetricsConfigXml, null);
               
                    // Reuses the caller's open connection instead of opening one. Collection
                    // errors arrive in overallExceptions, not as exceptions.
                    sqlutil.ConnectAndCollectData(ref remoteDataDic, ref overallExceptions, false, null,sqlCon);
                

                Global.log.PrintText("SQLRemoteAG :: CollectData :: overallExceptions json - " + JSONAdaptor.JSONFormatter.Instance.ToJSON(overallExceptions), Global.NORMAL_LEVEL);
                if(remoteDataDic!=null)
                {
                    Global.log.PrintText("SQLRemoteAG :: CollectData :: status success", Global.NORMAL_LEVEL);
                    ret = 1;
                }
                else
                {
                    Global.log.PrintText("SQLRemoteAG :: CollectData :: status failed", Global.NORMAL_LEVEL);
                    ret = 0;
                }
                // When the Perf entry is missing, overallData stays the empty dictionary created
                // above.
                if(remoteDataDic!=null&&remoteDataDic.ContainsKey("Perf"))
                {
                    Global.log.PrintText("SQLRemoteAG :: CollectData :: going to process perf data", Global.NORMAL_LEVEL);
                    // If the entry is not a Dictionary<String,Object>, the as cast gives null, and
                    // ProcessPerfData only logs.
                    perfData = remoteDataDic["Perf"] as Dictionary<String,Object>;
                    ProcessPerfData();
                    Global.log.PrintText("SQLRemoteAG :: CollectData :: finalPerfData json - " + JSONAdaptor.JSONFormatter.Instance.ToJSON(finalPerfData), Global.DEBUG_LEVEL);
                    // overallData now references finalPerfData itself. The next processed cycle
                    // clears that object, so the caller must consume or copy the result before
                    // calling CollectData again.
                    overallData = finalPerfData;
                }
                else
                {
                    Global.log.PrintText("SQLRemoteAG :: CollectData :: PerfData is not present",Global.NORMAL_LEVEL);
                }
            }
            catch(Exception ex)
            {
                Global.log.PrintText("SQLRemoteAG :: CollectData :: Exception - " + ex.ToString(), Global.NORMAL_LEVEL);
            }
            return ret;
        }
        /// <summary>
        /// Clears finalPerfData only when perfData has entries. With null or empty perfData, the
        /// previous cycle's results stay in place.
        /// </summary>
        private void ProcessPerfData()
        {
            try
            {
                if(perfData!=null&&perfData.Count>0)
                {
                    finalPerfData.Clear();
                    Global.log.PrintText("SQLRemoteAG :: ProcessPerfData :: perf data - "+ JSONAdaptor.JSONFormatter.Instance.ToJSON(perfData),Global.DEBUG_LEVEL);
                    Global.log.PrintText("SQLRemoteAG :: ProcessPerfData :: calling LoadSQLAGMetricsConfig", Global.NORMAL_LEVEL);
                    // Must run first, because ProcessAndGetData returns at once while
                    // sqlMetricsConfig is empty.
                    LoadSQLAGMetricsConfig();
                    ProcessAndGetData();
                }
                else
                {
                    Global.log.PrintText("SQLRemoteAG :: ProcessPerfData :: perfData is null or empty", Global.NORMAL_LEVEL);
                }
            }
            catch(Exception ex)
            {
                Global.log.PrintText("SQLRemoteAG :: ProcessPerfData :: Exception - " + ex.Message, Global.NORMAL_LEVEL);
            }
        }
        /// <summary>
        /// Parses the file only while sqlMetricsConfig is empty, so the configuration is read once
        /// and then cached. If parsing leaves it empty, for example because there is no Metrics
        /// root, the load is tried again on the next cycle.
        /// </summary>
        private void LoadSQLAGMetricsConfig()
        {
            try
            {
                if(sqlMetricsConfig==null||sqlMetricsConfig.Count<=0)
                {
                    Global.log.PrintText("SQLRemoteAG :: LoadSQLAGMetricsConfig :: loading sqlMetricsConfig....", Global.NORMAL_LEVEL);
                    Util.LoadXmlFile(ref xdoc, metricsConfigXml);
                    if(xdoc!=null)
                    {
                        Global.log.PrintText("SQLRemoteAG :: LoadSQLAGMetricsConfig :: perf xml file loaded .....", Global.NORMAL_LEVEL);
                        // Only a single root Metrics element is read, so sqlMetricsConfig ends up
                        // with at most one key.
                        XmlNode metricsNode = xdoc.SelectSingleNode("Metrics");
                        ProcessMetrics(metricsNode);
                    }
                    else
                    {
                        Global.log.PrintText("SQLRemoteAG :: LoadSQLAGMetricsConfig :: xdoc is null", Global.NORMAL_LEVEL);
                    }
                }
            }
            catch(Exception ex)
            {
                Global.log.PrintText("SQLRemoteAG :: LoadSQLAGMetricsConfig :: Exception - "+ex.Message,Global.NORMAL_LEVEL);
            }
        }
        /// <summary>
        /// Stores the groups under the Metrics node's Name attribute, using groupDic as filled by
        /// ProcessGroups.
        /// </summary>
        private void ProcessMetrics(XmlNode metricsNode)
        {
            try
            {
                if(metricsNode!=null)
                {
                    Dictionary<String, Object> groupDic = new Dictionary<string, object>();
                    String metricsName = XMLUtil.GetAttributeValue(metricsNode, "Name", null);
                    Global.log.PrintText("SQLRemoteAG :: ProcessMetrics :: Processing Metrics Node...." + metricsName, Global.DEBUG_LEVEL);
                    XmlNodeList groupNodes = metricsNode.SelectNodes("Group");
                    // ProcessGroups catches its own errors, so whatever groups were read before a
                    // failure are still stored.
                    ProcessGroups(groupNodes, ref groupDic);
                    sqlMetricsConfig.Add(metricsName,groupDic);
                }
            }
            catch(Exception ex)
            {
                Global.log.PrintText("SQLRemoteAG :: ProcessMetrics :: Exception - "+ex.Message,Global.NORMAL_LEVEL);
            }
        }
        /// <summary>
        /// A repeated group name makes Dictionary.Add throw. The catch below then drops that group
        /// and all groups after it, while keeping those before it.
        /// </summary>
        private void ProcessGroups(XmlNodeList groupsNodes,ref Dictionary<string, object> metricsDic)
        {
            try
            {
                if(groupsNodes!=null)
                {
                    foreach(XmlNode groupNode in groupsNodes)
                    {
                        Dictionary<String, Object> categoryDic = new Dictionary<string, object>();
                        String groupName = XMLUtil.GetAttributeValue(groupNode, "Name", null);
                        Global.log.PrintText("SQLRemoteAG :: ProcessGroup :: Group - " + groupName, Global.DEBUG_LEVEL);
                        XmlNodeList categoryNodes = groupNode.SelectNodes("Category");
                        // ProcessCategories catches its own errors, so the group is still added
                        // with the categories read before a failure.
                        ProcessCategories(categoryNodes, ref categoryDic);
                        metricsDic.Add(groupName, categoryDic);
                    }
                }
            }
            catch (Exception ex)
            {
                Global.log.PrintText("SQLRemoteAG :: ProcessGroup :: Exception " + ex.Message, Global.NORMAL_LEVEL);
            }
        }
        /// <summary>
        /// Builds one entry per Category element, with instance filtering and counter definitions,
        /// keyed by the category name.
        /// </summary>
        private void ProcessCategories(XmlNodeList categoryNodes, ref Dictionary<string, object> groupDic)
        {
            try
            {
                if(categoryNodes!=null)
                {
                    foreach(XmlNode categoryNode in categoryNodes)
                    {
                        Dictionary<String, Object> categoryDic = new Dictionary<string, object>();
                        Boolean hasInstances = false;
                        Boolean allInstances = false;
                        List<String> instances = new List<string>();
                        Dictionary<String, Object> countersDic = new Dictionary<string, object>();
                        // This string must equal a perfData key exactly, because ProcessAndGetData
                        // looks up rows by it.
                        String categoryName = XMLUtil.GetAttributeValue(categoryNode, "Name", replacePatterns);
                        String catDispName = XMLUtil.GetAttributeValue(categoryNode, "DisplayName", null);
                        Global.log.PrintText("SQLRemoteAG :: ProcessCategory :: category name - " + categoryName, Global.DEBUG_LEVEL);
                        String hasinstancesStr = XMLUtil.GetAttributeValue(categoryNode, "HasInstances", null);
                        // Only a case-insensitive "true" turns instances on. A missing attribute,
                        // or any other value, leaves hasInstances false.
                        if (!String.IsNullOrEmpty(hasinstancesStr) && hasinstancesStr.Equals("true",StringComparison.OrdinalIgnoreCase))
                        {
                            Global.log.PrintText("SQLRemoteAG :: ProcessCategory :: hasInstances - true", Global.DEBUG_LEVEL);
                            hasInstances = true;
                            // Instances are read only when hasInstances is true. Otherwise the
                            // list stays empty, and ProcessAndGetData reports every row of the
                            // category as Total.
                            XmlNode instancesNode = categoryNode.SelectSingleNode("Instances");
                            if(instancesNode!=null)
                            {
                                XmlNodeList instanceNodes = instancesNode.SelectNodes("Instance");
                                ProcessInstance(instanceNodes, hasInstances, ref allInstances, ref instances);
                            }
                        }
                        Global.log.PrintText("SQLRemoteAG :: ProcessCategory :: processing counters ...", Global.DEBUG_LEVEL);
                        XmlNodeList counterNodes = categoryNode.SelectNodes("Counter");
                        // Counters are read for every category, whether or not it has instances.
                        ProcessCounters(counterNodes, ref countersDic);
                        categoryDic.Add("displayName", catDispName);
                        categoryDic.Add("allInstances", allInstances);
                        categoryDic.Add("hasInstances", hasInstances);
                        categoryDic.Add("instancesList", instances);
                        categoryDic.Add("counters", countersDic);
                        // A repeated category name throws. The catch then drops this category and
                        // the rest of the group.
                        groupDic.Add(categoryName, categoryDic);
                    }
                }
            }
            catch(Exception ex)
            {
                Global.log.PrintText("SQLRemoteAG :: ProcessCategory :: Exception " + ex.Message, Global.NORMAL_LEVEL);
            }
        }
        /// <summary>
        /// Builds the instance filter for one category. It either sets allInstances or adds
        /// explicit names, each at most once.
        /// </summary>
        private void ProcessInstance(XmlNodeList instanceNodes, Boolean hasInstances,ref Boolean allInstances, ref List<String>instancesList)
        {
            try
            {
                if(instanceNodes!=null)
                {
                    foreach(XmlNode instanceNode in instanceNodes)
                    {
                        // A missing Name attribute reads as an empty string, not null, so an
                        // Instance with only a Pattern does not throw.
                        String instanceName = XMLUtil.GetAttributeValue(instanceNode, "Name", null);
                        Global.log.PrintText("SQLRemoteAG :: ProcessInstance :: instanceName - "+instanceName, Global.DEBUG_LEVEL);
                        String pattern = XMLUtil.GetAttributeValue(instanceNode, "Pattern", null);
                        // Renames to match ProcessAndGetData, which turns "_Total" rows into
                        // "Total" before filtering.
                        if(instanceName.Equals("_Total", StringComparison.OrdinalIgnoreCase))
                        {
                            instanceName = "Total";
                        }
                        // A "*" pattern clears the list. Named instances on later nodes are still
                        // added, but ProcessAndGetData ignores the list whenever allInstances is
                        // true.
                        if(!String.IsNullOrEmpty(pattern) && pattern.Equals("*"))
                        {
                            Global.log.PrintText("SQLRemoteAG :: ProcessInstance :: instanceName is *. Setting all Instances to true", Global.DEBUG_LEVEL);
                            allInstances = true;
                            instancesList.Clear();
                        } else if(!String.IsNullOrEmpty(instanceName))
                        {
                            Global.log.PrintText("SQLRemoteAG :: ProcessInstance :: adding instance - "+instanceName, Global.DEBUG_LEVEL);
                            // List.Contains uses ordinal string equality, so "DB1" and "db1" are
                            // both kept, and only rows matching one of them exactly pass the
                            // filter.
                            if(!instancesList.Contains(instanceName))
                            {
                                instancesList.Add(instanceName);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Global.log.PrintText("SQLRemoteAG :: ProcessInstance :: Exception " + ex.Message, Global.NORMAL_LEVEL);
            }
        }
        /// <summary>
        /// Turns each Counter element into a definition keyed by its Name. That key must equal a
        /// row's Counter value exactly for the row to be reported.
        /// </summary>
        private void ProcessCounters(XmlNodeList counterNodes,ref Dictionary<string, Object> countersDic)
        {
            try
            {
                if(counterNodes!=null)
                {
                    foreach(XmlNode counterNode in counterNodes)
                    {
                        String counterName = XMLUtil.GetAttributeValue(counterNode, "Name", null);
                        String counterDispName = XMLUtil.GetAttributeValue(counterNode, "DisplayName", null);
                        String isRawDataStr = XMLUtil.GetAttributeValue(counterNode, "IsRawData", null);
                        String isVolatileStr = XMLUtil.GetAttributeValue(counterNode, "IsVolatile", null);
                        String typeStr = XMLUtil.GetAttributeValue(counterNode,"Type",null);
                        String factor = XMLUtil.GetAttributeValue(counterNode, "Factor", null);
                        // DisplayName and Type are always stored, possibly as null. The optional
                        // attributes are stored only when non-empty, which is why consumers test
                        // Factor with ContainsKey.
                        Dictionary<string, Object> counterDic = new Dictionary<string, object>();
                        counterDic.Add("DisplayName",counterDispName);
                        counterDic.Add("Type", typeStr);
                        if(!String.IsNullOrEmpty(factor))
                        {
                            counterDic.Add("Factor", factor);
                        }
                        if(!String.IsNullOrEmpty(isRawDataStr))
                        {
                            counterDic.Add("IsRawData", isRawDataStr);
                        }
                        if(!String.IsNullOrEmpty(isVolatileStr))
                        {
                            counterDic.Add("IsVolatile", isVolatileStr);
                        }
                        // A repeated counter name throws. The catch then drops it and every
                        // counter after it in the category.
                        countersDic.Add(counterName, counterDic);
                    }
                }
            }
            catch(Exception ex)
            {
                Global.log.PrintText("SQLRemoteAG :: ProcessCounter :: Exception " + ex.Message, Global.NORMAL_LEVEL);
            }
        }
        /// <summary>
        /// For each configured group, walks the configured categories and their data rows, and
        /// builds the instance-to-counter map for that group. It then replaces that group's entry
        /// in finalPerfData.
        /// </summary>
        private void ProcessAndGetData()
        {
            try
            {
                if(sqlMetricsConfig==null||sqlMetricsConfig.Count<=0)
                {
                    Global.log.PrintText("SQLRemoteAG :: ProcessAndGetData :: sqlMetricsConfig is null or empty. Hence returning.....",Global.NORMAL_LEVEL);
                    return;
                }
                if(perfData==null||perfData.Count<=0)
                {
                    Global.log.PrintText("SQLRemoteAG :: ProcessAndGetData :: perfData is null or empty. Hence returning.....", Global.NORMAL_LEVEL);
                    return;
                }
                Global.log.PrintText("SQLRemoteAG :: inside ProcessAndGetData",Global.NORMAL_LEVEL);
                Global.log.PrintText("SQLRemoteAG :: ProcessAndGetData :: perfData keys - "+String.Join(",",new List<String>(perfData.Keys).ToArray()), Global.NORMAL_LEVEL);
                foreach(String metricsName in sqlMetricsConfig.Keys)
                {
                    Dictionary<string, Object> groupsDic = sqlMetricsConfig[metricsName] as Dictionary<string,Object>;
                    foreach(String groupName in groupsDic.Keys)
                    {
                        Global.log.PrintText("SQLRemoteAG :: ProcessAndGetData :: group - " + groupName, Global.NORMAL_LEVEL);
                        Dictionary<string, object> categoriesDic = groupsDic[groupName] as Dictionary<string, object>;
                        // Built fresh for each group, so instances never carry over between groups
                        // or cycles.
                        Dictionary<string, Object> finalGroupDic = new Dictionary<string, object>();
                        foreach (String catName in categoriesDic.Keys)
                        {
                            Global.log.PrintText("SQLRemoteAG :: ProcessAndGetData :: category - ["+catName+"]", Global.NORMAL_LEVEL);
                            // A category without data is skipped; the categories after it in the
                            // group are still processed.
                            if(!perfData.ContainsKey(catName))
                            {
                                Global.log.PrintText("SQLRemoteAG :: ProcessAndGetData :: No data for ["+catName+"] skipping processing. Available keys: "+String.Join(",",new List<String>(perfData.Keys).ToArray()), Global.NORMAL_LEVEL);
                                continue;
                            }
                           
                            Dictionary<string, object> categoryDic = categoriesDic[catName] as Dictionary<string, object>;
                            List<String> instancesList = categoryDic["instancesList"] as List<String>;
                            bool allInstances = (bool)categoryDic["allInstances"];
                            bool hasInstances = (bool)categoryDic["hasInstances"];
                            Dictionary<string, object> countersDic = categoryDic["counters"] as Dictionary<string, object>;
                            // Assumes the category's data is a List<object>. Any other type gives
                            // null, and the foreach throws into the method-wide catch.
                            List<object> categoryDataList = perfData[catName] as List<object>;
                            foreach (object categoryData in categoryDataList)
                            {
                                Dictionary<string, object> categoryDataDic = categoryData as Dictionary<string, object>;
                                if (categoryDataDic != null)
                                {
                                    Dictionary<string, object> counterConfigDic = null;
                                    String counterName = categoryDataDic["Counter"].ToString();
                                    String instanceName = categoryDataDic["Instance"].ToString();
                                    // Rows of categories without instances, and any Total or
                                    // _Total row, are all filed under "Total".
                                    if (!hasInstances || instanceName.Equals("_Total", StringComparison.OrdinalIgnoreCase) || instanceName.Equals("Total", StringComparison.OrdinalIgnoreCase))
                                    {
                                        instanceName = "Total";
                                    }
                                    Global.log.PrintText("SQLRemoteAG :: ProcessAndGetData :: counter - " + counterName + " instance - " + instanceName, Global.DEBUG_LEVEL);
                                    // Rows whose counter is not configured are skipped. This
                                    // includes base rows used by fraction and average counters,
                                    // unless those are configured as counters themselves.
                                    if (countersDic.ContainsKey(counterName))
                                    {
                                        Boolean addInstance = false;
                                        counterConfigDic = countersDic[counterName] as Dictionary<string, object>;
                                        // The value is computed before the instance filter. Rate
                                        // and average samples in rawDataMap are therefore
                                        // refreshed even for instances that are not reported.
                                        String valueStr = GetCounterValue(categoryDataList, catName, counterConfigDic, categoryDataDic, instanceName);
                                        // With an explicit list, for example ["db1"], rows for db1
                                        // pass, rows for db2 do not, and Total passes through the
                                        // check below.
                                        if (!allInstances && instancesList.Count>0 && instancesList.Contains(instanceName))
                                        {
                                            Global.log.PrintText("SQLRemoteAG :: ProcessAndGetData :: updating values - addInstance true", Global.DEBUG_LEVEL);
                                            addInstance = true;
                                        }
                                        String updatedVal = "";
                                        // The factor is applied to the already formatted value
                                        // from GetCounterValue, not to the raw sample.
                                        if(counterConfigDic.ContainsKey("Factor"))
                                        {
                                            String factor = counterConfigDic["Factor"].ToString();
                                            Global.log.PrintText("print - factor - "+factor, Global.DEBUG_LEVEL);
                                            String type = counterConfigDic["Type"].ToString();
                                            updatedVal = FactorizeValue(factor,type,valueStr);
                                        }
                                        else
                                        {
                                            updatedVal = valueStr;
                                        }
                                        // Two rows that reach the same instance and display name
                                        // make Add throw. The method-wide catch then ends
                                        // processing of all remaining categories and groups. This
                                        // happens, for example, when a category without instances
                                        // reports one counter on several instance rows that all
                                        // become Total.
                                        if (finalGroupDic.ContainsKey(instanceName))
                                        {
                                            Dictionary<string, Object> countDic = finalGroupDic[instanceName] as Dictionary<string, object>;
                                            countDic.Add(counterConfigDic["DisplayName"].ToString(), updatedVal);
                                        }
                                        else if (instanceName.Equals("Total") || allInstances || addInstance)
                                        {
                                            Dictionary<string, Object> countDic = new Dictionary<string, object>();
                                            countDic.Add(counterConfigDic["DisplayName"].ToString(), updatedVal);
                                            finalGroupDic.Add(instanceName, countDic);
                                        }
                                    }
                                }
                            }
                        }

                        // Remove before Add lets the same group name be replaced without Add
                        // throwing.
                        if(finalPerfData.ContainsKey(groupName))
                        {
                            finalPerfData.Remove(groupName);
                        }
                        finalPerfData.Add(groupName, finalGroupDic);
                    }

                }
            }
            catch(Exception ex)
            {
                Global.log.PrintText("SQLRemoteAG :: ProcessAndGetData :: Exception - "+ex.Message, Global.NORMAL_LEVEL);
            }
        }
        /// <summary>
        /// Divides a formatted counter value by an integer factor. It returns "" when either input
        /// is empty or any step throws.
        /// </summary>
        private String FactorizeValue(String factorStr, String type, String curValStr)
        {
            String updatedVal = "";
            try
            {
                if(String.IsNullOrEmpty(factorStr)||String.IsNullOrEmpty(curValStr))
                {
                    Global.log.PrintText("SQLRemoteAG :: FactorizeValue :: input params null. Hence returning", Global.NORMAL_LEVEL);
                    return "";
                }
                double updatedValDouble = 0;
                long updatedValLong = 0;
                if (!String.IsNullOrEmpty(factorStr))
                {
                    // The factor must be an integer string. "1.5" makes int.Parse throw, and the
                    // result is "".
                    int factor = int.Parse(factorStr);
                    if (type.Equals("float", StringComparison.OrdinalIgnoreCase))
                    {
                        // Float example: value "12345.68" with factor "1024" gives 12.056...,
                        // which rounds to 12.06. A factor of 0 here gives double division, so the
                        // result is an infinity string rather than an exception.
                        double doubleVal = double.Parse(curValStr);
                        updatedValDouble = Math.Round((doubleVal / factor), 2);
                        updatedVal = updatedValDouble.ToString();
                    }
                    else
                    {
                        // Integer division truncates. "5000" with factor "1024" gives 4, and a
                        // factor of 0 throws DivideByZeroException, which yields "". A Type that
                        // is null throws earlier at the Equals call.
                        long lngVal = long.Parse(curValStr);
                        updatedValLong = (lngVal / factor);
                        updatedVal = updatedValLong.ToString();
                    }

                }
                else
                {
                    updatedVal = curValStr;
                }
            }
            catch(Exception ex)
            {
                Global.log.PrintText("SQLRemoteAG :: FactorizeValue :: Exception - "+ex.Message, Global.NORMAL_LEVEL);
            }
            return updatedVal;
        }
        /// <summary>
        /// The row's Type code picks the calculation, and the configured Type picks the output
        /// format. A missing key, a null Type or an unparsable Value throws into the catch, which
        /// returns "".
        /// </summary>
        private string GetCounterValue(List<object> categoryDataList, string category, Dictionary<string, object> counterDic, Dictionary<string, object> counterDataDic, String instance)
        {
            String valueStr = "";
            try
            {
                if(String.IsNullOrEmpty(category)||counterDic==null||counterDataDic==null)
                {
                    Global.log.PrintText("SQLRemoteAG :: GetCounterValue :: input params are null. Hence returning", Global.NORMAL_LEVEL);
                    return valueStr;
                }
                String counterName = counterDataDic["Counter"].ToString();
                String type = counterDic["Type"].ToString();
                String currentValueStr = counterDataDic["Value"].ToString();
                String counterTypeStr = counterDataDic["Type"].ToString();
                double currentVal = Double.Parse(currentValueStr);
                double updatedVal = 0;
                // An empty row type skips the switch, so updatedVal stays 0 and the counter
                // reports 0.
                if (!String.IsNullOrEmpty(counterTypeStr))
                {
                    switch (counterTypeStr)
                    {
                        // Percentage of its base row: value 30 with base 120 gives 25, and a zero
                        // base gives 0. A missing base row returns null, Double.Parse then throws,
                        // and the result is "".
                        case "537003264":/*PERF_LARGE_RAW_FRACTION*/
                            {
                                Global.log.PrintText("SQLRemoteAG :: GetCounterValue :: PERF_LARGE_RAW_FRACTION", Global.DEBUG_LEVEL);
                                String baseValue = GetBaseCounterValue(categoryDataList, counterName, instance);
                                double baseval = Double.Parse(baseValue);
                                if (baseval != 0)
                                {
                                    updatedVal = (100 * currentVal) / baseval;
                                }
                                break;
                            }
                        case "1073874176"://PERF_AVERAGE_BULK
                            {
                                Global.log.PrintText("SQLRemoteAG :: GetCounterValue :: PERF_AVERAGE_BULK", Global.DEBUG_LEVEL);
                                // The base sample is stored in rawDataMap under counterName + "
                                // Base". GetBaseCounterValue finds the current base row by its own
                                // naming rule, which swaps a " (ms)" suffix.
                                String counterBaseName = counterName + " Base";
                                String baseValue = GetBaseCounterValue(categoryDataList, counterName, instance);
                                double baseval = Double.Parse(baseValue);
                                // With no stored pair yet, as on the first cycle for this counter
                                // and instance, updatedVal stays 0.
                                Dictionary<string, object> rawDataDic = GetFromRawDataMap(counterName, category, instance);
                                Dictionary<string, object> baseRawDataDic = GetFromRawDataMap(counterBaseName, category, instance);
                                if (rawDataDic != null && baseRawDataDic != null)
                                {
                                    String oldValueStr = rawDataDic["Value"].ToString();
                                    double oldValue = Double.Parse(oldValueStr);
                                    String oldBaseValueStr = baseRawDataDic["Value"].ToString();
                                    double oldBaseValue = Double.Parse(oldBaseValueStr);
                                    // Average per operation over the interval, e.g.
                                    // (5000-4000)/(250-200) gives 20. An unchanged base (no
                                    // operation in the interval) gives 0.
                                    if (baseval != oldBaseValue)
                                    {
                                        updatedVal = ((currentVal - oldValue) / (baseval - oldBaseValue));
                                    }
                                }
                                // Both samples are stored after the calculation, so the next cycle
                                // takes its difference against this one.
                                UpdateRawDataMap(counterName, currentValueStr, category, instance);
                                UpdateRawDataMap(counterBaseName, baseValue, category, instance);
                                break;
                            }
                        case "272696576":/*PERF_COUNTER_BULK_COUNT*/
                            {
                                Global.log.PrintText("SQLRemoteAG :: GetCounterValue :: PERF_COUNTER_BULK_COUNT", Global.DEBUG_LEVEL);
                                // Per-second rate between cycles. For example, a counter going
                                // from 1000 to 1600 across 60 seconds gives 10. The first cycle
                                // reports 0.
                                Dictionary<string, object> rawDataDic = GetFromRawDataMap(counterName, category, instance);
                                if(rawDataDic!=null)
                                {
                                    String oldValueStr = rawDataDic["Value"].ToString();
                                    double oldValue = Double.Parse(oldValueStr);
                                    double oldTime = (double)rawDataDic["Time"];
                                    // Seconds since DateTime.MinValue in local time, computed the
                                    // same way as the Time stored by UpdateRawDataMap. Only the
                                    // difference between the two is used.
                                    double curTime = (DateTime.Now - DateTime.MinValue).TotalSeconds;
                                    double timeDiff = (curTime - oldTime);
                                    updatedVal = ((currentVal - oldValue) / timeDiff);
                                }
                                UpdateRawDataMap(counterName, currentValueStr, category, instance);
                                break;
                            }
                        default:
                            {
                                updatedVal = currentVal;
                                break;
                            }
                    }

                }
                // Float values are rounded to two decimals using Math.Round's default to-even
                // midpoint rule. Other values are cast to long, which truncates toward zero, so
                // 20.9 gives "20" and -3.7 gives "-3".
                if (type.Equals("float", StringComparison.OrdinalIgnoreCase))
                {
                    valueStr = Math.Round(updatedVal, 2).ToString();
                }
                else
                {
                    valueStr = ((long)updatedVal).ToString();
                }
            }
            catch (Exception ex)
            {
                Global.log.PrintText("SQLRemoteAG :: GetCounterValue :: Exception - " + ex.Message, Global.NORMAL_LEVEL);
            }
            return valueStr;
        }
        /// <summary>
        /// Finds the last stored sample, a dictionary with Time and Value, for one counter, or
        /// returns null when nothing is stored yet.
        /// </summary>
        private Dictionary<string, object> GetFromRawDataMap(String counter, String category, String instance)
        {
            try
            {
                if(rawDataMap==null||String.IsNullOrEmpty(counter)||String.IsNullOrEmpty(category))
                {
                    Global.log.PrintText("SQLRemoteAG :: GetFromRawDataMap :: input params are null. Hence returning", Global.NORMAL_LEVEL);
                    return null;
                }

                    if (rawDataMap.ContainsKey(category))
                    {
                        Dictionary<string, object> counterDic = rawDataMap[category] as Dictionary<string, object>;
                        if (counterDic != null)
                        {
                            // With no instance, the layout is category, then counter, then sample.
                            // With an instance, the next branch uses category, then instance, then
                            // counter, then sample.
                            if (String.IsNullOrEmpty(instance) && counterDic.ContainsKey(counter))
                            {
                                return counterDic[counter] as Dictionary<string, object>;
                            }
                            else if (counterDic.ContainsKey(instance))
                            {
                                // Assumes the entry under the instance name is an instance
                                // dictionary, because UpdateRawDataMap writes that shape for
                                // non-empty instances.
                                Dictionary<string, object> instanceDataDic = counterDic[instance] as Dictionary<string, object>;
                                if (instanceDataDic.ContainsKey(counter))
                                {
                                    return instanceDataDic[counter] as Dictionary<string, object>;
                                }
                            }
                        }
                    }
                    else
                    {
                        Global.log.PrintText("SQLRemoteAG :: GetFromRawDataMap :: category -" + category + " not present in rawDataMap", Global.NORMAL_LEVEL);
                    }
            }
            catch(Exception ex)
            {
                Global.log.PrintText("SQLRemoteAG :: GetFromRawDataMap :: Exception - "+ex.Message, Global.NORMAL_LEVEL);
            }
            return null;
        }
        /// <summary>
        /// Writes a new sample, holding the current time and the value string, in place of any
        /// earlier one for this counter and instance. The Time is stored as a boxed double, which
        /// the bulk-count case unboxes with a (double) cast.
        /// </summary>
        private void UpdateRawDataMap(String counterName, String val, String category, String instance)
        {
            try
            {
                // An empty value stores nothing, so the previous sample stays in place. If
                // rawDataMap is null, because of the empty-name constructor, the write throws and
                // is only logged.
                if(String.IsNullOrEmpty(counterName)||String.IsNullOrEmpty(val)||String.IsNullOrEmpty(category))
                {
                    Global.log.PrintText("SQLRemoteAG :: UpdateRawDataMap :: input params are null.Hence returning", Global.NORMAL_LEVEL);
                    return;
                }
                
                    Dictionary<string, object> rawDataDic = new Dictionary<string, object>();
                    rawDataDic.Add("Time", (DateTime.Now - DateTime.MinValue).TotalSeconds);
                    rawDataDic.Add("Value", val);
                    // Uses the same two layouts that GetFromRawDataMap reads: category to counter
                    // when there is no instance, and category to instance to counter otherwise.
                    if (String.IsNullOrEmpty(instance))
                    {
                        if (!rawDataMap.ContainsKey(category))
                        {
                            Dictionary<string, object> counterDic = new Dictionary<string, object>();
                            counterDic.Add(counterName, rawDataDic);
                            rawDataMap.Add(category, counterDic);
                        }
                        else
                        {
                            Dictionary<string, object> counterDic = rawDataMap[category] as Dictionary<string, object>;
                            counterDic[counterName] = rawDataDic;
                        }

                    }
                    else
                    {
                        // The first sample for a category creates both nested levels in one step.
                        if (!rawDataMap.ContainsKey(category))
                        {
                            Dictionary<string, object> counterDic = new Dictionary<string, object>();
                            counterDic.Add(counterName, rawDataDic);
                            Dictionary<string, object> catDic = new Dictionary<string, object>();
                            catDic.Add(instance, counterDic);
                            rawDataMap.Add(category, catDic);
                        }
                        else
                        {
                            Dictionary<string, object> counterDic = rawDataMap[category] as Dictionary<string, object>;
                            if (counterDic.ContainsKey(instance))
                            {
                                Dictionary<string, object> instanceDataDic = counterDic[instance] as Dictionary<string, object>;
                                instanceDataDic[counterName] = rawDataDic;
                            }
                            else
                            {
                                Dictionary<string, object> instanceDataDic = new Dictionary<string, object>();
                                instanceDataDic.Add(counterName, rawDataDic);
                                counterDic.Add(instance, instanceDataDic);
                            }
                        }
                    }
            }
            catch(Exception ex)
            {
                Global.log.PrintText("SQLRemoteAG :: UpdateRawDataMap :: Exception - "+ex.Message, Global.NORMAL_LEVEL);
            }
        }
        /// <summary>
        /// Searches the current rows for the base row of a counter and returns its value string, or
        /// null when no row matches.
        /// </summary>
        private string GetBaseCounterValue(List<Object> categoryDataList, string counter, string instance)
        {
            try
            {
                if(categoryDataList==null||String.IsNullOrEmpty(counter))
                {
                    Global.log.PrintText("SQLRemoteAG :: GetBaseCounter :: input params are null. Hence returning....", Global.NORMAL_LEVEL);
                    return null;
                }
                String baseCounter = "";
                // A name ending in " (ms)" has that text replaced by " Base", so "X (ms)" becomes
                // "X Base". Any other name gets " Base" appended. Matching against row names is
                // case-insensitive.
                if(counter.EndsWith(" (ms)"))
                {
                    baseCounter = counter.Replace(" (ms)", " Base");
                }
                else
                {
                    baseCounter = counter + " Base";
                }
                Global.log.PrintText("SQLRemoteAG :: GetBaseCounterValue :: base counter name - " + baseCounter,Global.DEBUG_LEVEL);
                Global.log.PrintText("SQLRemoteAG :: GetBaseCounterValue :: instance name - "+instance,Global.DEBUG_LEVEL);
                foreach (Object data in categoryDataList)
                {
                    Dictionary<string, Object> dataDic = data as Dictionary<string, object>;
                    if (dataDic != null)
                    {
                        String ctrName = dataDic["Counter"].ToString();
                        if (ctrName.Equals(baseCounter,StringComparison.OrdinalIgnoreCase))
                        {
                            // With no instance requested, the first base row found is returned,
                            // whatever its instance.
                            if(String.IsNullOrEmpty(instance))
                            {
                                return dataDic["Value"].ToString();
                            }
                            else
                            {
                                String instName = dataDic["Instance"].ToString();
                                // A base row without an instance matches only a request for Total.
                                if(String.IsNullOrEmpty(instName))
                                {
                                    if(instance.Equals("Total",StringComparison.OrdinalIgnoreCase))
                                    {
                                        return dataDic["Value"].ToString();
                                    }
                                }
                                else
                                {
                                    // Renamed so that it matches the "Total" name that
                                    // ProcessAndGetData gives to these rows.
                                    if (instName.Equals("_Total", StringComparison.OrdinalIgnoreCase))
                                    {
                                        instName = "Total";
                                    }
                                    if(instName.Equals(instance,StringComparison.OrdinalIgnoreCase))
                                    {
                                        return dataDic["Value"].ToString();
                                    }
                                }
                            }
                            
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                Global.log.PrintText("SQLRemoteAG :: GetBaseCounterValue :: Exception - "+ex.Message, Global.NORMAL_LEVEL);
            }
            // Callers pass this result to Double.Parse, which throws on null, so an absent base
            // row makes the counter's value "".
            return null;
        }
    }
}
