/*
 * Holds an error code and message pair for IErrorCodeStatus, set once in the constructor.
 */
namespace PerfMonitor
{
    internal class ErrorCodeStatus : IErrorCodeStatus
    {
        public int ErrorCode { get; private set; }
        public string Message { get; private set; }

        public ErrorCodeStatus(int errorCode, string message)
        {
            ErrorCode = errorCode;
            Message = message;
        }
    }
}
