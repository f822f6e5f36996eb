/*
 * Monitors Windows backup with a PowerShell script and the state of related Windows services, and
 * writes one JSON record per poll. The constructor moves any winbackup.conf found in the agent
 * install directory into the monitor's bin\Appbin folder and reads the ISAGENTINSTALLEDSTART flag
 * from it. Init loads VERSION and the last JSON number and must return true before CollectData
 * runs. Each poll passes the flag to the script and sends the script's full output only when it
 * differs from the last full send; otherwise it sends only the DISKS part. It then adds service
 * status and writes the record. After the first full send, the flag is saved as FALSE through
 * SetConfig.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Management;
using System.Diagnostics;
using System.ServiceProcess;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using JSONAdaptor;
using GalreTix.Utils;



namespace GalreTix.Apps
{
    /// <summary>
    /// Keeps state between polls: prevDCVal for change detection and isAgentInstalledStart, which
    /// mirrors the value in the config file.
    /// </summary>
    internal class WinBackup :APPInterfaces.IAPPMonitor
    {
        public String monitorType { get; set; }
        public int AppPollInterval { get; set; }
        public DateTime lastAppDCTime { get; set; }
        private App winBackupApp = null;
        private string lastCreatedJSONNum;
        private String version;
        private string prevVersionTime;
        private string configFile;
        /// <summary>
        /// The last script output sent in full, compared case-insensitively with each new output.
        /// It is null until the first full send and is held only in memory, so after a restart the
        /// first output is always sent in full.
        /// </summary>
        private string prevDCVal;
        /// <summary>
        /// The flag string given to the script. It is FALSE when the config file has no value, and
        /// it is set to FALSE after the first full send.
        /// </summary>
        private string isAgentInstalledStart = null;
        private const String ISAGENTINSTALLEDSTART = "ISAGENTINSTALLEDSTART";
        
        public WinBackup()
        {
            prevDCVal = null;
            configFile = Global.monDir + "bin\\Appbin\\winbackup.conf";
            
            string inputFile = Global.agentInstallDir + "winbackup.conf";
            if (File.Exists(inputFile))
            {
                Global.log.PrintText("WinBackup :: going to replace winbackup.conf file.....", (int)PrintLog.Debug);
                // Overwrites any existing config and then deletes the source, so a dropped file is
                // applied once.
                File.Copy(inputFile, configFile, true);
                File.Delete(inputFile);
            }

            // Depends on configFile being set above. A missing file, a missing key or a parse
            // error gives null, which is then replaced by FALSE.
            isAgentInstalledStart = GetFromConfig(ISAGENTINSTALLEDSTART);
            if (string.IsNullOrEmpty(isAgentInstalledStart))
            {
                //in case of first fresh startup it will remain null
                isAgentInstalledStart = "FALSE";
            }
        }

        public bool Init()
        {
            Global.log.PrintText("Init WinBackup....", (int)PrintLog.Debug);
            winBackupApp = new App();
            lastCreatedJSONNum = DataCollection.GetJSONElementKey("WINBACKUP", "WINBACKUP", "LastCreatedJSONNum");
            // Only VERSION decides whether Init succeeds; an empty LastCreatedJSONNum is passed to
            // Initialise as it is. VERSION also selects the service list in AddServicesData.
            version = DataCollection.GetJSONElementKey("WINBACKUP", "WINBACKUP", "VERSION");
            if (!string.IsNullOrEmpty(version))
            {
                winBackupApp.Initialise("WINBACKUP", lastCreatedJSONNum, null, null, null);
            }
            else
            {
                Global.log.PrintText("Print - returning false", (int)PrintLog.Debug);
                return false;
            }
            return true;
        }

        public void CollectData()
        {
            try
            {
                string updateJson = null;
                string data = string.Empty;
                string stdError = string.Empty;

                Dictionary<string, object> finalDic = new Dictionary<string, object>();
                Global.log.PrintText("WINBACKUP - Print - inside Collect data", (int)PrintLog.Debug);
                string appActivated = DataCollection.GetJSONElementKey("WINBACKUP", "WINBACKUP", "MONITORACTIVATED");
                // The interval is read again on every poll rather than fixed at Init.
                AppPollInterval = Util.GetPollInterval("WINBACKUP", "WINBACKUP");
                // A null MONITORACTIVATED throws on Equals; the outer catch logs it and nothing is
                // written.
                if (appActivated.Equals(AgentConstants.TRUE))
                {
                    // The argument is the quoted flag followed by the timeout; for example, a
                    // timeout of 60 gives "FALSE" 60.
                    String scriptArgument = "\"" + isAgentInstalledStart + "\" " + Global.scriptTimeout;
                    data = Script.ScriptUtil.ExecuteScript(Global.scriptDir + "GetWindowsBackup.ps1", scriptArgument, null, ref stdError);
                    // Script stderr does not stop the poll. It is recorded in DCErrors under the
                    // script name, and a failure to record it is only logged.
                    if (!string.IsNullOrEmpty(stdError))
                    {
                        Global.log.PrintText("WINBACKUP :: UpdateData :: error - " + stdError, (int)PrintLog.Debug);
                        try
                        {
                            winBackupApp.DCErrors.Add("GetWindowsBackup.ps1", stdError);
                        }
                        catch (Exception ex)
                        {
                            Global.log.PrintText("WINBACKUP CollectData :: DcError :: Exception - " + ex.Message, (int)PrintLog.Debug);
                        }
                    }

                    // Empty output skips the merge, but a record with service status is still
                    // written.
                    if ( !string.IsNullOrEmpty(data))
                    {
                        Global.log.PrintText("Print :: Data - " + data, (int)PrintLog.Info);
                        
                        Dictionary<string, object> dataDic = Util.JSONStringToDictionary(data);

                        // A full send happens when skipDC is off and the output is new or changed.
                        // For example, identical output on two polls makes the second poll send
                        // only DISKS plus the service status.
                        if (!Global.skipDC && (string.IsNullOrEmpty(prevDCVal) || !string.Equals(prevDCVal, data, StringComparison.OrdinalIgnoreCase)))
                        {
                            prevDCVal = data;
                            Global.log.PrintText("WINBACKUP :: UpdateData :: change in metric values - going to send complete data", (int)PrintLog.Debug);
                            finalDic = Util.MergeDictionaries(finalDic,dataDic);
                            // The flag is set to FALSE in memory and in the config file only after
                            // a full send, so the script keeps receiving TRUE until data has
                            // actually been sent.
                            if (isAgentInstalledStart.Equals(AgentConstants.TRUE))
                            {
                                isAgentInstalledStart = AgentConstants.FALSE;
                                SetConfig(ISAGENTINSTALLEDSTART, AgentConstants.FALSE);
                            }
                        }
                        else
                        {
                            // The unchanged path needs DISKS to be a dictionary. Without it, Count
                            // throws, the outer catch handles it, and no record is written for
                            // this poll.
                            Dictionary<string, object> diskData = dataDic["DISKS"] as Dictionary<string, object>;
                            if (diskData.Count > 0)
                            {
                                finalDic.Add("DISKS", diskData);
                            }
                        }
                    }

                    AddServicesData(ref finalDic);

                    // ID mapping uses a file named after the App with the suffix _ID.info,
                    // together with the MONKEY value.
                    Util.MapIds(winBackupApp.name + "_ID.info", finalDic, DataCollection.GetJSONElementKey("WINBACKUP", "WINBACKUP", "MONKEY"), true);

                    finalDic.Add("DCError", winBackupApp.DCErrors);

                    updateJson = JSONFormatter.Instance.ToJSON(finalDic);
                    Global.log.PrintText("Print - updated json - " + updateJson, (int)PrintLog.Info);
                    winBackupApp.WriteFile(updateJson, false);
                    Global.log.PrintText("CollectData :: write data over", (int)PrintLog.Debug);

                    // Errors are cleared only after a successful write, so errors from a poll that
                    // threw stay in the next record.
                    winBackupApp.ClearDCErrors();
                }
                else
                {
                    Global.log.PrintText("CollectData :: Monitor Activated is " + appActivated, (int)PrintLog.Debug);
                }
            }
            catch (Exception ex)
            {
                Global.log.PrintText("CollectData :: Exception - " + ex.Message, (int)PrintLog.Debug);
            }
        }
        public void UpdateAppConfig()
        {
            Global.log.PrintText("UpdateAppConfig ...... WINBACKUP", (int)PrintLog.Debug);
        }

        /// <summary>
        /// Maps service names to output keys: SDRSVC to ST and VSS to VSSSt for windowsBackup, and
        /// only VSS for windowsServerBackup. It merges their status and an EC into dataDic. It
        /// returns 0 when ST is 0, and 1 otherwise, including after an exception.
        /// </summary>
        private int AddServicesData(ref Dictionary<string, object> dataDic)
        {
            int existFlag = 1;
            try
            {
                Dictionary<string, object> serviceStDic = new Dictionary<string, object>();
                Dictionary<string, string> servicesList = null;

                // Any other VERSION value leaves servicesList null when it is passed to
                // GetServicesStatus.
                if (version.Equals("windowsBackup"))
                {
                    servicesList = new Dictionary<string, string>
                        {                        
                            {"SDRSVC", "ST"},
                            {"VSS", "VSSSt"}
                        };

                }
                else if(version.Equals("windowsServerBackup"))
                {
                    servicesList = new Dictionary<string, string>
                        {
                            {"VSS", "VSSSt"}
                        };
                }
                Util.GetServicesStatus(servicesList, serviceStDic);

                Global.log.PrintText("AddServicesData :: serviceStDic - " + serviceStDic.Count, (int)PrintLog.Debug);
                // Only ST, which the windowsBackup list maps from SDRSVC, decides the error code;
                // a down VSSSt alone does not set 10080.
                if (serviceStDic.ContainsKey(AgentConstants.ST) && Convert.ToInt32(serviceStDic[AgentConstants.ST]) == 0)
                {
                    existFlag = 0;
                    serviceStDic.Add(AgentConstants.EC, "10080");
                }
                else
                {
                    serviceStDic.Add(AgentConstants.EC, AgentConstants.HYPHEN);
                }
                
                // The merged dictionary replaces the caller's dictionary through ref.
                dataDic = Util.MergeDictionaries(dataDic, serviceStDic);

            }
            catch (Exception ex)
            {
                Global.log.PrintText("AddServicesData ::  Exception - " + ex.Message, (int)PrintLog.Debug);
            }
            return existFlag;
        }

        /// <summary>
        /// Parses configFile as a JSON object and returns the value for key as a string. It returns
        /// null for an empty key, a missing file, content that is not an object, an absent key or
        /// any exception.
        /// </summary>
        private string GetFromConfig(String key)
        {
            string returnVal = null;
            try
            {
                if (string.IsNullOrEmpty(key))
                {
                    Global.log.PrintText("Winbackup :: GetFromConfig :: key is null!!!", (int)PrintLog.Debug);
                    return returnVal;
                }
                if (File.Exists(configFile))
                {
                    string javaConfContents = File.ReadAllText(configFile);
                    Global.log.PrintText("Winbackup :: GetFromConfig :: " + javaConfContents, (int)PrintLog.Debug);
                    Hashtable javaConfHash = JSONFormatter.Instance.ToObject(javaConfContents) as Hashtable;
                    if (javaConfHash != null)
                    {
                        if (javaConfHash.Contains(key))
                        {                                                        
                            returnVal = javaConfHash[key].ToString();
                            Global.log.PrintText("Winbackup :: GetFromConfig :: " + key + "- " + returnVal, (int)PrintLog.Debug);                                                        
                        }
                        else
                        {
                            Global.log.PrintText("Winbackup :: GetFromConfig :: key not present", (int)PrintLog.Debug);
                        }
                    }
                    else
                    {
                        Global.log.PrintText("Winbackup :: GetFromConfig :: hash is null", (int)PrintLog.Debug);
                    }
                }
                else
                {
                    Global.log.PrintText("config file - " + configFile + "not present!!!", (int)PrintLog.Debug);
                }
            }
            catch (Exception ex)
            {
                Global.log.PrintText("Winbackup :: GetFromConfig :: Exception ->" + ex.Message, (int)PrintLog.Debug);
            }
            return returnVal;
        }

        /// <summary>
        /// Changes one key in the existing JSON config and rewrites the file. It does nothing when
        /// either argument is empty, the file is missing or the content is not a JSON object, so it
        /// never creates the file.
        /// </summary>
        private void SetConfig(String key, String val)
        {
            string javaConfContents = null;
            try
            {
                if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(val))
                {
                    Global.log.PrintText("winbackup :: SetConfig :: key or val is empty!", (int)PrintLog.Debug);
                    return;
                }
                Hashtable javaConfHash = null;
                if (File.Exists(configFile))
                {
                    string receivedData = File.ReadAllText(configFile);
                    Global.log.PrintText("winbackup :: SetConfig :: " + receivedData, (int)PrintLog.Debug);
                    javaConfHash = JSONFormatter.Instance.ToObject(receivedData) as Hashtable;
                    if (javaConfHash != null)
                    {
                        javaConfHash[key] = val;
                        javaConfContents = JSONFormatter.Instance.ToJSON(javaConfHash);
                        if (!string.IsNullOrEmpty(javaConfContents))
                        {
                            Global.log.PrintText("winbackup :: SetConfig :: going to write - " + javaConfContents, (int)PrintLog.Debug);
                            // WriteAllText replaces the whole file with the re-serialised table,
                            // which also drops any formatting the file had.
                            File.WriteAllText(configFile, javaConfContents);
                        }
                        
                    }
                }
            }
            catch (Exception ex)
            {
                Global.log.PrintText("winbackup :: SetConfig :: Exception ->" + ex.Message, (int)PrintLog.Debug);
            }
        }

        /// <summary>
        /// Takes the last entry of VERSIONS (index 2 when there are three) and stores its BaT in
        /// prevVersionTime. prevVersionTime is unchanged when VERSIONS is empty, missing or
        /// malformed, or when BaT is empty or NA.
        /// </summary>
        private void GetLatestVersionTime(Dictionary<string, object> json)
        {
            if (json == null)
            {
                Global.log.PrintText("GetLatestVersionTime :: json is null", (int)PrintLog.Debug);
                return;
            }
            string latestVersionTime = "NA";
            try
            {
                ArrayList versions = json["VERSIONS"] as ArrayList;
                Global.log.PrintText("GetLatestVersionTime :: count - " + versions.Count, (int)PrintLog.Debug);
                if (versions.Count > 0)
                {
                    Hashtable versionInfo = versions[(versions.Count - 1)] as Hashtable;
                    Global.log.PrintText("GetLatestVersionTime :: " + versionInfo.ToString(), (int)PrintLog.Debug);
                    latestVersionTime = versionInfo["BaT"].ToString();
                    Global.log.PrintText(latestVersionTime, (int)PrintLog.Debug);
                }
            }
            catch (Exception ex)
            {
                Global.log.PrintText("GetLatestVersionTime :: Exception ->" + ex.Message, (int)PrintLog.Debug);
            }
            if (!string.IsNullOrEmpty(latestVersionTime) && latestVersionTime!="NA")
            {
                Global.log.PrintText("GetLatestVersionTime :: latestVersionTime - " + latestVersionTime, (int)PrintLog.Debug);
                prevVersionTime = latestVersionTime;
            }            
        }
    }
}
