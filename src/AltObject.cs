using System;
using System.Security.Cryptography;
using System.Text;

namespace BotCC
{
    static class AltObject
    {
        // 暗号化解除
        // openssl enc -aes-256-cbc -pbkdf2 -a -A -pass pass:KEY の出力 (Base64 の "Salted__" + salt 8 byte + 暗号文) を復号する
        public static string DecryptString(string sourceString, string password)
        {
            byte[] data = Convert.FromBase64String(sourceString);
            // Input under 16 bytes or without the "Salted__" header gives an empty string, not an
            // exception.
            if (data.Length < 16 || Encoding.ASCII.GetString(data, 0, 8) != "Salted__")
            {
                return string.Empty;
            }
            // The 48 derived bytes split into a 32-byte AES-256 key and a 16-byte IV.
            byte[] keyIv = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), data[8..16],
                                                     10000, HashAlgorithmName.SHA256, 48);
            using (Aes aes = Aes.Create())
            {
                aes.Key = keyIv[..32];
                return Encoding.UTF8.GetString(aes.DecryptCbc(data[16..], keyIv[32..]));
            }
        }
    }
}
