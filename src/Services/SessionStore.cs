/*
 * Persists a StoredSession as JSON encrypted with Windows DPAPI under the current-user scope in
 * session.dat under AppData, so only the same Windows user can decrypt it. Every operation
 * swallows errors. Load returns null for a missing, unreadable, undecryptable or unparsable file,
 * while Save and Clear fail silently.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using JALLETO.App.Models;

namespace JALLETO.App.Services
{
    public class SessionStore
    {
        private static readonly string FilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "JALLETO",
            "session.dat");

        public StoredSession? Load()
        {
            try
            {
                if (!File.Exists(FilePath)) return null;
                var encrypted = File.ReadAllBytes(FilePath);
                // This uses null entropy, matching Save. A file written with different entropy or
                // by another user throws here and yields null.
                var json = Encoding.UTF8.GetString(ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser));
                return JsonSerializer.Deserialize<StoredSession>(json);
            }
            catch { return null; }
        }

        public void Save(StoredSession session)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                var json = JsonSerializer.Serialize(session);
                var encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), null, DataProtectionScope.CurrentUser);
                // The write overwrites any existing file, so only the latest session is kept.
                File.WriteAllBytes(FilePath, encrypted);
            }
            catch { }
        }

        public void Clear()
        {
            try
            {
                if (File.Exists(FilePath)) File.Delete(FilePath);
            }
            catch { }
        }
    }
}
