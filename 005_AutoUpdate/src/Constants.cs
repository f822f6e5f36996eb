/*
 * Integer result codes shared by the controllers and the process runner; ERROR_SUCCESS (0) is the
 * only value the controllers treat as success.
 */
namespace AutoUpdate
{
    public class Constants
    {
        public const int ERROR_SUCCESS = 0;
        public const int ERROR_INVALID_COMMAND = 1;
        public const int ERROR_DOWNLOAD_FAILED = 2;
        public const int ERROR_ROLLBACK_FAILED = 3;
        public const int ERROR_UPDATE_FAILED = 4;

        public const int ERROR_ALREADY_EXISTS = 183;

        public const int MAX_RETRY_ATTEMPTS = 3;
    }
}
