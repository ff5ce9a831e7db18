using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Util.CryptoTools {
    public class Crypto {
        // The passphrase that CryptoJS.AES.decrypt(text, passphrase) takes for the backup message.
        public const string BackupPassphrase = "VaultBackupPassphrase";

        // AES-128 key and IV of the rescue data: fixed, so each field stays short (no IV or salt in front).
        private static readonly byte[] _aesKey = Encoding.ASCII.GetBytes("VaultRescueKey#1");
        private static readonly byte[] _aesIv = Encoding.ASCII.GetBytes("VaultRescueIv#16");

        private readonly int _key;

        public Crypto(int key) {
            _key = key;
        }

        public string Xor(string text) {
            var chars = text.ToCharArray();
            for (var i = 0; i < chars.Length; i++)
                chars[i] = (char)(chars[i] ^ _key);
            return new string(chars);
        }

        public static string EncryptStringAes(string text) {
            return Convert.ToBase64String(Transform(Encoding.UTF8.GetBytes(text), _aesKey, _aesIv, true));
        }

        public static string DecryptStringAes(string text) {
            return Encoding.UTF8.GetString(Transform(Convert.FromBase64String(text), _aesKey, _aesIv, false));
        }

        /// <summary>
        ///     OpenSSL's salted format, as CryptoJS reads it: base64 of "Salted__", the salt and the AES-256-CBC cipher text,
        ///     key and IV from EVP_BytesToKey with MD5 over passphrase and salt.
        /// </summary>
        public static string EncryptStringAES_CryptoJS_Formated(string text) {
            var salt = new byte[8];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(salt);
            var passphrase = Encoding.UTF8.GetBytes(BackupPassphrase);
            var derived = new List<byte>();
            var block = new byte[0];
            using (var md5 = MD5.Create())
                while (derived.Count < 48) {
                    block = md5.ComputeHash(block.Concat(passphrase).Concat(salt).ToArray());
                    derived.AddRange(block);
                }
            var cipher = Transform(Encoding.UTF8.GetBytes(text), derived.GetRange(0, 32).ToArray(), derived.GetRange(32, 16).ToArray(), true);
            return Convert.ToBase64String(Encoding.ASCII.GetBytes("Salted__").Concat(salt).Concat(cipher).ToArray());
        }

        private static byte[] Transform(byte[] data, byte[] key, byte[] iv, bool encrypt) {
            using (var aes = Aes.Create()) { // CBC with PKCS7 padding
                aes.Key = key;
                aes.IV = iv;
                using (var transform = encrypt ? aes.CreateEncryptor() : aes.CreateDecryptor())
                    return transform.TransformFinalBlock(data, 0, data.Length);
            }
        }
    }
}
