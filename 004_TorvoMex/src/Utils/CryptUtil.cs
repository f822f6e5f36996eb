/*
 * Provides string encryption and Base64 helpers for stored configuration values. AES.Encrypt and
 * AES.Decrypt run Rijndael with a key derived from a passphrase by CreateHashKey, a fixed 16-byte
 * IV and zero padding, and pass ciphertext around as Base64 text, so both sides must use the same
 * passphrase and hash type. Base64 converts text to and from Base64 through either UTF-8 or UTF-16
 * bytes.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.IO;
using TorvoMex.Model;
using TorvoMex.Utils;

namespace TorvoMex.Utils
{
    class CryptUtil
    {
        public CryptUtil() {
        }

    }
    static class AES
    {
        /// <summary>
        /// An empty key throws ArgumentNullException straight to the caller. An empty input, or any
        /// error during encryption, is caught inside, logged, and returns an empty string. The text
        /// is written as UTF-8, padded with zero bytes to the 16-byte block size, and returned as
        /// Base64.
        /// </summary>
        public static string Encrypt(string orginalstr, string key,string type="")
        {
            string strEncrypt = string.Empty;
            if (string.IsNullOrEmpty(key))
            {
                throw new ArgumentNullException("  No Key For Encryption\n");
            }
            try
            {
                if (string.IsNullOrEmpty(orginalstr))
                {
                    throw new ArgumentNullException("  No String For Encryption\n");
                }

                using (Rijndael rijndaelAlgorithm = Rijndael.Create())
                {
                    rijndaelAlgorithm.Key = AES.CreateHashKey(key, type);
                    rijndaelAlgorithm.IV = new byte[16];
                    rijndaelAlgorithm.Padding = PaddingMode.Zeros;

                    ICryptoTransform rijndaelTransform = rijndaelAlgorithm.CreateEncryptor();

                    using (MemoryStream ms = new MemoryStream())
                    {
                        using (CryptoStream cs = new CryptoStream(ms, rijndaelTransform, CryptoStreamMode.Write))
                        {
                            using (StreamWriter writer = new StreamWriter(cs))
                            {
                                writer.Write(orginalstr);
                            }
                            // Disposing the StreamWriter also closes the CryptoStream, which
                            // writes the final padded block, so ms.ToArray() at this point sees
                            // the whole ciphertext.
                            strEncrypt = Convert.ToBase64String(ms.ToArray());
                        }
                    }
                }
            }
            catch (Exception e)
            {
                MainWindow.PrintText("AES Encrypt :: Error Message - " + e.Message);
            }
            return strEncrypt;
        }



        /// <summary>
        /// Reverses Encrypt with the same key derivation, IV and padding. An empty key throws to
        /// the caller; an empty or non-Base64 input is caught, logged and returns an empty string.
        /// Trailing NUL characters left by zero padding are trimmed, so a plaintext that itself
        /// ended in NULs comes back shorter.
        /// </summary>
        public static string Decrypt(string encryptStr, string key,string type="")
        {
            string strDecrypt = string.Empty;
            if (string.IsNullOrEmpty(key))
            {
                throw new ArgumentNullException("  No Key For Decryption\n");
            }
            try
            {
                if (string.IsNullOrEmpty(encryptStr))
                {
                    throw new ArgumentNullException("  No String For Decryption\n");
                }

                using (Rijndael rijndaelAlgorithm = Rijndael.Create())
                {
                    rijndaelAlgorithm.Key = AES.CreateHashKey(key, type);
                    rijndaelAlgorithm.IV = new byte[16];
                    rijndaelAlgorithm.Padding = PaddingMode.Zeros;

                    ICryptoTransform rijndaelTransform = rijndaelAlgorithm.CreateDecryptor();

                    using (MemoryStream ms = new MemoryStream(Convert.FromBase64String(encryptStr)))
                    {
                        using (CryptoStream cs = new CryptoStream(ms, rijndaelTransform, CryptoStreamMode.Read))
                        {
                            using (StreamReader reader = new StreamReader(cs))
                            {
                                strDecrypt = reader.ReadToEnd();
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                MainWindow.PrintText("AES Decrypt :: Error Message - " + e.Message);
            }
            return strDecrypt.TrimEnd('\0');
        }

        /// <summary>
        /// Turns the passphrase's ASCII bytes into the cipher key: "MD5" gives 16 bytes, "SHA256"
        /// 32 and "SHA1" 20, while any other type uses the raw bytes, so the key length equals the
        /// passphrase length. The byte count sets the Rijndael key size; a SHA256 key means 256-bit
        /// encryption. The type comparison is case-sensitive and a null type throws. Non-ASCII
        /// characters become '?' before hashing, so passphrases that differ only there give the
        /// same key.
        /// </summary>
        public static byte[] CreateHashKey(string key, string type)
        {
            if (type.Equals("MD5"))
            {
                MD5 md5 = MD5.Create();
                byte[] inputBytes = System.Text.Encoding.ASCII.GetBytes(key);
                byte[] hash = md5.ComputeHash(inputBytes);
                return hash;
            }
            else if (type.Equals("SHA256"))
            {
                var sha = SHA256.Create();
                var bytes = System.Text.Encoding.ASCII.GetBytes(key);
                var hash = sha.ComputeHash(bytes);
                return hash;
            }
            else if (type.Equals("SHA1"))
            {
                SHA1 _SHA1 = SHA1.Create();
                byte[] inputBytes = System.Text.Encoding.ASCII.GetBytes(key);
                byte[] hash = _SHA1.ComputeHash(inputBytes);
                return hash;
            }
            else
            {
                return System.Text.Encoding.ASCII.GetBytes(key);
            }
        }
    }

    /// <summary>
    /// Base64Encode and Base64Decode use UTF-8 bytes, and the Unicode variants use UTF-16
    /// little-endian bytes, so a value must be decoded with the variant that encoded it: "ab"
    /// becomes "YQBiAA==" with Base64EncodeUnicode. None of these catch errors; a null input or
    /// non-Base64 text throws to the caller.
    /// </summary>
    static class Base64
    {
        internal static string Base64Encode(string plainText)
        {
            var plainTextBytes = System.Text.Encoding.UTF8.GetBytes(plainText);
            return System.Convert.ToBase64String(plainTextBytes);
        }

        internal static string Base64Decode(string base64EncodedData)
        {
            var base64EncodedBytes = System.Convert.FromBase64String(base64EncodedData);
            return System.Text.Encoding.UTF8.GetString(base64EncodedBytes);
        }
        internal static string Base64EncodeUnicode(string plainText)
        {
            var plainTextBytes = System.Text.Encoding.Unicode.GetBytes(plainText);
            return System.Convert.ToBase64String(plainTextBytes);
        }

        internal static string Base64DecodeUnicode(string base64EncodedDataUnicode)
        {
            var base64EncodedBytes = System.Convert.FromBase64String(base64EncodedDataUnicode);
            return System.Text.Encoding.Unicode.GetString(base64EncodedBytes);
        }
    }
}
