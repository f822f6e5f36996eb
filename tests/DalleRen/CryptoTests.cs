using System;
using DalleRen;
using Xunit;

namespace Tests.DalleRen
{
    public class CryptoTests
    {
        [Fact]
        public void TripleDesRoundTrip()
        {
            string cipher = TripleDes.Encrypt("monitor secret", "key-one");
            Assert.NotEqual("monitor secret", cipher);
            Assert.Equal("monitor secret", TripleDes.Decrypt(cipher, "key-one"));
        }

        [Fact]
        public void RijndaelAESRoundTrip()
        {
            string cipher = RijndaelAES.Encrypt("monitor secret", "key-one");
            Assert.NotEqual("monitor secret", cipher);
            Assert.Equal("monitor secret", RijndaelAES.Decrypt(cipher, "key-one"));
        }

        [Fact]
        public void WrongKeyDoesNotGiveThePlainText()
        {
            string tdes = TripleDes.Encrypt("monitor secret", "key-one");
            string aes = RijndaelAES.Encrypt("monitor secret", "key-one");
            Assert.NotEqual("monitor secret", TripleDes.Decrypt(tdes, "key-two"));
            Assert.NotEqual("monitor secret", RijndaelAES.Decrypt(aes, "key-two"));
        }

        [Fact]
        public void MissingKeyThrows()
        {
            Assert.Throws<ArgumentNullException>(() => TripleDes.Encrypt("monitor secret", ""));
            Assert.Throws<ArgumentNullException>(() => RijndaelAES.Decrypt("AAAA", null));
        }
    }
}
