/*
 * Holds shared constants for HTTP methods and the OK status, the bearer authorization header
 * format, output format names, and dollar-prefixed placeholder tokens.
 */
using DotNetAgent.Util;  

namespace GalreTix.Utils
{
    class Constants
    {
        public Constants() { }

        public const string HTTP_GET = "GET";
        public const string HTTP_POST = "POST";
        /// <summary>
        /// {0} is a composite-format slot, so string.Format with a token of abc gives "Bearer abc".
        /// </summary>
        public const string AUTHTOKEN_HEADER_FORMAT = "Bearer {0}";

        public const string FORMAT_TYPE_CSV = "csv";
        public const string FORMAT_TYPE_JSON = "json";
        public const string FORMAT_TYPE_HTML = "html";

        public const string ENVIRONMENT_DATE = "$today";
        public const string ENVIRONMENT_PREVDAY = "$yday";
        public const string ENVIRONMENT_TOMORROW = "$tomo";
        public const string ENVIRONMENT_TENANT = "$tenant";

        public const int RESPONSE_CODE_OK = 200;
    }
}
