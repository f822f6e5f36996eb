/*
 * Loads the agent's process-wide settings. Init first calls GetRegKey to pick the 32- or 64-bit
 * registry root, then reads the install directory under it. Only when that value exists does Init
 * derive the working folders and file paths, create the shared Log, and override tuning defaults
 * with registry values. The settings live in static fields, so other classes see the same values
 * once Init has run, and a second call rewrites them. Registry reads go through Util.ReadReg; for
 * most settings a missing or empty value keeps the current value, while a non-numeric one makes
 * Convert throw out of Init.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using System.Collections;

namespace GalreTix {
	internal class Global {
		/// <summary>
		/// Instance field, unlike the static settings. GetRegKey sets it, and Init then uses it to
		/// choose which Windows version key osName is read from.
		/// </summary>
		internal bool isWow6432 = true;
		/// <summary>
		/// GetRegKey chooses this name or the 32-bit one below, and every other key path in Init is
		/// built by appending to the chosen one.
		/// </summary>
		internal const string regKeyName_64 = @"SOFTWARE\\Wow6432Node\\WelreRel\\EvsavoWindowsAgent";
		internal const string regKeyName_32 = @"SOFTWARE\\WelreRel\\EvsavoWindowsAgent";
		/// <summary>
		/// Starts at NORMAL_LEVEL (2). Init replaces it only after most of its startup messages
		/// have already been written.
		/// </summary>
		internal static int logLevel = NORMAL_LEVEL;
		internal static int appLoggerMaxSize = 1;
		internal static int appLoggerMaxFiles = 9;
		internal static int scriptTimeout = 120;
		internal static int appChildDataCount = 100;
		public const int appCount = 11;
		internal static bool disableSQLQueryMasking = false;
		internal static int sqlCmdTimeOut = 30;
		internal static int dbPerThread = 5;
		internal static int maxThreads = 5;
		internal static int maxDBDCFileSize = 153600;
		internal static int unitsPerMTThread = 5;
		internal static int maxMTThreads = 30;
		internal const int DEBUG_LEVEL = 4;
		internal const int NORMAL_LEVEL = 2;
		/// <summary>
		/// Recreated empty on each Init that finds the install directory.
		/// </summary>
		internal static Dictionary<string, object> jsonOuter= null;
		/// <summary>
		/// Token-to-value map built by CreateQueryReplacePatterns; null until Init reaches that
		/// call.
		/// </summary>
		internal static Dictionary<string, string> queryReplacePatterns = null;

		internal static string regKeyName = null;
		internal static string agentInstallDir = null;
		internal static string monAgentKey = null;
		internal static string monAgentKeyName = null;
		internal static string filePath = null;
		internal static string dbFilePath = null;
		internal static string logFileDirectory =null;
		internal static string appExecutableDirectory = null;
		internal static string logFilePath = null;
		internal static string appMonitorDetailsPath = null;
		internal static string oracleKeyName = null;
		internal static string apmFilePath = null;
		internal static string appDetailsFilePath = null;
		internal static string pollValueStr = null;
		internal static string sqlMonitoringRegKey = null;
		internal static string scriptOutputDir = null;
		internal static string powershellTempDir = null;
		internal static string binAppDir = null;
		internal static string scriptDir = null;
		internal static string monDir = null;
		internal static string sqlConfigFilePath = null;
		internal static string appConfigFilePath = null;
		internal static string adSamInfoFilePath = null;
		internal static string scheduleTaskConfigFilePath = null;
		internal static string scheduledTaskConfStr = null;
		internal static string databasesFilePath = null;
		internal static string cryptoUtilDirPath = null;
		internal static string dbPerThreadStr = null;
		internal static string maxThreadsStr = null;
		internal static string sqlCmdTimeOutStr = null;
		internal static string osName = null;	
		internal static Dictionary<string,object> sqlClusterInfo = null;
		internal static Log log = null;
		internal static bool onStart;
		internal static bool plusPerfmon = false;
		internal static bool skipDC = false;
		/// <summary>
		/// Poll interval in seconds; waitInterval holds the same span in milliseconds.
		/// </summary>
		internal static int pollInterval;
		internal static int waitInterval;
		internal static DateTime dctime = DateTime.MinValue;
		/// <summary>
		/// Loaded from PreviousTimeDiff, and left unchanged when that value is absent.
		/// </summary>
		internal static long timeDiff = 0;
		internal static Hashtable AppConfiguration = null;
		internal static Hashtable DatabaseKeys = null;
		internal static string _secValue;
		internal static bool qaAutomationEnabled = false;
		internal static string qaDir;
		internal static string OracleEXEPath;

		/// <summary>
		/// Must run before other code reads these fields. GetRegKey has to come first because every
		/// registry path below starts from regKeyName.
		/// </summary>
		public void Init() {
			onStart = true;			
			GetRegKey();
			agentInstallDir = Util.ReadReg(regKeyName,"AgentInstallDir",false);
			sqlMonitoringRegKey = regKeyName + @"\Apps\SQL";
			// Cleared on every call, even when the install directory is missing, so re-running
			// Init drops previously loaded configuration.
			AppConfiguration = null;
			DatabaseKeys = null;

			// Without an install directory nothing below runs: the paths keep their earlier values
			// and the log is not created here.
			if(agentInstallDir!= null) {	
				sqlClusterInfo = new Dictionary<string, object>();
				dctime = DateTime.MinValue;
				monAgentKeyName = regKeyName + @"\Monitoring";
				oracleKeyName = regKeyName + @"\Apps\Oracle";
				monAgentKey = Util.ReadReg(monAgentKeyName,"MonitoringAgentKey",false);
				monDir = agentInstallDir + "Monitoring\\";
				filePath = agentInstallDir + "Monitoring\\bin\\AppData\\";
				dbFilePath = agentInstallDir + "Monitoring\\bin\\DBData\\";	
				apmFilePath = agentInstallDir + @"Monitoring\apminsight\data\";
				scriptOutputDir = agentInstallDir + @"Monitoring\conf\script-output\";
				powershellTempDir = agentInstallDir + @"Monitoring\conf\PSTemp\";
				
				logFileDirectory = agentInstallDir + @"\Monitoring\logs\Details\";
				logFilePath =  logFileDirectory + @"AppsLog.txt";
				appDetailsFilePath = agentInstallDir +  @"\Monitoring\Apps\APPDetails.txt";
				databasesFilePath = agentInstallDir +  @"\Monitoring\Apps\Databases.txt";	
				sqlConfigFilePath = agentInstallDir + @"\Monitoring\Apps\SQLConfig.txt";
				appConfigFilePath = agentInstallDir +  @"\Monitoring\Apps\AppConfDetails.txt";
				scheduleTaskConfigFilePath = agentInstallDir + @"\Monitoring\Apps\ScheduledTaskConfig.txt";
				// CodeBase is a URI ("file:///C:/dir/x.exe", under Mono "file:///dir/x.exe"); its local
				// path gives the folder.
				appExecutableDirectory = Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath) + @"\";
				appMonitorDetailsPath = appExecutableDirectory + @"AppMonitorDetails.txt";
				scriptDir = agentInstallDir + @"Monitoring\conf\scripts\";
				adSamInfoFilePath = agentInstallDir +  @"\Monitoring\bin\AppBin\ADSamInfo.txt";
				cryptoUtilDirPath = monDir + @"bin\EvsavoCryptoUtil\";
				OracleEXEPath = monDir + @"bin\WinCommunicationExtBin\S247WinCommunincationExt.exe";
				// The 64-bit branch reads the Wow6432Node view of the Windows version key; the
				// 32-bit branch reads the plain path.
				if(isWow6432){
					osName = Util.ReadReg(@"SOFTWARE\\Wow6432Node\\Microsoft\\Windows NT\\CurrentVersion","ProductName",false);
				} else {
					osName = Util.ReadReg(@"SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion","ProductName",false);
				}

				binAppDir = agentInstallDir + @"Monitoring\bin\AppBin\" ;
				jsonOuter = new Dictionary<string, object> ();

				// Created only after logFilePath is set; from here on the shared log can be
				// written to.
				log = new Log();
				log.PrintHeader(" AGENT LOGGING STARTED ",NORMAL_LEVEL);
				log.PrintText("RegKeyName is "+ regKeyName,NORMAL_LEVEL);
				
				pollValueStr = Util.ReadReg(monAgentKeyName,"AppDCInterval",false);
				// A missing or empty AppDCInterval falls back to "300". Because pollValueStr is
				// then never empty, CreateQueryReplacePatterns always adds [POLL] when Init calls
				// it.
				if(string.IsNullOrEmpty(pollValueStr)) {
					pollValueStr = "300";
					log.PrintText("Init :: PollValue is null..... Hence Default Value is Assigned ",NORMAL_LEVEL);
				}
				pollInterval = Convert.ToInt32(pollValueStr);
				// Example: an AppDCInterval of 300 gives pollInterval 300 and waitInterval 300000.
				waitInterval = pollInterval * 1000;

				string previousTimeDiffStr = Util.ReadReg(monAgentKeyName,"PreviousTimeDiff",false);
				if(string.IsNullOrEmpty(previousTimeDiffStr)) {
					log.PrintText("Init :: previousTimeDiffStr is null..... Hence Default Value is Assigned ",NORMAL_LEVEL);
				} else {
					timeDiff = Convert.ToInt64(previousTimeDiffStr);
				}

				dbPerThreadStr = Util.ReadReg(monAgentKeyName,"DBPerThread",false);
				
				if(string.IsNullOrEmpty(dbPerThreadStr)) {
					log.PrintText("Init :: dcPerThreadStr is null..... Hence Default Value is Assigned ",NORMAL_LEVEL);
				} else {
					dbPerThread = Convert.ToInt32(dbPerThreadStr);
				}

				maxThreadsStr = Util.ReadReg(monAgentKeyName,"MaxThreads",false);
				
				if(string.IsNullOrEmpty(maxThreadsStr)) {
					log.PrintText("Init :: maxThreadsStr is null..... Hence Default Value is Assigned ",NORMAL_LEVEL);
				} else {
					maxThreads = Convert.ToInt32(maxThreadsStr);
				}

				string maxDBDCFileSizeStr = Util.ReadReg(monAgentKeyName,"MaxDBDCFileSize",false);
				if(string.IsNullOrEmpty(maxDBDCFileSizeStr)) {
					log.PrintText("Init :: maxDBDCFileSizeStr is null..... Hence Default Value is Assigned ",NORMAL_LEVEL);
				} else {
					maxDBDCFileSize = Convert.ToInt32(maxDBDCFileSizeStr);
					log.PrintText("Init :: MaxDBDCFileSize from reg - "+maxDBDCFileSize, NORMAL_LEVEL);
				}

				string disableSQLQueryMaskingStr = Util.ReadReg(monAgentKeyName,"DisableSQLQueryMasking",false);
				// Case-insensitive, so "true" or "True" also disables masking; any other value, or
				// none at all, resets it to false.
				if(!string.IsNullOrEmpty(disableSQLQueryMaskingStr) && disableSQLQueryMaskingStr.Equals("TRUE", StringComparison.OrdinalIgnoreCase)) {
					disableSQLQueryMasking = true;
					log.PrintText("Init :: disableSQLQueryMasking is set to true", NORMAL_LEVEL);
				} else {
					disableSQLQueryMasking = false;
					log.PrintText("Init :: disableSQLQueryMasking is set to false ", NORMAL_LEVEL);
				}

				string scriptTimeoutStr = Util.ReadReg(monAgentKeyName,"AppScriptTimeout",false);
				// Unlike the neighbouring settings, no log line is written when this value is
				// absent, and scriptTimeout keeps 120 or its earlier value.
				if (!string.IsNullOrEmpty(scriptTimeoutStr)) {
					scriptTimeout = Convert.ToInt32(scriptTimeoutStr);
					log.PrintText("Init :: App Script timeout from reg - " + scriptTimeout,NORMAL_LEVEL);
				}

				sqlCmdTimeOutStr = Util.ReadReg(monAgentKeyName,"SQLCmdTimeOut",false);
				if(string.IsNullOrEmpty(sqlCmdTimeOutStr)) {
					log.PrintText("Init :: sqlCmdTimeOutStr is null..... Hence Default Value is Assigned ",NORMAL_LEVEL);
				} else {
					sqlCmdTimeOut = Convert.ToInt32(sqlCmdTimeOutStr);
				}

				string plusPerfmonStr = Util.ReadReg(monAgentKeyName,"isPlusPerfmon",false);
				// Case-sensitive: only exactly "TRUE" turns this on, so "true" leaves plusPerfmon
				// false.
				if(!string.IsNullOrEmpty(plusPerfmonStr) && plusPerfmonStr.Equals("TRUE")) {
					plusPerfmon = true;
					log.PrintText("Init :: Using PlusPerfmon framework",NORMAL_LEVEL);
				} else {
					plusPerfmon = false;
					log.PrintText("Init :: Not using PlusPerfmon framework",NORMAL_LEVEL);
				}

				string logLevelStr = Util.ReadReg(regKeyName,"AgentLogLevel",false);
				// Read from regKeyName rather than the Monitoring key, with no empty check.
				// Convert.ToInt32 of a null string returns 0, so a missing AgentLogLevel sets
				// logLevel to 0 instead of keeping 2.
				logLevel = Convert.ToInt32(logLevelStr);

				string appLoggerMaxSizeStr = Util.ReadReg(regKeyName, "AppLoggerMaxSize", false);
				if(string.IsNullOrEmpty(appLoggerMaxSizeStr)) {
					log.PrintText("Init :: appLoggerMaxSize is set to 1 MB",NORMAL_LEVEL);
				} else {
					appLoggerMaxSize = Convert.ToInt32(appLoggerMaxSizeStr);
					log.PrintText("Init :: appLoggerMaxSize is set to " + appLoggerMaxSize + " MB",NORMAL_LEVEL);
 				}

				string appLoggerMaxFilesStr = Util.ReadReg(regKeyName,"AppLoggerMaxFiles",false);
				if(string.IsNullOrEmpty(appLoggerMaxFilesStr)) {
					log.PrintText("Init :: appLoggerMaxFiles is set to default - 9",NORMAL_LEVEL);
				} else {
					appLoggerMaxFiles = Convert.ToInt32(appLoggerMaxFilesStr);
					log.PrintText("Init :: appLoggerMaxFiles is set to " + appLoggerMaxFiles,NORMAL_LEVEL);
				}

				// Runs after pollValueStr and agentInstallDir have their final values, because it
				// copies their current values into the pattern map.
				CreateQueryReplacePatterns();

				string qaFlag = Util.ReadReg(monAgentKeyName, "QAEnabled", false);
				// Also case-sensitive. qaDir is set only when QA is enabled; otherwise it keeps
				// any earlier value.
				if(!string.IsNullOrEmpty(qaFlag) && qaFlag.Equals("TRUE")) {
					qaAutomationEnabled = true;
					qaDir = agentInstallDir + @"Monitoring\bin\QA_Automation\AppData\";
					log.PrintText("QA Automation Enabled", NORMAL_LEVEL);
				} else {
					qaAutomationEnabled = false;
				}
			}
		}
		
		/// <summary>
		/// Decides from DotNetAgent.Util.ProcessUtility.Is64BitProcess. True selects the
		/// Wow6432Node key and sets isWow6432; false selects the plain key and clears it.
		/// </summary>
		void GetRegKey()
		{
			if (DotNetAgent.Util.ProcessUtility.Is64BitProcess) {
				regKeyName = regKeyName_64;
				isWow6432 = true;
			} else {
				regKeyName = regKeyName_32;
				isWow6432 = false;
			}
		}

		/// <summary>
		/// Builds a fresh map on each call, so repeated Init runs do not hit duplicate-key errors
		/// from Add. The tokens are literal bracketed strings, and an empty source value simply
		/// leaves its token out.
		/// </summary>
		void CreateQueryReplacePatterns() {
			queryReplacePatterns = new Dictionary<string, string>();
			if (!string.IsNullOrEmpty (pollValueStr)) {
				queryReplacePatterns.Add ("[POLL]", pollValueStr);
			}
			if (!string.IsNullOrEmpty (agentInstallDir)) {
				queryReplacePatterns.Add ("[INSTALLDIR]", agentInstallDir);
			}
		}
	}
}
