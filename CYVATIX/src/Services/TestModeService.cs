/*
 * Chooses the per-profile data folder from command-line switches and a pointer file in local
 * application data, and starts new instances of the program in fresh or test profiles. A pointer
 * holding a 32-hex-digit GUID selects a BRATEDOR_MUSTERI_ folder with that suffix; otherwise the
 * default BRATEDOR folder is used. Switches override this for preview, test and the Bribeno0105
 * launch. MainAppFolder and ProfileFolder are recomputed on every read, so writing the pointer
 * file changes where later reads resolve. Launch methods create or wipe a folder, set the pointer
 * where needed, and start the executable with the matching switch.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace CYVATIX.Services
{
    public static class TestModeService
    {
        public const string FreshRegistrationSwitch = "--fresh-registration";
        public const string Bribeno0105Switch = "--bribeno-0105";
        public const string ExistingLicenseProfileSwitch = "--existing-license-profile";
        public const string RegistrationPreviewSwitch = "--preview-registration";
        public const string LoginPreviewSwitch = "--preview-login";
        public const string Kasa2TestSwitch = "--test-kasa2";
        public const string DemoTestSwitch = "--demo-test";
        public const string DirectTestSwitch = "--direct-test";
        /// <summary>
        /// Each Is* property rescans the command line on every read, matching whole arguments
        /// case-insensitively, so a switch must be passed as its own argument.
        /// </summary>
        public static bool IsFreshRegistration => Environment.GetCommandLineArgs()
            .Any(x => string.Equals(x, FreshRegistrationSwitch, StringComparison.OrdinalIgnoreCase));
        /// <summary>
        /// Holds the token of the selected customer profile. SelectedCustomerFolder reads it, and
        /// the two StartNew methods write it.
        /// </summary>
        static string ProfilePointer => Path.Combine(LocalAppData,
            "BRATEDOR_ACTIVE_PROFILE.txt");
        public static bool IsBribeno0105Launch => Environment.GetCommandLineArgs().Any(
            arg => string.Equals(arg, Bribeno0105Switch, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// The search runs once per process on first use, and its result, including null, is cached
        /// for every later read.
        /// </summary>
        static readonly Lazy<string> Bribeno0105Profile = new(FindBribeno0105Profile);
        public static bool IsBribeno0105ProfileAvailable => Bribeno0105Profile.Value != null;

        /// <summary>
        /// Checks the default folder and every BRATEDOR_MUSTERI_* folder that contains cyvatix.db.
        /// A folder qualifies when its CustomerRegistrations row with the highest Id has
        /// LicenseNumber exactly "0105" after trimming.
        /// </summary>
        static string? FindBribeno0105Profile()
        {
            var candidates = new System.Collections.Generic.List<string>
            {
                Path.Combine(LocalAppData, "BRATEDOR")
            };
            // If the directory listing fails, only the default folder is checked.
            try { candidates.AddRange(Directory.GetDirectories(
                LocalAppData, "BRATEDOR_MUSTERI_*")); } catch {}

            var found = new System.Collections.Generic.List<
                (string Dir, bool Bribeno, DateTime Updated)>();
            foreach (var dir in candidates)
            {
                var db = Path.Combine(dir, "cyvatix.db");
                if (!File.Exists(db)) continue;
                try
                {
                    // Kilitli/çok rolle bozulmuş aday profil, geçerli 0105'i engellemesin.
                    var readOnly = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder
                    {
                        DataSource = db,
                        Mode = Microsoft.Data.Sqlite.SqliteOpenMode.ReadOnly,
                        Pooling = false,
                        DefaultTimeout = 3
                    };
                    using var cn = new Microsoft.Data.Sqlite.SqliteConnection(
                        readOnly.ToString());
                    cn.Open();
                    using var cmd = cn.CreateCommand();
                    cmd.CommandText = "SELECT LicenseNumber, BusinessName " +
                        "FROM CustomerRegistrations ORDER BY Id DESC LIMIT 1";
                    using var reader = cmd.ExecuteReader();
                    // A database without registration rows is skipped. The continue inside the try
                    // still disposes the reader, command and connection.
                    if (!reader.Read()) continue;
                    var number = reader.IsDBNull(0) ? "" : reader.GetString(0).Trim();
                    if (!string.Equals(number, "0105", StringComparison.Ordinal))
                        continue;
                    var business = reader.IsDBNull(1) ? "" : reader.GetString(1);
                    // The flag records whether the business name contains BRIBENO in any case. The
                    // database file's last write time in UTC breaks ties.
                    found.Add((dir,
                        business.Contains("BRIBENO", StringComparison.OrdinalIgnoreCase),
                        File.GetLastWriteTimeUtc(db)));
                }
                catch { }
            }

            // Folders whose business name matches come first, then the most recently written
            // database; the result is null when nothing qualified. Example: an older matching
            // folder beats a newer one without the name.
            return found
                .OrderByDescending(x => x.Bribeno)
                .ThenByDescending(x => x.Updated)
                .Select(x => x.Dir)
                .FirstOrDefault();
        }

        /// <summary>
        /// A read error, a missing pointer file, or a token that isn't a 32-digit GUID without
        /// hyphens falls back to the default folder.
        /// </summary>
        public static string SelectedCustomerFolder
        {
            get
            {
                try
                {
                    var token = File.ReadAllText(ProfilePointer).Trim();
                    if (Guid.TryParseExact(token, "N", out _))
                    {
                        return Path.Combine(LocalAppData,
                            "BRATEDOR_MUSTERI_" + token);
                    }
                }
                catch { }
                return Path.Combine(LocalAppData, "BRATEDOR");
            }
        }

        /// <summary>
        /// Creates an empty customer folder, points the pointer file at it, and starts a new
        /// instance with the fresh-registration switch. The current process keeps running, and
        /// because folder properties are recomputed, its own later reads also follow the new
        /// pointer unless a switch overrides.
        /// </summary>
        public static void StartNewCustomerProfile()
        {
            var exe = Environment.ProcessPath
                ?? throw new InvalidOperationException("Program dosyası bulunamadı.");
            var token = Guid.NewGuid().ToString("N");
            var root = Path.Combine(LocalAppData,
                "BRATEDOR_MUSTERI_" + token);
            Directory.CreateDirectory(root);
            File.WriteAllText(ProfilePointer, token);
            Process.Start(new ProcessStartInfo
            {
                FileName = exe,
                Arguments = FreshRegistrationSwitch,
                UseShellExecute = true,
                WorkingDirectory = AppContext.BaseDirectory
            });
        }

        public static bool IsExistingLicenseProfile => Environment.GetCommandLineArgs()
            .Any(x => string.Equals(
                x, ExistingLicenseProfileSwitch, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Read-once: the file is deleted after reading, even when its content is rejected, so a
        /// second call returns empty. Only exactly four digit characters are returned; anything
        /// else, or any error, gives empty.
        /// </summary>
        public static string TakePendingExistingLicenseNumber()
        {
            var path = Path.Combine(ProfileFolder, "pending-existing-license-number.txt");
            try
            {
                if (!File.Exists(path)) return "";
                var value = File.ReadAllText(path).Trim();
                File.Delete(path);
                return value.Length == 4 && value.All(char.IsDigit) ? value : "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// Prepares a new customer folder that already holds the approved installation id, as
        /// installation.id and its backup, plus the license number file. It then switches the
        /// pointer and starts the program with the existing-license switch. In the new instance
        /// ProfileFolder resolves to this folder, so TakePendingExistingLicenseNumber reads that
        /// file there.
        /// </summary>
        public static void StartNewExistingLicenseProfile(
            string approvedInstallationId,
            string licenseNumber)
        {
            var exe = Environment.ProcessPath
                ?? throw new InvalidOperationException("Program dosyası bulunamadı.");
            // Validation runs before anything is written. The id must be non-blank, at most 256
            // characters and free of control characters; the license number must be exactly four
            // digit characters.
            if (string.IsNullOrWhiteSpace(approvedInstallationId) ||
                approvedInstallationId.Length > 256 ||
                approvedInstallationId.Any(char.IsControl))
                throw new InvalidOperationException("Onaylanan lisansın kurulum kimliği geçersiz.");
            if (licenseNumber.Length != 4 || !licenseNumber.All(char.IsDigit))
                throw new InvalidOperationException("Lisans numarası geçersiz.");

            // The old pointer content is kept so a failed start can restore it; null means there
            // was no pointer file.
            var previous = File.Exists(ProfilePointer)
                ? File.ReadAllText(ProfilePointer)
                : null;
            var token = Guid.NewGuid().ToString("N");
            var root = Path.Combine(LocalAppData,
                "BRATEDOR_MUSTERI_" + token);
            Directory.CreateDirectory(root);
            File.WriteAllText(Path.Combine(root, "installation.id"),
                approvedInstallationId);
            File.WriteAllText(Path.Combine(root, "installation.id.backup"),
                approvedInstallationId);
            File.WriteAllText(Path.Combine(root, "pending-existing-license-number.txt"),
                licenseNumber);

            try
            {
                File.WriteAllText(ProfilePointer, token);
                var process = Process.Start(new ProcessStartInfo
                {
                    FileName = exe,
                    Arguments = ExistingLicenseProfileSwitch,
                    UseShellExecute = true,
                    WorkingDirectory = AppContext.BaseDirectory
                });
                // Process.Start can return null without throwing. That case is turned into an
                // exception so the catch below restores the pointer.
                if (process == null)
                    throw new InvalidOperationException("Yeni GALRELIX penceresi başlatılamadı.");
            }
            catch
            {
                // The pointer is restored or deleted and the exception rethrown; the new folder
                // and its files stay on disk.
                if (previous == null) File.Delete(ProfilePointer);
                else File.WriteAllText(ProfilePointer, previous);
                throw;
            }
        }

        public static bool IsRegistrationPreview => Environment.GetCommandLineArgs()
            .Any(x => string.Equals(x, RegistrationPreviewSwitch, StringComparison.OrdinalIgnoreCase));

        public static bool IsLoginPreview => Environment.GetCommandLineArgs()
            .Any(x => string.Equals(x, LoginPreviewSwitch, StringComparison.OrdinalIgnoreCase));

        public static bool IsKasa2Test => Environment.GetCommandLineArgs()
            .Any(x => string.Equals(x, Kasa2TestSwitch, StringComparison.OrdinalIgnoreCase));

        public static bool IsDemoTest => Environment.GetCommandLineArgs()
            .Any(x => string.Equals(x, DemoTestSwitch, StringComparison.OrdinalIgnoreCase));

        public static bool IsDirectTest => Environment.GetCommandLineArgs()
            .Any(x => string.Equals(x, DirectTestSwitch, StringComparison.OrdinalIgnoreCase));

        static string LocalAppData =>
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        /// <summary>
        /// The Bribeno0105 launch comes first and uses a fixed not-found folder name when the
        /// search found nothing, rather than another profile. Next come either preview switch, then
        /// direct test, then demo test; otherwise the pointer-selected customer folder is used.
        /// </summary>
        public static string MainAppFolder => IsBribeno0105Launch
            ? Bribeno0105Profile.Value ?? Path.Combine(LocalAppData,
                "BRATEDOR_BRIBENO_0105_BULUNAMADI")
            : IsRegistrationPreview || IsLoginPreview
                ? Path.Combine(LocalAppData, "BRATEDOR_SCREEN_PREVIEW")
                : IsDirectTest
                    ? Path.Combine(LocalAppData, "BRATEDOR_DIRECT_TEST")
                    : IsDemoTest
                        ? Path.Combine(LocalAppData, "BRATEDOR_DEMO_TEST")
                        : SelectedCustomerFolder;

        /// <summary>
        /// Direct and demo test give the same folders as MainAppFolder. The Kasa2 switch is checked
        /// here but not there, so under that switch alone ProfileFolder is the Kasa2 folder while
        /// MainAppFolder follows the usual rules.
        /// </summary>
        public static string ProfileFolder => IsDirectTest
            ? Path.Combine(LocalAppData, "BRATEDOR_DIRECT_TEST")
            : IsDemoTest
                ? Path.Combine(LocalAppData, "BRATEDOR_DEMO_TEST")
                : IsKasa2Test
                    ? Path.Combine(LocalAppData, "BRATEDOR_TEST_KASA2")
                    : MainAppFolder;

        /// <summary>
        /// The whole demo folder is deleted first so the new instance starts empty. A failed delete
        /// is rethrown wrapped, and no process is started. The calling process keeps running.
        /// </summary>
        public static void LaunchDemoTest()
        {
            string? exe = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(exe))
                throw new InvalidOperationException("GALRELIX RESTORAN çalıştırma dosyası bulunamadı.");
            string folder = Path.Combine(LocalAppData, "BRATEDOR_DEMO_TEST");
            try { if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true); }
            catch (Exception ex) { throw new InvalidOperationException("Test profili sıfırlanamadı: " + ex.Message, ex); }
            Process.Start(new ProcessStartInfo { FileName = exe, Arguments = DemoTestSwitch, UseShellExecute = true, WorkingDirectory = AppContext.BaseDirectory });
        }

        /// <summary>
        /// Writes a temporary batch script and runs it without a window. The script outlives this
        /// process, so the folder can be wiped after this process has exited.
        /// </summary>
        public static void LaunchFreshDemoTestAfterCurrentExit()
        {
            string? exe = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(exe))
                throw new InvalidOperationException("GALRELIX RESTORAN çalıştırma dosyası bulunamadı.");
            string folder = Path.Combine(LocalAppData, "BRATEDOR_DEMO_TEST");
            string script = Path.Combine(Path.GetTempPath(),
                $"bratedor_sifirdan_{Guid.NewGuid():N}.cmd");
            int currentId = Environment.ProcessId;
            // The script selects code page 65001 and polls tasklist for this process id, pausing
            // about a second with ping -n 2, until the process is gone. It then tries rmdir up to
            // ten times with a pause between attempts. If the folder still exists it exits with
            // code 2; otherwise it starts the executable with the demo switch and deletes itself.
            string content = string.Join(Environment.NewLine,
                "@echo off",
                "chcp 65001 >NUL",
                "setlocal",
                "set \"TARGET=" + folder + "\"",
                ":WAIT_GALRELIX",
                $"tasklist /FI \"PID eq {currentId}\" 2>NUL | find \"{currentId}\" >NUL",
                "if not errorlevel 1 (",
                "  >NUL 2>&1 ping 127.0.0.1 -n 2",
                "  goto WAIT_GALRELIX",
                ")",
                "for /L %%I in (1,1,10) do (",
                "  if exist \"%TARGET%\" rmdir /S /Q \"%TARGET%\" >NUL 2>&1",
                "  if exist \"%TARGET%\" >NUL 2>&1 ping 127.0.0.1 -n 2",
                ")",
                "if exist \"%TARGET%\" exit /B 2",
                "start \"\" \"" + exe + "\" " + DemoTestSwitch,
                "del \"%~f0\" >NUL 2>&1");
            // File.WriteAllText writes UTF-8 by default, which matches the 65001 code page the
            // script selects before reading the paths.
            File.WriteAllText(script, content);
            // ArgumentList passes /c and the script path as separate arguments, so a temp path
            // containing spaces is quoted for cmd.
            Process.Start(new ProcessStartInfo
            {
                FileName = "cmd.exe",
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = AppContext.BaseDirectory,
                ArgumentList = { "/c", script }
            });
        }

        /// <summary>
        /// Follows the same pattern as LaunchDemoTest for the Kasa2 test folder: wipe it, then
        /// start with the Kasa2 switch, which ProfileFolder maps back to this same folder.
        /// </summary>
        public static void LaunchKasa2Test()
        {
            string? exe = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(exe))
                throw new InvalidOperationException("GALRELIX çalıştırma dosyası bulunamadı.");
            string folder = Path.Combine(LocalAppData, "BRATEDOR_TEST_KASA2");
            try { if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true); }
            catch (Exception ex) { throw new InvalidOperationException("EK KASA test profili sıfırlanamadı: " + ex.Message, ex); }
            Process.Start(new ProcessStartInfo { FileName = exe, Arguments = Kasa2TestSwitch, UseShellExecute = true, WorkingDirectory = AppContext.BaseDirectory });
        }
    }
}
