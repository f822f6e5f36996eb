/*
 * Provides string encryption and decryption with Triple DES and with Rijndael (AES), turning each
 * caller's text key into cipher key bytes by hashing it. Each Encrypt writes the text through a
 * CryptoStream into memory and returns Base64, and each Decrypt reverses this and trims trailing
 * NUL characters. Failures inside the work are logged and swallowed, so callers get an empty
 * string rather than an exception, except for an empty key, which is thrown. The log file's
 * location is looked up once in the registry and cached under a lock, so concurrent callers share
 * one write path.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.IO;
using Microsoft.Win32;

namespace DalleRen
{
    /// <summary>
    /// Shared helpers for both cipher classes: key hashing, registry lookup and an append-only
    /// diagnostic log.
    /// </summary>
    class CryptoUtil
    {
        /// <summary>
        /// SHA1CryptoServiceProvider is 0 and SHA256 is implicitly 1.
        /// </summary>
        internal enum HashingAlgorithm
        {
            SHA1CryptoServiceProvider = 0,
            SHA256
        }

        /// <summary>
        /// Lock object that serializes log appends and the one-time lookup of the install
        /// directory.
        /// </summary>
        static object _mutex = new object();
        /// <summary>
        /// Install directory read from the registry, cached once found; while it stays null the
        /// lookup is retried on every log call.
        /// </summary>
        static string installDir = null;
        /// <summary>
        /// Appended directly to the install directory, so that directory is expected to have no
        /// trailing separator.
        /// </summary>
        static string logFilePath = @"\Monitoring\logs\Details\CryptoUtil.txt";

        /// <summary>
        /// Creates hash bytes for the given key using the chosen hashing algorithm
        /// </summary>
        internal static byte[] CreateHashKey(string key, HashingAlgorithm type = HashingAlgorithm.SHA256)
        {
            // Returns null, never throws: an empty key, an unknown algorithm value or any hashing
            // error all leave this null.
            byte[] keyBytes;
            byte[] finalKeyBytes = null;
            try
            {
                if (String.IsNullOrEmpty(key))
                {
                    throw new ArgumentNullException("CreateHashKey :: key is null");
                }

                // ASCII encoding turns each non-ASCII character into the same replacement byte, so
                // keys differing only in such characters hash alike.
                keyBytes = System.Text.Encoding.ASCII.GetBytes(key);

                switch (type)
                {
                    case HashingAlgorithm.SHA1CryptoServiceProvider:
                        // Triple DES needs a 24-byte key but SHA-1 gives 20 bytes, so the first 4
                        // hash bytes are repeated at the end: hash bytes h0..h19 become key
                        // h0..h19, h0, h1, h2, h3.
                        finalKeyBytes = new byte[24];
                        using (SHA1CryptoServiceProvider sha1CSP = new SHA1CryptoServiceProvider())
                        {
                            var hash = sha1CSP.ComputeHash(keyBytes);
                            Array.Copy(hash, 0, finalKeyBytes, 0, 20);
                            Array.Copy(hash, 0, finalKeyBytes, 20, 4);
                        }
                        break;


                    // SHA-256 gives 32 bytes, which Rijndael takes as a 256-bit key.
                    case HashingAlgorithm.SHA256:
                        var sha256 = SHA256.Create();
                        finalKeyBytes = sha256.ComputeHash(keyBytes);
                        break;

                    // Reached only for an enum value other than the two defined, for example a
                    // cast integer; the result stays null.
                    default:
                        PrintText("Invalid Hashing algorithm Chosen");
                        break;

                }
            }
            catch (Exception ex)
            {
                // The empty-key ArgumentNullException thrown above also lands here, so it is
                // logged rather than passed to the caller.
                PrintText("CryptoUtil - CreateHashKey :: hashAlgorithm - " + type.ToString() + " :: error Message - " + ex.Message + " :: Full Error - " + ex.ToString());
                finalKeyBytes = null;
            }
            return finalKeyBytes;

        }

        /// <summary>
        /// Returns the named value as a string, or null when neither key path exists, the value is
        /// missing, or any registry error occurs.
        /// </summary>
        internal static string ReadReg(string subKeyName)
        {
            string subKeyValue = null;
            RegistryKey rk = Registry.LocalMachine;
            try
            {
                // The 32-bit registry view is checked first, and the native path is used only if
                // that key is absent.
                RegistryKey skr = rk.OpenSubKey(@"SOFTWARE\\Wow6432Node\\WelreRel\\EvsavoWindowsAgent");
                if (skr == null)
                {
                    skr = rk.OpenSubKey(@"SOFTWARE\\WelreRel\\EvsavoWindowsAgent");
                }
                if (skr != null)
                {
                    Object subKeyObject = skr.GetValue(subKeyName);
                    if (subKeyObject != null)
                    {
                        subKeyValue = subKeyObject.ToString();
                    }
                }
            }
            catch (Exception) { }
            return subKeyValue;
        }

        internal static void PrintText(string message)
        {
            try
            {
                // Holding the lock across both the lookup and the append keeps concurrent log
                // lines from interleaving.
                lock (_mutex)
                {
                    if (installDir == null)
                    {
                        installDir = ReadReg("AgentInstallDir");
                    }
                    if (installDir != null)
                    {
                        // Each entry starts with a newline and local timestamp; if the file or
                        // directory cannot be written, the exception is swallowed and the message
                        // is lost.
                        System.IO.File.AppendAllText(installDir + logFilePath, Environment.NewLine + DateTime.Now + " [Lower]  " + message);
                    }
                }
            }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// Triple DES string cipher keyed by the padded SHA-1 hash from CreateHashKey, with an IV of
    /// eight zero bytes.
    /// </summary>
    public class TripleDes
    {
        // Encrypt source string with the given key
        public static string Encrypt(string orginalstr, string key)
        {
            string encryptstr = string.Empty;

            // Checked outside the try, so an empty key throws to the caller while every later
            // failure is only logged.
            if (String.IsNullOrEmpty(key))
            {
                throw new ArgumentNullException("  No Key For Encryption\n");
            }

            try
            {
                // Inside the try, so empty input is logged and Encrypt returns an empty string.
                if (String.IsNullOrEmpty(orginalstr))
                {
                    throw new ArgumentNullException("  No String For Encryption\n");
                }

                using (TripleDESCryptoServiceProvider tripleDESCryptoServiceProvider = new TripleDESCryptoServiceProvider())
                {
                    byte[] keybyte = CryptoUtil.CreateHashKey(key, CryptoUtil.HashingAlgorithm.SHA1CryptoServiceProvider);
                    if (keybyte == null)
                    {
                        CryptoUtil.PrintText("hash bytes returned as null");
                        throw new InvalidDataException("hash bytes returned as null");
                    }
                    // Decrypt builds its decryptor with the same hashed key and eight zero bytes,
                    // which is what lets it reverse this output.
                    var encryptor = tripleDESCryptoServiceProvider.CreateEncryptor(keybyte, new byte[8]);

                    using (MemoryStream ms = new MemoryStream())
                    {
                        using (CryptoStream cryptStream = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
                        {
                            // StreamWriter encodes the text as UTF-8 and, on disposal, flushes and
                            // closes the CryptoStream, which writes the final padded block.
                            using (StreamWriter sw = new StreamWriter(cryptStream))
                            {
                                sw.Write(orginalstr);
                            }
                            // Read only after the writer is disposed so the final block is
                            // included; ToArray still works on the closed MemoryStream.
                            encryptstr = Convert.ToBase64String(ms.ToArray());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                CryptoUtil.PrintText("CryptoUtil - TripleDes Encrypt :: error Message - " + ex.Message + " :: Full Error - " + ex.ToString());
            }

            // Base64 ciphertext on success, empty string on any caught failure.
            return encryptstr;
        }

        // Decrypt encrypted string with the given key
        public static string Decrypt(string encryptStr, string key)
        {
            string decryptstr = string.Empty;
            if (String.IsNullOrEmpty(key))
            {
                throw new ArgumentNullException("  No Key For Encryption\n");
            }
            try
            {
                // Empty ciphertext is logged and yields an empty string rather than an exception.
                if (String.IsNullOrEmpty(encryptStr))
                {
                    throw new ArgumentNullException("  No String For Decryption\n");
                }

                using (TripleDESCryptoServiceProvider tripleDESCryptoServiceProvider = new TripleDESCryptoServiceProvider())
                {
                    byte[] keybyte = CryptoUtil.CreateHashKey(key, CryptoUtil.HashingAlgorithm.SHA1CryptoServiceProvider);
                    if (keybyte == null)
                    {
                        CryptoUtil.PrintText("hash bytes returned as null");
                        throw new InvalidDataException("hash bytes returned as null");
                    }
                    var decryptor = tripleDESCryptoServiceProvider.CreateDecryptor(keybyte, new byte[8]);

                    // Invalid Base64 throws here and is caught below, returning an empty string.
                    using (MemoryStream ms = new MemoryStream(Convert.FromBase64String(encryptStr)))
                    {
                        using (CryptoStream cryptStream = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
                        {
                            // StreamReader detects the encoding from a BOM and otherwise falls
                            // back to UTF-8, matching the writer's UTF-8 output.
                            using (StreamReader sr = new StreamReader(cryptStream))
                            {
                                decryptstr = sr.ReadToEnd();
                            }
                        }
                    }
                }
            } catch (Exception ex)
            {
                CryptoUtil.PrintText("CryptoUtil - TripleDes Decrypt :: error Message - " + ex.Message + " :: Full Error - " + ex.ToString());
            }
            // Strips trailing NUL characters, so text that really ended in NULs comes back
            // shorter.
            return decryptstr.TrimEnd('\0');
        }
    }

    /// <summary>
    /// Rijndael string cipher keyed by the 32-byte SHA-256 hash of the key, with a 16-byte all-zero
    /// IV and zero padding.
    /// </summary>
    public class RijndaelAES
    {
        // Encrypt source string with the given key
        public static string Encrypt(string orginalstr, string key)
        {
            string encryptstr = string.Empty;

            // Same contract as TripleDes: an empty key throws, other failures return an empty
            // string.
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

                using (Rijndael rijAlg = Rijndael.Create())
                {
                    // Uses the default SHA256 algorithm, unlike TripleDes, which asks for the
                    // SHA-1 form.
                    byte[] keybyte = CryptoUtil.CreateHashKey(key);
                    if (keybyte == null)
                    {
                        CryptoUtil.PrintText("hash bytes returned as null");
                        throw new InvalidDataException("hash bytes returned as null");
                    }

                    // some part inspired from - https://msdn.microsoft.com/en-us/library/system.security.cryptography.rijndaelmanaged(v=vs.110).aspx
                    rijAlg.Key = keybyte;
                    // A fixed IV set identically in Decrypt; changing either side alone makes
                    // earlier ciphertext unreadable.
                    rijAlg.IV = new byte[16];
                    // Zero padding fills the last 16-byte block with zero bytes, for example 20
                    // bytes of UTF-8 become 32, and those zeros come back as NUL characters on
                    // decryption.
                    rijAlg.Padding = PaddingMode.Zeros;
                    var encryptor = rijAlg.CreateEncryptor();
                    // Create the streams used for encryption.
                    using (MemoryStream ms = new MemoryStream())
                    {
                        using (CryptoStream cryptStream = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
                        {
                            using (StreamWriter sw = new StreamWriter(cryptStream))
                            {
                                sw.Write(orginalstr);
                            }
                            // Taken after the writer's disposal has flushed the final zero-padded
                            // block.
                            encryptstr = Convert.ToBase64String(ms.ToArray());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                CryptoUtil.PrintText("CryptoUtil - RijndaelAES Encrypt :: error Message - " + ex.Message + " :: Full Error - " + ex.ToString());
            }

            return encryptstr;
        }

        // Decrypt encrypted string with the given key
        public static string Decrypt(string encryptStr, string key)
        {
            string decryptstr = string.Empty;
            if (String.IsNullOrEmpty(key))
            {
                throw new ArgumentNullException("  No Key For Encryption\n");
            }
            try
            {
                if (String.IsNullOrEmpty(encryptStr))
                {
                    throw new ArgumentNullException("  No String For Decryption\n");
                }

                using (Rijndael rijAlg = Rijndael.Create())
                {
                    // Must match Encrypt's key derivation exactly, because zero padding cannot
                    // signal a wrong key and a mismatch yields garbage instead of an error.
                    byte[] keybyte = CryptoUtil.CreateHashKey(key);
                    if (keybyte == null)
                    {
                        CryptoUtil.PrintText("hash bytes returned as null");
                        throw new InvalidDataException("hash bytes returned as null");
                    }

                    // some part inspired from - https://msdn.microsoft.com/en-us/library/system.security.cryptography.rijndaelmanaged(v=vs.110).aspx
                    rijAlg.Key = keybyte;
                    // Key, IV and padding must be the same as in Encrypt for the round trip to
                    // hold.
                    rijAlg.IV = new byte[16];
                    rijAlg.Padding = PaddingMode.Zeros;
                    var decryptor = rijAlg.CreateDecryptor();
                    using (MemoryStream ms = new MemoryStream(Convert.FromBase64String(encryptStr)))
                    {
                        using (CryptoStream cryptStream = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
                        {
                            using (StreamReader sr = new StreamReader(cryptStream))
                            {
                                // The decrypted text still ends with whatever zero bytes padding
                                // added, decoded as NUL characters.
                                decryptstr = sr.ReadToEnd();
                            }
                        }
                    }
                }
            }catch(Exception ex)
            {
                CryptoUtil.PrintText("CryptoUtil - RijndaelAES Decrypt :: error Message - " + ex.Message + " :: Full Error - " + ex.ToString());
            }
            // Trimming NULs removes the zero padding added by Encrypt; any NULs the original text
            // ended with are removed as well.
            return decryptstr.TrimEnd('\0');
        }
    }
}
