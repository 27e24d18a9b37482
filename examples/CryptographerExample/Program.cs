// 004 的示例：Welsara.Cryptographer 的 AES 与 RSA，输入由本程序自己生成
using System;
using RSACryptoServiceProvider = System.Security.Cryptography.RSACryptoServiceProvider;
using System.Text;
using Welsara.Cryptographer;

namespace CryptographerExample
{
    class Program
    {
        static void Main()
        {
            // The date makes the plaintext change from day to day, so output differs between runs
            // on different days.
            string text = "学校平台授权 licence " + DateTime.Now.ToString("yyyy-MM-dd");

            // AES：字符串形式、byte 形式，带密码与用类自己的密码
            string en = Aes.Encrypt(text, "example-password");
            Console.WriteLine("Aes.Encrypt: " + en);
            Console.WriteLine("Aes.Decrypt: " + Aes.Decrypt(en, "example-password"));
            // The result is quoted so that an empty string is still visible on the console.
            Console.WriteLine("Aes.Decrypt with a wrong password: \"" + Aes.Decrypt(en, "wrong") + "\"");
            Console.WriteLine("Aes.Decrypt (class password): " + Aes.Decrypt(Aes.Encrypt(text)));
            byte[] bytes = Aes.Encrypt2(Encoding.UTF8.GetBytes(text), "example-password");
            Console.WriteLine("Aes.Encrypt2: " + bytes.Length + " bytes; Aes.Decrypt2: " + Encoding.UTF8.GetString(Aes.Decrypt2(bytes, "example-password")));

            // RSA.Encrypt 用类的公钥：只有其所有者能解密
            Console.WriteLine("RSA.Encrypt (class key): " + Convert.FromBase64String(RSA.Encrypt(text)).Length + " bytes");

            // 本程序自己的密钥对：像 RSA.Encrypt 一样按 110 字节一块加密（末块不补 0），再用 RSA.Decrypt 解密
            using (RSACryptoServiceProvider own = new RSACryptoServiceProvider(1024))
            {
                byte[] data = Encoding.UTF8.GetBytes(text);
                // Blocks are rounded up. For example, a 37-byte text gives (37 + 109) / 110 = 1
                // block. Each block encrypted with a 1024-bit key yields 128 bytes. 110 stays
                // under the 117-byte limit of PKCS#1 v1.5 padding at that key size.
                int blocks = (data.Length + 109) / 110;
                byte[] cipher = new byte[blocks * 128];
                for (int i = 0; i < blocks; i++)
                {
                    // The last block takes only the remaining bytes; for example, 150 bytes give
                    // blocks of 110 and 40.
                    byte[] block = new byte[Math.Min(110, data.Length - i * 110)];
                    Array.Copy(data, i * 110, block, 0, block.Length);
                    own.Encrypt(block, false).CopyTo(cipher, i * 128);
                }
                // ToXmlString(true) exports the private key as well, which decryption needs.
                Console.WriteLine("RSA.Decrypt (example's key pair): " + RSA.Decrypt(Convert.ToBase64String(cipher), own.ToXmlString(true)));

                // 签名；VerifyHash 以类自己的厂商公钥验证，所以本程序的签名不被接受
                string signature = RSA.HashAndSign(Convert.ToBase64String(data), own.ToXmlString(true));
                Console.WriteLine("RSA.HashAndSign: " + signature);
                Console.WriteLine("RSA.VerifyHash (vendor key): " + RSA.VerifyHash(Convert.ToBase64String(data), signature));
            }
        }
    }
}
