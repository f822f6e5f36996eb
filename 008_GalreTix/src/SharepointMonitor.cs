/*
 * Collects monitoring data for the "SHAREPOINT" settings section: performance counters from
 * IPerformanceMonitorService, PowerShell results and Windows service states, merged into one JSON
 * document written through App. Init must run first, because it reads LastCreatedJSONNum and
 * VERSION, sets the PowerShell mode and initialises App, whose config CollectData hands to the
 * service. CollectData acts only when MONITORACTIVATED is "TRUE". UpdateData re-parses the
 * exported JSON and adds PowerShell data, service status under "SP", a "mid" value and App's
 * DCErrors. The version read in Init also decides which services GetStatus checks.
 */
using GalreTix.APPInterfaces;
using GalreTix.Powershell;
using System;
using System.Collections;
using System.Collections.Generic;
using JSONAdaptor;
using PerfMonitor.Services;
namespace GalreTix
{
    class SharepointMonitor : IAPPMonitor
    {
        private App sharepointApp;
        private IPerformanceMonitorService sharepointService;
        private string lastCreatedJSONNum;
        /// <summary>
        /// Expected to be "2013", "2010" or "2007"; any other value leaves "[VER]" unset and makes
        /// GetStatus check no services.
        /// </summary>
        private string version;
        private PowershellExecutor ps;

        public SharepointMonitor()
        {
            this.sharepointService = new PerformanceMonitorService();
            this.ps = new PowershellExecutor();
        }
        public bool Init()
        {
            this.sharepointApp = new App();
            lastCreatedJSONNum = DataCollection.GetJSONElementKey("SHAREPOINT", "SHAREPOINT", "LastCreatedJSONNum");
            version = DataCollection.GetJSONElementKey("SHAREPOINT", "SHAREPOINT", "VERSION");
            // A missing or empty LastCreatedJSONNum makes Init return false without initialising
            // App.
            if (!string.IsNullOrEmpty(lastCreatedJSONNum))
            {
                // Maps the "[VER]" placeholder for Initialise; for example "2010" gives "14" and
                // PowerShell v2 mode, while an unknown version passes an empty map and leaves
                // isPSV2 unchanged.
                Dictionary<string, string> dict = new Dictionary<string, string>();
                switch (version)
                {
                    case "2013":
                        dict["[VER]"] = "15";
                        this.ps.isPSV2 = false;
                        break;
                    case "2010":
                        dict["[VER]"] = "14";
                        this.ps.isPSV2 = true;
                        break;
                    case "2007":
                        dict["[VER]"] = "12";
                        this.ps.isPSV2 = true;
                        break;
                }
                this.sharepointApp.Initialise("SHAREPOINT", lastCreatedJSONNum, "SharepointMetricsConfig.xml", dict);
                return true;
            }
            else
            {
                Global.log.PrintText("Print - returning false");
                return false;
            }
        }
        public void CollectData()
        {
            try
            {
                Global.log.PrintText("Print - inside Collect data");
                string activated = DataCollection.GetJSONElementKey("SHAREPOINT", "SHAREPOINT", "MONITORACTIVATED");
                // Exact, case-sensitive match; a null setting throws here and the handler below
                // only logs it, so nothing is written that cycle.
                if (activated.Equals("TRUE"))
                {
                    // Counters are reset and DCErrors cleared only after a successful write, so
                    // the next cycle starts from empty data.
                    this.sharepointService.Start(this.sharepointApp.config);
                    this.sharepointService.RecordData();
                    string data = this.sharepointService.Export();
                    Global.log.PrintText(data);
                    
                    Global.log.PrintText("  CollectData :: Record data over");
                    string finalData = UpdateData(data);
                    
                    Global.log.PrintText("  json data updated ....." );
                    this.sharepointApp.WriteFile(finalData, false);
                    Global.log.PrintText("  CollectData :: write data over");
                    this.sharepointService.ResetData();
                    this.sharepointApp.ClearDCErrors();
                }
                else
                {
                    Global.log.PrintText("  CollectData :: Monitor Activated is " + activated);
                }
            }
            catch (Exception exc)
            {
                Global.log.PrintText("CollectData :: Exception - " + exc.Message);
            }
        }
        public void UpdateAppConfig()
        {
            this.sharepointService.Stop();
            Global.log.PrintText("Updated conf file for ...... SHAREPOINT");
        }
        /// <summary>
        /// Returns the merged JSON, or the original counter JSON unchanged if any step throws.
        /// </summary>
        private string UpdateData(string json)
        {
            Global.log.PrintText("  Updating json data ..... " );
            try
            {
                Hashtable dataDic = JSONFormatter.Instance.ToObject(json) as Hashtable;
                Dictionary<string, object> dict = Util.HashTableToDictionary(dataDic);
                // Perfmon errors are recorded before the PowerShell run so they are included in
                // the DCError entry added at the end.
                this.sharepointApp.DCErrors.Add("Perfmon", Util.GetPerfmonErrorFromPerfDic(dict));
                string psFile = Global.binAppDir + "SharePointPS.xml";
                Global.log.PrintText("  UpdateData :: PSFile - " + psFile);
                Dictionary<string, object> psData = this.ps.ParsePSXML(psFile,this.sharepointApp);
                Global.log.PrintText("  MergeDictionaries :: " + JSONFormatter.Instance.ToJSON(dict));
                // A null merge result is replaced by an empty dictionary so service status and mid
                // are still added.
                dict = Util.MergeDictionaries(dict, psData);
                if (dict == null)
                {
                    dict = new Dictionary<string, object>();
                }
                AddServicesData(ref dict);
                // A mid already present in the collected data wins over the MONKEY setting.
                if (!dict.ContainsKey("mid"))
                {
                    dict.Add("mid", DataCollection.GetJSONElementKey("SHAREPOINT", "SHAREPOINT", "MONKEY"));
                }
                // If the merged data already holds a "DCError" key, Add throws and the catch
                // returns the original JSON.
                dict.Add("DCError", this.sharepointApp.DCErrors);
                return JSONFormatter.Instance.ToJSON(dict);
            }
            catch (Exception exc)
            {
                Global.log.PrintText(" UpdateData :: " + exc.Message);
            }
            return json;
        }
        
        /// <summary>
        /// Passed by ref because MergeDictionaries returns a new dictionary that must replace the
        /// caller's.
        /// </summary>
        private void AddServicesData( ref Dictionary<string,object> dataDic)
        {
            try
            {
                Dictionary<string, object> servicesStDic = new Dictionary<string, object>();
                GetStatus(servicesStDic);
                Global.log.PrintText("  UpdateData :: serviceStDic - " + servicesStDic.Count);
                // ST holds the W3SVC status; a value of 0 sets EC to "10004", while any other
                // value or a missing ST gives "-".
                if (servicesStDic.ContainsKey("ST") &&  Convert.ToInt32(servicesStDic["ST"]) == 0)
                {
                    servicesStDic.Add("EC", "10004");
                }
                else
                    servicesStDic.Add("EC", "-");

                Dictionary<string, object> servicesGroup = new Dictionary<string, object>();
                // Status keys are nested under "SP" so they merge as one group rather than
                // top-level keys.
                servicesGroup.Add("SP", servicesStDic);
                dataDic = Util.MergeDictionaries(dataDic, servicesGroup);

            }
            catch (Exception exc)
            {
                Global.log.PrintText(" AddServicesData ::  Exception - " + exc.Message);
            }        
        }
        /// <summary>
        /// Fills servicesStatus through Util.GetServicesStatus from a version-specific map of
        /// service name to output key; the return value is -1 on every path and AddServicesData
        /// ignores it.
        /// </summary>
        private int GetStatus(Dictionary<string, object> servicesStatus)
        {
            int res = -1;
            try
            {
                Dictionary<string, string> servicesDict = null;
                switch (version)
                {
                    case "2013":
                        Global.log.PrintText("  GetStatus :: Version - 2013");
                        servicesDict = new Dictionary<string, string> { { "W3SVC", "ST" }, 
                            { "SPAdminV4", "adminSt" }, { "SPTimerV4", "TimerSt" }, {"SPTraceV4" ,"TraceSt"}, 
                            { "SPUserCodeV4", "USSt" }, { "SPWriterV4", "WriterSt" }, { "SPSearchHostController", "SearchSt" }, 
                            { "OSearch15", "OSearchSt" } };

                        break;
                    case "2010":
                        Global.log.PrintText("  GetStatus :: Version - 2010");
                        servicesDict = new Dictionary<string, string> { { "W3SVC", "ST" }, 
                            { "SPAdminV4", "adminSt" }, { "SPTimerV4", "TimerSt" }, {"SPTraceV4" ,"TraceSt"}, 
                            { "SPUserCodeV4", "USSt" }, { "SPWriterV4", "WriterSt" }, { "SPSearchV4", "SearchSt" }, 
                            { "OSearch14", "OSearchSt" } };
                        break;
                    case "2007":
                        Global.log.PrintText("  GetStatus :: Version - 2007");
                        // This map has seven entries and no user-code service, so USSt never
                        // appears for "2007".
                        servicesDict = new Dictionary<string, string> { { "W3SVC", "ST" }, 
                            { "SPAdmin", "adminSt" }, { "SPTimerV3", "TimerSt" }, {"SPTrace" ,"TraceSt"}, 
                             { "SPWriter", "WriterSt" }, { "SPSearch", "SearchSt" }, 
                            { "OSearch12", "OSearchSt" } };
                        break;
                    default:
                        // servicesDict stays null here, so no status keys are filled and EC later
                        // becomes "-".
                        Global.log.PrintText("  GetStatus :: Invalid Vesrion!!!");
                        break;
                }
                
                if (servicesDict != null)
                {
                    Util.GetServicesStatus(servicesDict,servicesStatus);
                }


            }
            catch (Exception exc)
            {
                Global.log.PrintText("  GetStatus :: Exception - " + exc.Message);
            }
            return res;
        }

    }
}
