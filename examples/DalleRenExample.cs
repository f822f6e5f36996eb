using System;
using DalleRen;

namespace Examples
{
    /// <summary>DalleRen KEY TEXT: encrypts TEXT both ways and decrypts it again.</summary>
    static class DalleRenExample
    {
        public static void Run(string[] args)
        {
            string key = args[0], text = args[1];
            string tdes = TripleDes.Encrypt(text, key);
            string aes = RijndaelAES.Encrypt(text, key);
            Console.WriteLine("TripleDes   " + tdes + " -> " + TripleDes.Decrypt(tdes, key));
            Console.WriteLine("RijndaelAES " + aes + " -> " + RijndaelAES.Decrypt(aes, key));
        }
    }
}
