using System.IO;
using System.Reflection;
using DotNetAgent.Config;
using DotNetAgent.Util;
using Xunit;

namespace Tests.DotNetAgent
{
    public class LogConfigTests
    {
        [Fact]
        public void LoggerConfigPointsAtLogsBesideTheProgram()
        {
            Assembly entry = Assembly.GetEntryAssembly();
            string expected = entry == null ? string.Empty : Path.Combine(Path.GetDirectoryName(entry.Location), "logs");
            Assert.Equal(expected, AgentLoggerConfig.Instance.LogDefaultPath);
            Assert.Same(AgentLoggerConfig.Instance, AgentLoggerConfig.Instance);
        }

        [Fact]
        public void AgentLogConfigHasDebugDefaults()
        {
            AgentLogConfig config = new AgentLogConfig("agent.conf");
            Assert.Equal("DEBUG", config.LogLevel);
            Assert.Equal(string.Empty, config.LogDir);
            Assert.True(config.EnableLogs);
        }
    }
}
