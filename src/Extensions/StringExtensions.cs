/*
 * String helpers: null and whitespace checks, DES encryption to and from Base64 text, and pinyin
 * conversion through ChineseChar. Encrypt and Decrypt derive the key and IV the same way, so text
 * from one round-trips through the other. Both return their input unchanged on any failure. The
 * pinyin helpers work one character at a time and keep any character the converter rejects.
 */
using Microsoft.International.Converters.PinYinConverter;
using System;
using System.Security.Cryptography;
using System.Text;

namespace BribeVik.Framework.Extensions
{
    /// <summary>
    /// 字符串扩展
    /// </summary>
    public static class StringExtensions
    {
        #region 判空相关

        public static bool IsNullOrEmpty(this string str)
        {
            return string.IsNullOrEmpty(str);
        }

        public static bool IsNullOrWhiteSpace(this string str)
        {
            return string.IsNullOrWhiteSpace(str);
        }

        #endregion

        #region 加解密

        /// <summary>
        /// 对字符串加密
        /// </summary>
        public static string EncryptString(this string inputValue)
        {
            try
            {
                var inputkey = "KEY_PLACEHOLDER";
                var rgbKey = new byte[] { 0X00, 0X00, 0X00, 0X00, 0X00, 0X00, 0X00, 0X00 };
                // Only the first 8 characters, encoded as UTF-8, form the 8-byte DES key; rgbKey
                // is passed as the initialization vector.
                var bKey = Encoding.UTF8.GetBytes(inputkey.Substring(0, 8));
                var des = new DESCryptoServiceProvider();
                var vInput = Encoding.UTF8.GetBytes(inputValue);
                var ms = new System.IO.MemoryStream();
                var cs = new System.Security.Cryptography.CryptoStream(
                     ms,
                     des.CreateEncryptor(bKey, rgbKey),
                     System.Security.Cryptography.CryptoStreamMode.Write
                    );
                cs.Write(vInput, 0, vInput.Length);
                cs.FlushFinalBlock();
                // The ciphertext is padded to 8-byte blocks, so a 5-byte input gives 8 bytes,
                // which is 12 Base64 characters.
                return Convert.ToBase64String(ms.ToArray());
            }
            catch
            {
                // Any failure, such as a null input, returns the input itself instead of throwing.
                return inputValue;
            }
        }

        /// <summary>
        /// 对字符串解密
        /// </summary>
        public static string DecryptString(this string inputValue)
        {
            try
            {
                var inputkey = "KEY_PLACEHOLDER";
                var rgbKey = new byte[] { 0X00, 0X00, 0X00, 0X00, 0X00, 0X00, 0X00, 0X00 };
                // Input that is not Base64 throws FormatException, which is caught, so the text is
                // returned unchanged.
                var inputByteArray = Convert.FromBase64String(inputValue);
                var bKey = System.Text.Encoding.UTF8.GetBytes(inputkey.Substring(0, 8));
                var des = new DESCryptoServiceProvider();
                var ms = new System.IO.MemoryStream();
                var cs = new System.Security.Cryptography.CryptoStream(
                    ms,
                    des.CreateDecryptor(bKey, rgbKey),
                    System.Security.Cryptography.CryptoStreamMode.Write
                    );

                cs.Write(inputByteArray, 0, inputByteArray.Length);
                cs.FlushFinalBlock();

                return Encoding.UTF8.GetString(ms.ToArray());
            }
            catch
            {
                return inputValue;
            }
        }

        #endregion

        #region 拼音相关

        /// <summary>
        /// 获取字符串的拼音
        /// </summary>
        public static string GetPinyin(this string str)
        {
            var text = string.Empty;

            // str must not be null, because Length is read outside the try.
            for (var j = 0; j < str.Length; j++)
            {
                var c = str[j];
                try
                {
                    // The first reading is used. Readings end in a tone digit, which the Substring
                    // drops, for example ZHONG1 becomes ZHONG. Characters that the converter
                    // rejects throw and are appended unchanged.
                    var t = new ChineseChar(c).Pinyins[0];
                    text += t.Substring(0, t.Length - 1);
                }
                catch
                {
                    text += c;
                }
            }

            return text;
        }

        /// <summary>
        /// 获得拼音首字母，汉字则返回拼音第一个字母， 英文则返回本身
        /// </summary>
        /// <param name="str">字符</param>
        public static string GetFirstPinyin(this string str)
        {
            var result = string.Empty;
            for (var j = 0; j < str.Length; j++)
            {
                var c = str[j];
                try
                {
                    var t = new ChineseChar(c).Pinyins[0];
                    // Only the first letter of the first reading is kept.
                    result += t.Substring(0, 1);
                }
                catch
                {
                    result += c;
                }
            }

            return result;
        }

        /// <summary>
        /// This is a plain static method, not an extension. Only the first character is examined;
        /// if it is not Chinese it is returned upper-cased, so "abc" gives "A".
        /// </summary>
        public static string GetFirstCode(string str)
        {
            if (string.IsNullOrEmpty(str))
            {
                return string.Empty;
            }

            var c = str.ToCharArray();
            try
            {
                return new ChineseChar(c[0]).Pinyins[0].Substring(0, 1);
            }
            catch
            {
                return c[0].ToString().ToUpper();
            }
        }

        #endregion
    }
}
