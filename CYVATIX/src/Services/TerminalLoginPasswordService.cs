/*
 * Keeps the terminal login password as a single hash in a file in the active profile folder. The
 * health reply writes or removes it, and Verify checks it through PasswordHelper. A missing, empty
 * or unreadable file means no password, so HasPassword and Verify return false. Every write also
 * removes the legacy force-change flag file.
 */
using System;
using System.IO;

namespace CYVATIX.Services
{
    public static class TerminalLoginPasswordService
    {
        static string HashFile => Path.Combine(
            TestModeService.ProfileFolder,
            "terminal-login-password.hash");

        static string LegacyForceFile => Path.Combine(
            TestModeService.ProfileFolder,
            "terminal-login-force-change.flag");

        public static bool HasPassword
        {
            get
            {
                try { return File.Exists(HashFile) &&
                    !string.IsNullOrWhiteSpace(File.ReadAllText(HashFile)); }
                catch { return false; }
            }
        }

        /// <summary>
        /// Blank input leaves the stored hash in place. The hash is trimmed before saving, and
        /// Verify trims again when reading, so surrounding whitespace never affects the comparison.
        /// </summary>
        public static void ApplyCurrentHash(string hash)
        {
            if (string.IsNullOrWhiteSpace(hash))
                return;

            Directory.CreateDirectory(TestModeService.ProfileFolder);
            File.WriteAllText(HashFile, hash.Trim());
            TryDelete(LegacyForceFile);
        }

        public static void ApplyPendingHash(string hash, bool forceChange)
        {
            ApplyCurrentHash(hash);
        }

        public static void ClearCurrentHash()
        {
            TryDelete(HashFile); TryDelete(LegacyForceFile);
        }

        public static bool Verify(string password)
        {
            try
            {
                if (!File.Exists(HashFile)) return false;
                return PasswordHelper.VerifyPassword(password ?? "",
                    File.ReadAllText(HashFile).Trim());
            }
            catch { return false; }
        }

        public static bool ForceChangeRequired => false;

        /// <summary>
        /// Errors are ignored, so clearing a missing or locked file never throws.
        /// </summary>
        static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); } catch {}
        }
    }
}
