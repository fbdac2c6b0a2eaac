/*
 * Round-trips each cipher in CryptDecrypt and checks the helpers around them. AES takes a salt and
 * gives different ciphertext for different salts, and the Rijndael pair takes a password and a
 * salt. crossLanguageEncrypt takes an explicit 24-byte key and 8-byte IV, built here with
 * GetFixedLengthBytesFromString. The MD5 checks compare the string, stream and byte-array forms of
 * the same hash.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Zaldenor.Crypt;
using Xunit;

namespace SelsaNix.Tests
{
    // The crypto helpers.
    public class CryptDecryptTests
    {
        [Fact]
        public void EachCipherReadsBackWhatItWrote()
        {
            string aes = CryptDecrypt.EncryptAES("pass word", "salt-one");
            // The same text under different salts must give different ciphertext.
            Assert.NotEqual(aes, CryptDecrypt.EncryptAES("pass word", "salt-two"));
            Assert.Equal("pass word", CryptDecrypt.DecryptAES(aes, "salt-one"));

            string rijndael = CryptDecrypt.RijndaelEncryptString("pass word", "secret", "some salt");
            Assert.Equal("pass word", CryptDecrypt.RijndaelDecryptString(rijndael, "secret", "some salt"));

            byte[] key = CryptDecrypt.GetFixedLengthBytesFromString("KEY1machine", 24);
            byte[] iv = CryptDecrypt.GetFixedLengthBytesFromString("user", 8);
            // The ö checks that non-ASCII characters survive the round trip.
            string tripleDes = CryptDecrypt.crossLanguageEncrypt("pass wörd", key, iv);
            Assert.Equal("pass wörd", CryptDecrypt.crossLanguageDecrypt(tripleDes, key, iv));
        }

        [Fact]
        public void TripleDesWithAnotherKeyDoesNotReadBack()
        {
            byte[] iv = CryptDecrypt.GetFixedLengthBytesFromString("user", 8);
            string encrypted = CryptDecrypt.crossLanguageEncrypt("pass word", CryptDecrypt.GetFixedLengthBytesFromString("KEY1machine", 24), iv);

            // Decrypting with a different key is expected to throw CryptographicException rather
            // than return wrong text.
            Assert.Throws<CryptographicException>(() =>
                CryptDecrypt.crossLanguageDecrypt(encrypted, CryptDecrypt.GetFixedLengthBytesFromString("KEY2machine", 24), iv));
        }

        [Fact]
        public void FixedLengthBytesRepeatOrCutTheText()
        {
            // Short text is repeated to fill the length, so abc at 8 gives abcabcab; long text is
            // cut, so abcdefghijk gives abcdefgh.
            Assert.Equal("abcabcab", Encoding.ASCII.GetString(CryptDecrypt.GetFixedLengthBytesFromString("abc", 8)));
            Assert.Equal("abcdefgh", Encoding.ASCII.GetString(CryptDecrypt.GetFixedLengthBytesFromString("abcdefghijk", 8)));
        }

        [Fact]
        public void Md5HashesCompareByContent()
        {
            byte[] hash = CryptDecrypt.MD5HashValue("some data");

            Assert.Equal(CryptDecrypt.MD5HashString("some data"),
                CryptDecrypt.MD5HashString(new MemoryStream(Encoding.ASCII.GetBytes("some data"))));
            Assert.True(CryptDecrypt.CompareMD5Hashes(hash, CryptDecrypt.MD5HashValue("some data")));
            Assert.False(CryptDecrypt.CompareMD5Hashes(hash, CryptDecrypt.MD5HashValue("other data")));
            // A four-byte array cannot match an MD5 hash, and the comparison must return false
            // rather than throw.
            Assert.False(CryptDecrypt.CompareMD5Hashes(hash, new byte[4]));
            // Different non-ASCII characters must give different hashes.
            Assert.NotEqual(CryptDecrypt.MD5HashString("ä"), CryptDecrypt.MD5HashString("ö"));
        }
    }
}
