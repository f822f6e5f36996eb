/*
 * Encrypts and decrypts strings with DES in ECB mode, using the ASCII key bytes as both key and IV
 * and carrying the ciphertext as Base64. Errors inside the try are logged through Global.log and
 * return an empty string.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.IO;
namespace PelveVik.Utils
{
    public static class DES
    {
        public static String EncryptECB(String orginalstr, String key = "CHANGEME")
        {
            if (String.IsNullOrEmpty(key))
            {
                throw new ArgumentNullException("  No Key For Encryption\n");
            }
            // DES needs an 8-byte key, so only an 8-character ASCII key works. Any other length
            // makes CreateEncryptor throw inside the try, which returns an empty result.
            byte[] bKey = Encoding.ASCII.GetBytes(key);
            string buf = string.Empty;
            try
            {
                if (String.IsNullOrEmpty(orginalstr))
                {
                    throw new ArgumentNullException("  No String For Encryption\n");
                }
                DESCryptoServiceProvider DESCrypto = new DESCryptoServiceProvider();
                DESCrypto.Mode = CipherMode.ECB;
                MemoryStream outputStream = new MemoryStream();
                CryptoStream cryptoStream = new CryptoStream(outputStream, DESCrypto.CreateEncryptor(bKey, bKey), CryptoStreamMode.Write);
                StreamWriter sWriter = new StreamWriter(cryptoStream);
                sWriter.Write(orginalstr);
                sWriter.Flush();
                // Writes the last block with the default PKCS7 padding. A 3-byte input becomes 8
                // bytes (12 Base64 characters); an 8-byte input gains a full padding block, making
                // 16 bytes.
                cryptoStream.FlushFinalBlock();
                sWriter.Flush();
                // GetBuffer can hold more bytes than were written, so Length limits the encoded
                // range.
                buf = Convert.ToBase64String(outputStream.GetBuffer(), 0, (int)outputStream.Length);
            }
            catch (Exception e)
            {
                Global.log.PrintText("DES Encrypt....." + e.Message, false);
            }
            return buf;
        }
        public static String DecryptECB(String encryptStr, String key = "CHANGEME")
        {
            // Unlike EncryptECB, there is no empty-key check here. A null key throws from GetBytes
            // before the try, while an empty key fails in CreateDecryptor and is logged.
            byte[] bKey = Encoding.ASCII.GetBytes(key);
            string buf = string.Empty;
            try
            {
                if (String.IsNullOrEmpty(encryptStr))
                {
                    throw new ArgumentNullException("  No String For Decryption\n");
                }
                DESCryptoServiceProvider DESCrypto = new DESCryptoServiceProvider();
                DESCrypto.Mode = CipherMode.ECB;
                MemoryStream outputStream = new MemoryStream(Convert.FromBase64String(encryptStr));
                CryptoStream cryptoStream = new CryptoStream(outputStream, DESCrypto.CreateDecryptor(bKey, bKey), CryptoStreamMode.Read);
                StreamReader sReader = new StreamReader(cryptoStream);
                buf = sReader.ReadToEnd();
            }
            catch (Exception e)
            {
                Global.log.PrintText("DES Decrypt....." + e.Message, false);
            }
            return buf;
        }

    }
}
