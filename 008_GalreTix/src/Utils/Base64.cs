using System;

namespace GalreTix.Utils
{
    static class Base64
    {
        /// <summary>
        /// Base64 of the UTF-16 bytes of the text, as the agent's other parts encode it.
        /// </summary>
        internal static string Base64Encode(string plainText)
        {
            return Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(plainText));
        }
    }
}
