/*
 * Encrypts strings with Rijndael locally, like the non-FIPS path of AES.Encrypt: the same
 * CreateHashKey key, fixed IV, zero padding and Base64 output, but with no registry check.
 * AES.Decrypt without FIPS policy can reverse it given the same key and type.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace PelveVik.Utils
{
    internal class AES256
    {
        public static string Encrypt(String orginalstr, String key = "CHANGEME", String type = "")
        {
            String buf = string.Empty;
            // An empty key throws to the caller. An empty string is caught, logged with its stack
            // trace, and returns an empty result.
            if (String.IsNullOrEmpty(key))
            {
                throw new ArgumentNullException("  No Key For Encryption\n");
            }
            try
            {
                if (String.IsNullOrEmpty(orginalstr))
                {
                    throw new ArgumentNullException("  No String For Encryption\n");
                }
                using (Rijndael cipher = Rijndael.Create())
                {
                    cipher.Key = AES.CreateHashKey(key, type);
 
                    cipher.IV = new byte[16];
                    cipher.Padding = PaddingMode.Zeros;
                    var encryptor = cipher.CreateEncryptor(cipher.Key,cipher.IV);
                    using (var ms = new MemoryStream())
                    {
                        using (var cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
                        {
                            using (StreamWriter sw = new StreamWriter(cs))
                            {
                                sw.Write(orginalstr);
                            }
                            // ms is read only after disposing the writer has written the final
                            // block.
                            buf = Convert.ToBase64String(ms.ToArray());
                        }
                    }
                }
               
            }
            catch (Exception e)
            {
                Global.log.PrintText("AES256 Encrypt....." + e.ToString(), false);
            }
            return buf;
        }
    }
}
