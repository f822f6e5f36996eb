/*
 * Reads an XML metrics configuration into a PerformanceMetrics tree of groups, categories and
 * counters, configuring the supplied MetricManager along the way. ParseConfig resolves the file
 * path and loads the Metrics root. It sets the host on the manager, then has InitializeCategories
 * fill the static category cache, which ParseGroups relies on to skip unknown categories and to
 * list live instance names. Every attribute read goes through GetMaskedValue with the static
 * ReplacePatterns, so Initialize must be called before parsing if placeholders are to be
 * substituted. The remaining helpers build JSON text by hand and merge nested dictionaries.
 */
using System;
using System.Text.RegularExpressions;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Xml;
using System.Collections.Generic;
using System.Collections;

namespace PerfMonitor
{
    /// <summary>
    /// All members are static, so the category cache and ReplacePatterns are shared by every caller
    /// in the process.
    /// </summary>
    internal class ConfigParserUtility
    {
        /// <summary>
        /// Cache of counter categories keyed by exact category name, holding only the host most
        /// recently loaded by InitializeCategories.
        /// </summary>
        private static Dictionary<string, PerformanceCounterCategory> perfCategories = new Dictionary<string, PerformanceCounterCategory>();

        /// <summary>
        /// Placeholder-to-replacement pairs applied to each attribute value read from the XML; null
        /// or empty means values are used as written.
        /// </summary>
        internal static IDictionary<string, string> ReplacePatterns { get; private set; }

        /// <summary>
        /// Calling with no argument sets ReplacePatterns to null, which turns substitution off for
        /// later parses.
        /// </summary>
        public static void Initialize(IDictionary<string, string> replacePatterns = null)
        {
            ReplacePatterns = replacePatterns;
        }

        /// <summary>
        /// PARSE XML CUSTOM CONFIGURATION FILE AND
        /// GENERATE PERFORMANCE METRICS FROM XML CONFIGURATION
        /// </summary>
        /// <param name="metricManager">METRIC MANAGER</param>
        /// <param name="configFile">XML CONFIGURATION FILE</param>
        /// <returns>PERFORMANCE METRICS GENERATED FROM XML CONFIGURATION</returns>
        public static PerformanceMetrics ParseConfig(MetricManager metricManager, string configFile = @"MetricsConfig.xml")
        {
            // Stays null when no manager is given, so the caller sees the same result as for a
            // failed parse.
            PerformanceMetrics returnMetrics = null;

            if (metricManager == null)
            {
                return returnMetrics;
            }

            string errMessage = "";

            try
            {
                XmlDocument xdoc = new XmlDocument();

                // A bare file name has no directory part, so it is resolved against the
                // application base directory rather than the working directory; for example,
                // "MetricsConfig.xml" gives an empty directory and becomes that file in
                // BaseDirectory.
                string directory = Path.GetDirectoryName(configFile);
                if (string.IsNullOrEmpty(directory))
                {
                    directory = AppDomain.CurrentDomain.BaseDirectory;
                    configFile = Path.Combine(directory, Path.GetFileName(configFile));
                }

                // A missing file raises WarningException, which the catch below turns into an
                // Errors.log entry and a null return.
                if (System.IO.Directory.Exists(directory) && System.IO.File.Exists(configFile))
                {
                    xdoc.Load(configFile);
                }
                else
                {
                    throw new System.ComponentModel.WarningException(string.Format("{0} not found in {1}", configFile, directory));
                }

                // A document without a Metrics root leaves metricsNode null, every attribute reads
                // as null, and the call ends in the catch with a null result at the latest when
                // ParseGroups returns null for the missing node.
                XmlNode metricsNode = xdoc.SelectSingleNode("Metrics");
                string nodeName = GetAttributeValue(metricsNode, "Name");
                returnMetrics = new PerformanceMetrics(nodeName);
                returnMetrics.Initialize(metricManager);

                // Host defaults to the local machine name; InitializeCategories then reads
                // metricManager.HostName back, so the category cache follows whatever host the
                // manager ends up holding.
                string hostName = GetAttributeValue(metricsNode, "Host");
                hostName = string.IsNullOrEmpty(hostName) ? Environment.MachineName : hostName;
                if (!string.IsNullOrEmpty(hostName))
                {
                    metricManager.InitializeHostName(hostName);
                }
                // Must run before ParseGroups, which rejects every category not found in this
                // cache.
                InitializeCategories(metricManager.HostName);                                        //store all available categories in perfCategories

                // A missing or non-numeric MaxInstance keeps the manager's current limit; for
                // example, "abc" fails TryParse and MaxInstances is passed back unchanged.
                string maxInstanceString = GetAttributeValue(metricsNode, "MaxInstance");
                int maxInstance;
                if (!int.TryParse(maxInstanceString, out maxInstance))
                {
                    maxInstance = metricManager.MaxInstances;
                }
                metricManager.Initialize(maxInstance);

                // Group parsing comes after the limit is set, because Instance elements without
                // MaxCount fall back to metricManager.MaxInstances.
                List<PerformanceGroup> performanceGroups = ParseGroups(metricsNode, metricManager);          // <Group > ...... </Group>

                foreach (PerformanceGroup performanceGroup in performanceGroups)
                {
                    returnMetrics.AddGroup(performanceGroup);
                }

                // The root node registers its own instance manager under its InfoGroup, after the
                // registrations each group made during ParseGroups.
                string strInfoGroup = GetAttributeValue(metricsNode, "InfoGroup");
                metricManager.Initialize(nodeName, strInfoGroup);
                metricManager.AddInstanceManager(strInfoGroup, nodeName);

                // An InfoFile that does not exist as given is retried by file name in the
                // application base directory, and the manager receives that path whether or not it
                // exists there.
                string infoFile = GetAttributeValue(metricsNode, "InfoFile");
                if (!string.IsNullOrEmpty(infoFile))
                {
                    if (!File.Exists(infoFile))
                    {
                        infoFile = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, Path.GetFileName(infoFile));
                    }
                    metricManager.InitializeInfo(infoFile);
                }

                // Each Show flag defaults to true when absent or not a valid boolean, so only an
                // explicit false (any casing accepted by bool.TryParse) hides that level.
                string strShowNode = GetAttributeValue(metricsNode, "ShowNode");
                string strShowGroups = GetAttributeValue(metricsNode, "ShowGroups");
                string strShowCategories = GetAttributeValue(metricsNode, "ShowCategories");
                string strShowInstances = GetAttributeValue(metricsNode, "ShowInstances");

                bool showNode;
                if (!bool.TryParse(strShowNode, out showNode))
                {
                    showNode = true;
                }

                bool showGroups;
                if (!bool.TryParse(strShowGroups, out showGroups))
                {
                    showGroups = true;
                }

                bool showCategories;
                if (!bool.TryParse(strShowCategories, out showCategories))
                {
                    showCategories = true;
                }

                bool showInstances;
                if (!bool.TryParse(strShowInstances, out showInstances))
                {
                    showInstances = true;
                }

                metricManager.SetDataVisibility(showNode, showGroups, showCategories, showInstances);
            }
            catch (Exception ex)
            {
                // The log text is the message, a newline, then the stack trace; WriteAllText
                // overwrites the file, so it holds only the latest failure.
                errMessage = string.Format("{1}{0}{2}", Environment.NewLine, ex.Message, ex.StackTrace);
                // A failure while writing the log is swallowed so the method still returns null
                // instead of throwing.
                try
                {
                    File.WriteAllText(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, @"Errors.log"), errMessage);
                }
                catch (Exception)
                {
                }
                return null;
            }

            return returnMetrics;
        }

        /// <summary>
        /// PARSE Group Xml Node(S)
        /// FROM XML CONFIGURATION
        /// </summary>
        /// <param name="parentNode">XML NODE</param>
        /// <param name="metricManager">METRIC MANAGER</param>
        /// <returns>LIST OF PERFORMANCE GROUPS</returns>
        private static List<PerformanceGroup> ParseGroups(XmlNode parentNode, MetricManager metricManager)
        {
            // Null input yields null, not an empty list.
            if (parentNode == null || metricManager == null)
            {
                return null;
            }

            List<PerformanceGroup> performanceGroups = new List<PerformanceGroup>();

            // Each Group element directly under parentNode becomes a PerformanceGroup, and Group
            // elements nested inside it become its sub-groups through the recursive call at the
            // end of this loop.
            XmlNodeList xmlGroups = parentNode.SelectNodes("Group");
            foreach (XmlNode groupNode in xmlGroups)
            {
                string groupType = GetAttributeValue(groupNode, "Type");
                string groupName = GetAttributeValue(groupNode, "Name");

                PerformanceGroup performanceGroup = new PerformanceGroup(groupName);
                performanceGroup.Initialize(metricManager);
                
                string strInfoGroup = GetAttributeValue(groupNode, "InfoGroup");
                // Every group registers an instance manager under its own InfoGroup attribute,
                // even when that attribute is empty.
                metricManager.AddInstanceManager(strInfoGroup, groupName);

                XmlNodeList xmlCategoryNodes = groupNode.SelectNodes("Category");
                foreach (XmlNode categoryNode in xmlCategoryNodes)
                {
                    string categoryName = GetAttributeValue(categoryNode, "Name");
                    // Categories absent from the monitored host are logged and skipped, so the
                    // group is still built from the remaining categories.
                    if (!IsExistingPerformanceCounterCategory(categoryName))
                    {
                        metricManager.LogException(ErrorCodeConstants.METRIC_CATEGORY_NOT_FOUND, string.Format("{0} not found", categoryName));
                        continue;
                    }
                    string categoryDisplayName = GetAttributeValue(categoryNode, "DisplayName");
                    // A missing HasInstances, or any value but "true" or "false", means no instances.
                    bool.TryParse(GetAttributeValue(categoryNode, "HasInstances"), out bool hasInstances);
                    string linkCategory = GetAttributeValue(categoryNode, "LinkCategory");

                    PerformanceGroupCategory category = new PerformanceGroupCategory(groupName, categoryName, categoryDisplayName, 
                        hasInstances, linkCategory);
                    category.Initialize(metricManager);
                    int maxInstance = 0;

                    string strCounterFilter = string.Empty;
                    // Instance names come from the live category at parse time; GetCategory cannot
                    // return null here because existence was checked above.
                    List<string> categoryInstanceNames = GetCategoryInstanceNames(categoryName);
                    List<string> counterInstancesNames = new List<string>();

                    // Only the last pattern Instance element's Pattern and MaxCount carry over to
                    // the counters below. Earlier ones only affect their own Set calls.
                    if (hasInstances)
                    {
                        XmlNode xmlInstances = categoryNode.SelectSingleNode("Instances");
                        XmlNodeList xmlInstanceNodes = categoryNode.SelectNodes("Instances/Instance");

                        if(xmlInstanceNodes != null)
                        {
                            foreach (XmlNode xmlInstanceNode in xmlInstanceNodes)
                            {
                                string instanceType = GetAttributeValue(xmlInstanceNode, "Type");
                                string instanceName = GetAttributeValue(xmlInstanceNode, "Name");
                                strCounterFilter = GetAttributeValue(xmlInstanceNode, "Pattern");
                                string strUseCounter = GetAttributeValue(xmlInstanceNode, "Enabled");
                                string strMaxCounter = GetAttributeValue(xmlInstanceNode, "MaxCount");

                                // Enabled defaults to true when absent; any other value except
                                // "true" in some casing disables the entry, so "yes" gives false.
                                if (string.IsNullOrEmpty(strUseCounter)) strUseCounter = true.ToString();

                                bool bUseCounter = string.Equals(strUseCounter, true.ToString(), StringComparison.OrdinalIgnoreCase); 

                                // Only the exact, case-sensitive type "Global" registers a single
                                // named counter; every other type is treated as a regex pattern
                                // over the category's current instance names.
                                if(instanceType == "Global")
                                {
                                    category.SetGlobalCounter(instanceName, bUseCounter);
                                } else
                                {
                                    // A missing MaxCount falls back to the manager's limit, and
                                    // the value stays in maxInstance for the Counter elements
                                    // below.
                                    if (!int.TryParse(strMaxCounter, out maxInstance)) maxInstance = metricManager.MaxInstances;
                                    // The list is replaced, not extended, for each pattern
                                    // element, which is why only the last pattern reaches the
                                    // counters.
                                    counterInstancesNames = FilterInstances(categoryInstanceNames, strCounterFilter);
                                    category.SetInstanceCounters(strCounterFilter, bUseCounter, maxInstance);
                                }
                            }
                        }
                    }
                    
                    // Counters are added whether or not the category has instances; without
                    // instances counterInstancesNames stays empty and maxInstance stays 0.
                    XmlNodeList xmlCounters = categoryNode.SelectNodes("Counter");
                    foreach (XmlNode xmlCounter in xmlCounters)
                    {
                        string counterName = GetAttributeValue(xmlCounter, "Name");
                        string displayName = GetAttributeValue(xmlCounter, "DisplayName");
                        // Factor may be the literal token $(Environment.ProcessorCount), a number,
                        // or anything else, which means 1; for example, "0.001" scales by a
                        // thousandth and "x" by 1. double.TryParse uses the thread culture that
                        // InitializeCategories set to en-US, so a dot is the decimal separator.
                        string factor = GetAttributeValue(xmlCounter, "Factor");
                        string counterType = GetAttributeValue(xmlCounter, "Type");
                        string strIsVolatile = GetAttributeValue(xmlCounter, "IsVolatile");
                        bool bIsVolatile;
                        if(!bool.TryParse(strIsVolatile, out bIsVolatile))
                        {
                            bIsVolatile = false;
                        }
                        string strIsRawData = GetAttributeValue(xmlCounter, "IsRawData");
                        bool bIsRawData;
                        if (!bool.TryParse(strIsRawData, out bIsRawData))
                        {
                            bIsRawData = false;
                        }

                        double dFactor = 1;
                        if(factor == "$(Environment.ProcessorCount)")
                        {
                            category.AddCounter(counterInstancesNames, counterName, displayName, counterType, Environment.ProcessorCount, bIsVolatile, bIsRawData, maxInstance);
                        } else if(double.TryParse(factor, out dFactor))
                        {
                            category.AddCounter(counterInstancesNames, counterName, displayName, counterType, dFactor, bIsVolatile, bIsRawData, maxInstance);
                        } else
                        {
                            category.AddCounter(counterInstancesNames, counterName, displayName, counterType, 1, bIsVolatile, bIsRawData, maxInstance);
                        }
                    }

                    performanceGroup.AddCategory(category);

                    counterInstancesNames.Clear();
                    categoryInstanceNames.Clear();
                }

                // Recursion stops at groups with no nested Group elements, where SelectNodes finds
                // nothing and an empty list comes back.
                List<PerformanceGroup> childGroups = ParseGroups(groupNode, metricManager);
                if (childGroups != null && childGroups.Count > 0)
                {
                    foreach (PerformanceGroup childGroup in childGroups)
                    {
                        performanceGroup.AddSubGroup(childGroup);
                    }
                }
                
                performanceGroups.Add(performanceGroup);
            }
            return performanceGroups;
        }

        /// <summary>
        /// Throws if the category is not cached, since GetCategory then returns null; ParseGroups
        /// checks existence before calling.
        /// </summary>
        public static List<string> GetCategoryInstanceNames(string categoryName)
        {
            PerformanceCounterCategory category = GetCategory(categoryName);

            return new List<string>(category.GetInstanceNames());
        }

        /// <summary>
        /// The pattern is a regular expression matched case-insensitively anywhere in each name,
        /// and a lone "*" is rewritten to ".*". For example, "w3wp" matches "w3wp#1", and a missing
        /// Pattern attribute arrives as an empty string, which matches every name.
        /// </summary>
        public static List<string> FilterInstances(List<string> instanceNames, string pattern)
        {
            if (pattern == "*")
            {
                pattern = ".*";      
            }

            return instanceNames.FindAll(p => Regex.IsMatch(p, pattern, RegexOptions.IgnoreCase));
        }

        #region Utility Methods

        /// <summary>
        /// Returns null only for a null node or attribute name, an empty string for a missing
        /// attribute, and otherwise the value after placeholder replacement; callers tell these
        /// cases apart through TryParse and IsNullOrEmpty.
        /// </summary>
        private static string GetAttributeValue(XmlNode node, string attribute)
        {
            string returnValue = null;

            if (node == null || string.IsNullOrEmpty(attribute))
            {
                return returnValue;
            }

            if (node.Attributes != null && node.Attributes[attribute] != null)
            {
                returnValue = node.Attributes[attribute].Value;
            }
            else
            {
                returnValue = string.Empty;
            }
            return GetMaskedValue(returnValue);
        }

        /// <summary>
        /// Pairs are applied in dictionary order, each to the result of the previous one, but a key
        /// is tested against the original value only. For example, with "$(Host)" mapped to "srv1",
        /// "$(Host)/data" becomes "srv1/data".
        /// </summary>
        private static string GetMaskedValue(string value)
        {
            string returnValue = value;

            if (string.IsNullOrEmpty(value))
            {
                return returnValue;
            }

            if (ReplacePatterns != null && ReplacePatterns.Count > 0)
            {
                foreach (var pair in ReplacePatterns)
                {
                    if (value.Contains(pair.Key))
                    {
                        returnValue = returnValue.Replace(pair.Key, pair.Value);
                    }
                }
            }
            return returnValue;
        }

        /// <summary>
        /// Convert Object to JSON String
        /// </summary>
        /// <param name="jsonObj">Object to convert</param>
        /// <returns>String in JSON Format</returns>
        internal static string ToJson(object jsonObj)
        {
            // Recursive serializer built from strings: dictionaries become objects, other
            // enumerables become arrays, booleans quoted upper-case text, and everything else uses
            // ToString; any exception yields an empty string.
            if (jsonObj == null)
            {
                return null;
            }

            try
            {
                // Strings must be tested before IEnumerable, which string implements, or they
                // would come out as character arrays; only leading and trailing double quotes are
                // trimmed before the single pair is added back.
                if (jsonObj is string)
                {
                    return string.Format("{1}{0}{1}", jsonObj.ToString().Trim(new char[] { '"' }), "\"");
                }
                else if (jsonObj is IDictionary)
                {
                    // Keys go through ToJson as well, so a string key is quoted and a numeric key
                    // is not; a dictionary holding a mapped to 1 yields {"a":1}.
                    string jsonPair = string.Empty;
                    IDictionary dict = jsonObj as IDictionary;
                    foreach (object key in dict.Keys)
                    {
                        //Build Key:Value pair for JSON String for each Key in IDictionary
                        jsonPair += string.Format("{0}:{1},", ToJson(key), ToJson(dict[key]));
                    }

                    // Every pair was written with a trailing comma; the last one is removed before
                    // wrapping, so "a":1,"b":2, becomes {"a":1,"b":2}.
                    if (!string.IsNullOrEmpty(jsonPair))
                    {
                        //if last character is comma(,) remove it
                        jsonPair = string.Format("{{{0}}}", jsonPair.LastIndexOf(",") == jsonPair.Length - 1 ? jsonPair.Remove(jsonPair.Length - 1, 1) : jsonPair);
                    }
                    else
                    {
                        jsonPair = "{}";
                    }
                    return jsonPair;
                }
                else if (jsonObj is IEnumerable)
                {
                    string jsonPair = string.Empty;
                    IEnumerable ienumObj = jsonObj as IEnumerable;
                    foreach (object obj in ienumObj)
                    {
                        //Build Data for JSON String for each Object in IEnumerable
                        jsonPair += string.Format("{0},", ToJson(obj));
                    }
                    // Same trailing-comma removal for arrays, so 1,2, becomes [1,2].
                    if (!string.IsNullOrEmpty(jsonPair))
                    {
                        //if last character is comma(,) remove it
                        jsonPair = string.Format("[{0}]", jsonPair.LastIndexOf(",") == jsonPair.Length - 1 ? jsonPair.Remove(jsonPair.Length - 1, 1) : jsonPair);
                    }
                    else
                    {
                        jsonPair = "[]";
                    }
                    return jsonPair;
                }
                else if (jsonObj is bool)
                {
                    // A boolean becomes quoted upper-case text, so true is written as "TRUE".
                    return string.Format("\"{0}\"", jsonObj.ToString().ToUpper());
                }
                else
                {
                    // Numbers and other values use ToString under the current thread culture, so
                    // decimal separators depend on that culture.
                    return jsonObj.ToString();
                }
            }
            catch (Exception)
            {
                // Inside a nested call this empty text is embedded in the parent's output as it
                // stands.
                return "";
            }
        }

        /// <summary>
        /// Lookup is exact and case-sensitive with the default dictionary comparer; null or empty
        /// names and any name looked up before the cache is filled give false.
        /// </summary>
        internal static bool IsExistingPerformanceCounterCategory(string categoryName)
        {
            bool bResult = false;
            if (!string.IsNullOrEmpty(categoryName))
                bResult = perfCategories.ContainsKey(categoryName);
            return bResult;
        }

        internal static PerformanceCounterCategory GetCategory(string categoryName)
        {
            PerformanceCounterCategory category = null;
            if(IsExistingPerformanceCounterCategory(categoryName))
            {
                category = perfCategories[categoryName];
            }
            return category;
        }

        /// <summary>
        /// Rebuilds the cache for the given host, or for the local machine when hostName is null.
        /// </summary>
        internal static void InitializeCategories(string hostName = null)
        {
            // The cache is emptied first, so a failed load leaves it empty rather than holding the
            // previous host's categories.
            perfCategories.Clear();
            // Sets the calling thread's culture to en-US as a side effect that persists
            // afterwards, which is what later number parsing in ParseGroups on the same thread
            // sees.
            System.Threading.Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.CreateSpecificCulture("en-US");
            // Any failure to enumerate the host's categories throws to the caller; ParseConfig
            // catches it.
            PerformanceCounterCategory[] categories = PerformanceCounterCategory.GetCategories(hostName ?? Environment.MachineName);
            foreach (PerformanceCounterCategory category in categories)
            {
                if (category != null && !string.IsNullOrEmpty(category.CategoryName))
                {
                    // Indexer assignment instead of Add, so a repeated category name keeps the
                    // last entry instead of throwing.
                    perfCategories[category.CategoryName] = category;
                }
            }
        }

        /// <summary>
        /// Returns a new dictionary only when both inputs are non-null; otherwise it returns the
        /// original if that is a Dictionary&lt;string, object&gt;, else null. For shared keys, a
        /// null new value keeps the old one, while a null old value or a changed type takes the new
        /// one. Nested dictionaries merge recursively, enumerables are unioned and other values are
        /// overwritten. For example, {a:1,b:[1,2]} merged with {b:[2,3],c:null} gives
        /// {a:1,b:[1,2,3],c:null}.
        /// </summary>
        internal static Dictionary<string, object> MergeDictionaries(IDictionary<string, object> originalDictionary, IDictionary<string, object> newDictionary)
        {
            Dictionary<string, object> resultDictionary = originalDictionary as Dictionary<string, object>;
            if (originalDictionary != null && newDictionary != null)
            {
                resultDictionary = new Dictionary<string, object>(originalDictionary);
                foreach (string key in newDictionary.Keys)
                {
                    if (resultDictionary.ContainsKey(key))
                    {
                        object keyValue = newDictionary[key];
                        if (keyValue == null)
                        {
                            continue;
                        }
                        if (resultDictionary[key] == null)
                        {
                            resultDictionary[key] = keyValue;
                        }
                        else if (keyValue.GetType() != resultDictionary[key].GetType())
                        {
                            resultDictionary[key] = newDictionary[key];
                        }
                        else if (keyValue is string)
                        {
                            resultDictionary[key] = keyValue;
                        }
                        else if (keyValue is IDictionary<string, object>)
                        {
                            resultDictionary[key] = MergeDictionaries(resultDictionary[key] as IDictionary<string, object>, keyValue as IDictionary<string, object>);
                        }
                        else if (keyValue is IEnumerable)
                        {
                            IEnumerable origKeyValue = resultDictionary[key] as IEnumerable;
                            IEnumerable newKeyValue = keyValue as IEnumerable;
                            resultDictionary[key] = MergeEnumerables(origKeyValue, newKeyValue);
                        }
                        else
                        {
                            resultDictionary[key] = keyValue;
                        }
                    }
                    else
                    {
                        resultDictionary[key] = newDictionary[key];
                    }
                }
            }
            return resultDictionary;
        }

        /// <summary>
        /// All original items are kept, duplicates included, then each new item not already present
        /// by Equals is appended; the result is always an ArrayList, whatever the input types.
        /// </summary>
        private static IEnumerable MergeEnumerables(IEnumerable origKeyValue, IEnumerable newKeyValue)
        {
            ArrayList resultList = new ArrayList();
            foreach (object item in origKeyValue)
            {
                resultList.Add(item);
            }
            foreach (object item in newKeyValue)
            {
                if (!resultList.Contains(item))
                {
                    resultList.Add(item);
                }
            }
            return resultList;
        }
        #endregion
    }
}
