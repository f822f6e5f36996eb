/*
 * Base64Encode and Base64Decode both use UTF-16LE bytes, so they reverse each other.
 * Base64EncodeUTF8 gives different text: "A" becomes QQ== instead of QQA=.
 */
using System;

namespace PelveVik.Utils {
    internal static class Base64 {
        internal static string Base64Encode(string plainText) {
            var plainTextBytes = System.Text.Encoding.Unicode.GetBytes(plainText);
            return Convert.ToBase64String(plainTextBytes);
    }
        internal static string Base64EncodeUTF8(string plainText) {
            var plainTextBytes = System.Text.Encoding.UTF8.GetBytes(plainText);
            return Convert.ToBase64String(plainTextBytes);
        }
        internal static string Base64Decode(string base64EncodedData) {
            var base64EncodedBytes = Convert.FromBase64String(base64EncodedData);
            return System.Text.Encoding.Unicode.GetString(base64EncodedBytes);
        }
    }
}
