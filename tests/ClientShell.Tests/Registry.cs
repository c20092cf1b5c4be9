/*
 * Plays the installer's part for tests: it sets or removes string values under the client's
 * machine settings key, and it produces the encrypted setting text that the client decrypts.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace ClientShell.Tests
{
    /// <summary>
    /// The client's machine settings (HKLM SOFTWARE\Tallanor), as an installer writes them.
    /// </summary>
    public static class TallanorKey
    {
        public static void Set(string name, string value)
        {
            // Opens the 32-bit view explicitly, so a 64-bit test process writes where a 32-bit
            // installer would. CreateSubKey makes the key if it is absent.
            using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            using (var key = baseKey.CreateSubKey(@"SOFTWARE\Tallanor"))
            {
                // A null value deletes the entry. Passing false means a missing entry is not an
                // error.
                if (value == null) key.DeleteValue(name, false);
                else key.SetValue(name, value);
            }
        }

        /// <summary>
        /// The encrypted form of databasecfg that CommonUtilsShared.DecryptString reads.
        /// </summary>
        public static string Encrypt(string plain, string key)
        {
            using (var sha = SHA256.Create())
            using (var aes = Aes.Create())
            {
                // The key is the SHA-256 of the UTF-8 passphrase, so it is always 32 bytes
                // whatever the passphrase length.
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(key));
                aes.GenerateIV();
                byte[] data = Encoding.UTF8.GetBytes(plain);
                byte[] enc = aes.CreateEncryptor().TransformFinalBlock(data, 0, data.Length);
                var all = new MemoryStream();
                // The output is the random 16-byte IV followed by the ciphertext, base64-encoded
                // together.
                all.Write(aes.IV, 0, 16);
                all.Write(enc, 0, enc.Length);
                return Convert.ToBase64String(all.ToArray());
            }
        }
    }
}
