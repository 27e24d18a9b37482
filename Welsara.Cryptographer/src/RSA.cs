/*
 * Provides RSA encryption, decryption, signing and verification for data of any length. Encryption
 * splits the input into chunks of PlainBlockSize bytes and encrypts each with PKCS#1 v1.5 padding
 * under the built-in EncryptKey. The results are laid end to end at CipherBlockSize strides.
 * Decryption reverses this with a key supplied by the caller and trims the output to the real
 * length. Signing hashes with SHA-1 and signs with a caller-supplied key, while verification
 * checks against the built-in VerifyKey. The string overloads use UTF-8 for plaintext and Base64
 * for ciphertext, signed data and signatures, then call the byte-array methods.
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace Welsara.Cryptographer
{
    public class RSA
    {
        /// <summary>
        /// Key XML holding only Modulus and Exponent, loaded for every encryption. Decryption
        /// therefore needs the paired private key passed in as DecryptKey.
        /// </summary>
        static String EncryptKey  ="<RSAKeyValue><Modulus>4n6EJsx4qNFpp6h+wcPdJz8sSMMRJEVJaBQEGsOOBHKNePo/v3M94Nf89+zL5lLH7/LuRgcUfnizVIETH/z9+H/yDuM0F3fjImN3UtK1TK0ioFf0cVC9lnErbEoEjmkeQIVUJUC4c+BmqtTN6UrhFCY3R3zGp3feeGqORLjeKVc=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        /// <summary>
        /// Public key that VerifyHash always uses, so signatures must come from the private key
        /// paired with it.
        /// </summary>
        static String VerifyKey = "<RSAKeyValue><Modulus>vejFgzrAzg/wBLNmFbCoB9aZxzH1+Wh8VOAKEyBiaxutk1KYfpVSYyOGXGNzRGo9Izrf0u3qwiMLyrnLU0ZIGldhlXltSWEAeTbZIUGUxGrQYmsDfG6Q+UdLkT4TTgPMxBC6oKeGn+PXF5M34c3gFs1e5K47xYEOpvnzPVizrWc=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        /// <summary>
        /// Largest plaintext chunk per RSA operation. It must stay within the PKCS#1 v1.5 limit of
        /// the modulus length minus 11 bytes. Decryption relies on every chunk except the last
        /// being exactly this size.
        /// </summary>
        static int PlainBlockSize = 110;
        /// <summary>
        /// Width of one encrypted chunk. It must equal the length that rsacsp.Encrypt returns for
        /// the loaded key, because chunks are stored and read back at fixed offsets of this size.
        /// </summary>
        static int CipherBlockSize = 128;
        #region 加密 ByteToString
        /// <summary>
        /// 加密 数据
        /// </summary>
        /// <param name="dataToEncrypt">待加密数据 byte数组</param>
        /// <returns>加密后的字符串</returns>
        public static string Encrypt(byte[] dataToEncrypt)
        {
            //加密后的串长是 128
            RSACryptoServiceProvider rsacsp = new RSACryptoServiceProvider();
            rsacsp.FromXmlString(EncryptKey);
            //Encrypt bufLen should smaller than 117
            int loopLen=dataToEncrypt.Length % PlainBlockSize == 0 ? dataToEncrypt.Length / PlainBlockSize : dataToEncrypt.Length / PlainBlockSize + 1;
            // loopLen is the chunk count, rounded up. For 250 bytes, 250 / 110 = 2 remainder 30,
            // giving 3 chunks of 110, 110 and 30 bytes and a 384-byte output. Empty input gives 0
            // chunks and an empty Base64 string.
            byte[] encryptedData = new byte[loopLen * CipherBlockSize];
            try
            {
                for (int i = 0; i < loopLen; i++)
                { 
                    // Math.Min trims the final chunk to the bytes that remain, 30 in the example,
                    // which lets decryption find the true end of the data.
                    byte[] blocks = new byte[Math.Min(PlainBlockSize, dataToEncrypt.Length - i * PlainBlockSize)]; //末块不补 0
                    for (int j = 0; j < blocks.Length && (j + i * PlainBlockSize) < dataToEncrypt.Length; j++)
                    {
                        blocks[j] = dataToEncrypt[j + i * PlainBlockSize];
                    }

                    // Passing false selects PKCS#1 v1.5 padding, which adds random bytes to each
                    // chunk, so encrypting the same data twice gives different ciphertext.
                    byte[] encryptedBlocks = rsacsp.Encrypt(blocks, false);
                    for (int k = 0; k < encryptedBlocks.Length; k++)
                    {
                        // Chunk i is written at offset i * 128, so chunk 2 in the example fills
                        // bytes 256 to 383.
                        encryptedData[k + i * CipherBlockSize] = encryptedBlocks[k];
                    }
                }
            }
            catch (Exception ex)
            {
            }

            return Convert.ToBase64String(encryptedData);

        }
        #endregion

        #region 加密 StringToString
        /// <summary>
        /// 加密 数据
        /// </summary>
        /// <param name="dataToEncrypt">待加密数据 字符串形式</param>
        /// <returns>加密后的字符串</returns>
        public static string Encrypt(string textToEncrypt)
        {
            //将文本编码成为Byte数组
            byte[] dataToEncrypt = System.Text.Encoding.UTF8.GetBytes(textToEncrypt);

            // UTF-8 bytes are encrypted, so the UTF-8 decoding in Decrypt restores the original
            // text.
            return Encrypt(dataToEncrypt);
        }
        #endregion

        #region 加密 ByteToByte
        /// <summary>
        /// 加密 数据
        /// </summary>
        /// <param name="dataToEncrypt">待加密数据 byte数组</param>
        /// <returns>加密后的字符串</returns>
        public static byte[] Encrypt2(byte[] dataToEncrypt)
        {
            //加密后的串长是 128
            RSACryptoServiceProvider rsacsp = new RSACryptoServiceProvider();
            // Same chunking as Encrypt(byte[]), but the raw concatenated blocks are returned
            // instead of Base64.
            rsacsp.FromXmlString(EncryptKey);
            //Encrypt bufLen should smaller than 117
            int loopLen = dataToEncrypt.Length % PlainBlockSize == 0 ? dataToEncrypt.Length / PlainBlockSize : dataToEncrypt.Length / PlainBlockSize + 1;
            byte[] encryptedData = new byte[loopLen * CipherBlockSize];
            try
            {
                for (int i = 0; i < loopLen; i++)
                {
                    byte[] blocks = new byte[Math.Min(PlainBlockSize, dataToEncrypt.Length - i * PlainBlockSize)]; //末块不补 0
                    for (int j = 0; j < blocks.Length && (j + i * PlainBlockSize) < dataToEncrypt.Length; j++)
                    {
                        blocks[j] = dataToEncrypt[j + i * PlainBlockSize];
                    }

                    byte[] encryptedBlocks = rsacsp.Encrypt(blocks, false);
                    for (int k = 0; k < encryptedBlocks.Length; k++)
                    {
                        encryptedData[k + i * CipherBlockSize] = encryptedBlocks[k];
                    }
                }

            }
            catch (Exception ex)
            {
            }

            return encryptedData;
        }
        #endregion

        #region 加密 StringToByte
        /// <summary>
        /// 加密数据
        /// </summary>
        /// <param name="textToEncrypt">待加密数据</param>
        /// <returns>加密后的数据</returns>
        public static byte[] Encrypt2(string textToEncrypt)
        {
            //将文本编码成为Byte数组
            byte[] dataToEncrypt = System.Text.Encoding.UTF8.GetBytes(textToEncrypt);

            return Encrypt2(dataToEncrypt);

        }
        #endregion

        #region 解密 ByteToString
        /// <summary>
        /// 解密数据 
        /// </summary>
        /// <param name="encryptedData">待解密数据 byte数组</param>
        /// <returns>解密后的字符串 unicode格式(解密后以UTF8文本方式返回)</returns>
        public static string Decrypt(byte[] encryptedData,string DecryptKey)
        {
            RSACryptoServiceProvider rsacsp = new RSACryptoServiceProvider();
            // DecryptKey must carry the private parameters that pair with EncryptKey. A
            // public-only key makes rsacsp.Decrypt throw, and this method catches nothing.
            rsacsp.FromXmlString(DecryptKey);
            // Input that is not a whole number of 128-byte chunks returns null before any
            // decryption, for example 300 bytes.
            if ((encryptedData.Length % CipherBlockSize) != 0)
            {
                return null;
            }
            int loopLen = encryptedData.Length / CipherBlockSize;
            // Sized for full chunks only: 3 chunks reserve 330 bytes, of which the 250-byte
            // example fills the first 250.
            byte[] decryptedData = new byte[loopLen * PlainBlockSize];
            int len = 0; //实际解出的字节数（末块可短于 PlainBlockSize）
            for (int i = 0; i < loopLen; i++)
            {
                byte[] blocks = new byte[CipherBlockSize];
                for (int j = 0; j < blocks.Length; j++)
                {
                    blocks[j] = encryptedData[j + i * CipherBlockSize];
                }

                byte[] decryptedBlocks = rsacsp.Decrypt(blocks, false);
                for (int k = 0; k < decryptedBlocks.Length; k++)
                {
                    // Chunk i's plaintext goes back to offset i * 110, mirroring the split in
                    // Encrypt.
                    decryptedData[k + i * PlainBlockSize] = decryptedBlocks[k];
                }
                // len is overwritten on every pass, so after the loop it comes from the last
                // chunk: 2 * 110 + 30 = 250. This assumes every earlier chunk decrypted to exactly
                // 110 bytes, as Encrypt produces them.
                len = i * PlainBlockSize + decryptedBlocks.Length;

            }

            //将UTF8形式的byte数组编码成为unicode的字符串 解密之后的数据都应该以UTF8编码存储
            return System.Text.Encoding.UTF8.GetString(decryptedData, 0, len);

        }
        #endregion

        #region 解密 StringToString
        /// <summary>
        /// 解密数据
        /// </summary>
        /// <param name="encryptedText">待解密数据 字符串形式</param>
        /// <returns>解密后的字符串 unicode格式(解密后以UTF8文本方式返回)</returns>
        public static string Decrypt(string encryptedText, string DecryptKey)
        {
            //将文本编码成为Byte数组
            byte[] encryptedData = Convert.FromBase64String(encryptedText);

            // The Base64 text is turned back into the concatenated 128-byte blocks that Encrypt
            // produced.
            return Decrypt(encryptedData, DecryptKey);
        }
        #endregion

        #region 解密 ByteToByte
        /// <summary>
        /// 解密数据 
        /// </summary>
        /// <param name="encryptedData">待解密数据 byte数组</param>
        /// <returns>解密后的字符串 byte数组</returns>
        public static byte[] Decrypt2(byte[] encryptedData, string DecryptKey)
        {
            RSACryptoServiceProvider rsacsp = new RSACryptoServiceProvider();
            // The same key and length rules as Decrypt(byte[], string) apply: a length that is not
            // a multiple of 128 returns null.
            rsacsp.FromXmlString(DecryptKey);
            if ((encryptedData.Length % CipherBlockSize) != 0)
            {
                return null;
            }
            int loopLen = encryptedData.Length / CipherBlockSize;
            byte[] decryptedData = new byte[loopLen * PlainBlockSize];
            int len = 0; //实际解出的字节数（末块可短于 PlainBlockSize）
            for (int i = 0; i < loopLen; i++)
            {
                byte[] blocks = new byte[CipherBlockSize];
                for (int j = 0; j < blocks.Length; j++)
                {
                    blocks[j] = encryptedData[j + i * CipherBlockSize];
                }

                byte[] decryptedBlocks = rsacsp.Decrypt(blocks, false);
                for (int k = 0; k < decryptedBlocks.Length; k++)
                {
                    decryptedData[k + i * PlainBlockSize] = decryptedBlocks[k];
                }
                len = i * PlainBlockSize + decryptedBlocks.Length;

            }

            // Shrinks the 330-byte buffer to the 250 bytes actually decrypted, so unused trailing
            // bytes are not returned.
            Array.Resize(ref decryptedData, len);
            return decryptedData;
        }
        #endregion

        #region 解密 StringToByte
        /// <summary>
        /// 解密数据
        /// </summary>
        /// <param name="encryptedText">待解密数据</param>
        /// <returns>解密后的字符串 byte数组</returns>
        public static byte[] Decrypt2(string encryptedText, string DecryptKey)
        {
            //将文本编码成为Byte数组
            byte[] encryptedData = Convert.FromBase64String(encryptedText);

            return Decrypt2(encryptedData, DecryptKey); //按照解密的过程 解密数据
        }
        #endregion


        #region 签名
        /// <summary>
        /// 加密前先对加密数据哈希，加密过的数据发送到对方之后，
        /// 对方先哈希原始密文，然后再对收到的原始签名解密 然后对比解密之后的数据跟哈希后的数据对比
        /// 若相同，表示数据验证成功此加密数据为合法数据 若不对，则此加密数据为非法数据
        /// 哈希函数是不可逆的，所以不存在解密数据哈希函数是否可逆等类似问题
        /// </summary>
        /// <param name="encryptedData"> 待签名数据 熟语待加密数据 数据存储形式为byte格式</param>
        /// <returns> 返回经过hash算法之后的数据 在经过加密形成签名数据</returns>
        public static string HashAndSign(byte[] encryptedData, string SignKey)
        {
            // SignKey must contain private parameters, because SignHash signs with the private
            // key. The SHA-1 digest is 20 bytes, and its OID tells SignHash which algorithm
            // identifier to place in the signature.
            RSACryptoServiceProvider rsacsp = new RSACryptoServiceProvider();
            SHA1Managed hashkey = new SHA1Managed();
            rsacsp.FromXmlString(SignKey);
            byte[] hashbyte = hashkey.ComputeHash(encryptedData);   //哈希算法 
            byte[] signData = rsacsp.SignHash(hashbyte,CryptoConfig.MapNameToOID("SHA1")); //生成签名
            // The signature is returned as Base64, the form that VerifyHash(string, string)
            // expects.
            return Convert.ToBase64String(signData);
        }
        #endregion

        #region 签名 Func Overload
        /// <summary>
        /// 加密前先对加密数据哈希，加密过的数据发送到对方之后，
        /// 对方先哈希原始密文，然后再对收到的原始签名解密 然后对比解密之后的数据跟哈希后的数据对比
        /// 若相同，表示数据验证成功此加密数据为合法数据 若不对，则此加密数据为非法数据
        /// 哈希函数是不可逆的，所以不存在解密数据哈希函数是否可逆等类似问题
        /// </summary>
        /// <param name="encryptedText"> 待签名数据 熟语待加密数据</param>
        /// <returns> 返回经过hash算法之后的数据 在经过加密形成签名数据</returns>
        public static string HashAndSign(string encryptedText, string SignKey)
        {
            //将文本编码成为Byte数组
            byte[] encryptedData = Convert.FromBase64String(encryptedText);
            // The input is Base64-decoded rather than UTF-8-encoded, so it must be Base64 text
            // such as Encrypt's output. The signature covers the decoded bytes, and the verifier
            // must hash those same bytes.
            return HashAndSign(encryptedData, SignKey);

        }
        #endregion

        #region 签名 重载 返回值改为byte
        /// <summary>
        /// Same steps as HashAndSign, but it returns the raw signature bytes for VerifyHash(byte[],
        /// byte[]).
        /// </summary>
        public static byte[] HashAndSign2(byte[] encryptedData, string SignKey)
        {
            RSACryptoServiceProvider rsacsp = new RSACryptoServiceProvider();
            SHA1Managed hashkey = new SHA1Managed();
            rsacsp.FromXmlString(SignKey);
            byte[] hashbyte = hashkey.ComputeHash(encryptedData);
            byte[] signData = rsacsp.SignHash(hashbyte, CryptoConfig.MapNameToOID("SHA1"));
            return signData;
        }
        #endregion

        #region 签名 Func Overload 返回byte

        public static byte[] HashAndSign2(string encryptedText, string SignKey)
        {
            //将文本编码成为Byte数组
            byte[] encryptedData = Convert.FromBase64String(encryptedText);
            // Malformed Base64 throws FormatException before any hashing.
            return HashAndSign2(encryptedData, SignKey);

        }
        #endregion

        #region 验签
        /// <summary>
        /// 验证 : 加密前先对加密数据哈希，加密过的数据发送到对方之后，
        /// 对方先哈希原始密文，然后再对收到的原始签名解密 然后对比解密之后的数据跟哈希后的数据对比
        /// 若相同，表示数据验证成功此加密数据为合法数据 若不对，则此加密数据为非法数据
        /// 哈希函数是不可逆的，所以不存在解密数据哈希函数是否可逆等类似问题
        /// </summary>
        /// <param name="signedData"> 待验证数据 存储格式为byte类型 </param>
        /// <param name="signature"> 签名后的数据 存储格式为byte类型</param>
        /// <returns>同原始数据hash后的结果一致 返回true 不一致返回false</returns>
        public static bool VerifyHash(byte[] signedData, byte[] signature)
        {
            RSACryptoServiceProvider rsacsp = new RSACryptoServiceProvider();//RSA
            SHA1Managed hashkey = new SHA1Managed();
            // Verification always uses the built-in VerifyKey. A signature made with any SignKey
            // other than its paired private key yields false.
            rsacsp.FromXmlString(VerifyKey);
            byte[] hashbyte = hashkey.ComputeHash(signedData);
            // Recomputes the SHA-1 digest of the received data and checks it against the
            // signature. Changing one byte of either the data or the signature gives false.
            return rsacsp.VerifyHash(hashbyte, CryptoConfig.MapNameToOID("SHA1"), signature);
        }
        #endregion

        #region 验签 Func Overload
        /// <summary>
        /// 验证 : 加密前先对加密数据哈希，加密过的数据发送到对方之后，
        /// 对方先哈希原始密文，然后再对收到的原始签名解密 然后对比解密之后的数据跟哈希后的数据对比
        /// 若相同，表示数据验证成功此加密数据为合法数据 若不对，则此加密数据为非法数据
        /// 哈希函数是不可逆的，所以不存在解密数据哈希函数是否可逆等类似问题
        /// </summary>
        /// <param name="signedText"> 待验证数据 存储格式为字符串类型</param>
        /// <param name="signatureText"> 签名后的数据 存储格式为字符串类型</param>
        /// <returns>同原始数据hash后的结果一致 返回true 不一致返回false</returns>
        public static bool VerifyHash(string signedText, string signatureText)
        {
            // Both arguments are Base64. signedText must be the same Base64 text that was given to
            // HashAndSign(string, string) so that both sides hash identical bytes. Malformed input
            // throws FormatException.
            byte[] signedData = Convert.FromBase64String(signedText);
            byte[] signature = Convert.FromBase64String(signatureText);
            return VerifyHash(signedData, signature);

        }
        #endregion

    }
}
