using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace GameLauncher
{
    internal static class Crypto
    {
        // Token luu trong launcher.json: ma hoa theo nguoi dung (ProtectedData), ghi base64.
        public static string Protect(string plain)
        {
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plain ?? ""), null, DataProtectionScope.CurrentUser));
        }

        /// <summary>
        /// "" when the stored token cannot be read (another user, another machine, damaged text).
        /// </summary>
        public static string Unprotect(string stored)
        {
            try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(stored), null, DataProtectionScope.CurrentUser)); }
            catch (Exception) { return ""; }
        }

        public static string Sha256File(string path)
        {
            using (SHA256 h = SHA256.Create())
            using (FileStream s = File.OpenRead(path))
                return Hex(h.ComputeHash(s));
        }

        public static string Sha1(string text)
        {
            using (SHA1 h = SHA1.Create()) return Hex(h.ComputeHash(Encoding.UTF8.GetBytes(text)));
        }

        private static string Hex(byte[] b) { return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant(); }
    }
}
