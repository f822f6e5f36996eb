/*
 * Collects Office 365 tenant metrics over REST and writes them as JSON documents through an App
 * instance, as an IAPPMonitor. Init restores saved state and the discovery flag, then
 * DiscoverService runs one full collection before returning. Each CollectData call does four
 * things in turn. It refreshes bearer tokens when the clock hour changes or a token is missing. It
 * fills member tables from Microsoft Graph report and directory endpoints plus the Office 365
 * service-status API, and writes a polling document. Between 00:05 and 00:10 local time it also
 * writes a daily report. The Fill methods store counters in shared tables, the Get methods read
 * them back into nested Hashtables, and the Clear methods empty them so the next cycle starts from
 * zero. The nested DataFormatter reshapes the daily report through an XML metrics configuration
 * before it is written.
 */
using System;
using GalreTix.APPInterfaces;
using PerfMonitor.Interfaces;
using System.Collections;
using System.Xml;   
using System.IO;   
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Management;
using Microsoft.Win32;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

using GalreTix.Utils;
using GalreTix.Utils.Formatters;

namespace GalreTix.Model {
	/// <summary>
	/// The host calls Init once, then CollectData once per polling cycle, and UpdateAppConfig to
	/// persist the output file counter. All collected data lives in the member tables below and is
	/// emptied at the end of every cycle.
	/// </summary>
	class Office365Rest : IAPPMonitor {

		#region Member Variables
		private string accessTokenFile = "accessToken.json";
		private string accessTokenFilev1 = "accessTokenV1.json";
		/// <summary>
		/// Bearer tokens taken from the token service response. The v1.0 token (header statusat)
		/// signs the service-status call, and the v2.0 token (header reportsat) signs every Graph
		/// call. An empty value forces a refresh on the next InitializeAccessTokens.
		/// </summary>
		private string v20Endpoint_accesstoken = "";
		private string v10Endpoint_accesstoken = "";
		/// <summary>
		/// Filled from the TENANTID configuration element in DiscoverService and substituted into
		/// the service-status URL; it stays empty until DiscoverService has run.
		/// </summary>
		private string tenantID = "";
		/// <summary>
		/// Flat counter table shared by both passes. Each Fill method stores longs under the name
		/// constants at the end of the class, and the Get*Json builders read them back, falling
		/// back to 0 (or an empty string) for keys not set in this cycle.
		/// </summary>
		private Hashtable mbeta_O365_UsageReport = new Hashtable();
		/// <summary>
		/// Keyed by site URL. Each value is a table with Type 2 and an Active or Inactive status;
		/// it is merged with domainDetails (Type 1) into the SitesandDomains block.
		/// </summary>
		private Dictionary<string, object> sharePointSiteList = new Dictionary<string, object>();
		/// <summary>
		/// Keyed by "{workload Id}_{feature display name}". GetServiceHealthJson hands this same
		/// instance to the serializer, so it must be serialized before ClearDCPollingData empties
		/// it.
		/// </summary>
		private Hashtable featureStatusTable = new Hashtable();
		/// <summary>
		/// User records keyed by their id field. A repeated id replaces the earlier record, so
		/// Count is the number of distinct ids, which GetSharepointActiveUsers reports as
		/// TotalUsers.
		/// </summary>
		private Hashtable userDetails = new Hashtable();
		private Hashtable groupDetails = new Hashtable();
		private Hashtable domainDetails = new Hashtable();
		/// <summary>
		/// Summary counters TU, ULT, ULF, GT, GS and GMS, written by FillUserDetails and
		/// FillGroupDetails and read by GetGroupDetails and GetUserLicenseDetails.
		/// </summary>
		private Hashtable metaDataDetails = new Hashtable();
		/// <summary>
		/// Maps a service name to the number of users holding an Enabled plan for it. Counts only
		/// grow within a cycle, so ClearDailyPollingData must run before the next FillUserDetails,
		/// or totals would carry over.
		/// </summary>
		private Dictionary<string, int> licensePlanDetails = new Dictionary<string, int>();

		private App app;
		/// <summary>
		/// Output file counter restored from configuration in Init and passed to app.Initialise;
		/// UpdateAppConfig writes app.fileCount back under the same key.
		/// </summary>
		private string lastCreatedJSONNum;
		private bool isDiscovered;
		/// <summary>
		/// Static, so every instance shares it: the clock hour of the last token refresh attempt.
		/// The start value of -1 matches no real hour, so the first InitializeAccessTokens always
		/// refreshes.
		/// </summary>
		private static int lastPollHour = -1;
		/// <summary>
		/// Static request headers shared by all instances. InitializeAccessTokens rewrites their
		/// Authorization entry after each refresh, and every REST call passes one of them.
		/// </summary>
		private static Dictionary<string, string> v1HeaderDict = new Dictionary<string, string>();
		private static Dictionary<string, string> v2HeaderDict = new Dictionary<string, string>();
		#endregion

		#region IAPPMonitor Members

		public string monitorType { get; set; }


		/// <summary>
		/// Restores the file counter. Only when one was saved does it initialise the App and read
		/// the registry value IsOffice365added, where exactly "ADD" means discovered. An exception
		/// there is logged and recorded in DCErrors but does not stop DiscoverService, which runs
		/// in every case and supplies the return value.
		/// </summary>
		bool IAPPMonitor.Init()
		{
			app = new App();
			
			// A null or empty value means no earlier run saved a counter, and app.Initialise is
			// skipped.
			lastCreatedJSONNum = DataCollection.GetJSONElementKey("OFFICE365", "OFFICE365", "LastCreatedJSONNum");

			this.LogData("Init called for O365REST ; Json : {0}", lastCreatedJSONNum ?? "null");

			if (!string.IsNullOrEmpty(lastCreatedJSONNum) ) 
			{
				try 
				{
					app.Initialise("OFFICE365", lastCreatedJSONNum,null, null, null);
					app.AppName = "OFFICE365";
					Global.log.PrintText("GetMonitorDetails  :: OFFICE365 found", Global.NORMAL_LEVEL);
                    if (Util.ReadReg(Global.regKeyName, "IsOffice365added", false).Equals("ADD"))
                    {
                        isDiscovered = true;
                    }
                    else
                    {
                        isDiscovered = false;
                    }
				    this.LogData("O365REST initialized");
				} 
				catch(Exception ex)
				{
					Global.log.PrintText("Office365  GetMonitorDetails Storing Data.... :: " + ex.ToString(), Global.NORMAL_LEVEL);
                    this.LogDCError("Exception captured while initializing" + ex.ToString(), "O365Rest.Init");
			    }
			}
			
			return DiscoverService();
		}

		/// <summary>
		/// Order matters here. Tokens come first, then the DC pass fills and writes, then the daily
		/// pass fills and writes if the time window is open, and only then are both table sets
		/// cleared. The daily document reads userDetails, which the DC pass filled, so clearing
		/// earlier would zero TotalUsers. Each Fill method catches its own errors, so one failing
		/// endpoint leaves zeros for its counters rather than aborting the cycle.
		/// </summary>
		void IAPPMonitor.CollectData()
		{

			try
			{
			    this.LogData("Collecting data for OFFICE365 using REST APIs");

				this.InitializeAccessTokens();
			    this.FillDcPollingReports();

			    this.WriteDcPollingData();

			    if (IsDailyPollingInterval())
			    {
					this.FillDailyPollingReport();
			        this.WriteDailyPollingData();
                    
                }

			    this.ClearDCPollingData();
			    this.ClearDailyPollingData();
			}
			catch (Exception ex)
			{
				this.LogDCError("Exception in data collection : " + ex.ToString(), "DataCollection");
			}
			

		}

		/// <summary>
		/// Serialises the current DC tables and passes the JSON to app.WriteFile. If serialisation
		/// failed, GetOffice365Json has already substituted the error-status document, so a file is
		/// written either way.
		/// </summary>
		private void WriteDcPollingData()
		{
			string dcData = this.GetOffice365Json();
			this.LogData("DC Polling data for O365REST : {0}", dcData);
			app.WriteFile(dcData);
		}

		/// <summary>
		/// Writes the reshaped daily report through the two-argument WriteFile overload. When
		/// DataFormatter fails it returns an empty string, and that string is passed on unchanged.
		/// </summary>
		private void WriteDailyPollingData()
		{
			string dailyData = this.GetOffice365ReportsJson();
			this.LogData("Daily Polling data for O365REST : {0}", dailyData);
			app.WriteFile(dailyData,true);
		}

		/// <summary>
		/// Persists the App's current file counter as LastCreatedJSONNum so the next Init can pass
		/// it back to app.Initialise.
		/// </summary>
		void IAPPMonitor.UpdateAppConfig()
		{
			DataCollection.SetJSONElementKey("OFFICE365", "OFFICE365", "LastCreatedJSONNum", app.fileCount + "");
			Global.log.PrintText("Updated conf file for ...... OFFICE365", Global.NORMAL_LEVEL);
		}

		#endregion
        
		#region Cleanup

		/// <summary>
		/// Empties the tables the DC document reads and the shared usage counters. It also resets
		/// app.DCErrors so this cycle's errors do not appear in the next DCError field. The daily
		/// fills write into mbeta_O365_UsageReport as well, so this must run after
		/// WriteDailyPollingData.
		/// </summary>
		private void ClearDCPollingData()
		{
			mbeta_O365_UsageReport.Clear();
			sharePointSiteList.Clear();
			featureStatusTable.Clear();
			app.ClearDCErrors();
		}

		/// <summary>
		/// Despite the daily label, userDetails, groupDetails, domainDetails and metaDataDetails
		/// are filled during the DC pass. This runs after both writes so that both documents see
		/// them.
		/// </summary>
		private void ClearDailyPollingData()
		{
			userDetails.Clear();
			metaDataDetails.Clear();
			groupDetails.Clear();
			domainDetails.Clear();
			licensePlanDetails.Clear();
		}

		#endregion

		#region Data Generation Methods
        /// <summary>
        /// Builds a failure document with ST 0, the configured MONKEY value as mid and the given EC
        /// code. If building or serialising throws, it returns an empty string, so the caller then
        /// writes an empty document.
        /// </summary>
        private string GetErrorStatus(string EC) 
        {
            string jsonString=string.Empty;
            try
            {
                Hashtable jsonHash = new Hashtable();
                jsonHash.Add("ST", 0);
                jsonHash.Add("mid", DataCollection.GetJSONElementKey("OFFICE365","OFFICE365","MONKEY"));
                jsonHash.Add("EC", EC);
                jsonString = JSONAdaptor.JSONFormatter.Instance.ToJSON(jsonHash);
                Global.log.PrintText("CollectData :: Record data over For " + app.AppName,Global.NORMAL_LEVEL);
                Global.log.PrintText("CollectData :: write data over", Global.NORMAL_LEVEL);
            }
            catch (Exception ex)
            {
                Global.log.PrintText("Office365 SendErrorStatus Exception...... " + ex.ToString(), Global.NORMAL_LEVEL);
            }
            return jsonString;
        }
		/// <summary>
		/// Assembles the DC document: ST 1 with an empty EC, the error table filled by LogDCError,
		/// the sites-and-domains block, the service-health block, and the group and licence
		/// counters merged flat at the top level. Any exception replaces the whole document with
		/// GetErrorStatus output.
		/// </summary>
		private string GetOffice365Json()
		{
		    string office365DcJson = string.Empty;

		    try
		    {
		        Hashtable office365DcHash = new Hashtable();
		        office365DcHash["mid"] = DataCollection.GetJSONElementKey("OFFICE365", "OFFICE365", "MONKEY");
                office365DcHash["ST"] = 1;
                office365DcHash["EC"] = "";
		        // app.DCErrors is placed by reference and read at serialisation time. Its entries
		        // are keyed by provider name, so each provider contributes at most one error text.
		        office365DcHash["DCError"] = app.DCErrors;
		        office365DcHash.Add("SitesandDomains", GetSitesAndDomainsJson());
		        office365DcHash.Add("Service", GetServiceHealthJson());


		        // MergeIntoHash copies GDL, GS, GMS, ULT and ULF as top-level keys instead of
		        // nesting them. A key matching an existing top-level key would replace that key.
		        Hashtable groupDetailHash = GetGroupDetails();
		        MergeIntoHash(office365DcHash, groupDetailHash);
		        
		        Hashtable userDetailHash = GetUserLicenseDetails();
		        MergeIntoHash(office365DcHash, userDetailHash);


                office365DcJson = JSONAdaptor.JSONFormatter.Instance.ToJSON(office365DcHash);

		    }
		    catch (Exception ex)
		    {
		        this.LogData("Data collection failed : {0}", ex);
                office365DcJson = GetErrorStatus("10008");
            }

		    return office365DcJson;
		}

		/// <summary>
		/// Combines site entries and domain entries into one table; the Type field (2 for sites, 1
		/// for domains) tells them apart. Domains are copied second, so if a domain id equals a
		/// site URL, the domain entry wins.
		/// </summary>
		private Hashtable GetSitesAndDomainsJson()
		{
			Hashtable sitesAndDomainHash = new Hashtable();

			foreach (string siteKey in sharePointSiteList.Keys)
			{
				sitesAndDomainHash[siteKey] = sharePointSiteList[siteKey];
			}

			foreach (object domainKey in domainDetails.Keys)
			{
				sitesAndDomainHash[domainKey] = domainDetails[domainKey];
			}

			return sitesAndDomainHash;
		}

		private Hashtable GetServiceHealthJson()
		{
			return featureStatusTable;
		}

		/// <summary>
		/// GDL is always 0. GS and GMS fall back to 0 when FillGroupDetails stored nothing, because
		/// a missing Hashtable key reads as null.
		/// </summary>
		private Hashtable GetGroupDetails()
		{
			Hashtable groupDetailHash = new Hashtable();
			groupDetailHash["GDL"] = 0;
			groupDetailHash["GS"] = metaDataDetails["GS"] ?? 0;
			groupDetailHash["GMS"] = metaDataDetails["GMS"] ?? 0;
			return groupDetailHash;
		}

		private Hashtable GetUserLicenseDetails()
		{
			Hashtable userDetailHash = new Hashtable();
			// ULT is the licensed-user count, and ULF is total users minus licensed users; both
			// come from FillUserDetails.
			userDetailHash["ULT"] = metaDataDetails["ULT"] ?? 0;
			userDetailHash["ULF"] = metaDataDetails["ULF"] ?? 0;
			return userDetailHash;
		}

		/// <summary>
		/// Serialises a five-element array in which each element is a one-key table:
		/// ExchangeOnline, LyncOnline, Office365Client, SharePointOnline and Licence. DataFormatter
		/// then flattens those keys and maps them through the XML metrics configuration. It takes
		/// only a JSON string, hence the serialise-then-parse round trip.
		/// </summary>
		private string GetOffice365ReportsJson()
		{
			ArrayList Office365ReportOutput = new ArrayList(5);
			Office365ReportOutput.Add(GetExchangeOnlineJson());
			Office365ReportOutput.Add(GetLyncOnlineJson());
			Office365ReportOutput.Add(GetOffice365ClientJson());
			Office365ReportOutput.Add(GetSharePointOnlineJson());
			Office365ReportOutput.Add(GetLicenceJson());

			string rawData = JSONAdaptor.JSONFormatter.Instance.ToJSON(Office365ReportOutput);
    		
            DataFormatter formatter = new DataFormatter(app);
			return formatter.ParseAndConvertFormat(rawData);
		}

		/// <summary>
		/// TopSender, TopRecipient and QuarantineMessage are emitted as empty placeholders. The
		/// Stale block carries ActiveMailboxes, which FillMbUsageReport sets to total minus deleted
		/// mailboxes.
		/// </summary>
		private Hashtable GetExchangeOnlineJson()
		{
			Hashtable exchangeHash = new Hashtable();
			Hashtable exchangeOnlineHash = new Hashtable();

			exchangeHash[EXCHANGE_TOPSENDER] = new object[0];
			exchangeHash[EXCHANGE_TOPRECIPIENT] = new Hashtable();
			exchangeHash[EXCHANGE_QUARANTINE] = new object[0];
			exchangeHash[EXCHANGE_STALE] = new Hashtable()
			{
				{ EXCHANGE_STALE_DATE, mbeta_O365_UsageReport[EXCHANGE_STALE_DATE] ?? ""},
				{ EXCHANGE_STALE_ACTIVE, mbeta_O365_UsageReport[EXCHANGE_STALE_ACTIVE] ?? 0}
			};
			exchangeHash.Add(EXCHANGE_MAILUSAGE, GetMailUsageJson());
			exchangeHash.Add(EXCHANGE_MAILGROUP, GetMailGroupActivityJson());
			exchangeHash.Add(EXCHANGE_MAILCONNCLIENT, GetMailConnectionClientTypeJson());
			exchangeHash.Add(EXCHANGE_MAILTRAFFIC, GetMailTrafficJson());
			exchangeHash.Add(EXCHANGE_MAILUSERS, GetUsersJson());

			exchangeOnlineHash.Add(EXCHANGE_ONLINE, exchangeHash);
			return exchangeOnlineHash;
		}

		/// <summary>
		/// MailboxesUsedLessthan25Percent is fixed at 0; the other three values come from
		/// FillMbUsageReport.
		/// </summary>
		private Hashtable GetMailUsageJson()
		{
			Hashtable exchangeMailUsageHash = new Hashtable();
			exchangeMailUsageHash[EXCHANGE_MAILUSAGE_TOTALMAILBOX] = mbeta_O365_UsageReport[EXCHANGE_MAILUSAGE_TOTALMAILBOX] ?? 0;
			exchangeMailUsageHash[EXCHANGE_MAILUSAGE_TOTALINACTIVEMAILBOX] = mbeta_O365_UsageReport[EXCHANGE_MAILUSAGE_TOTALINACTIVEMAILBOX] ?? 0;
			exchangeMailUsageHash[EXCHANGE_MAILUSAGE_WARNING] = mbeta_O365_UsageReport[EXCHANGE_MAILUSAGE_WARNING] ?? 0;
			exchangeMailUsageHash[EXCHANGE_MAILUSAGE_LESSTHAN25PC] = 0;
			return exchangeMailUsageHash;
		}

		/// <summary>
		/// Returns a one-element array holding the created and deleted group counts from
		/// FillGroupReport.
		/// </summary>
		private ArrayList GetMailGroupActivityJson()
		{
			ArrayList mailGroupActivity = new ArrayList();
			Hashtable mailGroupActivityHash = new Hashtable();

			mailGroupActivityHash[EXCHANGE_MAILGROUP_GROUPCREATED] = mbeta_O365_UsageReport[EXCHANGE_MAILGROUP_GROUPCREATED] ?? 0;
			mailGroupActivityHash[EXCHANGE_MAILGROUP_GROUPDELETED] = mbeta_O365_UsageReport[EXCHANGE_MAILGROUP_GROUPDELETED] ?? 0;

			mailGroupActivity.Add(mailGroupActivityHash);
			return mailGroupActivity;
		}

		/// <summary>
		/// Four entries in the fixed order IMAP, POP3, SMTP, OWA. Each client-type constant is both
		/// the ClientType value and the key that FillMailConnectionClientTypeReport stored the
		/// count under.
		/// </summary>
		private ArrayList GetMailConnectionClientTypeJson()
		{

			return new ArrayList()
			{
				new Hashtable()
				{
					{ CLIENTTYPE, CLIENTTYPE_IMAP},
					{ CLIENTTYPE_COUNT, mbeta_O365_UsageReport[CLIENTTYPE_IMAP] ?? 0 }
				},
				new Hashtable()
				{
					{ CLIENTTYPE, CLIENTTYPE_POP3},
					{ CLIENTTYPE_COUNT, mbeta_O365_UsageReport[CLIENTTYPE_POP3] ?? 0 }
				},
				new Hashtable()
				{
					{ CLIENTTYPE, CLIENTTYPE_SMTP},
					{ CLIENTTYPE_COUNT, mbeta_O365_UsageReport[CLIENTTYPE_SMTP] ?? 0 }
				},
				new Hashtable()
				{
					{ CLIENTTYPE, CLIENTTYPE_OWA},
					{ CLIENTTYPE_COUNT, mbeta_O365_UsageReport[CLIENTTYPE_OWA] ?? 0 }
				}
			};
		}

		/// <summary>
		/// Two entries: sent mail as outbound and received mail as inbound. Each holds the sum that
		/// FillMailTrafficReport added up over the report's rows.
		/// </summary>
		private ArrayList GetMailTrafficJson()
		{
			return new ArrayList()
			{
				new Hashtable()
				{
					{ "EventType", "Sent"},
					{ "Direction", "Outbound"},
					{ "MessageCount", mbeta_O365_UsageReport[MAILTRAFFIC_SENTMAILS] ?? 0}
				},
				new Hashtable()
				{
					{ "EventType", "Recieved"},
					{ "Direction", "Inbound"},
					{ "MessageCount", mbeta_O365_UsageReport[MAILTRAFFIC_RECIEVEDMAILS] ?? 0}
				}
			};
		}

		/// <summary>
		/// Counts from FillUserDetails: Total users, User for accountEnabled true, UserMailbox for
		/// a non-empty mail field, and AccountDisabled as total minus enabled.
		/// </summary>
		private ArrayList GetUsersJson()
		{
			ArrayList usersArray = new ArrayList();
			Hashtable usersHash = new Hashtable();

			usersHash[EXCHANGE_MAILUSERS_TOTAL] = mbeta_O365_UsageReport[EXCHANGE_MAILUSERS_TOTAL] ?? 0;
			usersHash[EXCHANGE_MAILUSERS_USER] = mbeta_O365_UsageReport[EXCHANGE_MAILUSERS_USER] ?? 0;
			usersHash[EXCHANGE_MAILUSERS_USERMAILBOX] = mbeta_O365_UsageReport[EXCHANGE_MAILUSERS_USERMAILBOX] ?? 0;
			usersHash[EXCHANGE_MAILUSERS_ACCOUNTDISABLED] = mbeta_O365_UsageReport[EXCHANGE_MAILUSERS_ACCOUNTDISABLED] ?? 0;

			usersArray.Add(usersHash);
			return usersArray;
		}

		/// <summary>
		/// Nests the Skype for Business figures under LyncOnline. Active users come from
		/// FillO365ActiveUserReport, organizer conference counts from FillSFBActivityReport and
		/// peer-to-peer session counts from FillSFBP2PActivityReport.
		/// </summary>
		private Hashtable GetLyncOnlineJson()
		{
			Hashtable lyncOnlineHash = new Hashtable();
			Hashtable lyncHash = new Hashtable();

			lyncHash.Add("ActiveUsers", GetLyncActiveUsers());
			lyncHash.Add(LYNC_ONLINE_CONFERENCE, GetLyncConferenceJson());
			lyncHash.Add(LYNC_ONLINE_SESSION, GetLyncSessionJson());

			lyncOnlineHash.Add(LYNC_ONLINE, lyncHash);
			return lyncOnlineHash;
		}

		/// <summary>
		/// The output key is the literal ActiveUsers, while the counter is stored under
		/// SKYPE_ACTIVE_USERS, so the name differs between the counter table and the output.
		/// </summary>
		private Hashtable GetLyncActiveUsers()
		{
			Hashtable lyncActiveUsers = new Hashtable();
			lyncActiveUsers["ActiveUsers"] = mbeta_O365_UsageReport[SKYPE_ACTIVE_USERS] ?? 0;
			return lyncActiveUsers;
		}

		private Hashtable GetLyncConferenceJson()
		{
			Hashtable lyncConferenceJson = new Hashtable();
			lyncConferenceJson[LYNC_ONLINE_CONFERENCE_APPSHARING] = mbeta_O365_UsageReport[LYNC_ONLINE_CONFERENCE_APPSHARING] ?? 0;
			lyncConferenceJson[LYNC_ONLINE_CONFERENCE_AV] = mbeta_O365_UsageReport[LYNC_ONLINE_CONFERENCE_AV] ?? 0;
			lyncConferenceJson[LYNC_ONLINE_CONFERENCE_IM] = mbeta_O365_UsageReport[LYNC_ONLINE_CONFERENCE_IM] ?? 0;
			lyncConferenceJson[LYNC_ONLINE_CONFERENCE_TOTAL] = mbeta_O365_UsageReport[LYNC_ONLINE_CONFERENCE_TOTAL] ?? 0;
			lyncConferenceJson[LYNC_ONLINE_CONFERENCE_WEB] = mbeta_O365_UsageReport[LYNC_ONLINE_CONFERENCE_WEB] ?? 0;
			return lyncConferenceJson;
		}


		private Hashtable GetLyncSessionJson()
		{
			Hashtable lyncSessionJson = new Hashtable();
			lyncSessionJson[LYNC_ONLINE_P2P_CONFERENCE_TOTAL] = mbeta_O365_UsageReport[LYNC_ONLINE_P2P_CONFERENCE_TOTAL] ?? 0;
			lyncSessionJson[LYNC_ONLINE_P2P_CONFERENCE_IM] = mbeta_O365_UsageReport[LYNC_ONLINE_P2P_CONFERENCE_IM] ?? 0;
			lyncSessionJson[LYNC_ONLINE_P2P_CONFERENCE_VIDEO] = mbeta_O365_UsageReport[LYNC_ONLINE_P2P_CONFERENCE_VIDEO] ?? 0;
			lyncSessionJson[LYNC_ONLINE_P2P_CONFERENCE_FILESHARING] = mbeta_O365_UsageReport[LYNC_ONLINE_P2P_CONFERENCE_FILESHARING] ?? 0;
			lyncSessionJson[LYNC_ONLINE_P2P_CONFERENCE_APPSHARING] = mbeta_O365_UsageReport[LYNC_ONLINE_P2P_CONFERENCE_APPSHARING] ?? 0;
			lyncSessionJson[LYNC_ONLINE_P2P_CONFERENCE_AUDIO] = mbeta_O365_UsageReport[LYNC_ONLINE_P2P_CONFERENCE_AUDIO] ?? 0;
			return lyncSessionJson;
		}

		/// <summary>
		/// Groups the browser table, which is always empty, and the per-OS activation counts under
		/// Office365Client.
		/// </summary>
		private Hashtable GetOffice365ClientJson()
		{
			Hashtable office365ClientHash = new Hashtable();
			Hashtable office365Hash = new Hashtable();

			office365ClientHash.Add("Browser", GetO365ClientBrowserJson());
			office365ClientHash.Add("OS", GetO365ClientOSJson());

			office365Hash["Office365Client"] = office365ClientHash;
			return office365Hash;
		}

		private Hashtable GetO365ClientBrowserJson()
		{
			Hashtable hash = new Hashtable();

			return hash;
		}

		/// <summary>
		/// Emits one {Name, Count} entry per OS in the list's order. Each OS constant is also the
		/// key FillOffice365ClientReport stored its count under; for example,
		/// mbeta_O365_UsageReport["Mac"] = 4 becomes {Name: Mac, Count: 4}.
		/// </summary>
		private ArrayList GetO365ClientOSJson()
		{
			ArrayList osArray = new ArrayList();

			List<string> osTypes = new List<string>() { OSTYPE_ANDROID, OSTYPE_IOS, OSTYPE_MAC, OSTYPE_WINDOWS, OSTYPE_WINMOBILE };
			foreach (string type in osTypes)
			{
				osArray.Add(new Hashtable()
				{
					{ "Name", type},
					{ CLIENTTYPE_COUNT, mbeta_O365_UsageReport[type] ?? 0}
				});
			}

			return osArray;
		}

		/// <summary>
		/// DriveDeploy and DriveStorage are emitted as empty tables. The site blocks come from
		/// FillSharepointUsage, and the user block combines activation counts with the size of the
		/// user directory.
		/// </summary>
		private Hashtable GetSharePointOnlineJson()
		{
			Hashtable sharePointOnlineHash = new Hashtable();
			Hashtable sharePointHash = new Hashtable();

			sharePointOnlineHash.Add("ActiveUsers", GetSharepointActiveUsers());
			sharePointOnlineHash.Add("DriveDeploy", GetSharepointDriveDeploy());
			sharePointOnlineHash.Add("DriveStorage", GetSharepointDriveStorage());
			sharePointOnlineHash.Add("SiteDeploy", GetSharepointSiteDeploy());
			sharePointOnlineHash.Add("SiteStorage", GetSharepointSiteStorage());

			sharePointHash["SharePointOnline"] = sharePointOnlineHash;

			return sharePointHash;
		}

		/// <summary>
		/// TotalUsers counts the distinct user ids in userDetails, which the DC pass filled;
		/// UniqueUsers is fixed at 0.
		/// </summary>
		private Hashtable GetSharepointActiveUsers()
		{
			Hashtable sharepointUsersHash = new Hashtable();
			sharepointUsersHash[SHAREPOINT_ONLINE_ACTIVEUSERS_LICENSEACQUIRED] = mbeta_O365_UsageReport[SHAREPOINT_ONLINE_ACTIVEUSERS_LICENSEACQUIRED] ?? 0;
			sharepointUsersHash[SHAREPOINT_ONLINE_ACTIVEUSERS_LICENSEASSIGNED] = mbeta_O365_UsageReport[SHAREPOINT_ONLINE_ACTIVEUSERS_LICENSEASSIGNED] ?? 0;
			sharepointUsersHash[SHAREPOINT_ONLINE_ACTIVEUSERS_TOTAL] = userDetails.Count;
			sharepointUsersHash[SHAREPOINT_ONLINE_ACTIVEUSERS_UNIQUE] = 0;
			return sharepointUsersHash;
		}

		private Hashtable GetSharepointDriveDeploy()
		{
			return new Hashtable();
		}

		private Hashtable GetSharepointDriveStorage()
		{
			return new Hashtable();
		}

		private Hashtable GetSharepointSiteDeploy()
		{
			Hashtable sharepointSiteDeployHash = new Hashtable();
			sharepointSiteDeployHash[SHAREPOINT_SITEDEPLOY_ACTIVE] = mbeta_O365_UsageReport[SHAREPOINT_SITEDEPLOY_ACTIVE] ?? 0;
			sharepointSiteDeployHash[SHAREPOINT_SITEDEPLOY_INACTIVE] = mbeta_O365_UsageReport[SHAREPOINT_SITEDEPLOY_INACTIVE] ?? 0;
			return sharepointSiteDeployHash;
		}

		/// <summary>
		/// Both values are in MiB, already divided per site in FillSharepointUsage before summing.
		/// </summary>
		private Hashtable GetSharepointSiteStorage()
		{
			Hashtable sharepointSiteStorageHash = new Hashtable();
			sharepointSiteStorageHash[SHAREPOINT_SITESTORAGE_USED] = mbeta_O365_UsageReport[SHAREPOINT_SITESTORAGE_USED] ?? 0;
			sharepointSiteStorageHash[SHAREPOINT_SITESTORAGE_ALLOCATED] = mbeta_O365_UsageReport[SHAREPOINT_SITESTORAGE_ALLOCATED] ?? 0;
			return sharepointSiteStorageHash;
		}

		/// <summary>
		/// Turns licensePlanDetails into one {Name, LCC} entry per service; for example, {exchange:
		/// 3} becomes {Name: exchange, LCC: 3}. The Licences array is emitted empty, and entry
		/// order follows the Dictionary's enumeration.
		/// </summary>
		private Hashtable GetLicenceJson()
		{
			Hashtable licenceHash = new Hashtable();
			ArrayList userLicenceArray = new ArrayList();

			foreach (var kvPair in licensePlanDetails)
			{
			    userLicenceArray.Add(new Hashtable()
			    {
			        {"Name", kvPair.Key},
			        {"LCC", kvPair.Value}
			    });
			}

			ArrayList serviceDetailsArray = new ArrayList();

			licenceHash["Licence"] = new Hashtable()
			{
				{ "UserLicence", userLicenceArray},
				{ "Licences", serviceDetailsArray }
			};
			return licenceHash;
		}
		#endregion

		#region Utility Methods

		/// <summary>
		/// True only while the local time of day is in [00:05, 00:10); for example, 00:07 gives
		/// true and exactly 00:10 gives false. CollectData checks once per cycle, so the number of
		/// daily reports per day depends on how many cycles fall inside the window.
		/// </summary>
		private static bool IsDailyPollingInterval()
		{
		    TimeSpan startTime = new TimeSpan(0, 5, 0);
            TimeSpan endTime = new TimeSpan(0, 10, 0);
            DateTime currentTime = DateTime.Now;
            if (currentTime.TimeOfDay >= startTime)
			{
				return (DateTime.Now.TimeOfDay < endTime);
			}

			return false;
		}

		/// <summary>
		/// True whenever the current clock hour differs from the hour of the last refresh attempt.
		/// For example, after a refresh at 13:50, a call at 14:05 gives true, while one at 13:59
		/// gives false.
		/// </summary>
		private static bool IsHourlyPollingInterval()
		{
			int currentHour = DateTime.Now.Hour;
			return currentHour != lastPollHour;
		}

		/// <summary>
		/// Maps the service-status names to SS values: ServiceOperational 1, RestoringService 2,
		/// ExtendedRecovery 3, Investigating 4, ServiceRestored 5, FalsePositive 6, PIRPublished 7.
		/// ServiceInterruption, ServiceDegradation, InformationUnavailable, null and any unknown
		/// name give 0. The match is case-sensitive, so "serviceOperational" gives 0.
		/// </summary>
		private static int GetServiceHealthStatus(string healthStatus)
		{
			int statusInt = 0;

			switch (healthStatus)
			{
				case "ServiceInterruption":
				case "ServiceDegradation":
					statusInt = 0;
					break;
				case "RestoringService":
					statusInt = 2;
					break;
				case "ExtendedRecovery":
					statusInt = 3;
					break;
				case "Investigating":
					statusInt = 4;
					break;
				case "ServiceRestored":
					statusInt = 5;
					break;
				case "FalsePositive":
					statusInt = 6;
					break;
				case "PIRPublished":
					statusInt = 7;
					break;
				case "ServiceOperational":
					statusInt = 1;
					break;
				case "InformationUnavailable":
				default:
					break;
			}
			return statusInt;
		}

		/// <summary>
		/// Refreshes only on an hour change or when either token is empty, and rebuilds both
		/// Authorization headers right after. RefreshAccessTokens catches its own errors, so the
		/// headers are rebuilt even after a failed refresh, from whatever tokens are held. True
		/// here means only that nothing threw.
		/// </summary>
		private bool InitializeAccessTokens()
		{
			bool isSuccess = false;
			try 
			{
				if (IsHourlyPollingInterval() || string.IsNullOrEmpty(v10Endpoint_accesstoken) || string.IsNullOrEmpty(v20Endpoint_accesstoken))
				{
					this.RefreshAccessTokens();
					v1HeaderDict["Authorization"] = this.GetV1Header();
					v2HeaderDict["Authorization"] = this.GetV2Header();
				}
				
				isSuccess = true;
			}
			catch (Exception ex)
			{
				this.LogDCError(ex.ToString(), "InitializeAccessToken - Office365New");
			}

			return isSuccess;

		}


		private bool RefreshAccessTokens()
		{
			bool isSuccess = false;

			try
			{
				string serverDetailsLocation = Global.regKeyName + "\\ServerInfo";
				string serverNameKey = "ServerName";
				string serverProtoKey = "ServerProtocol";
				string serverPortKey = "ServerSecurePort";

				string serverName = Util.ReadReg(serverDetailsLocation, serverNameKey);
				string serverProto = Util.ReadReg(serverDetailsLocation, serverProtoKey);
				string serverPort = Util.ReadReg(serverDetailsLocation, serverPortKey);
				string customerId = Util.ReadReg(Global.regKeyName, "CustomerId");
				string licenseKey = Global.monAgentKey;
				string office365Mid = DataCollection.GetJSONElementKey("OFFICE365", "OFFICE365", "MONKEY");


				string plusAccessTokekAPI = string.Format(API_PLUS_AUTHTOKEN, customerId, licenseKey, office365Mid);
				string plus_URL = string.Format("{0}://{1}:{2}/{3}", serverProto, serverName, serverPort, plusAccessTokekAPI);

				string configValue = Util.ReadReg(serverDetailsLocation, "O365AuthUrl");
				string reqURL = (string.IsNullOrEmpty(configValue) ? plus_URL : configValue);

				APIResponse tokenApiResponse = RESTAPIUtility.InvokeRestMethod(reqURL, null, "", RESTAPIUtility.GET);

				if (tokenApiResponse != null)
				{
					v10Endpoint_accesstoken = (tokenApiResponse.ResponseHeaders["statusat"] ?? "").ToString();
					v20Endpoint_accesstoken = (tokenApiResponse.ResponseHeaders["reportsat"] ?? "").ToString();
					isSuccess = true;
				}
				else
				{
					this.LogData("Got no response for authtoken api : {0}://{1}:{2}", serverProto, serverName, serverPort);
				}

				// Recorded even when the response was null, so a failed refresh is retried within
				// the same hour only if a token is still empty.
				lastPollHour = DateTime.Now.Hour;
			}
			catch (Exception ex)
			{
				this.LogDCError("Exception while refreshing token " + ex.ToString(), "RefreshToken");
			}

			return isSuccess;
		}

		/// <summary>
		/// This method will loads agent based Service and returns Service present or not
		/// </summary>
		private bool DiscoverService()
		{
			string discoveryJson = string.Empty;
			bool result = true;
			try
			{
				// When the registry flag marked the service as added, a discovery document
				// (discovery true, ST as the string "1") is written first. In either case the
				// tenant id is loaded and a full one-time collection runs, so Init does network
				// work before it returns.
				if (isDiscovered)
				{
					Hashtable discoveryHash = new Hashtable();
					discoveryHash.Add("discovery", true);
					discoveryHash.Add("mid", DataCollection.GetJSONElementKey("OFFICE365", "OFFICE365", "MONKEY"));
					discoveryHash.Add("ST", "1");
					discoveryHash.Add("EC", "");
					discoveryJson = JSONAdaptor.JSONFormatter.Instance.ToJSON(discoveryHash);
					app.WriteFile(discoveryJson);
				}

				if (result)
				{
					// tenantID must be set before any status call, and CollectData relies on this
					// assignment having run during Init.
					tenantID = DataCollection.GetJSONElementKey("OFFICE365", "OFFICE365", "TENANTID");
					RunAndWriteReport();
				}

			}
			catch (Exception ex)
			{
				Global.log.PrintText("Office365 Discover Office 365 ..... " + ex.ToString(), Global.NORMAL_LEVEL);
				result = false;
			}
			return result;
		}

		/// <summary>
		/// Runs both passes back to back regardless of the daily window, writing the DC document
		/// before the daily one. It then clears all tables so the first CollectData starts empty.
		/// </summary>
		public void RunAndWriteReport()
		{
			this.LogData("Office365 ReST one time data ");
			try
			{
				this.InitializeAccessTokens();
				//Need to give a delay here so that the reports can be generated by exchange side
				Thread.Sleep(5000);
				this.FillDcPollingReports();
				this.FillDailyPollingReport();

				this.WriteDcPollingData();
				this.WriteDailyPollingData();

				this.ClearDCPollingData();
				this.ClearDailyPollingData();

				this.LogData("One time DC completed");
			}
			catch (Exception ex)
			{
				this.LogData("Exception in one time data collection : {0}", ex);
			}
			
		}

		private bool IsOffice365Discovered()
		{
            if (Util.ReadReg(Global.regKeyName, "IsOffice365added", false).Equals("ADD"))
            {
                isDiscovered = true;
            }
            else
            {
                isDiscovered = false;
            }
            return isDiscovered;
		}

		/// <summary>
		/// Stores the message in app.DCErrors under the provider name, replacing any earlier
		/// message from the same provider, and also logs it. Entries stay until ClearDCPollingData,
		/// so they reach the next DC document written.
		/// </summary>
		private void LogDCError(string errMsg, string provider = "dc")
		{
            app.DCErrors[provider] = errMsg;
			Global.log.PrintText("The provider " + provider + " has thrown the following error " + errMsg, Global.NORMAL_LEVEL);
		}

		/// <summary>
		/// Copies every entry of newHash into originalHash, overwriting matching keys, and returns
		/// originalHash. A null on either side leaves originalHash unchanged.
		/// </summary>
		private static Hashtable MergeIntoHash(Hashtable originalHash, Hashtable newHash)
		{
			if (originalHash == null || newHash == null)
			{
				return originalHash;
			}

			foreach (object key in newHash.Keys)
			{
				originalHash[key] = newHash[key];
			}

			return originalHash;
		}
		
		/// <summary>
		/// Produces "Bearer &lt;token&gt;" with the v1.0 token; GetV2Header does the same with the
		/// v2.0 token.
		/// </summary>
		private string GetV1Header()
		{
			return string.Format(API_HEADER_FORMAT, v10Endpoint_accesstoken);
		}

		private string GetV2Header()
		{
			return string.Format(API_HEADER_FORMAT, v20Endpoint_accesstoken);
		}

		/// <summary>
		/// Everything goes through string.Format, so a message passed without arguments must not
		/// contain braces.
		/// </summary>
		private void LogData(string format, params object[] values)
		{
			Global.log.PrintText(string.Format(format, values), Global.NORMAL_LEVEL);
		}

        #endregion

		#region Data Collection Methods

		/// <summary>
		/// Each step catches its own errors and stores its counters itself, so this order affects
		/// only log order. Every step uses the v2.0 header except FillStatusReport.
		/// </summary>
		private void FillDcPollingReports()
		{
			this.FillGroupReport();
			this.FillSharepointUsage();
			this.FillStatusReport();
			this.FillUserDetails();
			this.FillGroupDetails();
			this.FillDomainDetails();
		}

		/// <summary>
		/// Parses the JSON body as {value: [workload]}, where each workload has an Id and a
		/// FeatureStatus array, and writes one entry per feature into featureStatusTable. A body of
		/// the wrong shape returns early and leaves the table untouched, so the Service block is
		/// empty for that cycle.
		/// </summary>
		private void FillStatusReport()
		{
			try
			{
				this.LogData("Dc started for OFFICE365 service status");
				//{0} = tenantId
				string statusApi = string.Format(API_SERVICE_STATUS, tenantID);
				APIResponse response = RESTAPIUtility.InvokeRestMethod(statusApi, v1HeaderDict, "", RESTAPIUtility.GET);

				object responseObj = JSONAdaptor.JSONFormatter.Instance.ToObject(response.Response);
				if (responseObj == null)
				{
					this.LogData("Json not in the expected format : " + responseObj);
					return;
				}

				Hashtable responseHash = responseObj as Hashtable;
				if (responseHash == null || !responseHash.ContainsKey("value"))
				{
					return;
				}

				ArrayList valueArray = responseHash["value"] as ArrayList;
				if (valueArray == null)
				{
					this.LogData("Value not in the expected formate");
					return;
				}

				Hashtable workloadHash = featureStatusTable;

				foreach (object value in valueArray)
				{
					Hashtable workloadDetails = value as Hashtable;
					if (workloadDetails == null)
					{
						this.LogData("workload not in the expected format");
						continue;
					}

					object id = workloadDetails["Id"];
					ArrayList featureArray = workloadDetails["FeatureStatus"] as ArrayList;

					if (featureArray != null)
					{
						foreach (object feature in featureArray)
						{
							Dictionary<string, object> featureStatus = new Dictionary<string, object>();
							Hashtable featureHash = feature as Hashtable;

							if (featureHash == null)
							{
								this.LogData("FeatureDict not in the expected format");
								continue;
							}

							string serviceName = (featureHash["FeatureDisplayName"] ?? "").ToString();
							string serviceNick = (featureHash["FeatureName"] ?? "").ToString();

							string statusName = (featureHash["FeatureServiceStatus"] ?? "").ToString();
							string statusDisplayName = (featureHash["FeatureServiceStatusDisplayName"] ?? "").ToString();

							// Key example: workload Id Exchange with feature display name Sign-in
							// gives Exchange_Sign-in. A feature repeated under the same workload
							// replaces the earlier entry.
							string key = string.Format("{0}_{1}", id, serviceName);

							featureStatus["SG"] = serviceName;
							featureStatus["SN"] = serviceNick;

							featureStatus["SS"] = GetServiceHealthStatus(statusName);
							featureStatus["SD"] = statusDisplayName;
							featureStatus["MG"] = string.Empty;

							workloadHash[key] = featureStatus;
						}
					}
					else
					{
						this.LogData("FeatureStatus not in the expected format");
					}
				}
			}
			catch (Exception ex)
			{
				this.LogDCError("Failed to get Status Report " + ex.ToString(), "FillStatusReport");
			}
		}

		/// <summary>
		/// Counts rows of the groups-activity CSV. Every row counts toward GroupCreated, deleted or
		/// not, and rows whose Is Deleted column equals True in any letter case count toward
		/// GroupDeleted; for example, three rows with one TRUE give 3 and 1. The counters are
		/// stored after the catch, so a failed call records 0 and 0.
		/// </summary>
		private void FillGroupReport()
		{
			long groupDetailCount = 0;
			long deletedGroups = 0;
			
			try
			{
				this.LogData("Dc started for OFFICE365 group activity");

				string groupDetailApi = API_OFFICE365GROUPSACTIVITY;

				APIResponse groupApiResponse = RESTAPIUtility.InvokeRestMethod(groupDetailApi, v2HeaderDict, "", RESTAPIUtility.GET);
				IFieldFormatter groupDetailFormatter = RESTAPIUtility.ParseResponse(groupApiResponse.Response, FORMAT_TYPE_CSV);
				if (groupDetailFormatter != null)
				{
					string[,] groupDetailArray = groupDetailFormatter.GetFields(0, new string[] { "Group Display Name", "Is Deleted" });
					int rows = groupDetailArray.GetLength(0);

					//Each Row will have a new group ;)
					groupDetailCount = rows;
					for (int i = 0; i < rows; i++)
					{
						if (string.Equals(groupDetailArray[i, 1], bool.TrueString, StringComparison.OrdinalIgnoreCase))
						{
							deletedGroups++;
						}
					}
				}
				else
				{
					this.LogData("Failed to parse response for {0}", groupDetailApi);
				}
			}
			catch (Exception ex)
			{
				this.LogDCError("Exception in DC" + ex.ToString(), "GroupReport");
			}

			mbeta_O365_UsageReport[EXCHANGE_MAILGROUP_GROUPCREATED] = groupDetailCount;
			mbeta_O365_UsageReport[EXCHANGE_MAILGROUP_GROUPDELETED] = deletedGroups;
		}

		/// <summary>
		/// Reads the site-usage CSV, using column 0 as the URL, 1 as Is Deleted, 4 as storage used
		/// and 5 as storage allocated, in bytes. totalSites counts every row, including a row whose
		/// processing threw and a URL seen twice, while sharePointSiteList keeps only the first
		/// entry per URL. Active is stored as total minus deleted; four rows with one deleted give
		/// Active 3 and Inactive 1.
		/// </summary>
		private void FillSharepointUsage()
		{
			long storageConsumed = 0;
			long storageAllocated = 0;
			long inActivedeployementSites = 0;
			long totalSites = 0;


			try
			{
				this.LogData("Dc started for OFFICE365 sharepoint sites");
				string sharepointActivityApi = API_SHAREPOINT_SITES;

				APIResponse sharepointApiResponse = RESTAPIUtility.InvokeRestMethod(sharepointActivityApi, v2HeaderDict, "", RESTAPIUtility.GET);
				IFieldFormatter sharepointFormatter = RESTAPIUtility.ParseResponse(sharepointApiResponse.Response, FORMAT_TYPE_CSV);
				if (sharepointFormatter != null)
				{
					string[,] sharepointUsageArray = sharepointFormatter.GetFields(0, new string[] { "Site URL", "Is Deleted", "Page View Count", "Visited Page Count", "Storage Used (Byte)", "Storage Allocated (Byte)" });
					int rows = sharepointUsageArray.GetLength(0);
					totalSites = rows;

					for (int i = 0; i < rows; i++)
					{
						try
						{
							Hashtable siteHash = new Hashtable();
							siteHash.Add("Type", 2);

							string isDeleted = sharepointUsageArray[i, 1];
							bool deleted = string.Equals(isDeleted,bool.TrueString, StringComparison.OrdinalIgnoreCase);
							if (deleted)
							{
								inActivedeployementSites++;
							}

							siteHash.Add("Status", deleted ? SHAREPOINT_SITEDEPLOY_INACTIVE : SHAREPOINT_SITEDEPLOY_ACTIVE);

							if (!sharePointSiteList.ContainsKey(sharepointUsageArray[i, 0]))
							{
								sharePointSiteList.Add(sharepointUsageArray[i, 0], siteHash);
							}

							long storageUsed = 0;
							if (Int64.TryParse(sharepointUsageArray[i, 4], out storageUsed))
							{
								// Integer division to MiB happens per site before summing:
								// 5,242,880 bytes adds 5, 1,048,575 bytes adds 0, and an
								// unparseable cell adds nothing.
								storageConsumed += storageUsed/(1024 * 1024);
							}

							if (Int64.TryParse(sharepointUsageArray[i, 5], out storageUsed))
							{
								storageAllocated = storageUsed/(1024*1024);
							}
						}
						catch(Exception ex)
						{
							this.LogData("ErrorOn -> FillSharepointUsage :: " + sharepointUsageArray[i, 0] + " :: " + ex);
						}
					}
				}
				else
				{
					this.LogData("Failed to parse response for {0}", sharepointActivityApi);
				}
			}
			catch (Exception ex)
			{
				this.LogDCError("Exception in DC " + ex.ToString(), "SharepointUsage");
			}

			mbeta_O365_UsageReport[SHAREPOINT_SITESTORAGE_ALLOCATED] = storageAllocated;
			mbeta_O365_UsageReport[SHAREPOINT_SITESTORAGE_USED] = storageConsumed;
			mbeta_O365_UsageReport[SHAREPOINT_SITEDEPLOY_INACTIVE] = inActivedeployementSites;
			mbeta_O365_UsageReport[SHAREPOINT_SITEDEPLOY_ACTIVE] = totalSites - inActivedeployementSites;
		}

		/// <summary>
		/// The daily pass consists only of the usage reports; user, group and domain data come from
		/// the DC pass.
		/// </summary>
		private void FillDailyPollingReport()
		{
			this.FillUsageReports();
		}

		private void FillUsageReports()
		{
			FillMbUsageReport();
			FillMailTrafficReport();
			FillMailConnectionClientTypeReport();
			FillO365ActiveUserReport();
			FillSFBActivityReport();
			FillSFBP2PActivityReport();
			FillOffice365ClientReport();
			FillOffice365SPActiveUsersReport();
		}

		/// <summary>
		/// Reads the mailbox-usage CSV, where every row is a mailbox and rows with Is Deleted True
		/// count as inactive. A mailbox counts toward MailboxesOverWarningSize when its used
		/// storage exceeds its warning quota. An unparseable cell leaves its value at 0, so storage
		/// 100 with an unreadable quota counts as over the warning size. ActiveMailboxes is stored
		/// as total minus inactive.
		/// </summary>
		private void FillMbUsageReport()
		{
			long totalMailboxCount = 0;
			long inActiveMailboxCount = 0;
			long mbQuotaExceededCount = 0;
			long mbContentSize = 0;

			try
			{
				this.LogData("Dc started for OFFICE365 Mailbox usage");
				string mailboxusageApi = API_MAILBOXUSAGE;
				APIResponse mbUsageApiResponse = RESTAPIUtility.InvokeRestMethod(mailboxusageApi, v2HeaderDict, "", RESTAPIUtility.GET);
				IFieldFormatter mbUsageFormatter = RESTAPIUtility.ParseResponse(mbUsageApiResponse.Response, FORMAT_TYPE_CSV);
				if (mbUsageFormatter != null)
				{
					string[,] mbUsageArray = mbUsageFormatter.GetFields(0, new string[] { "User Principal Name", "Item Count", "Is Deleted", "Storage Used (Byte)", "Issue Warning Quota (Byte)", "Prohibit Send Quota (Byte)" });
					totalMailboxCount = mbUsageArray.GetLength(0);

					for (int i = 0; i < totalMailboxCount; i++)
					{
						long itemCount = 0;
						long storageUsed = 0;
						long issueWarningQuota = 0;

						if (Int64.TryParse(mbUsageArray[i, 1], out itemCount))
						{
							mbContentSize += itemCount;
						}
						Int64.TryParse(mbUsageArray[i, 3], out storageUsed);
						Int64.TryParse(mbUsageArray[i, 4], out issueWarningQuota);
						if (storageUsed > issueWarningQuota)
						{
							mbQuotaExceededCount++;
						}


						if (string.Equals(mbUsageArray[i, 2], bool.TrueString, StringComparison.OrdinalIgnoreCase))
						{
							inActiveMailboxCount++;
						}
					}

				}
				else
				{
					this.LogData("Failed to parse response for {0}", mailboxusageApi);
				}
			}
			catch (Exception ex)
			{
                this.LogDCError("Exception occured : " + ex.ToString(), "MailBoxUsageReport");
				
			}

			mbeta_O365_UsageReport[EXCHANGE_MAILUSAGE_TOTALMAILBOX] = totalMailboxCount;
			mbeta_O365_UsageReport[EXCHANGE_MAILUSAGE_TOTALINACTIVEMAILBOX] = inActiveMailboxCount;
			mbeta_O365_UsageReport[EXCHANGE_MAILUSAGE_WARNING] = mbQuotaExceededCount;

			mbeta_O365_UsageReport[EXCHANGE_STALE_ACTIVE] = totalMailboxCount - inActiveMailboxCount;
		}

		/// <summary>
		/// Sums the Send and Receive columns over all CSV rows; rows with Send 10, 12 and 8 give
		/// EmailSent 30. Cells that do not parse add nothing, and a failure stores the sums reached
		/// so far.
		/// </summary>
		private void FillMailTrafficReport()
		{
			long totalSentMails = 0;
			long totalRecievedMails = 0;
			try
			{

				string mailTrafficUrl = API_MAILTRAFFIC;

				APIResponse mailTrafficApiResponse = RESTAPIUtility.InvokeRestMethod(mailTrafficUrl, v2HeaderDict, "", RESTAPIUtility.GET);
				IFieldFormatter mailTrafficFormatter = RESTAPIUtility.ParseResponse(mailTrafficApiResponse.Response, FORMAT_TYPE_CSV);
				if (mailTrafficFormatter != null)
				{
					string[,] mailTrafficArray = mailTrafficFormatter.GetFields(1, new string[] { "Send", "Receive", "Read" });

					long sentMails = 0;
					long recievedMails = 0;

					int totalRows = mailTrafficArray.GetLength(0);

					for (int i = 0; i < totalRows; i++)
					{
						if (Int64.TryParse(mailTrafficArray[i, 0], out sentMails))
						{
							totalSentMails += sentMails;
						}

						if (Int64.TryParse(mailTrafficArray[i, 1], out recievedMails))
						{
							totalRecievedMails += recievedMails;
						}
					}
				}
				else
				{
					this.LogData("Mailtraffic Data not in the expected format");
				}
			}
			catch (Exception ex)
			{
				this.LogDCError("Exception in DC " + ex.ToString(), "MailTrafficReport");
			}

			mbeta_O365_UsageReport[MAILTRAFFIC_RECIEVEDMAILS] = totalRecievedMails;
			mbeta_O365_UsageReport[MAILTRAFFIC_SENTMAILS] = totalSentMails;
		}

		/// <summary>
		/// Only the Skype for Business active sum is stored. An unparseable response returns inside
		/// the try and skips the store at the end, so the key stays absent and GetLyncActiveUsers
		/// falls back to 0.
		/// </summary>
		private void FillO365ActiveUserReport()
		{
			long exchangeActiveUsers = 0;
			long exchangeInactiveUsers = 0;

			long lyncActiveUsers = 0;
			long lyncInActiveUsers = 0;
			try
			{
				
				this.LogData("Dc started for OFFICE365 Active users");
                string o365ActiveUserReportUrl = API_OFFICE365ACTIVEUSERS;
                APIResponse o365ActiveUserApiResponse = RESTAPIUtility.InvokeRestMethod(o365ActiveUserReportUrl, v2HeaderDict, "", RESTAPIUtility.GET);
                IFieldFormatter o365ActiveUserReportFormatter = RESTAPIUtility.ParseResponse(o365ActiveUserApiResponse.Response, FORMAT_TYPE_CSV);
                if (o365ActiveUserReportFormatter == null)
                {
                    this.LogData("Failed to parse response for {0}", o365ActiveUserReportUrl);
                    return;
                }
				string[,] activeUserArray = o365ActiveUserReportFormatter.GetFields(1, new string[] { "Exchange Active", "Exchange Inactive", "Skype For Business Active", "Skype For Business Inactive" });

				for (int i = 0; i < activeUserArray.GetLength(0); i++)
				{
					long count;
					if (Int64.TryParse(activeUserArray[i, 0], out count))
					{
						exchangeActiveUsers += count;
					}
					if (Int64.TryParse(activeUserArray[i, 1], out count))
					{
						exchangeInactiveUsers += count;
					}

					if (Int64.TryParse(activeUserArray[i, 2], out count))
					{
						lyncActiveUsers += count;
					}
					if (Int64.TryParse(activeUserArray[i, 3], out count))
					{
						lyncInActiveUsers += count;
					}
				}

			}
			catch (Exception ex)
			{
				this.LogDCError("Exception in DC : " + ex.ToString(), "ActiveUserReport");
			}
			mbeta_O365_UsageReport[SKYPE_ACTIVE_USERS] = lyncActiveUsers;
		}

		/// <summary>
		/// Sums five columns over all rows and stores TotalConferences as their total; IM 10,
		/// Audio/Video 5, App Sharing 2, Web 3 and third-party dial 1 give 21. The telephony figure
		/// sums only the fifth requested column. A null formatter falls through to the store with
		/// all values 0.
		/// </summary>
		private void FillSFBActivityReport()
		{
			long totalIM = 0;
			long totalAudioVideo = 0;
			long totalAppSharing = 0;
			long totalWeb = 0;
			long totalPhoneDial = 0;
			long totalConference = 0;

			try
			{
				this.LogData("Dc started for OFFICE365 Lync");
				string sfbActivityUrl = API_SKYPE_FOR_BUSINESS_ACTIVITY;
				APIResponse sfbAppApiResponse = RESTAPIUtility.InvokeRestMethod(sfbActivityUrl, v2HeaderDict, "", RESTAPIUtility.GET);
				IFieldFormatter sfbAppFormatter = RESTAPIUtility.ParseResponse(sfbAppApiResponse.Response, FORMAT_TYPE_CSV);
				if (sfbAppFormatter != null)
				{
					try
					{
						string[,] sfbAppArray = sfbAppFormatter.GetFields(1, new string[] { "IM", "Audio/Video", "App Sharing", "Web", "Dial-in/out 3rd Party", "Dial-in/out Microsoft" });
						for (int i = 0; i < sfbAppArray.GetLength(0); i++)
						{
							long count;
							if (Int64.TryParse(sfbAppArray[i, 0], out count))
							{
								totalIM += count;
							}
							if (Int64.TryParse(sfbAppArray[i, 1], out count))
							{
								totalAudioVideo += count;
							}
							if (Int64.TryParse(sfbAppArray[i, 2], out count))
							{
								totalAppSharing += count;
							}

							if (Int64.TryParse(sfbAppArray[i, 3], out count))
							{
								totalWeb += count;
							}

							if (Int64.TryParse(sfbAppArray[i, 4], out count))
							{
								totalPhoneDial += count;
							}


						}
					}
					catch (Exception ex)
					{
						this.LogData("ErrorOn -> " + ex);
					}


				}
				else
				{
					this.LogData("Failed to parse response for {0}", sfbActivityUrl);
				}
			}
			catch (Exception ex)
			{
				this.LogDCError("Exception occured " + ex.ToString(), "SFBActivity");
			}

			totalConference = totalIM + totalAudioVideo + totalAppSharing + totalWeb + totalPhoneDial;
			mbeta_O365_UsageReport[LYNC_ONLINE_CONFERENCE_TOTAL] = totalConference;
			mbeta_O365_UsageReport[LYNC_ONLINE_CONFERENCE_TELEPHONE] = totalPhoneDial;
			mbeta_O365_UsageReport[LYNC_ONLINE_CONFERENCE_WEB] = totalWeb;
			mbeta_O365_UsageReport[LYNC_ONLINE_CONFERENCE_IM] = totalIM;
			mbeta_O365_UsageReport[LYNC_ONLINE_CONFERENCE_AV] = totalAudioVideo;
			mbeta_O365_UsageReport[LYNC_ONLINE_CONFERENCE_APPSHARING] = totalAppSharing;
		}

		/// <summary>
		/// Sums the IM, Audio, Video, App Sharing and File Transfer columns. The Audio column feeds
		/// P2PAudioSessions, and TotalP2PSessions is the sum of all five. A response that cannot be
		/// parsed returns before the store, leaving the keys absent for this cycle.
		/// </summary>
		private void FillSFBP2PActivityReport()
		{
			long totalIM = 0;
			long totalAudioVideo = 0;
			long totalVideo = 0;
			long totalAppShare = 0;
			long totalFileTransfer = 0;
			long totalCount = 0;

			try
			{
				this.LogData("Dc started for OFFICE365 Lync P2P");
				string sfbp2pActivityUrl = API_SKYPE_FOR_BUSINESS_P2PACTIVITY;

				APIResponse sfbp2pAppApiResponse = RESTAPIUtility.InvokeRestMethod(sfbp2pActivityUrl, v2HeaderDict, "", RESTAPIUtility.GET);
				IFieldFormatter sfbp2pAppFormatter = RESTAPIUtility.ParseResponse(sfbp2pAppApiResponse.Response, FORMAT_TYPE_CSV);
				if (sfbp2pAppFormatter == null)
				{
					this.LogData("Failed to parse response for {0}", sfbp2pActivityUrl);
					return;
				}

				string[,] sfbp2pAppArray = sfbp2pAppFormatter.GetFields(1, new string[] { "IM", "Audio", "Video", "App Sharing", "File Transfer" });
				for (int i = 0; i < sfbp2pAppArray.GetLength(0); i++)
				{
					long count;
					if (Int64.TryParse(sfbp2pAppArray[i, 0], out count))
					{
						totalIM += count;
					}
					if (Int64.TryParse(sfbp2pAppArray[i, 1], out count))
					{
						totalAudioVideo += count;
					}
					if (Int64.TryParse(sfbp2pAppArray[i, 2], out count))
					{
						totalVideo += count;
					}

					if (Int64.TryParse(sfbp2pAppArray[i, 3], out count))
					{
						totalAppShare += count;
					}

					if (Int64.TryParse(sfbp2pAppArray[i, 4], out count))
					{
						totalFileTransfer += count;
					}
				}
			}
			catch (Exception ex)
			{
				this.LogDCError("Exception in DC : " + ex.ToString(), "LYNC p2p");
			}

			totalCount = totalIM + totalAudioVideo + totalVideo + totalAppShare + totalFileTransfer;
			mbeta_O365_UsageReport[LYNC_ONLINE_P2P_CONFERENCE_TOTAL] = totalCount;
			mbeta_O365_UsageReport[LYNC_ONLINE_P2P_CONFERENCE_VIDEO] = totalVideo;
			mbeta_O365_UsageReport[LYNC_ONLINE_P2P_CONFERENCE_IM] = totalIM;
			mbeta_O365_UsageReport[LYNC_ONLINE_P2P_CONFERENCE_FILESHARING] = totalFileTransfer;
			mbeta_O365_UsageReport[LYNC_ONLINE_P2P_CONFERENCE_AUDIO] = totalAudioVideo;
			mbeta_O365_UsageReport[LYNC_ONLINE_P2P_CONFERENCE_APPSHARING] = totalAppShare;
		}

		/// <summary>
		/// Of the nine requested columns, only indexes 5 to 8 are summed: Outlook For Web into OWA,
		/// then POP3, IMAP4 and SMTP. An unparseable response returns early and skips the store, so
		/// the builder reports 0 for all four.
		/// </summary>
		private void FillMailConnectionClientTypeReport()
		{
			long imapTotalCount = 0;
			long pop3TotalCount = 0;
			long smtpTotalCount = 0;
			long owaTotalCount = 0;

			try
			{

				this.LogData("Dc started for OFFICE365 mailclient");
				string mailAppUsageUrl = API_EMAIL_APP_USAGE_VIEW_APPS;
				APIResponse mailAppApiResponse = RESTAPIUtility.InvokeRestMethod(mailAppUsageUrl, v2HeaderDict, "", RESTAPIUtility.GET);
				IFieldFormatter mailAppFormatter = RESTAPIUtility.ParseResponse(mailAppApiResponse.Response, FORMAT_TYPE_CSV);
				if (mailAppFormatter == null)
				{
					this.LogData("Failed to parse response for {0}", mailAppUsageUrl);
					return;
				}

				string[,] mailAppArray = mailAppFormatter.GetFields(1, new string[] { "Mail For Mac", "Outlook For Mac", "Outlook For Windows", "Outlook For Mobile", "Other For Mobile", "Outlook For Web", "POP3 App", "IMAP4 App", "SMTP App" });
				if (mailAppArray != null && mailAppArray.GetLength(0) > 0)
				{
					long pop3 = 0;
					long imap4 = 0;
					long outlookForWeb = 0;
					long smtp = 0;

					for (int i = 0; i < mailAppArray.GetLength(0); i++)
					{

						if (Int64.TryParse(mailAppArray[i, 5], out outlookForWeb))
						{
							owaTotalCount += outlookForWeb;
						}

						if (Int64.TryParse(mailAppArray[i, 6], out pop3))
						{
							pop3TotalCount += pop3;
						}
						if (Int64.TryParse(mailAppArray[i, 7], out imap4))
						{
							imapTotalCount += imap4;
						}

						if (Int64.TryParse(mailAppArray[i, 8], out smtp))
						{
							smtpTotalCount += smtp;
						}
					}
				}
			}
			catch (Exception ex)
			{
				this.LogDCError("Exception in DC " + ex.ToString(), "MailClientConnType");
			}
			mbeta_O365_UsageReport[CLIENTTYPE_IMAP] = imapTotalCount;
			mbeta_O365_UsageReport[CLIENTTYPE_POP3] = pop3TotalCount;
			mbeta_O365_UsageReport[CLIENTTYPE_SMTP] = smtpTotalCount;
			mbeta_O365_UsageReport[CLIENTTYPE_OWA] = owaTotalCount;
		}


		/// <summary>
		/// Reads only the first data row and takes columns 1 to 5 as the Windows, Mac, Android, iOS
		/// and Windows 10 Mobile counts. An empty array throws on index 0; the exception is caught
		/// and all five are stored as 0.
		/// </summary>
		private void FillOffice365ClientReport()
		{
			long windowsActiveCount = 0;
			long macActiveCount = 0;
			long androidActiveCount = 0;
			long iosActiveCount = 0;
			long windowsMobileActiveCount = 0;

			try
			{
				
				this.LogData("Dc started for OFFICE365 client activity");
				string o365ClientActivityUrl = API_OFFICE365_ACTIVATIONS_VIEW;

				APIResponse o365ClientApiResponse = RESTAPIUtility.InvokeRestMethod(o365ClientActivityUrl, v2HeaderDict, "", RESTAPIUtility.GET);
				IFieldFormatter o365ClientFormatter = RESTAPIUtility.ParseResponse(o365ClientApiResponse.Response, FORMAT_TYPE_CSV);
				if (o365ClientFormatter != null)
				{
					string[,] o365ClientArray = o365ClientFormatter.GetFields(1, new string[] { "Product Type", "Windows", "Mac", "Android", "iOS", "Windows 10 Mobile" });

					long count;
					if (Int64.TryParse(o365ClientArray[0, 1], out count))
					{
						windowsActiveCount = count;
					}

					if (Int64.TryParse(o365ClientArray[0, 2], out count))
					{
						macActiveCount = count;
					}

					if (Int64.TryParse(o365ClientArray[0, 3], out count))
					{
						androidActiveCount = count;
					}

					if (Int64.TryParse(o365ClientArray[0, 4], out count))
					{
						iosActiveCount = count;
					}

					if (Int64.TryParse(o365ClientArray[0, 5], out count))
					{
						windowsMobileActiveCount = count;
					}
				}
				else
				{
					this.LogData("Failed to parse response for {0}", o365ClientActivityUrl);
				}
			}
			catch (Exception ex)
			{
				this.LogDCError("Exception in DC " + ex.ToString(), "Office365ClientReport");
			}
			mbeta_O365_UsageReport[OSTYPE_WINDOWS] = windowsActiveCount;
			mbeta_O365_UsageReport[OSTYPE_MAC] = macActiveCount;
			mbeta_O365_UsageReport[OSTYPE_ANDROID] = androidActiveCount;
			mbeta_O365_UsageReport[OSTYPE_IOS] = iosActiveCount;
			mbeta_O365_UsageReport[OSTYPE_WINMOBILE] = windowsMobileActiveCount;
		}

		/// <summary>
		/// Reads only the first row: Assigned becomes LicensesAssigned and Activated becomes
		/// LicensesAcquired. An empty array throws, is recorded as a DC error, and both values are
		/// stored as 0.
		/// </summary>
		private void FillOffice365SPActiveUsersReport()
		{
			long licenseAdquiredCount = 0;
			long licenseAssignedCount = 0;
			try
			{
				
				this.LogData("Dc started for OFFICE365 user activity");
				string o365SpUserActivityUrl = API_OFFICE365_ACTIVATIONS_USER_VIEW;


				APIResponse o365SPUserApiResponse = RESTAPIUtility.InvokeRestMethod(o365SpUserActivityUrl, v2HeaderDict, "", RESTAPIUtility.GET);
				IFieldFormatter o365SpFormatter = RESTAPIUtility.ParseResponse(o365SPUserApiResponse.Response, FORMAT_TYPE_CSV);
				if (o365SpFormatter == null)
				{
					this.LogData("Failed to parse response for {0}", o365SpUserActivityUrl);
					return;
				}

				string[,] o365SpArray = o365SpFormatter.GetFields(1, new string[] { "Product Type", "Assigned", "Activated" });

				long count;
				if (Int64.TryParse(o365SpArray[0, 1], out count))
				{
					licenseAssignedCount = count;
				}

				if (Int64.TryParse(o365SpArray[0, 2], out count))
				{
					licenseAdquiredCount = count;
				}
			}
			catch (Exception ex)
			{
				this.LogDCError("exception in dc " + ex.ToString(), "O365ActiveUserRprot");
			}
			mbeta_O365_UsageReport[SHAREPOINT_ONLINE_ACTIVEUSERS_LICENSEASSIGNED] = licenseAssignedCount;
			mbeta_O365_UsageReport[SHAREPOINT_ONLINE_ACTIVEUSERS_LICENSEACQUIRED] = licenseAdquiredCount;
		}

		/// <summary>
		/// Reads the JSON users list. Total is the array length, with non-object entries included.
		/// Licensed users are those with at least one assignedLicenses entry, mail-enabled users
		/// have a non-empty mail, and enabled users have accountEnabled text equal to True in any
		/// letter case. ULF and AccountDisabled are differences from the total, so a user without
		/// accountEnabled counts as disabled.
		/// </summary>
		private void FillUserDetails()
		{
			long totalUserCount = 0;
			long licenseUserCount = 0;
			long mailingEnabledUserCount = 0;
			long enabledUserCount = 0;
			
			try
			{
				this.LogData("Dc started for OFFICE365 user details");
				string userDetailApi = API_USERS;

				APIResponse usersDetailResponse = RESTAPIUtility.InvokeRestMethod(userDetailApi, v2HeaderDict, "", RESTAPIUtility.GET);
				Hashtable userDetailHash = JSONAdaptor.JSONFormatter.Instance.ToObject(usersDetailResponse.Response) as Hashtable;

				if (userDetailHash != null && userDetailHash.ContainsKey("value"))
				{
					ArrayList userArray = userDetailHash["value"] as ArrayList;
					if (userArray != null)
					{
						totalUserCount = userArray.Count;

						foreach (object o in userArray)
						{
							Hashtable userData = o as Hashtable;
							if (userData != null)
							{
								object id = userData["id"];
								// A null id makes the Hashtable indexer throw, which ends the
								// loop; the counts gathered so far are still stored after the
								// catch.
								userDetails[id] = userData;

								ArrayList assignedLicense = userData["assignedLicenses"] as ArrayList;
								if (assignedLicense != null && assignedLicense.Count > 0)
								{
									licenseUserCount++;
								}

								string mail = (userData["mail"] ?? "").ToString();
								if (!string.IsNullOrEmpty(mail))
								{
									mailingEnabledUserCount++;
								}

								string accountEnabled = (userData["accountEnabled"] ?? "").ToString();
								if (string.Equals(accountEnabled, bool.TrueString, StringComparison.OrdinalIgnoreCase))
								{
									enabledUserCount++;
								}
								
								
								// Every Enabled plan with a non-empty service name adds 1 for that
								// service. For example, two users each with an Enabled exchange
								// plan plus one Deleted SharePoint plan give exchange 2 and no
								// SharePoint entry. A user with two Enabled plans for the same
								// service adds 2.
								ArrayList assignedPlanArray = userData["assignedPlans"] as ArrayList;

								if (assignedPlanArray != null && assignedPlanArray.Count > 0)
								{
									foreach (object planObject in assignedPlanArray)
									{
										Hashtable assignedPlan = planObject as Hashtable;
										if (assignedPlan != null && assignedPlan.ContainsKey("service")
											&& assignedPlan.ContainsKey("capabilityStatus"))
										{
											string capability = (assignedPlan["capabilityStatus"] ?? "").ToString();
											string service = (assignedPlan["service"] ?? "").ToString();

											if (!string.IsNullOrEmpty(service)
													&& string.Equals(capability, "Enabled", StringComparison.OrdinalIgnoreCase))
											{

												if (licensePlanDetails.ContainsKey(service))
												{
													licensePlanDetails[service] += 1;
												}
												else
												{
													licensePlanDetails[service] = 1;
												}

											}
										}
										else
										{
											this.LogData("License plan detail not found");
										}

									}
								}
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				this.LogDCError("Exception in dc : " + ex.ToString(), "UsersReprot");
			}

			metaDataDetails["TU"] = totalUserCount;
			metaDataDetails["ULT"] = licenseUserCount; //Total licensed users
			metaDataDetails["ULF"] = (totalUserCount - licenseUserCount); // Un licensed users

			mbeta_O365_UsageReport[EXCHANGE_MAILUSERS_TOTAL] = totalUserCount;
			mbeta_O365_UsageReport[EXCHANGE_MAILUSERS_USER] = enabledUserCount;
			mbeta_O365_UsageReport[EXCHANGE_MAILUSERS_USERMAILBOX] = mailingEnabledUserCount;
			mbeta_O365_UsageReport[EXCHANGE_MAILUSERS_ACCOUNTDISABLED] = totalUserCount - enabledUserCount;
		}

		/// <summary>
		/// Counts groups whose mailEnabled or securityEnabled text parses as true. A group with
		/// both counts in both GS and GMS, and a missing or non-boolean value counts in neither. GT
		/// is the array length.
		/// </summary>
		private void FillGroupDetails()
		{
			long mailEnabledGroups = 0, securedEnabledGroups = 0, totalGroups = 0;
			
			try
			{
				this.LogData("Dc started for OFFICE365 group details");
				string groupDetailsApi = API_GROUPS;


				APIResponse groupDetailResponse = RESTAPIUtility.InvokeRestMethod(groupDetailsApi, v2HeaderDict, "", RESTAPIUtility.GET);
				Hashtable groupDetailHash = JSONAdaptor.JSONFormatter.Instance.ToObject(groupDetailResponse.Response) as Hashtable;

				if (groupDetailHash != null && groupDetailHash.ContainsKey("value"))
				{
					ArrayList groupArray = groupDetailHash["value"] as ArrayList;
					if (groupArray != null)
					{
						totalGroups = groupArray.Count;
						foreach (object o in groupArray)
						{
							Hashtable groupData = o as Hashtable;
							if (groupData != null)
							{
								object id = groupData["id"];
								groupDetails[id] = groupData;

								string mailEnabled = (groupData["mailEnabled"] ?? "").ToString();
								string secureEnabled = (groupData["securityEnabled"] ?? "").ToString();

								bool enabled = false;
								if (Boolean.TryParse(mailEnabled, out enabled) && enabled)
								{
									mailEnabledGroups++;
								}

								if (Boolean.TryParse(secureEnabled, out enabled) && enabled)
								{
									securedEnabledGroups++;
								}
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				this.LogDCError("Exception in DC " + ex.ToString(), "Group details");
			}

			metaDataDetails["GT"] = totalGroups;
			metaDataDetails["GS"] = securedEnabledGroups;
			metaDataDetails["GMS"] = mailEnabledGroups;
		}

		/// <summary>
		/// Writes one entry per domain, keyed by its id, with Type 1 and Verified or Unverified; an
		/// isVerified value that does not parse as a boolean gives Unverified. Nothing is stored
		/// after the catch, so a failure leaves domainDetails with whatever was added before it.
		/// </summary>
		private void FillDomainDetails()
		{
			
			this.LogData("Dc started for OFFICE365 Domain details");

			try
			{
				string domainDetailsApi = API_DOMAINS;

				APIResponse domainApiResponse = RESTAPIUtility.InvokeRestMethod(domainDetailsApi, v2HeaderDict, "", RESTAPIUtility.GET);

				
				Hashtable domainDetailsHash = JSONAdaptor.JSONFormatter.Instance.ToObject(domainApiResponse.Response) as Hashtable;

				if (domainDetailsHash != null && domainDetailsHash.ContainsKey("value"))
				{

					ArrayList domainValues = domainDetailsHash["value"] as ArrayList;
					if (domainValues == null)
					{
						this.LogData("Domain details not in the expected format");
						return;
					}

					foreach (object o in domainValues)
					{
						Hashtable domain = o as Hashtable;
						if (domain == null)
						{
							this.LogData("domain detail not in the expected format");
							continue;
						}
						string domainName = (domain["id"] ?? "").ToString();

						string verifiedValue = (domain["isVerified"] ?? "").ToString();
						bool verified = false;
						Boolean.TryParse(verifiedValue, out verified);


						domainDetails[domainName] = new Hashtable() { { "Type", 1 }, { "Status", verified ? "Verified" : "Unverified" } };
					}

				}
				else
				{
					this.LogData("Api data not in the required format {0}", domainApiResponse.Response);
				}
			}
			catch(Exception ex)
			{
				this.LogDCError("Exception in data collection : " + ex.ToString(), "DomainDetails");
			}
			
		}

		private void FillSiteDetails()
		{
		}
		#endregion


		#region Nested Type: DataFormatter
	/// <summary>
	/// Reshapes the serialised daily report using Office365MetricsConfig.xml. Category nodes pick a
	/// report section and its counters, Group nodes nest categories under a name, and an optional
	/// info file adds per-group values and the mid. The fields below are working state shared
	/// across the recursive parse; a new instance per report keeps one report's state out of the
	/// next.
	/// </summary>
	class DataFormatter
	{
		#region Declaration
		/// <summary>
		/// convertHash is the flattened input. counterNameHash maps configured counter names to
		/// display names for the category being parsed. groupHash collects the current category's
		/// or group's output and is replaced or cleared as parsing moves on. jsonHash is the final
		/// document.
		/// </summary>
		Hashtable convertHash;
			string infofile;
			Hashtable groupHash;
			string categoryIn;
			string categoryas;
			Hashtable counterNameHash;
			Hashtable instanceHash;
			Hashtable jsonHash;
			Hashtable infoHash;
			int st;
			private App app;
		#endregion Declaration

		#region Constructor
		public DataFormatter(App app)
		{
			this.app = app;
		}
		#endregion Constructor

		#region Public

			/// <summary>
			/// This Method will process ParseAndConvertFormat
			/// </summary>
			public string ParseAndConvertFormat(string json)
			{
				string jsonString = string.Empty;
				try
				{
					// An empty input returns an empty string without reading the XML. Any
					// exception, including a null input, is logged and also gives an empty string.
					if(json.Length > 0)
					{
						convertHash = this.MakeIPJsonHash(json);
						this.ReadXmlandParse(Global.appExecutableDirectory + "Office365MetricsConfig.xml");
						jsonString = JSONAdaptor.JSONFormatter.Instance.ToJSON(jsonHash);
					}
				}
				catch (Exception ex)
				{
					Global.log.PrintText("Office365 ParseAndConvertFormat Exception...... " + ex.ToString(), Global.NORMAL_LEVEL);
				}
				return jsonString;
			}
        #endregion
		#region Private

        /// <summary>
        /// Unlike GetErrorStatus in the outer class, this writes the ST 0 document itself through
        /// app.WriteFile, and the document stays in jsonHash.
        /// </summary>
        private void SendErrorStatus(string EC)
        {
            try
            {
                jsonHash = new Hashtable();
                jsonHash.Add("ST", 0);
                jsonHash.Add("mid", DataCollection.GetJSONElementKey("OFFICE365", "OFFICE365", "MONKEY"));
                jsonHash.Add("EC", EC);
                string jsonString = JSONAdaptor.JSONFormatter.Instance.ToJSON(jsonHash);
                Global.log.PrintText("CollectData :: Record data over For " + app.AppName, Global.NORMAL_LEVEL);
                app.WriteFile(jsonString);
                Global.log.PrintText("CollectData :: write data over", Global.NORMAL_LEVEL);
            }
            catch (Exception ex)
            {
                Global.log.PrintText("Office365 SendErrorStatus Exception...... " + ex.ToString(), Global.NORMAL_LEVEL);
            }
        }
			/// <summary>
			/// Flattens the report array into one table by copying each element's top-level keys
			/// with all whitespace removed, so "Exchange Online" becomes "ExchangeOnline". A later
			/// element with the same key replaces an earlier one. Input that is not a JSON array
			/// throws inside the try and returns whatever was copied so far.
			/// </summary>
			private Hashtable MakeIPJsonHash(string json)
			{
				Hashtable ipHash = new Hashtable();
				try
				{
					ArrayList jsonArr = JSONAdaptor.JSONFormatter.Instance.ToObject(json) as ArrayList;
					foreach(Hashtable counter in jsonArr)
					{
						foreach(string key in counter.Keys)
						{
							ipHash[Regex.Replace(key,@"\s+","")]= counter[key];
						}
					}
					
				}
				catch(Exception ex)
				{
					Global.log.PrintText("Office365 MakeIPJsonHash Exception...... " + ex.ToString(),Global.NORMAL_LEVEL);
				}
				return	ipHash;
			}
			private void ReadXmlandParse(string xmlfilename)
			{
				XmlDocument xDoc = new XmlDocument();
				// With no resolver, external DTDs and entities referenced by the configuration are
				// not fetched during Load.
				xDoc.XmlResolver = null;
				jsonHash = new Hashtable();
				try 
				{
						xDoc.Load(xmlfilename);
						st = 1;
						// The root's InfoFile attribute names a JSON file next to the executable.
						// Its top-level keys are group names, each mapping counter keys to extra
						// text values, and it may carry a mid.
						infofile = xDoc.DocumentElement.Attributes["InfoFile"].InnerText;
						infoHash = this.infofileJsontoHash(infofile);
						groupHash = new Hashtable();
						foreach(XmlNode node in xDoc.DocumentElement.ChildNodes)
						{
							if (node.NodeType == XmlNodeType.Element)
							{
								if(node.Name == "Category")
								{
									Hashtable catHash = this.ParseCategory(node);
									foreach(string key in catHash.Keys)
									{
										jsonHash[key] = catHash[key];
									}
								}
								else if(node.Name == "Group")
								{
									// For each key listed under this group in the info file, the
									// group's entry is rebuilt as a Hashtable with one more field,
									// named after the group, holding the info value. Entries that
									// are missing or are not dictionaries make the constructor
									// throw and are skipped silently.
									string grpName = node.Attributes["Name"].InnerText;
									groupHash = this.ParseGroup(node);
									Hashtable groupInfo = infoHash[grpName] as Hashtable;
									try
									{
										if(groupInfo != null)
										{
											foreach(string key in groupInfo.Keys)
											{
												try
												{
												Hashtable info = new Hashtable(groupHash [key] as Dictionary<string, object>);
												info.Add (grpName, groupInfo[key].ToString ());
												groupHash [key] = info;
												st =1;
											}
											catch
											{
											}
										}
									}
								}
									catch
									{

									}
									HashUtil.AddtoHash(ref jsonHash,grpName,groupHash);
                                    groupHash.Clear();
								}
							}		
						}
						// The info file's mid takes precedence over the configured MONKEY value.
						// ST, EC (-201 only when st is 0, otherwise empty) and a fixed Re text are
						// then appended. Add throws if a category already produced any of these
						// keys, and the outer catch logs that.
						if(infoHash["mid"] != null)
						{
							jsonHash.Add("mid",infoHash["mid"]);
						}
						else
						{
                        jsonHash.Add("mid", DataCollection.GetJSONElementKey("OFFICE365", "OFFICE365", "MONKEY"));
						}
						jsonHash.Add("ST",st);
						if(st == 0)
						{
							jsonHash.Add("EC", -201);
						}
						else
						{
							jsonHash.Add("EC","");
						}
						jsonHash.Add("Re","Office 365 Service is Up");
				}
				catch(Exception ex)
				{
					Global.log.PrintText("Office365 ReadXml Exception...... "+ ex.ToString(),Global.NORMAL_LEVEL);
				}
			}
			/// <summary>
			/// Recursive form of the top-level loop: categories merge into this group's table, and
			/// nested groups are added under their Name attribute. The nested result passes through
			/// the shared groupHash field, which ParseCategory also overwrites, so it is used right
			/// after the recursive call returns.
			/// </summary>
			private Hashtable ParseGroup(XmlNode groupNode)
			{
				Hashtable gHash = new Hashtable();
				try 
				{
					foreach(XmlNode node in groupNode.ChildNodes)
					{

						if (node.NodeType == XmlNodeType.Element)
						{
							if(node.Name == "Category")
							{
								Hashtable catHash = this.ParseCategory(node);
								foreach(string key in catHash.Keys)
								{
									gHash[key] = catHash[key];
								}
							}
							else if(node.Name == "Group")
							{
								string grpName = node.Attributes["Name"].InnerText;
								groupHash = this.ParseGroup(node);
								Hashtable groupInfo = infoHash[grpName] as Hashtable;
								try
								{
									if(groupInfo != null)
									{
										foreach(string key in groupInfo.Keys)
										{
											try
											{
											Hashtable info = new Hashtable(groupHash [key] as Dictionary<string, object>);
											info.Add (grpName, groupInfo[key].ToString ());
											groupHash [key] = info;
											st =1;
										}
										catch
										{
										}
									}
								}
							}
								catch
								{

								}
								HashUtil.AddtoHash(ref gHash,grpName,groupHash);
								groupHash.Clear();
							}
						}
					}
				}
				catch(Exception ex)
				{
					Global.log.PrintText("Office365 ParseGroup Exception...... " + ex.ToString(), Global.NORMAL_LEVEL);
				}
				return gHash;
			}
			/// <summary>
			/// Builds the counter map from the child elements, then takes convertHash[In][as],
			/// wrapping a single table as a one-row list; In=ExchangeOnline with as=MailUsage gives
			/// one row of mailbox counters. With no Format and no Type, counters are summed
			/// overall; Type groups rows by that field; Format String with Type keeps rows as text.
			/// CountType narrows to counters whose names contain the row's CountType value. The
			/// no-Type branch writes into the existing groupHash without resetting it.
			/// </summary>
			private Hashtable ParseCategory(XmlNode categoryNode)
			{
				try 
				{
				categoryIn = categoryNode.Attributes["In"].InnerText;
				categoryas = categoryNode.Attributes["as"].InnerText;
				counterNameHash = new Hashtable();
				foreach(XmlNode node in categoryNode.ChildNodes)
				{
					if (node.NodeType == XmlNodeType.Element)
					{
						this.ParseCounter(node);
					}		
				}
				ArrayList list = ((Hashtable)convertHash[categoryIn])[categoryas] as ArrayList;
				if(list == null)
				{
					Hashtable singleEntry = ((Hashtable)convertHash[categoryIn])[categoryas] as Hashtable;
					list = new ArrayList();
					list.Add(singleEntry);
				}
				if(list != null)
				{
					if(categoryNode.Attributes["Format"] == null)
					{
						if(categoryNode.Attributes["Type"] == null)
						{
							Dictionary<string,int> counterTotals = new Dictionary<string,int>();
							if(categoryNode.Attributes["CountType"] == null)
							{
								this.CountersWithoutInstanceGen(ref counterTotals,list);
							}
							else
							{
								this.CountersWithoutInstance(ref counterTotals, list,categoryNode);
							}
						}
						else 
						{
							this.groupHash = new Hashtable();
							if(categoryNode.Attributes["CountType"] == null)
							{
								this.CountersWithInstanceGen(list,categoryNode); 
							}
							else
							{
								this.CountersWithInstance(list,categoryNode);
							}
						}
					}
					else if(categoryNode.Attributes["Format"].InnerText == "String" && categoryNode.Attributes["Type"] != null)
					{
						this.groupHash = new Hashtable();
						if(categoryNode.Attributes["CountType"] == null)
						{
							this.CountersWithInstanceGenStr(list,categoryNode); 
						}
						else
						{
							this.CountersWithInstanceStr(list,categoryNode);
						}
					}
						
				}
				else
				{
					this.groupHash = new Hashtable();
					Hashtable catHash = ((Hashtable)convertHash[categoryIn])[categoryas] as Hashtable;
					foreach(string key in catHash.Keys)
					{
						groupHash[counterNameHash[key]] = catHash[key];
					}
				}
				}
				catch(Exception ex)
				{
					Global.log.PrintText("Office365 ParseCategory Exception...... " + ex.ToString(),Global.NORMAL_LEVEL);
				}
				return this.groupHash;
			}
			/// <summary>
			/// Maps Name to DisplayName. A counter element missing either attribute is logged and
			/// skipped, and a repeated Name keeps the last DisplayName.
			/// </summary>
			private void ParseCounter(XmlNode counterNode)
			{
				try 
				{
					this.counterNameHash[counterNode.Attributes["Name"].InnerText] = counterNode.Attributes["DisplayName"].InnerText;
				}
				catch(Exception ex)
				{
					Global.log.PrintText("Office365 ParseCounter Exception...... " + ex.ToString(),Global.NORMAL_LEVEL);
				}
			}
			/// <summary>
			/// Sums each configured counter over all rows and writes the totals into groupHash
			/// under display names; rows {Used: 5} and {Used: 7} give 12 under Used's display name.
			/// Convert.ToInt32 turns a missing value into 0 and throws on a value beyond the int
			/// range. That exception ends the method before any total is written.
			/// </summary>
			private void CountersWithoutInstanceGen(ref Dictionary<string,int> counterTotals,ArrayList list)
			{
				try
				{
					foreach(Hashtable counter in list)
					{
						foreach(string key in this.counterNameHash.Keys)
						{
							if(counterTotals.ContainsKey(key))
							{
								counterTotals[key] += Convert.ToInt32(counter[key]);
							}
							else
							{
								counterTotals.Add(key,Convert.ToInt32(counter[key]));
							}
						}
					}
					foreach(string key in counterTotals.Keys)
					{
						this.groupHash[counterNameHash[key]] = counterTotals[key];
					}
				}
				catch(Exception ex)
				{
					Global.log.PrintText("Office365 CountersWithoutInstanceGen Exception...... " + ex.ToString(),Global.NORMAL_LEVEL);
				}
			}
			/// <summary>
			/// Sums like CountersWithoutInstanceGen, but a row adds only to counters whose
			/// configured name contains that row's CountType value. With CountType ClientType, a
			/// row with ClientType IMAP adds only to counters whose names contain IMAP. A row
			/// without the field yields an empty string, which every name contains, so that row
			/// adds to all counters.
			/// </summary>
			private void CountersWithoutInstance(ref Dictionary<string,int> counterTotals, ArrayList list, XmlNode categoryNode)
			{
				try
				{
					foreach(Hashtable counter in list)
					{
						foreach(string key in this.counterNameHash.Keys)
						{
							if(key.Contains(Convert.ToString(counter[categoryNode.Attributes["CountType"].InnerText])))
							{
								if(counterTotals.ContainsKey(key))
								{
									counterTotals[key] += Convert.ToInt32(counter[key]);
								}
								else
								{
									counterTotals.Add(key,Convert.ToInt32(counter[key]));
								}
							}
						}
					}
					foreach(string key in counterTotals.Keys)
					{
						this.groupHash[counterNameHash[key]] = counterTotals[key];
					}
				}
				catch(Exception ex)
				{
					Global.log.PrintText("Office365 CountersWithoutInstance Exception...... " + ex.ToString(),Global.NORMAL_LEVEL);
				}
			}
			/// <summary>
			/// Groups rows by the value of the field named by Type, using typeList and finalList as
			/// parallel lists in which index i of one matches index i of the other. It sums every
			/// counter per group and adds each group to groupHash under its type value. Rows {Name:
			/// Windows, Count: 3}, {Name: Windows, Count: 2} and {Name: Mac, Count: 1} give Windows
			/// 5 and Mac 1. Rows whose type field is null are skipped.
			/// </summary>
			private void CountersWithInstanceGen(ArrayList list,XmlNode categoryNode)
			{
				try
				{
					ArrayList typeList = new ArrayList();
					ArrayList finalList = new ArrayList();
					foreach(Hashtable counter in list)
					{
						if(counter[categoryNode.Attributes["Type"].InnerText] != null)
						{
							Dictionary<string,int> typeTotals;
							if(typeList.Contains(Convert.ToString(counter[categoryNode.Attributes["Type"].InnerText])))
							{
								typeTotals = finalList[typeList.IndexOf(Convert.ToString(counter[categoryNode.Attributes["Type"].InnerText]))] as Dictionary<string,int>;
							}
							else
							{
								typeTotals = new Dictionary<string,int>();
							}
							foreach(string key in counterNameHash.Keys)
							{
								if(typeTotals.ContainsKey(key))
								{
									typeTotals[key] += Convert.ToInt32(counter[key]);
								}
								else
								{
									typeTotals.Add(key,Convert.ToInt32(counter[key]));
								}
							}
							if(typeList.Contains(Convert.ToString(counter[categoryNode.Attributes["Type"].InnerText])))
							{
								finalList[typeList.IndexOf(Convert.ToString(counter[categoryNode.Attributes["Type"].InnerText]))] =typeTotals;
							}
							else
							{
								typeList.Add(Convert.ToString(counter[categoryNode.Attributes["Type"].InnerText]));
								finalList.Add(typeTotals);
							}
						}
					}
					
					for (int i = 0; i< typeList.Count; i++)
					{
						Dictionary<string,int> typeTotals = finalList[i] as Dictionary<string,int>;
						instanceHash = new Hashtable();
						foreach(string key in typeTotals.Keys)
						{
							this.instanceHash[counterNameHash[key]] = typeTotals[key];
						}
						HashUtil.AddtoHash(ref this.groupHash,Convert.ToString(typeList[i]),this.instanceHash);
					} 
				}
				catch(Exception ex)
				{
					Global.log.PrintText("Office365 CountersWithInstanceGen Exception...... " + ex.ToString(),Global.NORMAL_LEVEL);
				}
			}
			/// <summary>
			/// Groups like CountersWithInstanceGen, but each matching counter adds the row's value
			/// from the field named by the CounterName attribute rather than its own field. Only
			/// counters whose names contain the row's CountType value match. With CountType Kind
			/// and CounterName Value, the row {Kind: Sent, Value: 4} adds 4 to each counter whose
			/// name contains Sent, in that row's type group.
			/// </summary>
			private void CountersWithInstance(ArrayList list,XmlNode categoryNode)
			{
				try
				{
					ArrayList typeList = new ArrayList();
					ArrayList finalList = new ArrayList();
					foreach(Hashtable counter in list)
					{
						if(counter[categoryNode.Attributes["Type"].InnerText] != null)
						{
							Dictionary<string,int> typeTotals;
							if(typeList.Contains(Convert.ToString(counter[categoryNode.Attributes["Type"].InnerText])))
							{
								typeTotals = finalList[typeList.IndexOf(Convert.ToString(counter[categoryNode.Attributes["Type"].InnerText]))] as Dictionary<string,int>;
							}
							else
							{
								typeTotals = new Dictionary<string,int>();
							}
							foreach(string key in counterNameHash.Keys)
							{
								if(key.Contains(Convert.ToString(counter[categoryNode.Attributes["CountType"].InnerText])))
								{
									if(typeTotals.ContainsKey(key))
									{
										typeTotals[key] += Convert.ToInt32(counter[categoryNode.Attributes["CounterName"].InnerText]);
									}
									else
									{
										typeTotals.Add(key,Convert.ToInt32(counter[categoryNode.Attributes["CounterName"].InnerText]));
									}
								}
							}
							if(typeList.Contains(Convert.ToString(counter[categoryNode.Attributes["Type"].InnerText])))
							{
								finalList[typeList.IndexOf(Convert.ToString(counter[categoryNode.Attributes["Type"].InnerText]))] =typeTotals;
							}
							else
							{
								typeList.Add(Convert.ToString(counter[categoryNode.Attributes["Type"].InnerText]));
								finalList.Add(typeTotals);
							}
						}
					}
					
					for (int i = 0; i< typeList.Count; i++)
					{
						Dictionary<string,int> typeTotals = finalList[i] as Dictionary<string,int>;
						instanceHash = new Hashtable();
						foreach(string key in typeTotals.Keys)
						{
							this.instanceHash[counterNameHash[key]] = typeTotals[key];
						}
						HashUtil.AddtoHash(ref this.groupHash,Convert.ToString(typeList[i]),this.instanceHash);
					} 
				}
				catch(Exception ex)
				{
					Global.log.PrintText("Office365 CountersWithInstance Exception...... " + ex.ToString(),Global.NORMAL_LEVEL);
				}
			}


			/// <summary>
			/// Same grouping and CountType matching, but it counts rows instead of summing values:
			/// each row adds 1 to every matching counter of its type. Three rows of type A whose
			/// CountType value matches a counter give that counter 3.
			/// </summary>
			private void CountersWithInstanceStr(ArrayList list,XmlNode categoryNode)
			{
				try
				{
					ArrayList typeList = new ArrayList();
					ArrayList finalList = new ArrayList();
					foreach(Hashtable counter in list)
					{
						if(counter[categoryNode.Attributes["Type"].InnerText] != null)
						{
							Dictionary<string,int> typeTotals;
							if(typeList.Contains(Convert.ToString(counter[categoryNode.Attributes["Type"].InnerText])))
							{
								typeTotals = finalList[typeList.IndexOf(Convert.ToString(counter[categoryNode.Attributes["Type"].InnerText]))] as Dictionary<string,int>;
							}
							else
							{
								typeTotals = new Dictionary<string,int>();
							}
							foreach(string key in counterNameHash.Keys)
							{
								if(key.Contains(Convert.ToString(counter[categoryNode.Attributes["CountType"].InnerText])))
								{
									if(typeTotals.ContainsKey(key))
									{
										typeTotals[key] += 1;
									}
									else
									{
										typeTotals.Add(key,1);
									}
								}
							}
							if(typeList.Contains(Convert.ToString(counter[categoryNode.Attributes["Type"].InnerText])))
							{
								finalList[typeList.IndexOf(Convert.ToString(counter[categoryNode.Attributes["Type"].InnerText]))] =typeTotals;
							}
							else
							{
								typeList.Add(Convert.ToString(counter[categoryNode.Attributes["Type"].InnerText]));
								finalList.Add(typeTotals);
							}
						}
					}
					
					for (int i = 0; i< typeList.Count; i++)
					{
						Dictionary<string,int> typeTotals = finalList[i] as Dictionary<string,int>;
						instanceHash = new Hashtable();
							foreach(string key in typeTotals.Keys)
							{
								this.instanceHash[counterNameHash[key]] = typeTotals[key];
							}
						HashUtil.AddtoHash(ref this.groupHash,Convert.ToString(typeList[i]),this.instanceHash);
					} 
				}
				catch(Exception ex)
				{
					Global.log.PrintText("Office365 CountersWithInstanceStr Exception...... " + ex.ToString(),Global.NORMAL_LEVEL);
				}
			}
			/// <summary>
			/// Keeps rows as text instead of aggregating: each type maps to an array with one table
			/// per row, using display names as keys and raw values as strings, or null when a field
			/// is absent. The two separate try blocks let the types grouped before a failure still
			/// be written to groupHash.
			/// </summary>
			private void CountersWithInstanceGenStr(ArrayList list,XmlNode categoryNode)
			{
				ArrayList typeList = new ArrayList();
				ArrayList finalList = new ArrayList();
				try
				{
					foreach(Hashtable counter in list)
					{
						if(counter[categoryNode.Attributes["Type"].InnerText] != null)
						{
							Dictionary<string,string> rowValues = new Dictionary<string,string>();
							ArrayList typeRows;
							if(typeList.Contains(Convert.ToString(counter[categoryNode.Attributes["Type"].InnerText])))
							{
								typeRows = finalList[typeList.IndexOf(Convert.ToString(counter[categoryNode.Attributes["Type"].InnerText]))] as ArrayList;
							}
							else
							{
								typeRows = new ArrayList();
							}
							foreach(string key in counterNameHash.Keys)
							{
								if(counter[key] != null)
								{
									rowValues.Add(key,counter[key].ToString());
								}
								else
								{
									rowValues.Add(key,null);
								}
							}
							typeRows.Add(rowValues);
							if(typeList.Contains(Convert.ToString(counter[categoryNode.Attributes["Type"].InnerText])))
							{
								finalList[typeList.IndexOf(Convert.ToString(counter[categoryNode.Attributes["Type"].InnerText]))] =typeRows;
							}
							else
							{
								typeList.Add(Convert.ToString(counter[categoryNode.Attributes["Type"].InnerText]));
								finalList.Add(typeRows);
							}
						}
					}
				}
				catch(Exception ex)
				{
					Global.log.PrintText("Office365 Adding string Data to  Array........ "+ ex.ToString(),Global.NORMAL_LEVEL);
				}
				try
				{
					for (int i = 0; i< typeList.Count; i++)
					{
						ArrayList typeRows = finalList[i] as ArrayList;
						ArrayList finalarr = new ArrayList();
						for(int j=0;j<typeRows.Count;j++)
						{
							Dictionary<string,string> rowValues = typeRows[j] as Dictionary<string,string>;
							this.instanceHash = new Hashtable();
							foreach(string key in rowValues.Keys)
							{
								this.instanceHash[counterNameHash[key]] = rowValues[key];
							}
							finalarr.Add(instanceHash);
						}
						HashUtil.AddtoHash(ref this.groupHash,Convert.ToString(typeList[i]),finalarr);
					} 
				}
				catch(Exception ex)
				{
					Global.log.PrintText("Office365 Adding string Data Array to group Hash........ " + ex.ToString(),Global.NORMAL_LEVEL);
				}
			}
			/// <summary>
			/// Reads the file as UTF-16 from the executable directory. A missing file or a parse
			/// exception gives an empty table, while JSON whose top level is not an object gives
			/// null from the as cast.
			/// </summary>
			private Hashtable infofileJsontoHash(string infofile)
			{
				string json = null;
				string infofilePath = Global.appExecutableDirectory + infofile;
				Hashtable infoHash = new Hashtable();
				try
				{
					if(File.Exists(infofilePath))
					{
							json = File.ReadAllText(infofilePath,Encoding.Unicode);
							if(json != null)
							{
								try
								{
									infoHash = JSONAdaptor.JSONFormatter.Instance.ToObject(json) as Hashtable;
								}
								catch(Exception ex)
								{
									Global.log.PrintText("Office365 Reading Json File Details..... " + ex.ToString(),Global.NORMAL_LEVEL);
								}
							}	
					}
				}
				catch(Exception ex)
				{
					Global.log.PrintText("Office365 Make info file Dictionary ..... "+ ex.ToString(),Global.NORMAL_LEVEL);
				}
				return infoHash;
			} 
		#endregion
		}
	#endregion

		#region Fields
		/// <summary>
		/// Relative path appended to the server URL built from the registry. {0} is the customer
		/// id, {1} the agent key and {2} the MONKEY configuration value, each inserted as-is by
		/// string.Format.
		/// </summary>
		public const string API_PLUS_AUTHTOKEN = "plus/GetOf365AccessToken?custID={0}&AGENTKEY={1}&office365mid={2}";

		/// <summary>
		/// The service-status endpoint is called with the v1.0 token, and the Graph endpoints below
		/// with the v2.0 token. The fill methods parse the report endpoints as CSV (period='D7'
		/// selects the last seven days) and parse users, groups and domains as JSON.
		/// </summary>
		public const string API_SERVICE_STATUS = "https://manage.office.com/api/v1.0/{0}/ServiceComms/CurrentStatus";
		public const string API_SHAREPOINT_SITES = "https://graph.microsoft.com/v1.0/reports/getSharePointSiteUsageDetail(period='D7')";
		public const string API_OFFICE365GROUPSACTIVITY = "https://graph.microsoft.com/v1.0/reports/getOffice365GroupsActivityDetail(period='D7')";
		public const string API_MAILBOXUSAGE = "https://graph.microsoft.com/v1.0/reports/getMailboxUsageDetail(period='D7')";
		public const string API_OFFICE365ACTIVEUSERS = "https://graph.microsoft.com/v1.0/reports/getOffice365ServicesUserCounts(period='D7')";
		public const string API_SKYPE_FOR_BUSINESS_ACTIVITY = "https://graph.microsoft.com/v1.0/reports/getSkypeForBusinessOrganizerActivityCounts(period='D7')";
		public const string API_SKYPE_FOR_BUSINESS_P2PACTIVITY = "https://graph.microsoft.com/v1.0/reports/getSkypeForBusinessPeerToPeerActivityCounts(period='D7')";
		public const string API_EMAIL_APP_USAGE_VIEW_APPS = "https://graph.microsoft.com/v1.0/reports/getEmailAppUsageAppsUserCounts(period='D7')";
		public const string API_OFFICE365_ACTIVATIONS_VIEW = "https://graph.microsoft.com/v1.0/reports/getOffice365ActivationCounts";
		public const string API_OFFICE365_ACTIVATIONS_USER_VIEW = "https://graph.microsoft.com/v1.0/reports/getOffice365ActivationsUserCounts";
		public const string API_USERS = "https://graph.microsoft.com/v1.0/users";
		public const string API_GROUPS = "https://graph.microsoft.com/v1.0/groups";
		public const string API_DOMAINS = "https://graph.microsoft.com/v1.0/domains";
		public const string API_MAILTRAFFIC = "https://graph.microsoft.com/v1.0/reports/getEmailActivityCounts(period='D7')";

		/// <summary>
		/// Authorization header template that GetV1Header and GetV2Header fill with a token.
		/// </summary>
		private const string API_HEADER_FORMAT = "Bearer {0}";

		/// <summary>
		/// Format hint passed to RESTAPIUtility.ParseResponse for every report endpoint.
		/// </summary>
		private const string FORMAT_TYPE_CSV = "csv";
		private const string FORMAT_TYPE_JSON = "json";

		#region Exchange

		/// <summary>
		/// These names are keys both in mbeta_O365_UsageReport and in the output JSON. Renaming one
		/// changes the daily document and must match the Category In and as attributes and counter
		/// names in Office365MetricsConfig.xml.
		/// </summary>
		public const string EXCHANGE_ONLINE = "ExchangeOnline";
		public const string EXCHANGE_TOPSENDER = "TopSender";
		public const string EXCHANGE_TOPRECIPIENT = "TopRecipient";
		public const string EXCHANGE_QUARANTINE = "QuarantineMessage";
		public const string EXCHANGE_STALE = "Stale";

		public const string EXCHANGE_STALE_DATE = "StaleMailbox_Date";
		public const string EXCHANGE_STALE_ACTIVE = "ActiveMailboxes";

		public const string EXCHANGE_MAILUSAGE = "MailUsage";
		public const string EXCHANGE_MAILUSAGE_TOTALMAILBOX = "TotalMailboxCount";
		public const string EXCHANGE_MAILUSAGE_TOTALINACTIVEMAILBOX = "TotalInactiveMailboxCount";
		public const string EXCHANGE_MAILUSAGE_WARNING = "MailboxesOverWarningSize";
		public const string EXCHANGE_MAILUSAGE_LESSTHAN25PC = "MailboxesUsedLessthan25Percent";

		public const string EXCHANGE_MAILGROUP = "MailGroupActivity";
		public const string EXCHANGE_MAILGROUP_GROUPCREATED = "GroupCreated";
		public const string EXCHANGE_MAILGROUP_GROUPDELETED = "GroupDeleted";

		public const string EXCHANGE_MAILCONNCLIENT = "MailConnectionClientType";

		public const string EXCHANGE_MAILTRAFFIC = "MailTraffic";

		public const string EXCHANGE_MAILUSERS = "users";
		public const string EXCHANGE_MAILUSERS_TOTAL = "Total";
		public const string EXCHANGE_MAILUSERS_USER = "User";
		public const string EXCHANGE_MAILUSERS_USERMAILBOX = "UserMailbox";
		public const string EXCHANGE_MAILUSERS_ACCOUNTDISABLED = "AccountDisabled";

		#endregion

		#region Lync

		public const string LYNC_ONLINE = "LyncOnline";
		public const string LYNC_ONLINE_ACTIVEUSERS = "ActiveUsers";

		public const string SKYPE_ACTIVE_USERS = "Skype_ActiveUsers";

		public const string LYNC_ONLINE_CONFERENCE = "Conference";
		public const string LYNC_ONLINE_CONFERENCE_TOTAL = "TotalConferences";
		public const string LYNC_ONLINE_CONFERENCE_WEB = "WebConferences";
		public const string LYNC_ONLINE_CONFERENCE_TELEPHONE = "TelephonyConferences";
		public const string LYNC_ONLINE_CONFERENCE_IM = "IMConferences";
		public const string LYNC_ONLINE_CONFERENCE_AV = "AVConferences";
		public const string LYNC_ONLINE_CONFERENCE_APPSHARING = "ApplicationSharingConferences";

		public const string LYNC_ONLINE_SESSION = "Session";
		public const string LYNC_ONLINE_P2P_CONFERENCE_TOTAL = "TotalP2PSessions";
		public const string LYNC_ONLINE_P2P_CONFERENCE_FILESHARING = "P2PFileTransferSessions";
		public const string LYNC_ONLINE_P2P_CONFERENCE_AUDIO = "P2PAudioSessions";
		public const string LYNC_ONLINE_P2P_CONFERENCE_IM = "P2PIMSessions";
		public const string LYNC_ONLINE_P2P_CONFERENCE_VIDEO = "P2PVideoSessions";
		public const string LYNC_ONLINE_P2P_CONFERENCE_APPSHARING = "P2PApplicationSharingSessions";

		#endregion

		#region Client

		/// <summary>
		/// CLIENTTYPE and CLIENTTYPE_COUNT are field names inside the client and OS entries; the
		/// four protocol names serve both as output values and as counter keys.
		/// </summary>
		public const string CLIENTTYPE = "ClientType";
		public const string CLIENTTYPE_IMAP = "IMAP";
		public const string CLIENTTYPE_POP3 = "POP3";
		public const string CLIENTTYPE_SMTP = "SMTP";
		public const string CLIENTTYPE_OWA = "OWA";
		public const string CLIENTTYPE_COUNT = "Count";

		/// <summary>
		/// Each value is both a counter key in mbeta_O365_UsageReport and the Name written into the
		/// OS array.
		/// </summary>
		public const string OSTYPE_WINDOWS = "Windows";
		public const string OSTYPE_MAC = "Mac";
		public const string OSTYPE_IOS = "iOS";
		public const string OSTYPE_WINMOBILE = "WindowsMobile";
		public const string OSTYPE_ANDROID = "Android";


		#endregion

		#region Sharepoint

		/// <summary>
		/// Shares its text with LYNC_ONLINE_ACTIVEUSERS; the two appear in different report
		/// sections, so the keys do not collide.
		/// </summary>
		public const string SHAREPOINT_ONLINE_ACTIVEUSERS = "ActiveUsers";
		public const string SHAREPOINT_ONLINE_ACTIVEUSERS_TOTAL = "TotalUsers";
		public const string SHAREPOINT_ONLINE_ACTIVEUSERS_UNIQUE = "UniqueUsers";
		public const string SHAREPOINT_ONLINE_ACTIVEUSERS_LICENSEASSIGNED = "LicensesAssigned";
		public const string SHAREPOINT_ONLINE_ACTIVEUSERS_LICENSEACQUIRED = "LicensesAcquired";

		public const string SHAREPOINT_SITESTORAGE_USED = "Used";
		public const string SHAREPOINT_SITESTORAGE_ALLOCATED = "Allocated";

		/// <summary>
		/// Also used as the Status text of each SharePoint site entry in SitesandDomains.
		/// </summary>
		public const string SHAREPOINT_SITEDEPLOY_ACTIVE = "Active";
		public const string SHAREPOINT_SITEDEPLOY_INACTIVE = "Inactive";
		#endregion
		#endregion

		#region MailTraffic
		/// <summary>
		/// Keys under which FillMailTrafficReport stores the sent and received sums.
		/// </summary>
		public const string MAILTRAFFIC_SENTMAILS = "EmailSent";
		public const string MAILTRAFFIC_RECIEVEDMAILS = "EmailReceived";
		#endregion
	}
}
