/*
 * Decrypts Base64 text that was encrypted with Rijndael in ECB mode, using a key made by hashing a
 * passphrase. DecryptECB uses the static default key when no key is given. It turns that key into
 * a 32-byte value through CreateHashKey with SHA256, then decodes the result as UTF-8.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace DotNetAgent.Updater
{
class AES
{

    internal static string aesDefaultKey = "YOUR_AES_DEFAULT_KEY";

    /// <summary>
    /// Hashes the ASCII bytes of key with the algorithm named by type. The match is exact and
    /// case-sensitive, so "sha256" or any unknown name returns null. MD5 yields 16 bytes, SHA256 32
    /// and SHA1 20.
    /// </summary>
    public static byte[] CreateHashKey(string key, string type)
    {
        if (type.Equals("MD5"))
        {
            MD5 md5 = MD5.Create();
            byte[] inputBytes = ASCIIEncoding.ASCII.GetBytes(key);
            return md5.ComputeHash(inputBytes);
        }
        else if (type.Equals("SHA256"))
        {
            SHA256 sha256 = SHA256.Create();
            byte[] inputBytes = ASCIIEncoding.ASCII.GetBytes(key);
            return sha256.ComputeHash(inputBytes);
        }
        else if (type.Equals("SHA1"))
        {
            SHA1 sha1 = SHA1.Create();
            byte[] inputBytes = ASCIIEncoding.ASCII.GetBytes(key);
            return sha1.ComputeHash(inputBytes);
        }
        else
        {
            return null;
        }

    }

    public static string DecryptECB(string cipherText, string key)
    {
        // An empty string is rejected with the same ArgumentNullException as null.
        if (cipherText == null || cipherText.Length <= 0)
        {
            throw new ArgumentNullException("cipherText");
        }

        if (key == null || key.Length <= 0)
        {
            key = aesDefaultKey;
        }

        string plaintext = null;

        using (Rijndael rijAlg = Rijndael.Create())
        {

            // The 32-byte SHA256 digest sets a 256-bit key.
            rijAlg.Key = CreateHashKey(key, "SHA256");
            rijAlg.Mode = CipherMode.ECB;
            rijAlg.Padding = PaddingMode.PKCS7;

            ICryptoTransform decryptor = rijAlg.CreateDecryptor();

            byte[] cipherBytes = System.Convert.FromBase64String(cipherText);
            // Malformed Base64 makes the line above throw, and TransformFinalBlock removes the
            // PKCS7 padding.
            byte[] decrypted = decryptor.TransformFinalBlock(cipherBytes, 0, cipherBytes.Length);

            plaintext = System.Text.Encoding.UTF8.GetString(decrypted);

        }

        return plaintext;
    }


}
}
