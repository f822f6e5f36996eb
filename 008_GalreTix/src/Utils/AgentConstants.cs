namespace GalreTix.Utils
{
    /// <summary>
    /// Values and keys shared by the apps' data files.
    /// </summary>
    class AgentConstants
    {
        public const string TRUE = "TRUE";
        public const string FALSE = "FALSE";
        public const string EC = "EC";
        public const string ST = "ST";
        public const string HYPHEN = "-";
    }

    /// <summary>
    /// Log levels, compared with Global.logLevel (NORMAL_LEVEL 2, DEBUG_LEVEL 4).
    /// </summary>
    enum PrintLog
    {
        Info = Global.NORMAL_LEVEL,
        Debug = Global.DEBUG_LEVEL
    }

    enum OutputLevel
    {
        Error = 1
    }

    /// <summary>
    /// Status values ("St") of a monitored server.
    /// </summary>
    enum STATUS
    {
        DOWN = 0,
        UP = 1
    }
}
