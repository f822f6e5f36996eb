/*
 * Supplies fixed logging settings through IAgentLogConfig: the constructor calls Initialize, which
 * sets the log level, log directory and enable flag; no other code here changes them.
 */
using DotNetAgent.Util;
using WelreRel.DotNetAgent.BasicTypes.Logging;

namespace DotNetAgent.Config
{
    public class AgentLogConfig : IAgentLogConfig
    {
        public bool IsInitialized { get; private set; }
        public AgentLogConfig(string confFile)
        {
            Initialize();
        }

        public void Initialize()
        {
              // Every instance reports DEBUG with logging on, whatever file path the constructor
              // was given.
              LogLevel = "DEBUG";
              LogDir = "" ;
              EnableLogs = true;            
        }
        public string LogLevel { get; private set; }
        public string LogDir { get; private set; }
        public bool EnableLogs { get; private set; }
    }
}
