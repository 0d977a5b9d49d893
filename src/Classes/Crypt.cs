/*
 * Encrypts strings with AES and an HMAC-SHA256 tag, both keyed from one passphrase, and gives a
 * per-user value to pass as that passphrase. Encrypt and Decrypt derive the same two keys through
 * DeriveKeys. The Base64 result holds a 32-byte tag, then a 16-byte IV, then the cipher text.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace gclient.Classes
{
    public static class Crypt
    {
        private static readonly byte[] Salt = Encoding.ASCII.GetBytes("gclient.Crypt");

        /// <summary>
        /// Identifies the current user on this machine: the Windows SID, else the user and machine names.
        /// </summary>
        public static string GetSid()
        {
            try
            {
                return WindowsIdentity.GetCurrent().User.Value;
            }
            catch (NotImplementedException)
            {
                // Where WindowsIdentity throws NotImplementedException, the user and machine names
                // joined by @ take the place of the SID.
                return Environment.UserName + "@" + Environment.MachineName;
            }
        }

        /// <summary>
        /// AES with a key derived from key; Base64 of MAC, IV and cipher text.
        /// </summary>
        public static string Encrypt(string text, string key)
        {
            byte[] aesKey, macKey;
            DeriveKeys(key, out aesKey, out macKey);
            // Only aes.IV is taken from this instance, a fresh one per call, so the same text
            // encrypts differently each time. Example: five ASCII characters are 5 bytes, padded
            // by the default PKCS7 to one 16-byte block; with the tag and IV that makes 64 bytes,
            // or 88 Base64 characters.
            using (Aes aes = Aes.Create())
            using (ICryptoTransform enc = aes.CreateEncryptor(aesKey, aes.IV))
            {
                byte[] plain = Encoding.UTF8.GetBytes(text);
                MemoryStream body = new MemoryStream();
                body.Write(aes.IV, 0, aes.IV.Length);
                byte[] cipher = enc.TransformFinalBlock(plain, 0, plain.Length);
                body.Write(cipher, 0, cipher.Length);
                // The tag covers the IV and the cipher text together, and Decrypt checks it over
                // the same bytes.
                byte[] mac = new HMACSHA256(macKey).ComputeHash(body.ToArray());
                MemoryStream all = new MemoryStream();
                all.Write(mac, 0, mac.Length);
                body.WriteTo(all);
                return Convert.ToBase64String(all.ToArray());
            }
        }

        /// <summary>
        /// Undoes Encrypt; throws CryptographicException when text was encrypted under another key.
        /// </summary>
        public static string Decrypt(string text, string key)
        {
            byte[] aesKey, macKey;
            DeriveKeys(key, out aesKey, out macKey);
            byte[] all = Convert.FromBase64String(text);
            // The tag is recomputed over everything after the first 32 bytes; any differing byte,
            // as under another passphrase, throws before any decryption.
            byte[] mac = new HMACSHA256(macKey).ComputeHash(all, 32, all.Length - 32);
            for (int i = 0; i < mac.Length; i++)
                if (mac[i] != all[i])
                    throw new CryptographicException("The text was encrypted under another key.");
            using (Aes aes = Aes.Create())
            {
                byte[] iv = new byte[16];
                Array.Copy(all, 32, iv, 0, iv.Length);
                using (ICryptoTransform dec = aes.CreateDecryptor(aesKey, iv))
                {
                    byte[] plain = dec.TransformFinalBlock(all, 48, all.Length - 48);
                    return Encoding.UTF8.GetString(plain);
                }
            }
        }

        private static void DeriveKeys(string key, out byte[] aesKey, out byte[] macKey)
        {
            Rfc2898DeriveBytes derive = new Rfc2898DeriveBytes(key, Salt, 1000);
            // Two successive GetBytes calls return consecutive parts of one derived stream, so the
            // AES and MAC keys differ, and swapping these lines would change both keys for every
            // stored text.
            aesKey = derive.GetBytes(32);
            macKey = derive.GetBytes(32);
        }
    }
}
