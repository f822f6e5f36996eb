/*
 * Encrypts and decrypts strings for the plugin code. On each call, Encrypt and Decrypt read the
 * Windows FIPS policy value from the registry. When that value is non-zero, they pass the work to
 * an external crypto assembly loaded by reflection. Otherwise they run Rijndael locally, using a
 * key from CreateHashKey, zero padding and Base64 text. Failures inside either method are logged
 * through Global.log and return an empty string, so Global.Init must have created the log first;
 * only an empty key escapes as an exception.
 */
using System;
using System.Text;
using System.IO;
using System.Reflection; 

namespace PelveVik.Utils
{
    internal static class AES
    {
        /// <summary>
        /// Reassigned from Assembly.LoadFile on every FIPS-path call.
        /// </summary>
        private static Assembly CryptoUtilAssembly;
        
        public static string Encrypt(String orginalstr, String key, String type = "")
        {
            String buf = string.Empty;
            // This check sits outside the try, so a null or empty key throws to the caller. An
            // empty input string below is caught, logged, and returns an empty result.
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
                string fipsStatus = RegistryUtil.ReadReg(@"SYSTEM\\CurrentControlSet\\Control\\Lsa\\FipsAlgorithmPolicy", "Enabled");
                // A non-numeric policy value makes Convert.ToInt64 throw; the outer catch logs it
                // and returns empty.
                if (fipsStatus != null && Convert.ToInt64(fipsStatus) != 0)
                {
                    Global.log.PrintText("CryptoUtil :: AES :: Encrypt Fips enabled :: " + fipsStatus, false);
                    
                    try
                    {
                        // The type argument plays no part on this path: the external Encrypt gets
                        // the raw key and input. Any failure to load or invoke is logged with its
                        // stack trace and leaves buf empty.
                        CryptoUtilAssembly = Assembly.LoadFile(Global.cryptoUtildllPath);
                        Type aesType = CryptoUtilAssembly.GetType("EvsavoCryptoUtilHigher.AES");
                        var aes = Activator.CreateInstance(aesType);
                        buf = (string)aesType.InvokeMember("Encrypt",
                                    BindingFlags.InvokeMethod | BindingFlags.DeclaredOnly |
                                    BindingFlags.Public | BindingFlags.Instance, null, aes, new object[] { orginalstr, key });
                    }
                    catch (Exception e)
                    {
                        Global.log.PrintText("AES Encrypt FIPS....." + e.ToString(), false);
                    }    
                    
                }
                else 
                {
                    Global.log.PrintText("CryptoUtil :: AES :: Encrypt Fips not enabled or dot net not present", false);
            
                    using (var cipher = System.Security.Cryptography.Rijndael.Create())
                    {
                        // Rijndael accepts only 16, 24 or 32-byte keys, and any other length
                        // throws here, which the outer catch turns into an empty result. For
                        // example, SHA256 gives 32 bytes, MD5 gives 16, and with no type a
                        // 16-character ASCII key is used as is.
                        cipher.Key = CreateHashKey(key, type);
                        // Encrypt and Decrypt set the same fixed IV, so Decrypt can reverse this
                        // output when given the same key and type.
                        cipher.IV = new byte[16];
                        // Zero padding fills the last block with 0 bytes. A 5-character ASCII
                        // string becomes one 16-byte block, which is 24 Base64 characters.
                        cipher.Padding = System.Security.Cryptography.PaddingMode.Zeros;
                        var encryptor = cipher.CreateEncryptor();
                        using (var ms = new MemoryStream())
                        {
                            using (var cs = new System.Security.Cryptography.CryptoStream(ms, encryptor, System.Security.Cryptography.CryptoStreamMode.Write))
                            {
                                using (StreamWriter sw = new StreamWriter(cs))
                                {
                                    sw.Write(orginalstr);
                                }
                                // The StreamWriter's using must end first: disposing it flushes
                                // and finalizes the CryptoStream, which writes the last padded
                                // block into ms before ToArray reads it.
                                buf = Convert.ToBase64String(ms.ToArray());
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("AES Encrypt....." + e.Message, false);
            }
            return buf;
        }

        /// <summary>
        /// Mirrors Encrypt: the same key check sits outside the try and the same FIPS switch
        /// applies. On the local path the input must be valid Base64, or FromBase64String throws
        /// and the method logs it and returns empty.
        /// </summary>
        public static string Decrypt(String encryptStr, String key, String type = "")
        {
            String buf = string.Empty;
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
                string fipsStatus = RegistryUtil.ReadReg(@"SYSTEM\\CurrentControlSet\\Control\\Lsa\\FipsAlgorithmPolicy", "Enabled");

                if (fipsStatus != null && Convert.ToInt64(fipsStatus) != 0)
                {
                    Global.log.PrintText("CryptoUtil :: AES :: Decrypt Fips enabled :: " + fipsStatus, false);

                    try
                    {
                        CryptoUtilAssembly = Assembly.LoadFile(Global.cryptoUtildllPath);
                        Type aesType = CryptoUtilAssembly.GetType("EvsavoCryptoUtilHigher.AES");
                        var aes = Activator.CreateInstance(aesType);
                        buf = (string)aesType.InvokeMember("Decrypt",
                                    BindingFlags.InvokeMethod | BindingFlags.DeclaredOnly |
                                    BindingFlags.Public | BindingFlags.Instance, null, aes, new object[] { encryptStr, key });
                    }
                    catch (Exception e)
                    {
                        Global.log.PrintText("AES Decrypt FIPS....." + e.ToString(), false);
                    }

                }
                else
                {
                    Global.log.PrintText("CryptoUtil :: AES :: Encrypt Fips not enabled or dot net not present", false);

                    using (var cipher = System.Security.Cryptography.Rijndael.Create())
                    {
                        cipher.Key = CreateHashKey(key, type);
                        cipher.IV = new byte[16];
                        cipher.Padding = System.Security.Cryptography.PaddingMode.Zeros;
                        var decryptor = cipher.CreateDecryptor();
                        using (var ms = new MemoryStream(Convert.FromBase64String(encryptStr)))
                        {
                            using (var cs = new System.Security.Cryptography.CryptoStream(ms, decryptor, System.Security.Cryptography.CryptoStreamMode.Read))
                            {
                                using (StreamReader sr = new StreamReader(cs))
                                {
                                    buf = sr.ReadToEnd();
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("AES Decrypt....." + e.Message, false);
            }
            // Strips the zero padding added by PaddingMode.Zeros; NUL characters that ended the
            // original text are removed as well.
            return buf.TrimEnd('\0');
        }
        /// <summary>
        /// Derives key bytes from the ASCII bytes of key. When type is exactly MD5, SHA256 or SHA1,
        /// it returns that digest, which is 16, 32 or 20 bytes long. Otherwise it returns the ASCII
        /// bytes themselves, where each non-ASCII character becomes '?'.
        /// </summary>
        public static byte[] CreateHashKey(String key, String type)
        {
            if (type.Equals("MD5"))
            {
                System.Security.Cryptography.MD5 md5Hash = System.Security.Cryptography.MD5.Create();
                byte[] bytes = Encoding.ASCII.GetBytes(key);
                return md5Hash.ComputeHash(bytes);
            }
            else if (type.Equals("SHA256"))
            {
                System.Security.Cryptography.SHA256 sha256Hash = System.Security.Cryptography.SHA256.Create();
                byte[] bytes = Encoding.ASCII.GetBytes(key);
                return sha256Hash.ComputeHash(bytes);
            }
            else if (type.Equals("SHA1"))
            {
                System.Security.Cryptography.SHA1 sha1Hash = System.Security.Cryptography.SHA1.Create();
                byte[] bytes = Encoding.ASCII.GetBytes(key);
                return sha1Hash.ComputeHash(bytes);
            }
            else
            {
                return Encoding.ASCII.GetBytes(key);
            }
        }
    }
}
