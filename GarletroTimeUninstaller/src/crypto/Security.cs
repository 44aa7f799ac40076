/*
 * Wraps BouncyCastle for string-based crypto: ComputeHash derives a PBKDF2-SHA512 hash from text
 * and a salt, Encrypt and Decrypt run Rijndael in CBC mode with ISO 10126 padding, and
 * GenerateText makes random bytes. Every key, iv, salt and ciphertext crosses the API as Base64,
 * and both cipher methods build their engine through CreateCipher.
 */
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Paddings;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.Encoders;
using System.Text;

namespace crypto
{
    public class Security
    {
        public static string ComputeHash(string text, string salt)
        {

            var bytePlainText = Encoding.UTF8.GetBytes(text);

            // 適当なアルゴリズムでインスタンスを作成。
            var digest = new Sha512Digest();

            // ハッシュ化するための PKCS#5 S2 (PBKDF2) アルゴリズム生成クラスを作成。
            var generator = new Pkcs5S2ParametersGenerator(digest);

            // アルゴリズム生成クラスにパラメータを設定 : 対象:パスワード, salt, 繰り返し回数
            generator.Init(bytePlainText, Base64.Decode(salt), 2048);

            // 導出後のバイト配列を取得 ※ダイジェストサイズ * 8 = 512bit
            var key = ((KeyParameter)generator.GenerateDerivedMacParameters(digest.GetDigestSize() * 8)).GetKey();

            // Returns 64 bytes as Base64, which is 88 characters; the same text and salt always
            // give the same string, so a stored hash can be checked by recomputing it.
            return Base64.ToBase64String(key);
        }

        public static string Decrypt(string cipherText, string key, string iv)
        {
            //復号化
            var decrypted = CreateCipher(false, key, iv).DoFinal(Base64.Decode(cipherText));
            return Encoding.UTF8.GetString(decrypted, 0, decrypted.Length);
        }

        public static string Encrypt(string plainText, string key, string iv)
        {
            //暗号化
            return Base64.ToBase64String(CreateCipher(true, key, iv).DoFinal(Encoding.UTF8.GetBytes(plainText)));
        }

        public static string GenerateText(int size)
        {
            // size counts bytes, not characters: 32 bytes Base64-encode to 44 characters, 4 for
            // every started group of 3.
            var key = new byte[size];
            // 乱数生成
            SecureRandom.GetInstance("SHA256PRNG", true).NextBytes(key);
            //Base64文字列を返却
            return Base64.ToBase64String(key);
        }

        //暗号化クラス
        private static IBufferedCipher CreateCipher(bool isEncryption, string key, string iv)
        {
            var cipher = new PaddedBufferedBlockCipher(new CbcBlockCipher(new RijndaelEngine()), new ISO10126d2Padding());
            var keyParameter = new KeyParameter(Base64.Decode(key));
            // A null or empty iv initializes the cipher with the key alone; otherwise both are
            // Base64-decoded, and Decrypt needs the same key and iv that Encrypt used.
            var parameters = iv != null && iv.Length >= 1 ? new ParametersWithIV(keyParameter, Base64.Decode(iv)) : (ICipherParameters)keyParameter;
            cipher.Init(isEncryption, parameters);
            return cipher;
        }
    }
}
