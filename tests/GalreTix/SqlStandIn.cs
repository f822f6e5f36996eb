using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Text;
using GalreTix;
using Microsoft.Win32;

namespace Tests.GalreTix
{
    /// <summary>
    /// The SQL Server stand-in (stubs/SqlServer/tds_server.py) on a free port of 127.0.0.1,
    /// answering from a data file the test writes (` stands for " in the JSON given here), and the
    /// agent set up to reach it as the remote instance "127.0.0.1".
    /// </summary>
    sealed class SqlStandIn : IDisposable
    {
        internal const string Instance = "127.0.0.1";
        readonly Process process;
        readonly string dataFile = Path.GetTempFileName();
        internal readonly int Port;
        internal string Mon;

        internal SqlStandIn(params string[] results)
        {
            Write(results);
            ProcessStartInfo start = new ProcessStartInfo("python3", "\"" + Path.Combine(TestEnvironment.RepoDir, "stubs/SqlServer/tds_server.py") + "\" \"" + dataFile + "\"");
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            process = Process.Start(start);
            Port = int.Parse(process.StandardOutput.ReadLine().Split(' ')[1]);
            // The connection strings are cached per instance name for the whole process.
            SQLUtil.ResetAllConnections();
        }

        internal void Write(params string[] results)
        {
            File.WriteAllText(dataFile, ("{`version`:`15.00.2000`,`logins`:{`sa`:`pw`},`databases`:[`master`,`db1`,`db2`],`results`:[" + string.Join(",", results) + "]}").Replace('`', '"'));
        }

        /// <summary>
        /// The agent with the given app list entries, this server as the SQLINSIGHT connection of
        /// the instance and as its remote instance, query masking on; returns the Monitoring folder.
        /// </summary>
        internal string Setup(params string[] apps)
        {
            Mon = AppAgent.Setup("[" + string.Join(",", apps) + "]", ("{`SQLINSIGHT`:{`" + Instance + "`:" + Conf("pw") + "}}").Replace('`', '"'), "DisableSQLQueryMasking") + "Monitoring/";
            Directory.CreateDirectory(Mon + "conf/script-output");
            using (RegistryKey sql = Registry.LocalMachine.CreateSubKey(Global.sqlMonitoringRegKey))
            {
                sql.SetValue("SQLREMOTEINSTANCES", Instance);
            }
            return Mon;
        }

        internal string Conf(string password)
        {
            return "{`ElementName`:`" + Instance + "`,`InstanceName`:`SQLSERVER`,`authtype`:`SQL Server Authentication`,`host`:`" + Instance + "`,`port`:`" + Port
                + "`,`UserName`:`sa`,`password`:`" + password + "`,`isRemote`:`true`,`version`:`15.0.2000`}";
        }

        internal static string App(string name, string element, string keys)
        {
            return AppAgent.App(name, element, keys.Replace('`', '"'));
        }

        internal Hashtable[] Files(string folder, string prefix)
        {
            return AppAgent.DataFiles(Mon + folder, prefix);
        }

        internal static string Result(string match, string columns, string rows)
        {
            return "{`match`:`" + match + "`,`columns`:" + columns + ",`rows`:" + rows + "}";
        }

        /// <summary>
        /// sys.dm_os_performance_counters rows for the query that matches: [category, counter,
        /// instance, value, counter type].
        /// </summary>
        internal static string Perf(string match, string rows)
        {
            return Result(match, "[[`Category`,`nvarchar`],[`Counter`,`nvarchar`],[`Instance`,`nvarchar`],[`Value`,`bigint`],[`Type`,`int`]]", rows);
        }

        internal static void WriteUnicode(string path, string json)
        {
            File.WriteAllText(path, json.Replace('`', '"'), Encoding.Unicode);
        }

        public void Dispose()
        {
            Stop();
            File.Delete(dataFile);
        }

        internal void Stop()
        {
            if (!process.HasExited)
            {
                process.Kill();
                process.WaitForExit();
            }
        }
    }
}
