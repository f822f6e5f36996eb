namespace PerfMonitor
{
    /// <summary>
    /// Interface for ErrorStatus Objects
    /// </summary>
    internal interface IErrorCodeStatus
    {
        /// <summary>
        /// Gets the specified error code
        /// </summary>
        int ErrorCode { get; }

        /// <summary>
        /// Gets the specified error message
        /// </summary>
        string Message { get; }
    }
}
