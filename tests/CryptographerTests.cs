/*
 * Round-trips text and bytes through the Aes helpers, with a password, without one, and with a
 * wrong one, and pins the RSA block layout of 110 plain bytes to 128 cipher bytes. The RSA checks
 * decrypt ciphertext built block by block with a separate 1024-bit key, then check that a
 * signature from that key verifies with the key itself but not through VerifyHash.
 */
using System;
using System.Text;
using Welsara.Cryptographer;
using Xunit;
using RSACryptoServiceProvider = System.Security.Cryptography.RSACryptoServiceProvider;

namespace Tests
{
    public class CryptographerTests
    {
        [Fact]
        public void AesRoundTripsAndWrongPasswordFails()
        {
            string en = Aes.Encrypt("授权 licence", "pw");
            Assert.Equal("授权 licence", Aes.Decrypt(en, "pw"));
            // The one-argument Encrypt and Decrypt overloads are used as a pair, so their output
            // must decode with each other.
            Assert.Equal("授权 licence", Aes.Decrypt(Aes.Encrypt("授权 licence")));
            Assert.Equal("授权 licence", Encoding.UTF8.GetString(Aes.Decrypt2(Aes.Encrypt2("授权 licence", "pw"), "pw")));
            // A wrong password is expected to return some other text here, not to throw.
            Assert.NotEqual("授权 licence", Aes.Decrypt(en, "other"));
            // 末尾是 0 的数据原样解出
            Assert.Equal(new byte[] { 1, 0, 0 }, Aes.Decrypt2(Aes.Encrypt2(new byte[] { 1, 0, 0 }, "pw"), "pw"));
        }

        [Fact]
        public void RsaWorksInBlocksOf110And128()
        {
            // 110 plain bytes fill exactly one 128-byte block, while 111 bytes spill into a second
            // one, giving 256 bytes once the Base64 is decoded.
            Assert.Equal(128, RSA.Encrypt2(new byte[110]).Length);
            Assert.Equal(256, Convert.FromBase64String(RSA.Encrypt(new byte[111])).Length);
            using (RSACryptoServiceProvider own = new RSACryptoServiceProvider(1024))
            {
                // 与 Encrypt 相同：满 110 字节一块，末块不补 0；解出的正是原文
                byte[] text = Encoding.UTF8.GetBytes(new string('x', 110) + "hello");
                // The cipher is laid out as two 128-byte blocks at offsets 0 and 128, and the
                // second block encrypts only the 5 bytes that are left.
                byte[] cipher = new byte[256];
                own.Encrypt(Encoding.UTF8.GetBytes(new string('x', 110)), false).CopyTo(cipher, 0);
                own.Encrypt(Encoding.UTF8.GetBytes("hello"), false).CopyTo(cipher, 128);
                Assert.Equal(new string('x', 110) + "hello", RSA.Decrypt(Convert.ToBase64String(cipher), own.ToXmlString(true)));
                Assert.Equal(text, RSA.Decrypt2(cipher, own.ToXmlString(true)));
                // A cipher length that is not a whole number of 128-byte blocks (100 or 129)
                // yields null rather than an exception.
                Assert.Null(RSA.Decrypt(new byte[100], own.ToXmlString(true)));
                Assert.Null(RSA.Decrypt2(new byte[129], own.ToXmlString(true)));

                // 签名由类自己的厂商公钥验证，别的密钥签的不被接受
                string signature = RSA.HashAndSign(Convert.ToBase64String(text), own.ToXmlString(true));
                // HashAndSign signs the Base64-decoded bytes with SHA1, so the test key's own
                // VerifyData accepts the signature over text.
                Assert.True(own.VerifyData(text, "SHA1", Convert.FromBase64String(signature)));
                Assert.False(RSA.VerifyHash(Convert.ToBase64String(text), signature));
            }
        }
    }
}
