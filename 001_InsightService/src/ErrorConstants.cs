/*
 * Holds the success code that IsProductInstalled compares the installer result against.
 */
namespace InsightService
{
    class ErrorConstants
    {
        public const int ERROR_SUCCESS = 0;
    }
}
