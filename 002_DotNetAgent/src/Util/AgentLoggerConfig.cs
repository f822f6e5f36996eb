/*
 * Provides one shared ILoggerConfig whose default log folder is worked out once, when the first
 * Instance call builds the object. That path sits beside the program's entry assembly, and lookup
 * errors never reach callers.
 */
using WelreRel.DotNetAgent.BasicTypes.Logging;
using System.IO;
using System.Reflection;

namespace DotNetAgent.Util
{
    public class AgentLoggerConfig : ILoggerConfig
    {
        private static AgentLoggerConfig instance;
        /// <summary>
        /// Built lazily on first access; later reads return the same object.
        /// </summary>
        public static AgentLoggerConfig Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new AgentLoggerConfig();
                }
                return instance;
            }
        }

        private AgentLoggerConfig()
        {
            LogDefaultPath = GetLogPath();
        }



        /// <summary>
        /// Example: an entry assembly at C:\app\agent.exe gives C:\app\logs.
        /// </summary>
        private string GetLogPath()
        {
            string dotNetLogLocationPath = string.Empty;
            try
            {
                dotNetLogLocationPath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                dotNetLogLocationPath = Path.Combine(dotNetLogLocationPath, "logs");
            }
            catch { }
            return dotNetLogLocationPath;
        }
        public string LogDefaultPath
        {
            get;
            private set;
        }
        public string ApplicationName
        {
            get;
            private set;
        }
    }
}
