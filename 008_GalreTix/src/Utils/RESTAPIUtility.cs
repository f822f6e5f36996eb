using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using GalreTix.Utils.Formatters;

namespace GalreTix.Utils
{
    /// <summary>
    /// Sends the Office 365 REST requests. When the registry value ServerInfo\O365ApiUrl is set
    /// (e.g. "http://127.0.0.1:8080"), it replaces the scheme and host of every address.
    /// </summary>
    static class RESTAPIUtility
    {
        public const string GET = Constants.HTTP_GET;

        /// <summary>
        /// The answer of a 200 response, null for another success code; an error status throws
        /// a WebException that names it.
        /// </summary>
        public static APIResponse InvokeRestMethod(string url, Dictionary<string, string> headers, string body, string method)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(ApplyApiUrl(url));
            request.Method = method;
            if (headers != null)
            {
                foreach (KeyValuePair<string, string> header in headers)
                {
                    request.Headers[header.Key] = header.Value;
                }
            }
            if (!string.IsNullOrEmpty(body))
            {
                byte[] bodyBytes = Encoding.UTF8.GetBytes(body);
                using (Stream requestStream = request.GetRequestStream())
                {
                    requestStream.Write(bodyBytes, 0, bodyBytes.Length);
                }
            }
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                if ((int)response.StatusCode != Constants.RESPONSE_CODE_OK)
                {
                    Global.log.PrintText("RESTAPIUtility :: " + url + " answered " + (int)response.StatusCode, Global.NORMAL_LEVEL);
                    return null;
                }
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    return new APIResponse(reader.ReadToEnd(), response.Headers);
                }
            }
        }

        /// <summary>
        /// A formatter over the response text in the given format ("csv"), or null for another format.
        /// </summary>
        public static IFieldFormatter ParseResponse(string response, string formatType)
        {
            if (response != null && string.Equals(formatType, Constants.FORMAT_TYPE_CSV, StringComparison.OrdinalIgnoreCase))
            {
                return new CSVFieldFormatter(response);
            }
            return null;
        }

        private static string ApplyApiUrl(string url)
        {
            string apiUrl = Util.ReadReg(Global.regKeyName + "\\ServerInfo", "O365ApiUrl");
            int hostStart = url.IndexOf("://");
            if (string.IsNullOrEmpty(apiUrl) || hostStart < 0)
            {
                return url;
            }
            int pathStart = url.IndexOf('/', hostStart + 3);
            return apiUrl.TrimEnd('/') + (pathStart < 0 ? "" : url.Substring(pathStart));
        }
    }
}
