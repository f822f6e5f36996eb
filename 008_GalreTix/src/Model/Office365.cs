/*
 * Monitors an Office 365 tenant by running PowerShell scripts with the stored credentials and
 * turning their output into JSON records that App writes out. Init loads the credentials and calls
 * DiscoverOffice365, which connects, may write a discovery record, resolves the SharePoint admin
 * URL and starts a background thread for a first report. Each CollectData cycle waits for that
 * thread, then runs the status, domain, site and licence scripts and writes one merged record,
 * adding report output once a day in a short window after midnight. Report text is flattened by
 * MakeIPJsonHash and shaped by an XML config through ReadXmlandParse, ParseGroup, ParseCategory
 * and the Counters methods, which hand partial results to each other through shared fields such as
 * groupHash and counterNameHash. Script errors gather in app.DCErrors during a cycle and are
 * cleared at its end.
 */
using System;
using System.Diagnostics;
using System.Management;
using System.Text.RegularExpressions;
using System.Text;
using System.IO;
using System.Xml;
using System.Threading;
using System.Threading.Tasks;
using System.Collections;
using System.Collections.Generic;
using GalreTix.Utils;

namespace GalreTix.Model
{
    /// <summary>
    /// One instance holds one Process object, scriptProcess, which the connection, URL, status,
    /// domain, site and licence scripts reuse one after another by resetting StartInfo before each
    /// Start. Because of this, those calls must not run at the same time on one instance.
    /// </summary>
    class Office365 : APPInterfaces.IAPPMonitor
    {
        /// <summary>
        /// The bare script names serve as keys in app.DCErrors, so each script reports at most one
        /// entry under its own name.
        /// </summary>
        internal const String connectScriptName = "s247office365connect.ps1";
        internal const String urlScriptName = "s247office365SPOurl.ps1";
        internal const String reportScriptName = "s247office365reports.ps1";
        internal const String msolScriptName = "s247office365msolreports.ps1";
        internal const String spoScriptName = "s247office365SPOreports.ps1";
        internal const String statusScriptName = "s247office365APIstatus.ps1";
        internal const String licenceScriptName = "s247office365Licencereports.ps1";
        /// <summary>
        /// Each command uses the PowerShell call operator with the path in single quotes, so a
        /// scriptDir containing spaces still resolves to one script path.
        /// </summary>
        private static String connectScript="&'"+Global.scriptDir+"s247office365connect.ps1'";
        private static String urlScript = "&'" + Global.scriptDir + "s247office365SPOurl.ps1'";
        private static String reportScript = "&'"+Global.scriptDir+"s247office365reports.ps1'";
        private static String msolScript = "&'" + Global.scriptDir + "s247office365msolreports.ps1'";
        private static String spoScript = "&'" + Global.scriptDir + "s247office365SPOreports.ps1'";
        private static String statusScript = "&'" + Global.scriptDir + "s247office365APIstatus.ps1'";
        private static String licenceScript = "&'" + Global.scriptDir + "s247office365Licencereports.ps1'";
        /// <summary>
        /// Static, so it is shared by every instance; CollectData sets it to the current formatted
        /// time on each active cycle.
        /// </summary>
        private static String prevExeTime = null;
        /// <summary>
        /// Reused for each synchronous script call; StopOffice365 kills whatever process it holds
        /// at that moment.
        /// </summary>
        private Process scriptProcess;
        /// <summary>
        /// Runs RunAndWriteReport; CollectData joins it before starting, so a report and a
        /// collection cycle never touch app at the same time.
        /// </summary>
        private Thread reportThread;
        /// <summary>
        /// Flattened report data from MakeIPJsonHash, keyed by report field name with whitespace
        /// removed; ParseCategory reads its In and as entries from here.
        /// </summary>
        private Hashtable convertHash;
        /// <summary>
        /// File name taken from the config root's InfoFile attribute, resolved against the
        /// executable directory.
        /// </summary>
        private String infofile;
        /// <summary>
        /// Working table shared by ParseGroup, ParseCategory and the Counters methods; each writes
        /// its results here, and nested group parsing replaces it.
        /// </summary>
        private Hashtable groupHash;
        private String categoryIn;
        private String categoryas;
        /// <summary>
        /// Maps each counter Name to its DisplayName for the category currently being parsed;
        /// rebuilt by ParseCategory for every category.
        /// </summary>
        private Hashtable counterNameHash;
        /// <summary>
        /// Scratch table for a single type's counters, rebuilt for each type before it is added to
        /// groupHash.
        /// </summary>
        private Hashtable instanceHash;

        /// <summary>
        /// The output record for the current operation; ReadXmlandParse, SendErrorStatus and
        /// DiscoverOffice365 each replace it with a fresh table.
        /// </summary>
        private Hashtable jsonHash;
        /// <summary>
        /// Contents of the info file, giving per-group extras and optionally a mid value that
        /// overrides the configured MONKEY key.
        /// </summary>
        private Hashtable infoHash;
        private App app;
        /// <summary>
        /// Status flag copied into the report's ST field; ReadXmlandParse sets it to 1 once the
        /// config loads.
        /// </summary>
        private int st=0;
        /// <summary>
        /// File counter saved by UpdateAppConfig and read back by Init to pass to app.Initialise.
        /// </summary>
        private String lastCreatedJSONNum;
        /// <summary>
        /// Set by CreateConnection from the registry flag; when true DiscoverOffice365 writes a
        /// discovery record, and ReadXmlandParse resets it.
        /// </summary>
        private bool isDiscoverd = false;
        private String userName;
        /// <summary>
        /// Holds the value produced in Init, which every script receives as its password argument.
        /// </summary>
        private String password;
        /// <summary>
        /// Admin URL from GetSharepointUrl, appended as the last argument of the site script.
        /// </summary>
        private String spourl;
        public String monitorType { get; set; }
        /***************************************************
         * Method to Create app and overwrite conf file details
         * reads the credentials and discovers Office365
         * *************************************************/
        public bool Init()
        {
            // A new App is built on every Init, so errors and file state from an earlier Init are
            // not carried over.
            app = new App();
            // An empty or missing counter skips app.Initialise, and the app name then stays unset
            // until set elsewhere.
            lastCreatedJSONNum = DataCollection.GetJSONElementKey("OFFICE365", "OFFICE365", "LastCreatedJSONNum");
            scriptProcess = new Process();


            if (!String.IsNullOrEmpty(lastCreatedJSONNum))
            {
                try
                {
                    // A failure here is only logged; Init still goes on to read credentials and
                    // discover.
                    app.Initialise("OFFICE365", lastCreatedJSONNum, null, null, null);
                    app.AppName = "OFFICE365";
                    Global.log.PrintText("GetMonitorDetails  :: OFFICE365 found", Global.NORMAL_LEVEL);
                }
                catch (Exception e)
                {
                    Global.log.PrintText("Office365  GetMonitorDetails Storing Data.... :: " + e.ToString(), Global.NORMAL_LEVEL);
                }
            }
            userName = DataCollection.GetJSONElementKey("OFFICE365", "OFFICE365", "USERNAME");
            // The stored PASS value is DES-decrypted in ECB mode and the result passed through
            // Base64.Base64Encode; the scripts get that encoded form, not the stored value.
            password = Base64.Base64Encode(DES.DecryptECB(DataCollection.GetJSONElementKey("OFFICE365", "OFFICE365", "PASS"),"DES_KEY_PLACEHOLDER")); 
           
            // The result of Init is whether the connection script succeeded, as returned through
            // DiscoverOffice365.
            return DiscoverOffice365();
        }

        /* Quotes a value as a single PowerShell string literal */
        private static String QuoteArgument(String value)
        {
            if (value == null)
            {
                return "''";
            }
            // Single quotes are doubled for a PowerShell literal, and double quotes are
            // backslash-escaped because the whole command is later wrapped in double quotes for
            // Powershell.exe. Example: O'Ne"il becomes 'O''Ne\"il'.
            return "'" + value.Replace("'", "''").Replace("\"", "\\\"") + "'";
        }

        /*****************************************
         * creates connection between Office365 and local machine via powershell script
         * 
         * *************************************/
        public bool CreateConnection()
        {
            try
            {
                // Only the exact text TRUE activates the method; a missing key makes Equals throw,
                // which the catch logs, and the method returns false.
                String monitorActivate = DataCollection.GetJSONElementKey("OFFICE365", "OFFICE365", "MONITORACTIVATED");
                if (monitorActivate.Equals("TRUE"))
                {
                    Global.log.PrintText("Waiting for office 365 connection.........", Global.NORMAL_LEVEL);
                      // Named parameters are used, with both values quoted so characters in the
                      // user name or password cannot split the command.
                      String cmdArgs = connectScript + " -userName "+QuoteArgument(userName)+" -password "+QuoteArgument(password);
                      scriptProcess.StartInfo.FileName = "Powershell.exe";
                      // The command is wrapped in one pair of double quotes so Powershell.exe
                      // receives it as a single argument.
                      scriptProcess.StartInfo.Arguments = "\"" + cmdArgs + "\"";
                      scriptProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                      scriptProcess.StartInfo.CreateNoWindow = true;
                      scriptProcess.StartInfo.UseShellExecute = false;
                      scriptProcess.StartInfo.RedirectStandardError = true;
                      scriptProcess.StartInfo.RedirectStandardOutput = true;
                      scriptProcess.Start();
                      // Standard error is drained asynchronously while standard output is read to
                      // the end, so neither pipe can fill up and block the script.
                      Task<String> errRead = scriptProcess.StandardError.ReadToEndAsync();
                      // The logged command masks the password with asterisks; only the user name
                      // appears in the log.
                      Global.log.PrintText(connectScript + " -userName " + QuoteArgument(userName) + " -password ********", Global.NORMAL_LEVEL);
                      String opdata = scriptProcess.StandardOutput.ReadToEnd();
                      // The script signals a timeout by printing exactly Timeout; any extra text,
                      // such as a trailing newline, makes this test fail.
                      if (opdata.Equals("Timeout"))
                      {
                          Global.log.PrintText("office 365 connection timeout", Global.NORMAL_LEVEL);
                          scriptProcess.StandardOutput.Close();
                          this.scriptProcess.StandardOutput.Dispose();
                          scriptProcess.Close();
                          // Recording the timeout under the script name lets the next data record
                          // carry it in DCError.
                          app.DCErrors.Add(connectScriptName, "office 365 connection script timeout");
                          return false;
                      }
                      // Any output at all is treated as a successful connection in the log,
                      // whatever it says.
                      if (opdata.Length > 0) 
                      {
                        Global.log.PrintText("office 365 connected ", Global.NORMAL_LEVEL);
                      }
                     
                      // Waiting on the error task is safe here because standard output has already
                      // reached its end and the process has closed its pipes.
                      String errData = errRead.Result;
                      if (errData.Length >0)
                      {
                          Global.log.PrintText("office 365 connection error " + errData, Global.NORMAL_LEVEL);
                          app.DCErrors.Add(connectScriptName, errData);
                          // Credential failures send status code 10001 at once, in addition to the
                          // DCErrors entry.
                          if (errData.Contains("The user name or password is incorrect") || errData.Contains("Bad username or password"))
                          {
                              SendErrorStatus("10001");
                          }
                      }
                      // Both redirected streams are closed and the Process released so the same
                      // object can be started again by the next script.
                      scriptProcess.StandardOutput.Close();
                      this.scriptProcess.StandardOutput.Dispose();
                      scriptProcess.StandardError.Close();
                      this.scriptProcess.StandardError.Dispose();
                      scriptProcess.Close();
                      // A script that prints nothing on either stream sends code 10008 and the
                      // method returns false.
                      if (errData.Length == 0 && opdata.Length == 0)
                      {
                          SendErrorStatus("10008");
                      }
                      else if (errData.Length == 0 && opdata.Length > 0)
                      {
                          // Success: the registry value IsOffice365added decides discovery, so
                          // isDiscoverd is true only when it reads exactly ADD.
                          if (Util.ReadReg(Global.regKeyName, "IsOffice365added", false).Equals("ADD"))
                          {
                              isDiscoverd = true;
                          }else
                          {
                              isDiscoverd = false;
                          }
                          // This is the only path that returns true; every other outcome,
                          // including exceptions, falls through to false.
                          return true;
                      }
                      else if (errData.Contains("because the execution of scripts is disable")|| errData.Contains("because running scripts is disabled on this system"))
                      {
                          // When scripts are blocked by the execution policy, code 10007 is sent
                          // after the error text is recorded.
                          app.DCErrors.Add(connectScriptName, "running scripts is disabled on this system");
                          SendErrorStatus("10007");
                      }
                }
            }
            catch (Exception e)
            {
                // A PowerShell Session validation error surfacing as an exception is treated as a
                // credential failure and sends code 10001.
                if (e.ToString().Contains("Cannot validate argument on parameter 'Session'"))
                {
                    app.DCErrors.Add(connectScriptName, "Cannot validate argument on parameter 'Session'");
                    SendErrorStatus("10001");
                }
                Global.log.PrintText("Office365 CreateConnection Exception " + e.ToString(), Global.NORMAL_LEVEL);
            }
            return false;
        }
        /*****************************************
         * gets the SharePoint admin url, via powershell script
         * or from the user name
         * *************************************/
        public String GetSharepointUrl()
        {
            // Stays null when the monitor is inactive or an exception occurs, which the site
            // script then receives as an empty argument.
            String sharepointUrl = null;
            try
            {
                String monitorActivate = DataCollection.GetJSONElementKey("OFFICE365", "OFFICE365", "MONITORACTIVATED");
                if (monitorActivate.Equals("TRUE"))
                {
                    Global.log.PrintText("office 365 GetSharepointUrl started.........", Global.NORMAL_LEVEL);
                    // A custom-domain user name cannot yield the tenant name, so the URL script
                    // asks the service instead.
                    if (!userName.Contains("onmicrosoft.com"))
                    {
                        Global.log.PrintText("office 365 GetSharepointUrl by script.........", Global.NORMAL_LEVEL);
                        String cmdArgs = urlScript + " -userName " + QuoteArgument(userName) + " -password " + QuoteArgument(password);
                        scriptProcess.StartInfo.FileName = "Powershell.exe";
                        scriptProcess.StartInfo.Arguments = "\"" + cmdArgs + "\"";
                        scriptProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                        scriptProcess.StartInfo.CreateNoWindow = true;
                        scriptProcess.StartInfo.UseShellExecute = false;
                        scriptProcess.StartInfo.RedirectStandardError = true;
                        scriptProcess.StartInfo.RedirectStandardOutput = true;
                        scriptProcess.Start();
                        Task<String> errRead = scriptProcess.StandardError.ReadToEndAsync();
                        // The URL is the script's whole standard output, taken as is.
                        sharepointUrl = scriptProcess.StandardOutput.ReadToEnd();
                        // On a timeout or empty output the value is still returned, so callers get
                        // either the text Timeout or an empty string.
                        if (sharepointUrl.Equals("Timeout") || sharepointUrl.Length == 0)
                        {
                            Global.log.PrintText("office 365 GetSharepointUrl unable to get " + sharepointUrl, Global.NORMAL_LEVEL);
                            scriptProcess.StandardOutput.Close();
                            this.scriptProcess.StandardOutput.Dispose();
                            scriptProcess.Close();
                        }
                        else
                        {
                            String errData = errRead.Result;
                            if (errData.Length > 0)
                            {
                                Global.log.PrintText("office 365 GetSharepointUrl error " + errData, Global.NORMAL_LEVEL);
                            }
                            scriptProcess.StandardOutput.Close();
                            this.scriptProcess.StandardOutput.Dispose();
                            scriptProcess.StandardError.Close();
                            this.scriptProcess.StandardError.Dispose();
                            scriptProcess.Close();
                        }
                    }
                    else
                    {
                        Global.log.PrintText("office 365 GetSharepointUrl calculation.........", Global.NORMAL_LEVEL);
                        String org = userName.Replace(".onmicrosoft.com", "");
                        org = org.Substring(org.IndexOf("@") + 1);
                        org = org.Replace(".", "");
                        sharepointUrl = "https://" + org + "-admin.sharepoint.com";
                    }
                    Global.log.PrintText("office 365 GetSharepointUrl end.........", Global.NORMAL_LEVEL);
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("Office365 GetSharepointUrl Exception " + e.ToString(), Global.NORMAL_LEVEL);
            }
            // Returns the computed URL, the script output, or null as described above.
            return sharepointUrl;
        }

        public void GetAssetDetails() { }
        public void CollectData()
        {
            try
            {
                // Waits for the report thread started in DiscoverOffice365 so both do not write
                // files or DCErrors at once.
                if (reportThread != null)
                {
                    reportThread.Join();
                }
                String formattedTime = null;

                DateTime currentTime = DateTime.Now;
                String monitorActivate = DataCollection.GetJSONElementKey("OFFICE365", "OFFICE365", "MONITORACTIVATED");
                Hashtable serviceData = new Hashtable();
                Hashtable apiStatus = new Hashtable();

                // Nothing is collected or cleared unless the monitor is activated.
                if (monitorActivate.Equals("TRUE"))
                {
                    // Both branches set prevExeTime to the current time in twelve-hour form, for
                    // example 02:30:00 PM for half past two in the afternoon.
                    if (prevExeTime == null)
                    {
                        DateTime prevTime = currentTime.AddMinutes(-5);
                        prevTime.ToString("MM/dd/yyyy hh:mm:ss tt");
                        formattedTime = currentTime.ToString("MM/dd/yyyy hh:mm:ss tt");

                        prevExeTime = formattedTime;
                    }
                    else
                    {
                        formattedTime = currentTime.ToString("MM/dd/yyyy hh:mm:ss tt");
                        prevExeTime = formattedTime;
                    }

                    // The status script runs first; its standard output is the service status
                    // JSON.
                    String cmdArgs = statusScript + " -userName "+QuoteArgument(userName)+" -password "+QuoteArgument(password);

                    scriptProcess.StartInfo.FileName = "Powershell.exe";
                    scriptProcess.StartInfo.Arguments = "\"" + cmdArgs + "\"";
                    scriptProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    scriptProcess.StartInfo.CreateNoWindow = true;
                    scriptProcess.StartInfo.UseShellExecute = false;
                    scriptProcess.StartInfo.RedirectStandardError = true;
                    scriptProcess.StartInfo.RedirectStandardOutput = true;
                    scriptProcess.Start();
                    Task<String> errRead = scriptProcess.StandardError.ReadToEndAsync();
                    // Standard output is read fully before the error task is awaited, as in
                    // CreateConnection.
                    String reData = scriptProcess.StandardOutput.ReadToEnd();
                    String errData = errRead.Result;
                    if (errData.Length > 0)
                    {
                        Global.log.PrintText("office 365 api error " + errData, Global.NORMAL_LEVEL);
                        app.DCErrors.Add(statusScriptName, errData);
                    }
                    scriptProcess.StandardOutput.Close();
                    this.scriptProcess.StandardOutput.Dispose();
                    scriptProcess.StandardError.Close();
                    this.scriptProcess.StandardError.Dispose();
                    scriptProcess.Close();

                    // Domain, site and licence data are gathered even when the status script
                    // reported an error, so their errors still reach DCErrors.
                    Hashtable typeStatus = SendDomainandSite();

                    // Holds the licence script's JSON text, or empty on timeout, or null if that
                    // call failed.
                    String userandGroup = GetUserandGroupDetails();
                    // A status script error skips the whole record for this cycle; only the error
                    // clear below still runs.
                    if (errData.Length == 0)
                    {
                            // The report window is strictly between 00:05 and 00:10 local time:
                            // 00:07 qualifies, while exactly 00:05:00 or 00:10:00 does not.
                            TimeSpan startTime = new TimeSpan(00, 5, 00);
                            TimeSpan endTime = new TimeSpan(00, 10, 00);
                            if (currentTime.TimeOfDay > startTime && currentTime.TimeOfDay < endTime)
                            {
                                //Once daily between 00:05 and 00:10
                                String reports = GetReports();
                                if (!String.IsNullOrEmpty(reports))
                                {
                                    // The report JSON is opened, the errors gathered so far this
                                    // cycle are attached as DCError, and it is serialized again.
                                    Dictionary<string,Object> reportHash = Util.JSONStringToDictionary(reports);
                                    reportHash.Add("DCError", app.DCErrors);
                                    reports = JSONAdaptor.JSONFormatter.Instance.ToJSON(reportHash);

                                    Global.log.PrintText("CollectData :: Record data over For " + app.AppName, Global.NORMAL_LEVEL);
                                    // Reports are written with true as the second argument, unlike
                                    // the status record below, which uses false.
                                    app.WriteFile(reports, true);
                                }
                                Global.log.PrintText("CollectData :: write data over", Global.NORMAL_LEVEL);
                            }

                            if (reData != null)
                            {
                                // If the status output is not a JSON object, the cast yields null
                                // and Service is added with that value.
                                apiStatus = JSONAdaptor.JSONFormatter.Instance.ToObject(reData) as Hashtable;
                            }

                            //Service Status
                            HashUtil.AddtoHash(ref serviceData, "Service", apiStatus);

                            //Add Domaintype and Siteware types
                            HashUtil.AddtoHash(ref serviceData, "SitesandDomains", typeStatus); 
                            
                            
                            // ST 1 and an empty EC mark this record as a successful collection.
                            serviceData.Add("ST", 1);
                            serviceData.Add("mid", DataCollection.GetJSONElementKey("OFFICE365", "OFFICE365", "MONKEY"));
                            serviceData.Add("EC", "");
                            serviceData.Add("DCError", app.DCErrors);
                            String servicedataJson = JSONAdaptor.JSONFormatter.Instance.ToJSON(serviceData);
                            Global.log.PrintText("siteanddomainJson"+servicedataJson,Global.DEBUG_LEVEL);
                            Global.log.PrintText("userandgroupJson"+userandGroup,Global.DEBUG_LEVEL);
                            // The status record and the licence JSON are merged into one document
                            // before writing.
                            String combinedJson=JSonUtil.MergeJson(servicedataJson,userandGroup);
                            
                            Global.log.PrintText("CollectData :: Record data over For " + app.AppName, Global.NORMAL_LEVEL);
                            app.WriteFile(combinedJson, false);
                            Global.log.PrintText("CollectData :: write data over", Global.NORMAL_LEVEL);
                        
                    }
                    // Clears this cycle's errors; an exception earlier in the block skips this, so
                    // those errors remain for the next cycle.
                    app.ClearDCErrors();
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("Office365 CollectData Exception " + e.ToString(), Global.NORMAL_LEVEL);
            }

        }

        /****************** Collect Data End *********************/

        public String ParseAndConvertFormat(String json)
        {
            String formattedJson = String.Empty;
            try
            {
                // Empty input returns an empty string; null input throws and the catch also leaves
                // the result empty.
                if (json.Length > 0)
                {
                    // The flattened data must be in convertHash before the config walk, because
                    // ParseCategory looks up every category there.
                    convertHash = MakeIPJsonHash(json);
                    // The config file is read from the executable directory on every call.
                    ReadXmlandParse(Global.appExecutableDirectory + "Office365MetricsConfig.xml");
                    // If the config walk fails partway, whatever jsonHash holds so far is still
                    // serialized and returned.
                    formattedJson = JSONAdaptor.JSONFormatter.Instance.ToJSON(jsonHash);
                }
            }
            catch(Exception e){
                Global.log.PrintText("Office365 ParseAndConvertFormat Exception...... " + e.ToString(), Global.NORMAL_LEVEL);
            }
            return formattedJson;
        }
        /************ ParseAndConvertFormat Ends *************/

        public void StopOffice365()
        {
            // Only the process currently held in scriptProcess is ended; the report script in
            // GetReports runs in a Process of its own.
            scriptProcess.Kill();
        }

        public void UpdateAppConfig()
        {
            // Saves the app's file counter so the next Init can pass it to app.Initialise.
            DataCollection.SetJSONElementKey("OFFICE365", "OFFICE365", "LastCreatedJSONNum", app.fileCount + "");
            Global.log.PrintText("Updated conf file for ...... OFFICE365", Global.NORMAL_LEVEL);
        }

        /*Send error status in case of script error*/
        private void SendErrorStatus(String EC)
        {
            try
            {
                // Replaces jsonHash with an error-only record: ST 0, the monitor key, and the
                // given code.
                jsonHash = new Hashtable();
                jsonHash.Add("ST", 0);
                jsonHash.Add("mid", DataCollection.GetJSONElementKey("OFFICE365", "OFFICE365", "MONKEY"));
                jsonHash.Add("EC", EC);
                String json = JSONAdaptor.JSONFormatter.Instance.ToJSON(jsonHash);
                Global.log.PrintText("CollectData :: Record data over For " + app.AppName, Global.NORMAL_LEVEL);
                // The error record is written at once, outside the normal collection cycle.
                app.WriteFile(json, false);
                Global.log.PrintText("CollectData :: write data over", Global.NORMAL_LEVEL);
            }
            catch (Exception e)
            {
                Global.log.PrintText("Office365 SendErrorStatus Exception...... " + e.ToString(), Global.NORMAL_LEVEL);
            }
        }
        private Hashtable MakeIPJsonHash(String json)
        {
            Hashtable returnHash = new Hashtable();
            try
            {
                // The report must be a JSON array of objects; anything else leaves jsonList null,
                // the loop throws, and an empty table is returned.
                ArrayList jsonList = JSONAdaptor.JSONFormatter.Instance.ToObject(json) as ArrayList;
                foreach (Hashtable ht in jsonList)
                {
                    foreach (String key in ht.Keys)
                    {
                        // All objects merge into one flat table keyed by name with whitespace
                        // removed; a later object overwrites an earlier one with the same key, so
                        // Mail Box and MailBox collide.
                        returnHash[Regex.Replace(key, @"\s+", "")] = ht[key];
                    }
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("Office365 MakeIPJsonHash Exception...... " + e.ToString(), Global.NORMAL_LEVEL);
            }
            return returnHash;
        }

        private void ReadXmlandParse(String xmlfilename)
        {
            XmlDocument doc = new XmlDocument();
            // jsonHash is reset before loading so a failed load leaves an empty record rather than
            // the previous one.
            jsonHash = new Hashtable();
            try
            {
                doc.Load(xmlfilename);
                // Set once the file loads, so the ST value written below is 1.
                st = 1;
                // The root must carry an InfoFile attribute; without it the lookup throws and the
                // catch ends the parse.
                infofile = doc.DocumentElement.Attributes["InfoFile"].InnerText;
                // The info file must decode to a JSON object, because group names and mid are
                // looked up in it below.
                infoHash = infofileJsontoHash(infofile);
                groupHash = new Hashtable();

                // Only direct children of the root are walked here; deeper groups are handled by
                // ParseGroup.
                foreach (XmlNode xml in doc.DocumentElement.ChildNodes)
                {
                    if (xml.NodeType == XmlNodeType.Element)
                    {
                        // A top-level Category's outputs are copied straight into the record under
                        // their own keys.
                        if (xml.Name == "Category")
                        {
                            Hashtable catHash = ParseCategory(xml);
                            foreach (String key in catHash.Keys)
                            {
                                jsonHash[key] = catHash[key];
                            }
                        }
                        if (xml.Name == "Group")
                        {
                            String groupName = xml.Attributes["Name"].InnerText;

                            // The group is parsed into groupHash, which its extras and the final
                            // record entry are then built from.
                            groupHash = ParseGroup(xml);
                            // Info-file extras for this group map each entry key to a value that
                            // is added under the group's name.
                            Hashtable groupInfo = infoHash[groupName] as Hashtable;
                            try
                            {
                                if (groupInfo != null)
                                {
                                    foreach (String key in groupInfo.Keys)
                                    {
                                        try
                                        {
                                            // The entry must be a Dictionary of string to object;
                                            // any other type makes the constructor throw, and the
                                            // empty catch skips that key.
                                            Hashtable groupTempHash = new Hashtable(groupHash[key] as Dictionary<string, object>);
                                            groupTempHash.Add(groupName, groupInfo[key].ToString());
                                            groupHash[key] = groupTempHash;
                                            st = 1;
                                        }
                                        catch { }
                                    }
                                }
                            }
                            catch { }
                            // The group lands in the record under its Name attribute, then the
                            // shared table is cleared for the next sibling.
                            HashUtil.AddtoHash(ref jsonHash, groupName, groupHash);
                            groupHash.Clear();
                        }

                    }
                }
                // A mid in the info file takes precedence over the configured monitor key.
                if (infoHash["mid"] != null)
                {
                    jsonHash.Add("mid", infoHash["mid"]);
                }
                else
                {
                    jsonHash.Add("mid", DataCollection.GetJSONElementKey("OFFICE365", "OFFICE365", "MONKEY"));
                }
                jsonHash.Add("ST", st);
                if (st == 0)
                {
                    jsonHash.Add("EC", -201);
                }
                else
                {
                    jsonHash.Add("EC", "");
                }
                // Discovery is a one-time mark: after the first parsed report it is turned off.
                if (isDiscoverd)
                {
                    isDiscoverd = false;
                }
                // The record always ends with the same Re message when the parse reaches this
                // point.
                jsonHash.Add("Re", "Office 365 Service is Up");
            }
            catch (Exception e)
            {
                Global.log.PrintText("Office365 ReadXml Exception...... " + e.ToString(), Global.NORMAL_LEVEL);
            }
        }
        /// <summary>
        /// Walks one Group element the same way as ReadXmlandParse does for the root, but collects
        /// into a local table that is returned to the caller.
        /// </summary>
        private Hashtable ParseGroup(XmlNode groupNode)
        {
            Hashtable hashtable = new Hashtable();
            try
            {
                // Category and Group children are handled; other elements and non-element nodes
                // are ignored.
                foreach (XmlNode xml in groupNode)
                {
                    if (xml.NodeType == XmlNodeType.Element)
                    {
                        if (xml.Name == "Category")
                        {
                            Hashtable catHash = ParseCategory(xml);
                            foreach (String key in catHash.Keys)
                            {
                                hashtable[key] = catHash[key];
                            }
                        }
                        if (xml.Name == "Group")
                        {
                            String groupName = xml.Attributes["Name"].InnerText;
                            // A nested group replaces the shared groupHash with its own result
                            // before extras are added, so the caller's copy must already be
                            // stored.
                            groupHash = ParseGroup(xml);
                            Hashtable groupInfo = infoHash[groupName] as Hashtable;
                            try
                            {
                                if (groupInfo != null)
                                {
                                    foreach (String key in groupInfo.Keys)
                                    {
                                        try
                                        {
                                            Hashtable groupTempHash = new Hashtable(groupHash[key] as Dictionary<string, object>);
                                            groupTempHash.Add(groupName, groupInfo[key].ToString());
                                            groupHash[key] = groupTempHash;
                                            st = 1;
                                        }
                                        catch { }
                                    }
                                }
                            }
                            catch { }
                            HashUtil.AddtoHash(ref hashtable, groupName, groupHash);
                            groupHash.Clear();

                        }
                    }
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("Office365 ParseGroup Exception...... " + e.ToString(), Global.NORMAL_LEVEL);
            }
            return hashtable;
        }
        private Hashtable ParseCategory(XmlNode categoryNode)
        {
            try
            {
                // Each Category needs In and as attributes; a missing one throws and the catch
                // returns groupHash unchanged.
                categoryIn = categoryNode.Attributes["In"].InnerText;
                categoryas = categoryNode.Attributes["as"].InnerText;
                // The counter map is rebuilt per category from the child elements, so counters
                // never leak between categories.
                counterNameHash = new Hashtable();
                foreach (XmlNode xml in categoryNode.ChildNodes)
                {
                    if (xml.NodeType == XmlNodeType.Element)
                    {
                        ParseCounter(xml);
                    }
                }
                // Data sits at convertHash[In][as], either as an array of rows or as a single
                // object.
                ArrayList list = (convertHash[categoryIn] as Hashtable)[categoryas] as ArrayList;
                // A single object is wrapped in a one-item list so every Counters method can loop
                // over rows the same way.
                if (list == null)
                {
                    Hashtable ht = (convertHash[categoryIn] as Hashtable)[categoryas] as Hashtable;
                    list = new ArrayList();
                    list.Add(ht);
                }
                if (list != null)
                {
                    // With no Format attribute the values are summed as integers; Format String
                    // keeps text or counts rows instead.
                    if (categoryNode.Attributes["Format"] == null)
                    {
                        // Without Type the totals are not split by instance, and groupHash is not
                        // reset, so totals land in the table the field already holds.
                        if (categoryNode.Attributes["Type"] == null)
                        {
                            Dictionary<String, int> counterTotals = new Dictionary<string, int>();
                            // Without CountType every counter is summed over every row; with it
                            // only counters matching each row's type text are summed.
                            if (categoryNode.Attributes["CountType"] == null)
                                CountersWithoutInstanceGen(ref counterTotals, list);
                            else
                                CountersWithoutInstance(ref counterTotals, list, categoryNode);
                        }
                        else
                        {
                            // A fresh table is made here because the Type variants add one entry
                            // per distinct type value.
                            groupHash = new Hashtable();
                            if (categoryNode.Attributes["CountType"] == null)
                                CountersWithInstanceGen(list, categoryNode);
                            else
                                CountersWithInstance(list, categoryNode);
                        }
                    }
                    else if (categoryNode.Attributes["Format"].InnerText == "String")
                    {
                        // Format String without a Type attribute adds nothing and returns
                        // groupHash as it stands.
                        if (categoryNode.Attributes["Type"] != null)
                        {
                            groupHash = new Hashtable();
                            if (categoryNode.Attributes["CountType"] == null)
                                CountersWithInstanceGenStr(list, categoryNode);
                            else
                                CountersWithInstanceStr(list, categoryNode);
                        }
                    }
                }
                else
                {
                    groupHash = new Hashtable();
                    Hashtable ht = (convertHash[categoryIn] as Hashtable)[categoryas] as Hashtable;
                    foreach (String keys in ht.Keys)
                    {
                        groupHash[counterNameHash[keys]] = ht[keys];
                    }
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("Office365 ParseCategory Exception...... " + e.ToString(), Global.NORMAL_LEVEL);
            }
            // The result is the shared groupHash, so a caller that keeps it must do so before the
            // next category or group replaces it.
            return groupHash;
        }
        private void ParseCounter(XmlNode counterNode)
        {
            try
            {
                // A repeated Name overwrites the earlier DisplayName; a counter missing either
                // attribute is logged and skipped.
                counterNameHash[counterNode.Attributes["Name"].InnerText] = counterNode.Attributes["DisplayName"].InnerText;
            }
            catch (Exception e)
            {
                Global.log.PrintText("Office365 ParseCounter Exception...... " + e.ToString(), Global.NORMAL_LEVEL);
            }
        }
        /// <summary>
        /// Sums each counter over all rows; a missing value converts to 0. Example: rows with A of
        /// 3 and 4 give DisplayName of A set to 7.
        /// </summary>
        private void CountersWithoutInstanceGen(ref Dictionary<String, int> counterTotals, ArrayList list)
        {
            try
            {
                foreach (Hashtable ht in list)
                {
                    foreach (String key in counterNameHash.Keys)
                    {
                        // A value that is not a whole number throws, and because results are
                        // written only after the loop, none of this category's totals are kept.
                        if (counterTotals.ContainsKey(key))
                            counterTotals[key] = counterTotals[key] + Convert.ToInt32(ht[key]);
                        else
                            counterTotals.Add(key, Convert.ToInt32(ht[key]));
                    }
                }
                // Totals are stored under the counter's display name, not its raw name.
                foreach (String key in counterTotals.Keys)
                {
                    groupHash[counterNameHash[key]] = counterTotals[key];
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("Office365 CountersWithoutInstanceGen Exception...... " + e.ToString(), Global.NORMAL_LEVEL);
            }
        }
        private void CountersWithoutInstance(ref Dictionary<String, int> counterTotals, ArrayList list, XmlNode categoryNode)
        {
            try
            {
                foreach (Hashtable ht in list)
                {
                    foreach (string key in counterNameHash.Keys)
                    {
                        // A counter is summed only when its Name contains the row's CountType
                        // text. This is a substring test, so InactiveUsers also matches Active,
                        // and a row without that field gives an empty string that matches every
                        // counter.
                        if (key.Contains(Convert.ToString(ht[categoryNode.Attributes["CountType"].InnerText])))
                        {
                            if (counterTotals.ContainsKey(key))
                                counterTotals[key] = counterTotals[key] + Convert.ToInt32(ht[key]);
                            else
                                counterTotals.Add(key, Convert.ToInt32(ht[key]));
                        }
                    }
                }
                foreach (String key in counterTotals.Keys)
                {
                    groupHash[counterNameHash[key]] = counterTotals[key];
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("Office365 CountersWithoutInstance Exception...... " + e.ToString(), Global.NORMAL_LEVEL);
            }
        }
        /// <summary>
        /// Groups rows by their Type value and sums every counter within each group. Example: rows
        /// with Type A and x 1, Type B and x 2, Type A and x 5 give A with 6 and B with 2.
        /// </summary>
        private void CountersWithInstanceGen(ArrayList list, XmlNode categoryNode)
        {
            try
            {
                ArrayList typeList = new ArrayList();
                ArrayList dataList = new ArrayList();
                foreach (Hashtable itemHash in list)
                {
                    // Rows lacking the Type field are skipped entirely.
                    if (itemHash[categoryNode.Attributes["Type"].InnerText] != null)
                    {
                        Dictionary<String, int> typeTotals;
                        // typeList and dataList are parallel lists, so a type's index in one finds
                        // its totals in the other and first-seen order is kept.
                        if (typeList.Contains(Convert.ToString(itemHash[categoryNode.Attributes["Type"].InnerText])))
                            typeTotals = dataList[typeList.IndexOf(Convert.ToString(itemHash[categoryNode.Attributes["Type"].InnerText]))] as Dictionary<String, int>;
                        else
                            typeTotals= new Dictionary<string, int>();

                        foreach (String key in counterNameHash.Keys)
                        {
                            if (typeTotals.ContainsKey(key))
                                typeTotals[key] = typeTotals[key] + Convert.ToInt32(itemHash[key]);
                            else
                                typeTotals.Add(key, Convert.ToInt32(itemHash[key]));
                        }
                        if (typeList.Contains(Convert.ToString(itemHash[categoryNode.Attributes["Type"].InnerText])))
                        {
                            dataList[typeList.IndexOf(Convert.ToString(itemHash[categoryNode.Attributes["Type"].InnerText]))] = typeTotals;
                        }
                        else
                        {
                            typeList.Add(Convert.ToString(itemHash[categoryNode.Attributes["Type"].InnerText]));
                            dataList.Add(typeTotals);
                        }
                    }
                }
                  // Each type becomes a key in groupHash holding its counters by display name.
                  for(int i = 0;i < typeList.Count; i++)
                    {
                        Dictionary<String, int> typeTotals = dataList[i] as Dictionary<String, int>;
                        instanceHash = new Hashtable();
                        foreach (String key in typeTotals.Keys)
                        {
                            instanceHash[counterNameHash[key]] = typeTotals[key];
                        }
                        HashUtil.AddtoHash(ref groupHash, Convert.ToString(typeList[i]), instanceHash);
                    }              
            }
            catch (Exception e)
            {
                Global.log.PrintText("Office365 CountersWithInstanceGen Exception...... " + e.ToString(), Global.NORMAL_LEVEL);
            }
        }
        /// <summary>
        /// Like CountersWithInstanceGen, but only counters whose Name contains the row's CountType
        /// text are updated, and each takes its value from the single column named by the
        /// CounterName attribute.
        /// </summary>
        private void CountersWithInstance(ArrayList list, XmlNode categoryNode)
        {
            try
            {
                ArrayList typeList = new ArrayList();
                ArrayList dataList = new ArrayList();
                foreach (Hashtable itemHash in list)
                {
                    if (itemHash[categoryNode.Attributes["Type"].InnerText] != null)
                    {
                        Dictionary<String, int> typeTotals;
                        if (typeList.Contains(Convert.ToString(itemHash[categoryNode.Attributes["Type"].InnerText])))
                            typeTotals = dataList[typeList.IndexOf(Convert.ToString(itemHash[categoryNode.Attributes["Type"].InnerText]))] as Dictionary<String, int>;
                        else
                            typeTotals = new Dictionary<string, int>();

                        // Example: a row of type A whose kind is Licensed and whose CounterName
                        // column is 4 adds 4 to every counter whose name contains Licensed, within
                        // type A.
                        foreach (string key in counterNameHash.Keys)
                        {
                            if (key.Contains(Convert.ToString(itemHash[categoryNode.Attributes["CountType"].InnerText])))
                            {
                                if (typeTotals.ContainsKey(key))
                                    typeTotals[key] = typeTotals[key] + Convert.ToInt32(itemHash[categoryNode.Attributes["CounterName"].InnerText]);
                                else
                                    typeTotals.Add(key, Convert.ToInt32(itemHash[categoryNode.Attributes["CounterName"].InnerText]));
                            }
                        }
                        if (typeList.Contains(Convert.ToString(itemHash[categoryNode.Attributes["Type"].InnerText])))
                        {
                            dataList[typeList.IndexOf(Convert.ToString(itemHash[categoryNode.Attributes["Type"].InnerText]))] = typeTotals;
                        }
                        else
                        {
                            typeList.Add(Convert.ToString(itemHash[categoryNode.Attributes["Type"].InnerText]));
                            dataList.Add(typeTotals);
                        }
                    }
                
                }
                for (int i = 0; i < typeList.Count; i++)
                {
                    Dictionary<String, int> typeTotals = dataList[i] as Dictionary<String, int>;
                    instanceHash = new Hashtable();
                    foreach (String key in typeTotals.Keys)
                    {
                        instanceHash[counterNameHash[key]] = typeTotals[key];
                    }
                    HashUtil.AddtoHash(ref groupHash, Convert.ToString(typeList[i]), instanceHash);
                }
            }
            catch(Exception e)
            {
                Global.log.PrintText("Office365 CountersWithInstance Exception...... " + e.ToString(), Global.NORMAL_LEVEL);
            }
        }

        /// <summary>
        /// Counts rows instead of summing values: each matching counter goes up by 1 per row.
        /// Example: three type A rows whose kind is Licensed give 3 to every counter whose name
        /// contains Licensed.
        /// </summary>
        private void CountersWithInstanceStr(ArrayList list, XmlNode categoryNode)
        {
            try
            {
                ArrayList typeList = new ArrayList();
                ArrayList dataList = new ArrayList();
                foreach (Hashtable itemHash in list)
                {
                    if (itemHash[categoryNode.Attributes["Type"].InnerText] != null)
                    {
                        Dictionary<String, int> typeTotals;
                        if (typeList.Contains(Convert.ToString(itemHash[categoryNode.Attributes["Type"].InnerText])))
                            typeTotals = dataList[typeList.IndexOf(Convert.ToString(itemHash[categoryNode.Attributes["Type"].InnerText]))] as Dictionary<String, int>;
                        else
                            typeTotals = new Dictionary<string, int>();

                        foreach (string key in counterNameHash.Keys)
                        {
                            // The same substring rule applies as in CountersWithoutInstance, so an
                            // empty CountType value matches every counter.
                            if (key.Contains(Convert.ToString(itemHash[categoryNode.Attributes["CountType"].InnerText])))
                            {
                                if (typeTotals.ContainsKey(key))
                                    typeTotals[key] = typeTotals[key] + 1;
                                else
                                    typeTotals.Add(key, 1);
                            }
                        }
                        if (typeList.Contains(Convert.ToString(itemHash[categoryNode.Attributes["Type"].InnerText])))
                        {
                            dataList[typeList.IndexOf(Convert.ToString(itemHash[categoryNode.Attributes["Type"].InnerText]))] = typeTotals;
                        }
                        else
                        {
                            typeList.Add(Convert.ToString(itemHash[categoryNode.Attributes["Type"].InnerText]));
                            dataList.Add(typeTotals);
                        }
                    }
                }
                for (int i = 0; i < typeList.Count; i++)
                {
                    Dictionary<String, int> typeTotals = dataList[i] as Dictionary<String, int>;
                    instanceHash = new Hashtable();
                    foreach (String key in typeTotals.Keys)
                    {
                        instanceHash[counterNameHash[key]] = typeTotals[key];
                    }
                    HashUtil.AddtoHash(ref groupHash, Convert.ToString(typeList[i]), instanceHash);
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("Office365 CountersWithInstanceStr Exception...... " + e.ToString(), Global.NORMAL_LEVEL);
            }
        }

        /// <summary>
        /// Keeps text values row by row: each type maps to a list of objects that hold every
        /// counter's value as a string under its display name.
        /// </summary>
        private void CountersWithInstanceGenStr(ArrayList list, XmlNode categoryNode)
        {
            ArrayList typeList = new ArrayList();
            ArrayList dataList = new ArrayList();
            try
            {
                foreach (Hashtable itemHash in list)
                {
                    if (itemHash[categoryNode.Attributes["Type"].InnerText] != null)
                    {
                        // A new map per row keeps rows separate, unlike the summing variants that
                        // merge into one map per type.
                        Dictionary<String, String> rowValues = new Dictionary<String, String>();
                        ArrayList typeRows;
                        if (typeList.Contains(Convert.ToString(itemHash[categoryNode.Attributes["Type"].InnerText])))
                            typeRows = dataList[typeList.IndexOf(Convert.ToString(itemHash[categoryNode.Attributes["Type"].InnerText]))] as ArrayList;
                        else
                            typeRows = new ArrayList();
                        foreach (String key in counterNameHash.Keys)
                        {
                            // Missing fields are kept as null so each row carries every configured
                            // counter.
                            if (itemHash[key] != null)
                                rowValues.Add(key, itemHash[key].ToString());
                            else
                                rowValues.Add(key, null);
                        }
                        typeRows.Add(rowValues);
                        if (typeList.Contains(Convert.ToString(itemHash[categoryNode.Attributes["Type"].InnerText])))
                        {
                            dataList[typeList.IndexOf(Convert.ToString(itemHash[categoryNode.Attributes["Type"].InnerText]))] = typeRows;
                        }
                        else
                        {
                            typeList.Add(Convert.ToString(itemHash[categoryNode.Attributes["Type"].InnerText]));
                            dataList.Add(typeRows);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("Office365 Adding string Data to  Array........ " + e.ToString(), Global.NORMAL_LEVEL);
            }
            // The output step has its own try, so types gathered before a failure in the first
            // loop are still added to groupHash.
            try
            {
                for (int i = 0; i < typeList.Count; i++)
                {

                    ArrayList listOfListStr = dataList[i] as ArrayList;
                    ArrayList listOfListCounter = new ArrayList();
                    for (int j = 0; j < listOfListStr.Count; j++)
                    {
                        Dictionary<String, String> rowValues = listOfListStr[j] as Dictionary<String, String>;
                        instanceHash = new Hashtable();
                        foreach (String key in rowValues.Keys)
                        {
                            instanceHash[counterNameHash[key]] = rowValues[key];
                        }
                        listOfListCounter.Add(instanceHash);
                    }
                    HashUtil.AddtoHash(ref groupHash, Convert.ToString(typeList[i]), listOfListCounter);
                }
            }
            catch (Exception e)
            {

                Global.log.PrintText("Office365 Adding string Data Array to group Hash........ " + e.ToString(), Global.NORMAL_LEVEL);
            }
        }
        /// <summary>
        /// Missing file gives an empty table; content that is not a JSON object gives null, which
        /// makes the later lookups throw.
        /// </summary>
        private Hashtable infofileJsontoHash(String infofile)
        {
            String jsondata = null;
            String infofilePath = Global.appExecutableDirectory + infofile;
            Hashtable fileHash = new Hashtable();
            try
            {
                if (File.Exists(infofilePath))
                {
                    // The info file is read as UTF-16, so a file saved in another encoding will
                    // not decode as JSON.
                    jsondata = File.ReadAllText(infofilePath, Encoding.Unicode);
                    if (jsondata != null)
                    {
                        try
                        {
                            fileHash = JSONAdaptor.JSONFormatter.Instance.ToObject(jsondata) as Hashtable;
                        }
                        catch (Exception e)
                        {
                            Global.log.PrintText("Office365 Reading Json File Details..... " + e.ToString(), Global.NORMAL_LEVEL);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("Office365 Make info file Dictionary ..... " + e.ToString(), Global.NORMAL_LEVEL);
            }
            return fileHash;
        }

        private bool DiscoverOffice365()
        {
            String json = String.Empty;
            // Connecting first sets isDiscoverd from the registry, which the discovery check below
            // depends on.
            bool ret = CreateConnection();
            try
            {
                // The discovery record is written only after a successful connection with the
                // registry flag set.
                if (isDiscoverd)
                {
                    jsonHash = new Hashtable();
                    jsonHash.Add("discovery", true);
                    jsonHash.Add("mid", DataCollection.GetJSONElementKey("OFFICE365", "OFFICE365", "MONKEY"));
                    // ST is a string here, while the other records store it as an integer.
                    jsonHash.Add("ST", "1");
                    jsonHash.Add("EC", "");
                    json = JSONAdaptor.JSONFormatter.Instance.ToJSON(jsonHash);
                    app.WriteFile(json, false);
                }
                // The URL is resolved before the report thread starts so later site script calls
                // can use spourl.
                if (ret)
                {
                    spourl = GetSharepointUrl();
                    // The report runs its scripts in a Process and thread of its own; as it writes the
                    // app's files and errors too, the next collection cycle waits for it.
                    reportThread = new Thread(new ThreadStart(RunAndWriteReport));
                    reportThread.Start();
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("Office365 Discover Office 365 ..... " + e.ToString(), Global.NORMAL_LEVEL);
            }
            return ret;
        }


        /// <summary>
        /// Returns a table keyed by domain name or site URL, each holding a Type (1 for a domain, 2
        /// for a site) and a Status.
        /// </summary>
        private Hashtable SendDomainandSite()
        {
            Hashtable typeStatus = new Hashtable();
            ArrayList domainList = null;
            ArrayList siteList = null;
            try
            {
                Global.log.PrintText("Office365 started site and Domain data collection",Global.NORMAL_LEVEL);
                try
                {
                    // The domain script's standard output must be a JSON array of objects that
                    // carry Name and Status.
                    String cmdArgs = msolScript + " -userName " + QuoteArgument(userName) + " -password " + QuoteArgument(password);

                    scriptProcess.StartInfo.FileName = "Powershell.exe";
                    scriptProcess.StartInfo.Arguments = "\"" + cmdArgs + "\"";
                    scriptProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    scriptProcess.StartInfo.CreateNoWindow = true;
                    scriptProcess.StartInfo.UseShellExecute = false;
                    scriptProcess.StartInfo.RedirectStandardError = true;
                    scriptProcess.StartInfo.RedirectStandardOutput = true;
                    scriptProcess.Start();
                    Task<String> errRead = scriptProcess.StandardError.ReadToEndAsync();
                    String opdata = scriptProcess.StandardOutput.ReadToEnd();

                    // On a timeout an empty domain list is used, so the sites can still be added.
                    if (opdata.Equals("Timeout"))
                    {
                         Global.log.PrintText("office 365 msol timeout", Global.NORMAL_LEVEL);
                         scriptProcess.StandardOutput.Close();
                         this.scriptProcess.StandardOutput.Dispose();
                         scriptProcess.Close();
                         domainList = new ArrayList();
                         app.DCErrors.Add(msolScriptName, "Script timeout has happened!");
                    }
                    else
                    {
                        String errData = errRead.Result;
                        if (errData.Length > 0)
                        {
                            Global.log.PrintText("office 365 msol error " + errData, Global.NORMAL_LEVEL);
                            app.DCErrors.Add(msolScriptName, errData);
                        }
                        scriptProcess.StandardOutput.Close();
                        this.scriptProcess.StandardOutput.Dispose();
                        scriptProcess.StandardError.Close();
                        this.scriptProcess.StandardError.Dispose();
                        scriptProcess.Close();
                        // Output that is not a JSON array gives null, and the domain loop below
                        // then throws before any site is added.
                        domainList = JSONAdaptor.JSONFormatter.Instance.ToObject(opdata) as ArrayList;
                    }
                }
                catch (Exception e)
                {
                    Global.log.PrintText("Office 365 SendDomainandSite Domains ..... " + e.ToString(), Global.NORMAL_LEVEL);

                }


                try
                {
                    
                    // This script takes its arguments by position, and spourl is appended without
                    // quoting, as GetSharepointUrl returned it.
                    String cmdArgs = spoScript + " " + QuoteArgument(userName) + " " + QuoteArgument(password) + " " + spourl;

                    scriptProcess.StartInfo.FileName = "Powershell.exe";
                    scriptProcess.StartInfo.Arguments = "\"" + cmdArgs + "\"";
                    scriptProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    scriptProcess.StartInfo.CreateNoWindow = true;
                    scriptProcess.StartInfo.UseShellExecute = false;
                    scriptProcess.StartInfo.RedirectStandardError = true;
                    scriptProcess.StartInfo.RedirectStandardOutput = true;
                    scriptProcess.Start();
                    Task<String> errRead = scriptProcess.StandardError.ReadToEndAsync();
                    String opdata = scriptProcess.StandardOutput.ReadToEnd();
                    if (opdata.Equals("Timeout"))
                    {
                        Global.log.PrintText("office 365 spo timeout", Global.NORMAL_LEVEL);
                        scriptProcess.StandardOutput.Close();
                        this.scriptProcess.StandardOutput.Dispose();
                        scriptProcess.Close();
                        // An empty site list on timeout keeps the site loop from failing.
                        siteList = new ArrayList();
                        app.DCErrors.Add(spoScriptName, "Script timeout has happened!");
                    }
                    else
                    {
                        String errData = errRead.Result;
                        if (errData.Length > 0)
                        {
                            Global.log.PrintText("office 365 spo error " + errData, Global.NORMAL_LEVEL);
                            app.DCErrors.Add(spoScriptName, errData);
                        }
                        scriptProcess.StandardOutput.Close();
                        this.scriptProcess.StandardOutput.Dispose();
                        scriptProcess.StandardError.Close();
                        this.scriptProcess.StandardError.Dispose();
                        scriptProcess.Close();

                        siteList = JSONAdaptor.JSONFormatter.Instance.ToObject(opdata) as ArrayList;
                    }
                }
                catch (Exception esp)
                {
                    Global.log.PrintText("Office 365 SendDomainandSite Sites ..... " + esp.ToString(), Global.NORMAL_LEVEL);
                }
                Global.log.PrintText("Site and Domain data Collected",Global.NORMAL_LEVEL);
                
                // Domains are added before sites, so a failure in this loop drops all sites as
                // well; the table collected so far is still returned.
                foreach (Hashtable domain in domainList)
                {
                    
                    Hashtable innertypeHash = new Hashtable();
                    innertypeHash.Add("Type", 1);
                    // Status 1 maps to Verified and 0 to Unverified; any other value gives
                    // Unknown, and a missing Status throws.
                    if (domain["Status"].ToString() == "1")
                        innertypeHash.Add("Status", "Verified");
                    else if (domain["Status"].ToString() == "0")
                        innertypeHash.Add("Status", "Unverified");
                    else
                        innertypeHash.Add("Status", "Unknown");
                    // A repeated name makes Add throw, which stops the remaining entries.
                    typeStatus.Add(domain["Name"].ToString(), innertypeHash);
                }
                // A site's Status text is passed through unchanged.
                foreach (Hashtable site in siteList)
                {
                    
                        Hashtable innertypeHash = new Hashtable();
                        innertypeHash.Add("Type", 2);
                        innertypeHash.Add("Status", site["Status"].ToString());
                    
                    // A site URL equal to an existing domain name also makes Add throw.
                    typeStatus.Add(site["Url"].ToString(), innertypeHash);

                }
                
            }
            catch (Exception e)
            {
                Global.log.PrintText("Office 365 SendDomainandSite ..... " + e.ToString(), Global.NORMAL_LEVEL);

            }
            return typeStatus;

        }

        /// <summary>
        /// Runs the report script for the last two days and returns the formatted report JSON, or
        /// an empty string when inactive, timed out, in error, or without JSON.
        /// </summary>
        private String GetReports()
        {
            String reports=string.Empty;
            String startDate=null;
            String endDate=null;
            DateTime currDate = DateTime.Now;
            // The window runs from two days before now to now, both formatted in twelve-hour form
            // with AM or PM.
            DateTime prevDate = currDate.AddDays(-2);
            String output=string.Empty;
            String monitorActivate = DataCollection.GetJSONElementKey("OFFICE365", "OFFICE365", "MONITORACTIVATED");
            if (monitorActivate.Equals("TRUE"))
            {
                try
                {
                    // The dates hold spaces, so each is quoted as one argument.
                    startDate = prevDate.ToString("MM/dd/yyyy hh:mm:ss tt");
                    endDate = currDate.ToString("MM/dd/yyyy hh:mm:ss tt");
                    Global.log.PrintText("office 365 report collection started",Global.NORMAL_LEVEL);
                    // The script writes its output through out-file to a fixed text file in the
                    // agent's script-output folder, which is read back after it exits.
                    String cmdArgs = reportScript + " -startDate " + QuoteArgument(startDate) + " -endDate " + QuoteArgument(endDate) + " -userName " + QuoteArgument(userName) + " -password " + QuoteArgument(password)+" | out-file \"\""+ Global.agentInstallDir + @"monitoring\conf\script-output\office365report.txt"+"\"\"";

                    Process scriptProcess = new Process();
                    scriptProcess.StartInfo.FileName = "Powershell.exe";
                    // NoLogo suppresses the PowerShell banner; standard output is not redirected
                    // because the data goes to the file.
                    scriptProcess.StartInfo.Arguments = "-NoLogo \"" + cmdArgs + "\"";
                    scriptProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    scriptProcess.StartInfo.CreateNoWindow = true;
                    scriptProcess.StartInfo.UseShellExecute = false;
                    scriptProcess.StartInfo.RedirectStandardError = true;
                    // Only standard error is captured, and it is read asynchronously while the
                    // process runs.
                    scriptProcess.StartInfo.RedirectStandardOutput = false;
                    scriptProcess.Start();
                    Task<String> errRead = scriptProcess.StandardError.ReadToEndAsync();
                    // If the wait times out, the process is killed and output is "Timeout"; the file
                    // below is then not read.
                    if (!scriptProcess.WaitForExit(480000))
                    {
                        scriptProcess.Kill();
                        output = "Timeout";
                    }
                    Global.log.PrintText("office 365 report collection ::" + output,Global.DEBUG_LEVEL);
                    // The file is read only when the script finished in time; if it is missing the
                    // output stays empty and is logged as no data below.
                    if (!output.Equals("Timeout") && File.Exists(Global.agentInstallDir + @"monitoring\conf\script-output\office365report.txt"))
                    {
                        output = File.ReadAllText(Global.agentInstallDir + @"monitoring\conf\script-output\office365report.txt");
                    }
                    Global.log.PrintText("office 365 report collection ::" + output, Global.DEBUG_LEVEL);
                    // The file is removed on every run, so a later run never reads stale output.
                    File.Delete(Global.agentInstallDir + @"monitoring\conf\script-output\office365report.txt");
                    // Any output containing Timeout, including the report text itself, is treated
                    // as a timeout and nothing is returned.
                    if (output.Contains("Timeout"))
                    {
                        Global.log.PrintText("office 365 report timeout", Global.NORMAL_LEVEL);
                        scriptProcess.Close();
                        app.DCErrors.Add(reportScriptName, reportScript + " Script timeout has happened!");
                    }
                    else
                    {
                        // The JSON starts at the first '['. Text before it is stripped.
                        int jsonStart = output.IndexOf('[');
                        if (jsonStart >= 0)
                        {
                            output = output.Remove(0, jsonStart);
                        }
                        else
                        {
                            Global.log.PrintText("office 365 report Nodata " + output, Global.NORMAL_LEVEL);
                        }
                        String errData = errRead.Result;
                        if (errData.Length > 0)
                        {
                            Global.log.PrintText("office 365 report error " + errData, Global.NORMAL_LEVEL);
                            app.DCErrors.Add(reportScriptName, errData);
                        }

                        scriptProcess.StandardError.Close();
                        scriptProcess.StandardError.Dispose();
                        scriptProcess.Close();

                        // Only output with no error text and a JSON array start is formatted;
                        // otherwise the result stays empty.
                        if(errData.Length==0 && jsonStart>=0)
                        {
                            String formattedReports = ParseAndConvertFormat(output);
                            Global.log.PrintText(formattedReports, Global.DEBUG_LEVEL);
                            reports = formattedReports;
                            Global.log.PrintText("office 365 report collected", Global.NORMAL_LEVEL);
                        }
                    }
                }
                catch (Exception e)
                {
                    // An exception always yields an empty result, even after partial formatting.
                    reports = String.Empty;
                    Global.log.PrintText("Office 365 Get Report ..... " + e.ToString(), Global.NORMAL_LEVEL);
                }
            }
            return reports;
        }

        /// <summary>
        /// Runs the licence script and returns its JSON text for merging into the status record in
        /// CollectData.
        /// </summary>
        private String GetUserandGroupDetails()
        {
            String userandGroup = null;
            Global.log.PrintText("Office365 started User and Group data collection",Global.NORMAL_LEVEL);
            try
            {
                String cmdArgs = licenceScript + " -userName " + QuoteArgument(userName) + " -password " + QuoteArgument(password);

                scriptProcess.StartInfo.FileName = "Powershell.exe";
                scriptProcess.StartInfo.Arguments = "\"" + cmdArgs + "\"";
                scriptProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                scriptProcess.StartInfo.CreateNoWindow = true;
                scriptProcess.StartInfo.UseShellExecute = false;
                scriptProcess.StartInfo.RedirectStandardError = true;
                scriptProcess.StartInfo.RedirectStandardOutput = true;
                scriptProcess.Start();
                Task<String> errRead = scriptProcess.StandardError.ReadToEndAsync();
                String opdata = scriptProcess.StandardOutput.ReadToEnd();

                // Unlike most scripts here, this test uses Contains, so any output mentioning
                // Timeout is discarded as a timeout.
                if (opdata.Contains("Timeout"))
                {
                    Global.log.PrintText("office 365 GetUserandGroupDetails timeout", Global.NORMAL_LEVEL);
                    scriptProcess.StandardOutput.Close();
                    this.scriptProcess.StandardOutput.Dispose();
                    scriptProcess.Close();
                    userandGroup = string.Empty;
                    app.DCErrors.Add(licenceScriptName, "Script timeout has happened!");
                }
                else
                {
                    String errData = errRead.Result;
                    if (errData.Length > 0)
                    {
                        Global.log.PrintText("office 365 GetUserandGroupDetails error " + errData, Global.NORMAL_LEVEL);
                        app.DCErrors.Add(licenceScriptName, errData);
                    }
                    scriptProcess.StandardOutput.Close();
                    this.scriptProcess.StandardOutput.Dispose();
                    scriptProcess.StandardError.Close();
                    this.scriptProcess.StandardError.Dispose();
                    scriptProcess.Close();
                    // The output is returned as is, without parsing; JSonUtil.MergeJson receives
                    // it directly.
                    userandGroup = opdata;
                }
                Global.log.PrintText("Office365 User and Group data collection end",Global.NORMAL_LEVEL);
                
            }
            catch (Exception e)
            {
                Global.log.PrintText("Office 365 GetUserandGroupDetails ..... " + e.ToString(), Global.NORMAL_LEVEL);

            }
            // Null is returned only when an exception was thrown.
            return userandGroup;
        }





        //Onetime data collection

        public void RunAndWriteReport()
        {
            // Runs on reportThread after each successful discovery, so a report is produced
            // without waiting for the daily window.
            String reports = GetReports();
            if (!String.IsNullOrEmpty(reports))
            {
                Global.log.PrintText("Office365 One Time Data...... ", Global.NORMAL_LEVEL);
                Global.log.PrintText("Office365 One Time Data...... " + reports, Global.DEBUG_LEVEL);
                // Unlike the daily report in CollectData, no DCError is added here and errors from
                // the report script stay in app.DCErrors until the next clear.
                app.WriteFile(reports, true);
            }
        }
    }
}
