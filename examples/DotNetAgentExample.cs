using System;
using DotNetAgent.Config;
using DotNetAgent.Util;

namespace Examples
{
    /// <summary>DotNetAgent: prints the logger and the agent log configuration.</summary>
    static class DotNetAgentExample
    {
        public static void Run(string[] args)
        {
            Console.WriteLine("log folder: " + AgentLoggerConfig.Instance.LogDefaultPath);
            AgentLogConfig config = new AgentLogConfig("apminsight.conf");
            Console.WriteLine("level=" + config.LogLevel + " dir='" + config.LogDir + "' enabled=" + config.EnableLogs);
        }
    }
}
