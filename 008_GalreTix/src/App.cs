using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using JSONAdaptor;
using PerfMonitor.Model;

namespace GalreTix
{
    /// <summary>
    /// One monitored element's data files: each WriteFile writes "&lt;name&gt;_&lt;fileCount&gt;.txt"
    /// (UTF-16) into the output folder and counts fileCount on from the app details file's
    /// LastCreatedJSONNum.
    /// </summary>
    internal class App
    {
        internal string name;
        internal string AppName;
        internal string instanceName;
        internal string repName;
        internal bool skipDC;
        internal int fileCount;
        internal long lastConfRunTime;
        internal string outputDir;
        internal Dictionary<string, object> DCErrors = new Dictionary<string, object>();
        /// <summary>
        /// The PerformanceMonitorService settings for the metrics file beside the program; null
        /// when Initialise got no metrics file.
        /// </summary>
        internal PerfMonServiceConfig config;

        internal void Initialise(string name, string lastCreatedJSONNum, string metricsXml, Dictionary<string, string> replacePatterns, string outputDir = null)
        {
            this.name = name;
            int.TryParse(lastCreatedJSONNum, out fileCount);
            if (!string.IsNullOrEmpty(metricsXml))
            {
                config = new PerfMonServiceConfig(Global.appExecutableDirectory + metricsXml, replacePatterns);
            }
            this.outputDir = outputDir ?? Global.filePath;
            if (!Directory.Exists(this.outputDir))
            {
                Directory.CreateDirectory(this.outputDir);
            }
        }

        /// <summary>
        /// Writes one data file; a one-time file is marked "_ONETIME_" in its name. With QA
        /// automation on, a copy goes to Global.qaDir.
        /// </summary>
        internal void WriteFile(string json, bool oneTime = false)
        {
            try
            {
                if (string.IsNullOrEmpty(json))
                {
                    Global.log.PrintText("App :: WriteFile :: " + name + " :: json is empty", Global.NORMAL_LEVEL);
                    return;
                }
                fileCount++;
                string fileName = name + (oneTime ? "_ONETIME_" : "_") + fileCount + ".txt";
                File.WriteAllText(outputDir + fileName, json, new UnicodeEncoding(false, false));
                Global.log.PrintText("App :: WriteFile :: written " + outputDir + fileName, Global.NORMAL_LEVEL);
                if (Global.qaAutomationEnabled)
                {
                    Directory.CreateDirectory(Global.qaDir);
                    File.Copy(outputDir + fileName, Global.qaDir + fileName, true);
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("App :: WriteFile :: " + name + " :: Exception - " + e.Message, Global.NORMAL_LEVEL);
            }
        }

        internal void ClearDCErrors()
        {
            DCErrors.Clear();
        }

        /// <summary>
        /// Writes the data as one file, or, when its JSON is larger than Global.maxDBDCFileSize,
        /// as several files that each hold the other keys and a share of the children under key.
        /// </summary>
        internal void SplitDataBasedOnSize(Dictionary<string, object> data, string key)
        {
            string json = JSONFormatter.Instance.ToJSON(data);
            Dictionary<string, object> children = data.ContainsKey(key) ? data[key] as Dictionary<string, object> : null;
            if (json.Length <= Global.maxDBDCFileSize || children == null || children.Count < 2)
            {
                WriteFile(json, false);
                return;
            }
            int parts = (int)Math.Ceiling(json.Length / (double)Global.maxDBDCFileSize);
            int perPart = (int)Math.Ceiling(children.Count / (double)parts);
            Dictionary<string, object> part = new Dictionary<string, object>();
            foreach (KeyValuePair<string, object> child in children)
            {
                part.Add(child.Key, child.Value);
                if (part.Count == perPart)
                {
                    WritePart(data, key, part);
                    part = new Dictionary<string, object>();
                }
            }
            if (part.Count > 0)
            {
                WritePart(data, key, part);
            }
        }

        private void WritePart(Dictionary<string, object> data, string key, Dictionary<string, object> part)
        {
            Dictionary<string, object> partData = new Dictionary<string, object>(data);
            partData[key] = part;
            WriteFile(JSONFormatter.Instance.ToJSON(partData), false);
        }
    }
}
