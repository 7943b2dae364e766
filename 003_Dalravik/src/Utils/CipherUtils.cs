/*
 * Encrypts strings to Base64 and back with Rijndael in CBC mode, keyed from a fixed password and
 * an 8-character salt. Both directions derive the same 32-byte key with Rfc2898DeriveBytes and use
 * the same fixed IV, so text encrypted with one salt decrypts only with that salt. The
 * one-argument overloads use the built-in default salt. Encryption pads with zero bytes, and
 * decryption uses no padding and trims trailing NUL characters instead.
 */
using Dalravik.LINQ;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Dalravik.Utils {
    public static class CipherUtils {
        static readonly string passwdHash = "CHANGE_ME_PASSWORD";
        static readonly string saltKey1 = "CHANGEME";
        static readonly string viKey = "CHANGE_ME_IV_16B";
        const int sbcsCodePage = 20127; //US-ASCII

        /// <summary>
        /// Encrypt plain text
        /// </summary>
        /// <param name="plainText">Text</param>
        /// <returns>Encrypted Text</returns>
        public static string Encrypt(string plainText) => Encrypt(plainText, saltKey1);

        /// <summary>
        /// Encrypt with key
        /// </summary>
        /// <param name="plainText">Text(UTF-8을 기준)</param>
        /// <param name="saltKey">8 key</param>
        /// <returns></returns>
        public static string Encrypt(string plainText, string saltKey) {
            // The salt is forced to exactly 8 characters, so "abc" becomes "abc" plus five spaces
            // and "abcdefghij" becomes "abcdefgh". A null salt throws here.
            saltKey = saltKey.PadRight(8).Substring(0, 8);
            byte[] plainBytes = plainText.bytesOf(Encoding.UTF8.CodePage);
            byte[] ps = new Rfc2898DeriveBytes(passwdHash, saltKey.bytesOf(sbcsCodePage)).GetBytes(32);
            // The IV string must encode to 16 bytes to match the default 128-bit block size.
            ICryptoTransform encryptor = new RijndaelManaged() { Mode = CipherMode.CBC, Padding = PaddingMode.Zeros }.CreateEncryptor(ps, viKey.bytesOf(sbcsCodePage));
            byte[] encryptedBytes;
            using (MemoryStream ms = new MemoryStream()) {
                using (CryptoStream cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write)) {
                    cs.Write(plainBytes, 0, plainBytes.Length);
                    // Zero padding fills the last block: 5 bytes of UTF-8 give 16 bytes of cipher
                    // text, while exactly 16 bytes get no extra block.
                    cs.FlushFinalBlock();
                    encryptedBytes = ms.ToArray();
                }
            }
            return encryptedBytes.toBase64();
        }

        /// <summary>
        /// Recover encrypted text to plain text
        /// </summary>
        public static string Decrypt(string encryptedText) => Decrypt(encryptedText, saltKey1);

        /// <summary>
        /// Recover encrypted text to plain text with key
        /// </summary>
        /// <param name="saltKey">Key(8Byte)</param>
        /// <returns></returns>
        public static string Decrypt(string encryptedText, string saltKey) {
            try {
                saltKey = saltKey.PadRight(8).Substring(0, 8);
                byte[] returnResultBytes;
                // Any failure, including invalid Base64 or a null salt, falls through to the catch
                // and yields an empty string.
                byte[] encryptedBytes = Convert.FromBase64String(encryptedText);
                byte[] ps = new Rfc2898DeriveBytes(passwdHash, saltKey.bytesOf(sbcsCodePage)).GetBytes(32);
                ICryptoTransform decryptor = new RijndaelManaged() { Mode = CipherMode.CBC, Padding = PaddingMode.None }.CreateDecryptor(ps, viKey.bytesOf(sbcsCodePage));
                using (MemoryStream ms = new MemoryStream(encryptedBytes)) {
                    using (CryptoStream cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read)) {
                        byte[] buffer = new byte[encryptedBytes.Length];
                        int size = cs.Read(buffer, 0, buffer.Length);
                        returnResultBytes = buffer;
                        return Encoding.UTF8.GetString(returnResultBytes, 0, size).TrimEnd("\0".ToCharArray());
                    }
                }
            } catch (Exception) {
                return string.Empty;
            }
        }
    }
}
