/*
 * String encryption helpers that produce and accept Base64 text. DES uses the ASCII bytes of the
 * key directly as both key and IV in ECB mode. AES hashes the key's ASCII bytes with SHA-256 to
 * get a 32-byte key. AES.EncryptECB/DecryptECB use ECB with PKCS7 padding, while Encrypt/Decrypt
 * use the default CBC mode with a fixed 16-byte IV and zero padding. Each decrypt method reads
 * only what its own encrypt partner produced.
 */
using System;
using System.Net.Sockets;
using System.IO;
using System.Text;
using System.Security.Cryptography;

namespace GalreTix.Utils
{
    public static class DES
    {
        /// <summary>
        /// DES needs exactly 8 key bytes. Any other length makes CreateEncryptor throw inside the
        /// try, so the method returns an empty string instead of failing.
        /// </summary>
        public static string EncryptECB(string orginalstr, string key)
        {
            if (String.IsNullOrEmpty(key))
            {
                // An empty key throws to the caller because this check is outside the try. An
                // empty input throws inside the try, so it is only printed and gives an empty
                // string.
                throw new ArgumentNullException("  No Key For Encryption\n");
            }
            byte[] bKey = Encoding.ASCII.GetBytes(key);
            string str = string.Empty;
            try
            {
                if (String.IsNullOrEmpty(orginalstr))
                {
                    throw new ArgumentNullException("  No String For Encryption\n");
                }

                DESCryptoServiceProvider desObj = new DESCryptoServiceProvider();
                desObj.Mode = CipherMode.ECB;

                MemoryStream mStream = new MemoryStream();
                CryptoStream crypStream = new CryptoStream(mStream, desObj.CreateEncryptor(bKey, bKey), CryptoStreamMode.Write);
                StreamWriter writerObj = new StreamWriter(crypStream);

                writerObj.Write(orginalstr);
                writerObj.Flush();
                crypStream.FlushFinalBlock();
                writerObj.Flush();
                // GetBuffer can be longer than the data written, so only Length bytes are encoded.
                str = Convert.ToBase64String(mStream.GetBuffer(), 0, (int)mStream.Length);
            }
            catch (Exception ex)
            {
                Console.WriteLine(" DES Encrypt....." + ex.Message);
            }
            return str;
        }

        public static string DecryptECB(string encryptStr, string key)
        {

            // A null key makes GetBytes throw before the try, so the exception reaches the caller.
            byte[] bKey = Encoding.ASCII.GetBytes(key);
            string str = string.Empty;
            try
            {
                if (String.IsNullOrEmpty(encryptStr))
                {
                    throw new ArgumentNullException("  No String For Decryption\n");
                }

                DESCryptoServiceProvider desObj = new DESCryptoServiceProvider();
                desObj.Mode = CipherMode.ECB;
                byte[] buf = Convert.FromBase64String(encryptStr);
                MemoryStream mStream = new MemoryStream(buf);
                CryptoStream crypStream = new CryptoStream(mStream, desObj.CreateDecryptor(bKey, bKey), CryptoStreamMode.Read);
                StreamReader readerObj = new StreamReader(crypStream);
                // Bad Base64, a wrong key or a padding error is caught and yields an empty string.
                str = readerObj.ReadToEnd();

            }
            catch (Exception ex)
            {
                Console.WriteLine(" DES Decrypt....." + ex.Message);
            }

            return str;
        }
    }


    public static class AES
    {
        /// <summary>
        /// Always returns 32 bytes, so Rijndael gets a 256-bit key. Non-ASCII characters become '?'
        /// before hashing.
        /// </summary>
        public static byte[] CreateHashKey(string key)
        {
            SHA256 sha256 = SHA256.Create();
            byte[] sourceBytes = ASCIIEncoding.ASCII.GetBytes(key);
            return sha256.ComputeHash(sourceBytes);
        }

        public static string EncryptECB(string plainText, string key)
        {
            // Unlike DES and Encrypt/Decrypt, these ECB methods let argument and crypto errors
            // reach the caller.
            if (plainText == null || plainText.Length <= 0)
                throw new ArgumentNullException("plainText");

            if (key == null || key.Length <= 0)
                throw new ArgumentNullException("Key");

            string encryptedString = null;

            using (Rijndael rijndaelAlg = Rijndael.Create())
            {
                rijndaelAlg.Key = CreateHashKey(key);
                Global.log.PrintText("key - " + rijndaelAlg.Key + "size - " + rijndaelAlg.KeySize, Global.NORMAL_LEVEL);
                rijndaelAlg.Mode = CipherMode.ECB;
                rijndaelAlg.Padding = PaddingMode.PKCS7;
                ICryptoTransform encryptor = rijndaelAlg.CreateEncryptor();

                byte[] input = System.Text.UTF8Encoding.UTF8.GetBytes(plainText);
                // PKCS7 pads to 16-byte blocks: 5 input bytes give one 16-byte block, and 16 bytes
                // give 32.
                byte[] encryptedBytes = encryptor.TransformFinalBlock(input, 0, input.Length);
                encryptedString = Convert.ToBase64String(encryptedBytes);
            }

            return encryptedString;
        }


        public static string DecryptECB(string cipherText, string key)
        {
            if (cipherText == null || cipherText.Length <= 0)
                throw new ArgumentNullException("cipherText");

            if (key == null || key.Length <= 0)
                throw new ArgumentNullException("Key");

            string decryptedString = null;


            using (Rijndael rijndaelAlg = Rijndael.Create())
            {

                rijndaelAlg.Key = CreateHashKey(key);

                rijndaelAlg.Mode = CipherMode.ECB;
                rijndaelAlg.Padding = PaddingMode.PKCS7;
                ICryptoTransform decryptor = rijndaelAlg.CreateDecryptor();
                byte[] input = Convert.FromBase64String(cipherText);
                byte[] decryptedBytes = decryptor.TransformFinalBlock(input, 0, input.Length);
                // Works only on output from EncryptECB; the decryptor removes the PKCS7 padding
                // before UTF-8 decoding.
                decryptedString = System.Text.UTF8Encoding.UTF8.GetString(decryptedBytes);
            }


            return decryptedString;
        }

        public static string Encrypt(string orginalstr, string key)
        {
            string str = string.Empty;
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

                using (Rijndael rijndaelAlg = Rijndael.Create())
                {

                    rijndaelAlg.Key = CreateHashKey(key);
                    // Decrypt sets the same fixed IV, which keeps the pair compatible and makes
                    // equal inputs and keys give equal output.
                    rijndaelAlg.IV = new byte[16];
                    // Zero padding fills the last block with NUL bytes, so 20 UTF-8 bytes become
                    // 32. Decrypt removes them with TrimEnd, which also strips any NULs the
                    // original text ended with.
                    rijndaelAlg.Padding = PaddingMode.Zeros;

                    ICryptoTransform encryptor = rijndaelAlg.CreateEncryptor();

                    using (MemoryStream msEncrypt = new MemoryStream())
                    {
                        using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                        {
                            using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                            {
                                // Disposing the writer flushes it and closes the CryptoStream,
                                // which writes the final block. MemoryStream.ToArray still works
                                // after the stream is closed.
                                swEncrypt.Write(orginalstr);
                            }
                            str = Convert.ToBase64String(msEncrypt.ToArray());
                        }
                    }
                }
            }


            catch (Exception ex)
            {
                // Any crypto error is logged and an empty string is returned.
                Global.log.PrintText("Encrypt - AES Encrypt....." + ex.Message, Global.NORMAL_LEVEL);
            }
            return str;
        }

        public static string Decrypt(string encryptStr, string key)
        {

            string str = string.Empty;
            if (String.IsNullOrEmpty(key))
            {
                // The key check sits outside the try, so an empty key throws to the caller, while
                // an empty input only logs and returns empty.
                throw new ArgumentNullException("  No Key For Encryption\n");
            }
            try
            {
                if (String.IsNullOrEmpty(encryptStr))
                {
                    throw new ArgumentNullException("  No String For Decryption\n");
                }

                using (Rijndael rijndaelAlg = Rijndael.Create())
                {

                    rijndaelAlg.Key = CreateHashKey(key);
                    rijndaelAlg.IV = new byte[16];
                    rijndaelAlg.Padding = PaddingMode.Zeros;

                    ICryptoTransform decryptor = rijndaelAlg.CreateDecryptor();

                    using (MemoryStream msDecrypt = new MemoryStream(Convert.FromBase64String(encryptStr)))
                    {
                        using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                        {
                            using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                            {
                                str = srDecrypt.ReadToEnd();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Global.log.PrintText("Decrypt - AES Decrypt....." + ex.Message, Global.NORMAL_LEVEL);
            }
            // Removes the NUL bytes added by zero padding.
            return str.TrimEnd('\0');
        }
    }
}
