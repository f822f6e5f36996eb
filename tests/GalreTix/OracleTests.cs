using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using GalreTix;
using GalreTix.Apps;
using JSONAdaptor;
using Xunit;

namespace Tests.GalreTix
{
    /// <summary>
    /// G7: OracleMonitor hands each instance to the agent's helper exe, here the stand-in that
    /// checks the listener and writes the data file into DBData.
    /// </summary>
    public class OracleTests
    {
        /// <summary>
        /// An Oracle instance whose listener is a TCP port of this machine, and its monitor after
        /// Init.
        /// </summary>
        static OracleMonitor SetupOracle(TcpListener listener, out string dbData)
        {
            listener.Start();
            string install = AppAgent.Setup("[" + AppAgent.App("ORACLE", "ORCL", ",\"VERSION\":\"19c\",\"INSIGHTMONITORACTIVATED\":\"TRUE\",\"INSIGHTMONKEY\":\"insight-key\"") + "]",
                "{\"ORACLE\":{\"ORCL\":{\"host\":\"127.0.0.1\",\"port\":\"" + ((IPEndPoint)listener.LocalEndpoint).Port + "\",\"service_name\":\"ORCL\",\"UserName\":\"monitor\",\"password\":\"secret\"}}}");
            dbData = install + "Monitoring/bin/DBData/";
            OracleMonitor oracle = new OracleMonitor();
            Assert.True(oracle.Init());
            return oracle;
        }

        [Fact]
        public void PerfAndInsightRunsReachTheHelper()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            string dbData;
            OracleMonitor oracle = SetupOracle(listener, out dbData);
            oracle.CollectData();
            listener.Stop();

            Hashtable perf = AppAgent.DataFiles(dbData, "ORACLE_oracle-key_0")[0];
            Assert.Equal(1.0, perf["ST"]);
            Assert.Equal("ORCL", (perf["CONF"] as Hashtable)["service_name"]);
            Assert.Single(AppAgent.DataFiles(dbData, "ORACLE_insight-key_4"));
            Hashtable request = JSONFormatter.Instance.ToObject(File.ReadAllText(dbData + "ORACLE_oracle-key_input.txt", Encoding.Unicode)) as Hashtable;
            Assert.Equal("monitor", request["user"]);
            Assert.Equal("agent-key", request["agent_key"]);
        }

        [Fact]
        public void ConfigurationIsCollectedOnceADay()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            string dbData;
            OracleMonitor oracle = SetupOracle(listener, out dbData);
            oracle.CollectData();
            oracle.CollectData();
            Global.timeDiff += 1440 * 60 * 1000;
            oracle.CollectData();
            Global.timeDiff = 0;
            listener.Stop();

            Hashtable[] perf = AppAgent.DataFiles(dbData, "ORACLE_oracle-key_0");
            Assert.Equal(3, perf.Length);
            Assert.True(perf[0].ContainsKey("CONF"));
            Assert.False(perf[1].ContainsKey("CONF"));
            Assert.True(perf[2].ContainsKey("CONF"));
        }
    }
}
