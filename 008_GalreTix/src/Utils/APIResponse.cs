using System.Net;

namespace GalreTix.Utils
{
    /// <summary>
    /// The body and headers of one answered REST request; a header that the answer lacks reads as null.
    /// </summary>
    class APIResponse
    {
        public string Response { get; private set; }
        public WebHeaderCollection ResponseHeaders { get; private set; }

        public APIResponse(string response, WebHeaderCollection responseHeaders)
        {
            Response = response;
            ResponseHeaders = responseHeaders;
        }
    }
}
