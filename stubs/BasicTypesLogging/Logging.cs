// Stand-in for the logging interfaces of the agent's BasicTypes library (another of the maker's
// libraries, served by no registry): only the members 002_DotNetAgent implements.
namespace WelreRel.DotNetAgent.BasicTypes.Logging
{
    public interface ILoggerConfig
    {
        string LogDefaultPath { get; }
        string ApplicationName { get; }
    }

    public interface IAgentLogConfig
    {
        bool IsInitialized { get; }
        void Initialize();
        string LogLevel { get; }
        string LogDir { get; }
        bool EnableLogs { get; }
    }
}
