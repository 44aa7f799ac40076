using System;
using System.Text;
using Org.BouncyCastle.Utilities.Encoders;

namespace TelneNor.Lib
{
    /// <summary>
    /// 暗号化クラス（crypto.Security の Rijndael）
    /// 暗号キーと IV は、キー文字列から PBKDF2 で導出する
    /// </summary>
    public class ClsCrypt
    {
        /// <summary>
        /// 結果（暗号化：Base64文字列 / 復号：平文 / 失敗：エラー内容）
        /// </summary>
        public string Result { get; private set; } = "";

        /// <summary>
        /// 暗号化
        /// </summary>
        public bool Encrypt(string key, string text)
        {
            return Run(key, (cipherKey, iv) => crypto.Security.Encrypt(text, cipherKey, iv));
        }

        /// <summary>
        /// 復号
        /// </summary>
        public bool Decrypt(string key, string text)
        {
            return Run(key, (cipherKey, iv) => crypto.Security.Decrypt(text, cipherKey, iv));
        }

        private bool Run(string key, Func<string, string, string> cipher)
        {
            try
            {
                // 512bit の導出結果のうち、先頭 256bit を暗号キー、続く 128bit を IV とする
                byte[] derived = Base64.Decode(crypto.Security.ComputeHash(key, Base64.ToBase64String(Encoding.UTF8.GetBytes(key))));
                Result = cipher(Base64.ToBase64String(derived, 0, 32), Base64.ToBase64String(derived, 32, 16));
                return true;
            }
            catch (Exception ex)
            {
                Result = ex.Message;
                return false;
            }
        }
    }
}
