/*
 * Keeps one remembered username and password on disk. Save serializes them to JSON, encrypts the
 * bytes with Windows DPAPI and writes them to a per-user file; Load reverses this, and Clear
 * deletes the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace WelveBex
{
    public static class SavedLogin
    {
        static string FilePath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelveBex", "saved-login.bin"); }
        }

        public static void Save(string user, string password)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(Data.Json.Serialize(Data.Obj("username", user, "password", password)));
            // CurrentUser scope means that only the same Windows account can decrypt these bytes.
            byte[] protectedBytes = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllBytes(FilePath, protectedBytes);
            Array.Clear(bytes, 0, bytes.Length);
        }

        public static Dictionary<string, object> Load()
        {
            // Any failure, such as a missing file, data written by another account or malformed
            // JSON, yields an empty object instead of an exception.
            try
            {
                if (!File.Exists(FilePath)) return Data.Obj();
                byte[] bytes = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), null, DataProtectionScope.CurrentUser);
                var saved = Data.D(Data.Json.DeserializeObject(Encoding.UTF8.GetString(bytes)));
                Array.Clear(bytes, 0, bytes.Length);
                return saved;
            }
            catch { return Data.Obj(); }
        }

        public static void Clear()
        {
            if (File.Exists(FilePath)) File.Delete(FilePath);
        }
    }
}
