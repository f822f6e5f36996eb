using GalreTix;
using Xunit;

namespace Tests.GalreTix
{
    /// <summary>
    /// Global.Init: the agent's registry settings, and the defaults when they are missing.
    /// </summary>
    public class GlobalTests
    {
        [Fact]
        public void SettingsComeFromTheRegistry()
        {
            string install = AppAgent.Setup("[]", "{}", "AppDCInterval=7", "MaxDBDCFileSize=2048", "DisableSQLQueryMasking=true",
                "isPlusPerfmon=true", "QAEnabled=TRUE", "PreviousTimeDiff=-250");
            Assert.Equal(7, Global.pollInterval);
            Assert.Equal(7000, Global.waitInterval);
            Assert.Equal("7", Global.queryReplacePatterns["[POLL]"]);
            Assert.Equal(install, Global.queryReplacePatterns["[INSTALLDIR]"]);
            Assert.Equal(2048, Global.maxDBDCFileSize);
            Assert.True(Global.disableSQLQueryMasking);
            Assert.False(Global.plusPerfmon);
            Assert.True(Global.qaAutomationEnabled);
            Assert.Equal(install + @"Monitoring\bin\QA_Automation\AppData\", Global.qaDir);
            Assert.Equal(-250, Global.timeDiff);
            Assert.Equal(4, Global.logLevel);
            Global.timeDiff = 0;
        }

        [Fact]
        public void MissingSettingsTakeTheDefaults()
        {
            AppAgent.Setup("[]", "{}", "AppDCInterval", "DisableSQLQueryMasking", "QAEnabled", "AgentLogLevel", "PreviousTimeDiff");
            Assert.Equal(300, Global.pollInterval);
            Assert.Equal(300000, Global.waitInterval);
            Assert.Equal("300", Global.queryReplacePatterns["[POLL]"]);
            Assert.False(Global.disableSQLQueryMasking);
            Assert.False(Global.qaAutomationEnabled);
            Assert.Equal(0, Global.logLevel);
            Assert.True(Global.onStart);
        }
    }
}
