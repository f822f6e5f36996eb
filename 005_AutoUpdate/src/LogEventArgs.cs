/*
 * Log event payload made of a message and a severity. Each severity value equals the matching
 * System.Diagnostics.EventLogEntryType member, so a cast converts between the two.
 */
namespace AutoUpdate
{
    public enum EventLogType
    {
        Information = System.Diagnostics.EventLogEntryType.Information,
        Error = System.Diagnostics.EventLogEntryType.Error,
        Warning = System.Diagnostics.EventLogEntryType.Warning
    }

    public class LogEventArgs : InfoEventArgs
    {
        public LogEventArgs(string message, EventLogType type) : base(message)
        {
            EventType = type;
        }

        public EventLogType EventType { get; set; }
    }
}
