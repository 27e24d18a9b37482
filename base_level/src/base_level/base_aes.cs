/*
 * Encrypts and decrypts strings with the Rijndael algorithm. Both directions use one fixed key and
 * IV, read from the private static properties, so only this class with the same pair can reverse
 * its output. Encryption turns UTF-8 bytes into Base64 text, and decryption reverses that. A
 * failure inside the crypto step yields null, and the two-argument overloads can map that null to
 * an empty string.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.IO;

namespace base_level
{
    public class base_aes
    {
        /// <summary>
        /// Turned into UTF-8 bytes on every call, and Rijndael accepts the result only if the byte
        /// count is a valid key size.
        /// </summary>
        private static string Key
        {    
	        get {return "KEY-PLACEHOLDER-0000000000000000";}
        }

        /// <summary>
        /// Its UTF-8 bytes must match the Rijndael block size, 16 bytes by default. CreateEncryptor
        /// and CreateDecryptor run inside the try, so a mismatch yields null rather than an
        /// exception.
        /// </summary>
        private static string IV
        {
	        get {return "IV-PLACEHOLDER-0";}
        }

        /// <summary>
        /// AES加密
        /// </summary>
        /// <param name="plainStr">str类型：待加密字符串</param>
        /// <returns>str类型：加密后字符串</returns>        
        public string AESEncrypt(string plainStr)
        {
            byte[] key = System.Text.Encoding.UTF8.GetBytes(Key);
            byte[] iv = System.Text.Encoding.UTF8.GetBytes(IV);

            // This line sits outside the try, so a null plainStr throws ArgumentNullException to
            // the caller instead of producing null.
            byte[] inputByteArray = System.Text.Encoding.UTF8.GetBytes(plainStr);

            string str = null;

            // The defaults are CBC mode with PKCS7 padding, so the output rounds up to whole
            // 16-byte blocks. For example, 5 input bytes give 16 cipher bytes and 24 Base64
            // characters, while 16 input bytes gain a full padding block and give 32 bytes.
            Rijndael aes = Rijndael.Create();

            try
            {

                using (MemoryStream mStream = new MemoryStream())
                {
                    using (CryptoStream cStream = new CryptoStream(mStream, aes.CreateEncryptor(key, iv), CryptoStreamMode.Write))
                    {
                        cStream.Write(inputByteArray, 0, inputByteArray.Length);
                        // The padded last block is written only here, so mStream is read after
                        // this call and not before.
                        cStream.FlushFinalBlock();
                        str = Convert.ToBase64String(mStream.ToArray());
                    }
                }
            }
            catch { }
            // This runs whether or not an exception was caught, and str is still null if the
            // failure came before the Base64 step.
            aes.Clear();

            return str;
        }

        /// <summary>
        /// AES加密
        /// </summary>
        /// <param name="plainStr">str类型：待加密字符串</param>
        /// <param name="returnNull">bool类型：加密失败时是否返回空，true返回null，false返回""</param>
        /// <returns>str类型：加密后字符串</returns>        
        public string AESEncrypt(string plainStr, bool returnNull)
        {
            // With returnNull false, a failed encryption returns "" instead of null; a successful
            // result passes through unchanged.
            string str = AESEncrypt(plainStr);
            if (!returnNull && str == null)
            {
                return string.Empty;
            }
            return str;
        }

        /// <summary>
        /// AES解密
        /// </summary>
        /// <param name="encryptStr">str类型：待解密字符串</param>
        /// <returns>str类型：解密后字符串</returns>        
        public string AESDecrypt(string encryptStr)
        {
            byte[] key = System.Text.Encoding.UTF8.GetBytes(Key);
            byte[] iv = System.Text.Encoding.UTF8.GetBytes(IV);

            // This line is outside the try, so malformed Base64 throws FormatException and null
            // throws ArgumentNullException to the caller, rather than yielding null.
            byte[] inputByteArray = Convert.FromBase64String(encryptStr);

            string str = null;

            Rijndael aes = Rijndael.Create();

            try
            {
                using (MemoryStream mStream = new MemoryStream())
                {
                    using (CryptoStream cStream = new CryptoStream(mStream, aes.CreateDecryptor(key, iv), CryptoStreamMode.Write))
                    {
                        cStream.Write(inputByteArray, 0, inputByteArray.Length);
                        // A wrong key or damaged ciphertext usually fails the padding check here,
                        // and the catch then leaves str null.
                        cStream.FlushFinalBlock();
                        // The bytes are decoded as UTF-8 to mirror the encoding used by
                        // AESEncrypt.
                        str = System.Text.Encoding.UTF8.GetString(mStream.ToArray());
                    }
                }
            }
            catch { }
            aes.Clear();

            return str;
        }

        /// <summary>
        /// AES解密
        /// </summary>
        /// <param name="encryptStr">str类型：待解密字符串</param>
        /// <param name="returnNull">bool类型：解密失败时是否返回空，true返回null，false返回""</param>
        /// <returns>str类型：解密后字符串</returns>        
        public string AESDecrypt(string encryptStr, bool returnNull)
        {
            // With returnNull false, a failed decryption returns ""; a null from AESDecrypt cannot
            // be told apart from a genuinely empty plaintext after this mapping.
            string str = AESDecrypt(encryptStr);
            if (!returnNull && str == null)
            {
                return string.Empty;
            }
            return str;
        }
    }
}
