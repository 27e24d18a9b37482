/*
 * Encrypts and decrypts bytes and text with AES-256 in CBC mode. The key is derived from a
 * password through PasswordDeriveBytes using the class-level salt, hash name and iteration count,
 * and the IV comes from the fixed class-level string. The four byte-array methods each do the full
 * key derivation and stream work. The string and default-password overloads only convert their
 * input with UTF-8 or Base64 and then call those methods. Encrypt and Decrypt exchange Base64
 * text, while Encrypt2 and Decrypt2 exchange raw bytes. A ciphertext opens only with the same
 * password and the same static settings that produced it.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Security.Cryptography;

namespace Welsara.Cryptographer
{
    public class Aes
    {
        /// <summary>
        /// Used by the overloads that take no password parameter. These fields are static and not
        /// readonly, so changing one affects every later call in the process.
        /// </summary>
        static string strPassword = "<AES_PASSWORD>";
        /// <summary>
        /// The salt, hash name and iteration count all feed PasswordDeriveBytes. Changing any of
        /// them derives a different key, so data encrypted before the change no longer decrypts.
        /// </summary>
        static string strSalt = "<AES_SALT>";
        static string hashName = "SHA1";
        static int passwordIterations = 2;
        /// <summary>
        /// Sixteen ASCII characters give the 16-byte IV that CBC needs for Rijndael's default
        /// 128-bit block. An IV of any other length makes CreateEncryptor or CreateDecryptor throw.
        /// </summary>
        static string strIV = "IV_PLACEHOLDER16";
        /// <summary>
        /// Bits of key material to draw from the derivation. keySize / 8 = 32 bytes, which makes
        /// Rijndael run as AES-256.
        /// </summary>
        static int keySize = 256;

        #region 加密 ByteToString
        /// <summary>
        /// 加密数据
        /// </summary>
        /// <param name="dataToEncrypt">待加密的数据 byte</param>
        /// <param name="strPassword">密码</param>
        /// <returns>加密后的字符串 使用Base64方式编码 可直接作为文本使用。</returns>
        public static string Encrypt(Byte[] dataToEncrypt,string strPassword)
        {
            Byte[] IVBytes = ASCIIEncoding.ASCII.GetBytes(strIV);
            Byte[] saltBytes = ASCIIEncoding.ASCII.GetBytes(strSalt);
            // The key depends only on the password and the static settings, so the decrypt methods
            // repeat this exact derivation to rebuild the same 32 bytes.
            PasswordDeriveBytes password = new PasswordDeriveBytes(strPassword, saltBytes, hashName, passwordIterations);
            Byte[] KeyBytes = password.GetBytes(keySize / 8);

            // Rijndael with its default 128-bit block is AES, and padding stays at the default
            // PKCS7. The output is therefore the input rounded up to the next multiple of 16,
            // always adding at least one byte: 20 bytes become 32, and 32 bytes become 48.
            RijndaelManaged rm = new RijndaelManaged();
            rm.Mode = CipherMode.CBC;
            ICryptoTransform AESEncrypt = rm.CreateEncryptor(KeyBytes, IVBytes);

            MemoryStream ms = new MemoryStream();
            CryptoStream cs = new CryptoStream(ms, AESEncrypt, CryptoStreamMode.Write);
            cs.Write(dataToEncrypt, 0, dataToEncrypt.Length);
            // FlushFinalBlock writes the padded last block into ms. Reading ms before this call
            // would miss that block.
            cs.FlushFinalBlock();

            Byte[] bReturn = ms.ToArray();
            ms.Close();
            cs.Close();
            // The 32-byte ciphertext from a 20-byte input becomes 44 Base64 characters.
            return Convert.ToBase64String(bReturn);
        }
        #endregion

        #region 加密 StringToString
        public static string Encrypt(string dataToEncrypt, string strPassword)
        {
            // ASCIIEncoding.UTF8 is the inherited Encoding.UTF8, so the text is encoded as UTF-8,
            // which matches the UTF-8 decoding in Decrypt.
            Byte[] toEncrypt = ASCIIEncoding.UTF8.GetBytes(dataToEncrypt);


            return Encrypt(toEncrypt, strPassword);
        }
        #endregion

        #region 加密 StringToString 采用本类中预定义的密码
        public static string Encrypt( string dataToEncrypt)
        {
            // Encrypts with the class's own strPassword, so the result opens with Decrypt(string)
            // or Decrypt2(string).
            Byte[] toEncrypt = ASCIIEncoding.UTF8.GetBytes(dataToEncrypt);


            return Encrypt(toEncrypt, strPassword);
        }
        #endregion

        #region 加密 ByteToByte
        /// <summary>
        /// 加密数据
        /// </summary>
        /// <param name="dataToEncrypt">待加密的数据 byte</param>
        /// <param name="strPassword">密码</param>
        /// <returns>加密后的数据 byte格式.</returns>
        public static Byte[] Encrypt2(Byte[] dataToEncrypt, string strPassword)
        {
            // Same steps as Encrypt, but it returns the raw ciphertext bytes, which
            // Decrypt(byte[], string) and Decrypt2(byte[], string) accept directly.
            Byte[] IVBytes = ASCIIEncoding.ASCII.GetBytes(strIV);
            Byte[] saltBytes = ASCIIEncoding.ASCII.GetBytes(strSalt);
            PasswordDeriveBytes password = new PasswordDeriveBytes(strPassword, saltBytes, hashName, passwordIterations);
            Byte[] KeyBytes = password.GetBytes(keySize / 8);

            RijndaelManaged rm = new RijndaelManaged();
            rm.Mode = CipherMode.CBC;
            ICryptoTransform AESEncrypt = rm.CreateEncryptor(KeyBytes, IVBytes);

            MemoryStream ms = new MemoryStream();
            CryptoStream cs = new CryptoStream(ms, AESEncrypt, CryptoStreamMode.Write);
            cs.Write(dataToEncrypt, 0, dataToEncrypt.Length);
            cs.FlushFinalBlock();

            Byte[] bReturn = ms.ToArray();
            ms.Close();
            cs.Close();

            return bReturn;
        }
        #endregion

        #region 加密 StringToByte
        public static Byte[] Encrypt2(string dataToEncrypt, string strPassword)
        {
            Byte[] toEncrypt = ASCIIEncoding.UTF8.GetBytes(dataToEncrypt);


            return Encrypt2(toEncrypt, strPassword);
        }
        #endregion

        #region 加密 StringToByte 采用本类中预定义的密码
        public static Byte[] Encrypt2(string dataToEncrypt)
        {
            // Uses the built-in strPassword, and the text is encoded as UTF-8 before encryption.
            Byte[] toEncrypt = ASCIIEncoding.UTF8.GetBytes(dataToEncrypt);


            return Encrypt2(toEncrypt, strPassword);
        }
        #endregion

        #region 解密 ByteToString
        /// <summary>
        /// 解密
        /// </summary>
        /// <param name="encryptedData">待解密的数据 byte类型</param>
        /// <param name="strPassword">密码</param>
        /// <returns>解密后的字符串 编码存储</returns>
        public static string Decrypt(byte[] encryptedData, string strPassword)
        {
            // Any exception inside the try falls to the empty catch, and the method then returns
            // an empty string. Examples are a padding error from a wrong password or a ciphertext
            // whose length is not a multiple of 16.
            try{
            Byte[] IVBytes = ASCIIEncoding.ASCII.GetBytes(strIV);
            Byte[] saltBytes = ASCIIEncoding.ASCII.GetBytes(strSalt);
            PasswordDeriveBytes password = new PasswordDeriveBytes(strPassword, saltBytes, hashName, passwordIterations);
            Byte[] KeyBytes = password.GetBytes(keySize / 8);

            RijndaelManaged rm = new RijndaelManaged();
            rm.Mode = CipherMode.CBC;
            ICryptoTransform AESDecrypt = rm.CreateDecryptor(KeyBytes, IVBytes);

            MemoryStream ms = new MemoryStream(encryptedData);
            CryptoStream cs = new CryptoStream(ms, AESDecrypt, CryptoStreamMode.Read);
            // Plaintext is never longer than its PKCS7-padded ciphertext, so a buffer of the
            // ciphertext's length is large enough.
            Byte[] bReturn = new Byte[encryptedData.Length];
            int decryptedCount = cs.Read(bReturn, 0, bReturn.Length);
            ms.Close();
            cs.Close();
            // decryptedCount limits decoding to the bytes actually produced, so the unused tail of
            // the buffer is not turned into characters.
            return ASCIIEncoding.UTF8.GetString(bReturn, 0, decryptedCount);
            }
            catch {}
            return "";
        }
        #endregion

        #region 解密 StringToString
        /// <summary>
        /// 解密
        /// </summary>
        /// <param name="encryptedData">待解密的数据 字符串格式 Base64编码的字符串</param>
        /// <param name="strPassword">密码</param>
        /// <returns>解密后的数据 编码存储</returns>
        public static string Decrypt(string encryptedText, string strPassword)
        {
            // FromBase64String runs outside Decrypt's try, so malformed Base64 throws
            // FormatException to the caller instead of producing an empty string.
            Byte[] encryptedData = Convert.FromBase64String(encryptedText);

            return Decrypt(encryptedData, strPassword);
        }
        #endregion

        #region 解密 StringToString 采用预定义的密码
        public static string Decrypt(string encryptedText)
        {
            Byte[] encryptedData = Convert.FromBase64String(encryptedText);

            return Decrypt(encryptedData, strPassword);
        }
        #endregion

        #region 解密 ByteToByte
        /// <summary>
        /// 解密
        /// </summary>
        /// <param name="encryptedData">待解密的数据 byte类型</param>
        /// <param name="strPassword">密码</param>
        /// <returns>解密后的数据 byte类型</returns>      
        public static byte[] Decrypt2(byte[] encryptedData, string strPassword)
        {
            // Starts as a zero-length array, so a caught failure returns an empty array rather
            // than null.
            byte[] bReturn = new byte[0];
            try{
            Byte[] IVBytes = ASCIIEncoding.ASCII.GetBytes(strIV);
            Byte[] saltBytes = ASCIIEncoding.ASCII.GetBytes(strSalt);
            PasswordDeriveBytes password = new PasswordDeriveBytes(strPassword, saltBytes, hashName, passwordIterations);
            Byte[] KeyBytes = password.GetBytes(keySize / 8);

            RijndaelManaged rm = new RijndaelManaged();
            rm.Mode = CipherMode.CBC;
            ICryptoTransform AESDecrypt = rm.CreateDecryptor(KeyBytes, IVBytes);

            MemoryStream ms = new MemoryStream(encryptedData);
            CryptoStream cs = new CryptoStream(ms, AESDecrypt, CryptoStreamMode.Read);
            Byte[] buffer = new Byte[encryptedData.Length];
            //一定要注意下面几行代码：只取实际解出的字节数，末尾的 0 也是数据
            int len = cs.Read(buffer, 0, buffer.Length);
            ms.Close();
            cs.Close();
            // Copies only the len produced bytes, so the result has exactly the plaintext length.
            // For example, a 48-byte ciphertext that holds 32 bytes of plaintext returns 32 bytes.
            bReturn = new byte[len];
            for (int i = 0; i < len; i++)
			{
			    bReturn[i] = buffer[i];	
			}
            }
            catch {}
            return bReturn;
        }
        #endregion

        #region 解密 StringToByte
        /// <summary>
        /// 解密
        /// </summary>
        /// <param name="encryptedData">待解密的数据 字符串类型 base64编码过的 字符串</param>
        /// <param name="strPassword">密码</param>
        /// <returns>解密后的数据 byte类型</returns>     
        public static byte[] Decrypt2(string encryptedText, string strPassword)
        {
            // Base64 decoding happens outside Decrypt2's try, so malformed text throws here.
            Byte[] encryptedData = Convert.FromBase64String(encryptedText);

            return Decrypt2(encryptedData, strPassword);
        }
        #endregion

        #region 解密 StringToByte 采用预定义的密码
        public static byte[] Decrypt2(string encryptedText)
        {
            // Decrypts with the built-in strPassword, pairing with Encrypt2(string) and
            // Encrypt(string).
            Byte[] encryptedData = Convert.FromBase64String(encryptedText);

            return Decrypt2(encryptedData, strPassword);
        }
        #endregion

    }
    
}
