/*
 * Creates, lists, inspects and restores backup ZIPs of the local SQLite restaurant database,
 * together with selected profile files and product images. A backup is first staged in a temporary
 * folder holding the database snapshot, profile files, images and a metadata JSON. It is then
 * zipped into BackupFolder, checked to hold the database, copied to a documents folder and passed
 * to BackupPolicyService for the third and weekly cloud copies, and old ZIPs are pruned. Restore
 * works the other way: it extracts to a temporary folder, saves a rollback copy of the current
 * database, writes the backed-up database over it, then copies non-device profile files and images
 * back.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Data.Common;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Threading;

namespace CYVATIX.Services;

public static class BackupService
{
    /// <summary>
    /// Each name is looked up in both the main app folder and the profile folder; names that exist
    /// in neither are skipped.
    /// </summary>
    private static readonly string[] ProfileFiles =
    {
        "installation.id","terminal.id","license-status-cache.json",
        "database-settings.json","first-use-registration-v2_4_19_72.done",
        "print-settings.json","backup-policy.json","callerid-settings.json","online-integrations.json"
    };

    /// <summary>
    /// These two folders are only read, by ListBackups; nothing in this class writes to them.
    /// </summary>
    private static string LegacyBackupFolder => @"C:\GALRELIX YEDEK\RESTORAN";
    private static string LegacyDocumentsBackupFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "GALRELIX YEDEK", "RESTORAN");

    public static string BackupFolder
    {
        get
        {
            // The folder is created on every read, so callers can write into it without checking
            // first.
            const string primaryFolder = @"C:\GALRELIX RESTORAN YEDEK";
            Directory.CreateDirectory(primaryFolder);
            return primaryFolder;
        }
    }

    public static string DocumentsBackupFolder
    {
        get
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "GALRELIX YEDEK", "RESTORAN");
            Directory.CreateDirectory(folder);
            return folder;
        }
    }

    /// <summary>
    /// Takes the Data Source of the local connection string and makes it absolute; a relative value
    /// resolves against the current working directory.
    /// </summary>
    private static string DbPath => Path.GetFullPath(new SqliteConnectionStringBuilder(DatabaseSettingsService.LocalSqliteConnectionString()).DataSource);

    public static string CreateBackup()
    {
        // Programdan alınan tüm yedeklerin tek kaynağı "Manuel Profesyonel Sürüm Yedeği" olacak.
        return CreateManualBackup();
    }

    public static string CreateManualBackup()
    {
        Directory.CreateDirectory(BackupFolder);
        Directory.CreateDirectory(TestModeService.ProfileFolder);
        // The stamp has one-second resolution. Two backups in the same second get the same ZIP
        // name, and the later one deletes and replaces the earlier.
        var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        // The GUID makes the staging folder unique per call, and the finally block deletes it
        // whether the backup succeeds or throws.
        var temp = Path.Combine(Path.GetTempPath(), "BRATEDOR_BACKUP_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temp);
        try
        {
            var dbCopy = Path.Combine(temp, "cyvatix.db");
            // The SQLite backup API reads the live database through SQLite rather than copying its
            // bytes, so the snapshot is consistent even while the program has the database open.
            CreateConsistentSqliteCopy(DbPath, dbCopy);

            var profileDir = Path.Combine(temp, "profile");
            Directory.CreateDirectory(profileDir);
            foreach (var file in ProfileFiles)
            {
                // ProfileFolder is visited second, so when both folders hold a file its version
                // wins. Distinct prevents a double copy when both paths are the same folder.
                foreach (var folder in new[] { TestModeService.MainAppFolder, TestModeService.ProfileFolder }.Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    var source = Path.Combine(folder, file);
                    if (!File.Exists(source)) continue;
                    // A locked or unreadable profile file is left out of the backup instead of
                    // failing the whole backup.
                    try { File.Copy(source, Path.Combine(profileDir, file), true); } catch { }
                }
            }

            var imageSource = ProductImageStorage.ImageFolder;
            if (Directory.Exists(imageSource))
                CopyImageDirectory(imageSource, Path.Combine(temp, "RESIMLER"));

            // Written as backup-meta.json at the archive root. GetBackupSummary and
            // GetBackupLicenseNumber look it up by that exact entry name.
            var meta = new BackupMeta
            {
                CreatedAt = DateTime.Now,
                MachineName = Environment.MachineName,
                TerminalName = DatabaseSettingsService.Current.TerminalName,
                Role = DatabaseSettingsService.Current.Role,
                Version = "11.11.1",
                LicenseNumber = new LicenseService().GetRegistration()?.LicenseNumber ?? ""
            };
            File.WriteAllText(Path.Combine(temp, "backup-meta.json"), JsonSerializer.Serialize(meta, new JsonSerializerOptions { WriteIndented = true }));

            var zipPath = Path.Combine(BackupFolder, "BRATEDOR_YEDEK_" + stamp + ".zip");
            if (File.Exists(zipPath)) File.Delete(zipPath);
            // The name must keep the BRATEDOR_YEDEK_*.zip pattern. Listing, both cleanups and the
            // stamp parsing in BackupPolicyService rely on it.
            CreateZipFromDirectorySafe(temp, zipPath);

            // ZIP tamamlandıktan sonra veritabanı atomik içeri ekleme ile son bir kez doğrulanır.
            // Böylece dizinli işlemlerde olası sıra bozulmalarında bile ZIP yetim kalmaz.
            EnsureBackupContainsDatabase(zipPath, dbCopy);

            // The documents copy and the policy copies are best effort: their failures are
            // ignored, and the local ZIP path is still returned.
            try { File.Copy(zipPath, Path.Combine(DocumentsBackupFolder, Path.GetFileName(zipPath)), true); } catch { }
            try { BackupPolicyService.CopyToThirdTarget(zipPath); } catch { }
            try { BackupPolicyService.EnsureWeeklyCloudCopy(zipPath); } catch { }

            // Age pruning runs first, then count pruning, and both only touch BackupFolder. For
            // example, with 40 ZIPs all written within 30 days, the age pass deletes none and the
            // count pass removes the 5 oldest.
            CleanupByAge(30);
            Cleanup(35);
            return zipPath;
        }
        finally
        {
            try { if (Directory.Exists(temp)) Directory.Delete(temp, true); } catch { }
        }
    }

    /// <summary>
    /// Collects ZIPs from the current and older folder locations; a folder that cannot be read is
    /// skipped silently.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<string> ListBackups()
    {
        var files = new System.Collections.Generic.List<string>();
        try { if (Directory.Exists(BackupFolder)) files.AddRange(Directory.GetFiles(BackupFolder, "BRATEDOR_YEDEK_*.zip")); } catch { }
        try { if (Directory.Exists(LegacyBackupFolder)) files.AddRange(Directory.GetFiles(LegacyBackupFolder, "BRATEDOR_YEDEK_*.zip")); } catch { }
        try { if (Directory.Exists(DocumentsBackupFolder)) files.AddRange(Directory.GetFiles(DocumentsBackupFolder, "BRATEDOR_YEDEK_*.zip")); } catch { }
        try { if (Directory.Exists(LegacyDocumentsBackupFolder)) files.AddRange(Directory.GetFiles(LegacyDocumentsBackupFolder, "BRATEDOR_YEDEK_*.zip")); } catch { }
        // Distinct removes only identical paths, so the same ZIP name in BackupFolder and
        // DocumentsBackupFolder appears twice. The result is ordered newest last-write time first.
        return files.Distinct(StringComparer.OrdinalIgnoreCase).OrderByDescending(File.GetLastWriteTime).ToList();
    }


    public static string? FindLatestBackupAnywhere()
    {
        // Returns null when no backup exists in any of the searched folders.
        return ListBackups().FirstOrDefault();
    }

    /// <summary>
    /// Prefers the license number stored in the metadata. When that is absent or blank, it reads
    /// the newest CustomerRegistrations row from the packed database. Any failure, such as a
    /// missing file, bad archive or missing table, gives an empty string.
    /// </summary>
    public static string GetBackupLicenseNumber(string path)
    {
        if (!File.Exists(path)) return "";
        try
        {
            using var archive = ZipFile.OpenRead(path);

            var metaEntry = archive.GetEntry("backup-meta.json");
            if (metaEntry != null)
            {
                using var reader = new StreamReader(metaEntry.Open());
                var meta = JsonSerializer.Deserialize<BackupMeta>(reader.ReadToEnd());
                if (!string.IsNullOrWhiteSpace(meta?.LicenseNumber))
                    return meta.LicenseNumber.Trim();
            }

            // Matches cyvatix.db at any depth in the archive.
            var entry = archive.Entries.FirstOrDefault(e => string.Equals(Path.GetFileName(e.FullName), "cyvatix.db", StringComparison.OrdinalIgnoreCase));
            if (entry == null) return "";

            var tempDb = Path.Combine(Path.GetTempPath(), "galrelix_backup_license_" + Guid.NewGuid().ToString("N") + ".db");
            try
            {
                // The GUID-based temp name means the extraction never collides with an existing
                // file, so no overwrite flag is needed.
                entry.ExtractToFile(tempDb);
                // Extract edilen geçici DB kopyasının açık handle'ı kalırsa
                // SQLite WAL/havuzlu bağlantı temizliği File.Delete aşamasında
                // dosyayı meşgul gösterebiliyordu. Pooling kapatılır ve okuma
                // sonunda connection kapatıldığı için geçici dosya serbest kalır.
                var sb = new SqliteConnectionStringBuilder
                {
                    DataSource = tempDb,
                    Mode = SqliteOpenMode.ReadOnly,
                    Pooling = false
                };
                using var c = new SqliteConnection(sb.ToString());
                c.Open();
                using var cmd = c.CreateCommand();
                cmd.CommandText = "SELECT LicenseNumber FROM CustomerRegistrations ORDER BY Id DESC LIMIT 1";
                // ExecuteScalar returns null when the table has no rows, and Convert.ToString
                // turns null or DBNull into an empty string.
                return Convert.ToString(cmd.ExecuteScalar())?.Trim() ?? "";
            }
            finally
            {
                SqliteConnection.ClearAllPools();
                try { File.Delete(tempDb); } catch { }
            }
        }
        catch { return ""; }
    }

    public static string GetBackupSummary(string path)
    {
        try
        {
            using var archive = ZipFile.OpenRead(path);
            var metaEntry = archive.GetEntry("backup-meta.json");
            // Without metadata the summary falls back to the file name and its last-write time. A
            // null result from the metadata, or an unreadable archive, gives just the file name.
            if (metaEntry == null) return $"{Path.GetFileName(path)}\n{File.GetLastWriteTime(path):dd.MM.yyyy HH:mm}";
            using var reader = new StreamReader(metaEntry.Open());
            var meta = JsonSerializer.Deserialize<BackupMeta>(reader.ReadToEnd());
            return meta == null ? Path.GetFileName(path) : $"Tarih: {meta.CreatedAt:dd.MM.yyyy HH:mm}\nLisans: {meta.LicenseNumber}\nKasa: {meta.TerminalName}\nBilgisayar: {meta.MachineName}\nSürüm: {meta.Version}";
        }
        catch
        {
            return Path.GetFileName(path);
        }
    }

    /// <summary>
    /// The prefix checks also cover variants, so license-status-cache.json and any
    /// license-signed-lease file are both treated as device-local.
    /// </summary>
    private static bool IsDeviceLocalProfileFile(string name)
    {
        return name.Equals("installation.id", StringComparison.OrdinalIgnoreCase)
            || name.Equals("installation.id.backup", StringComparison.OrdinalIgnoreCase)
            || name.Equals("terminal.id", StringComparison.OrdinalIgnoreCase)
            || name.Equals("database-settings.json", StringComparison.OrdinalIgnoreCase)
            || name.Equals("first-use-registration-v2_4_19_72.done", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("license-status-cache", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("license-signed-lease", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The database is replaced before the profile files and images. If a later step throws, the
    /// database is already restored while the rest stays as it was; the rollback file keeps the
    /// previous database.
    /// </summary>
    public static void RestoreBackup(string path)
    {
        if (!File.Exists(path)) throw new FileNotFoundException("Yedek dosyası bulunamadı.", path);
        var temp = Path.Combine(Path.GetTempPath(), "BRATEDOR_RESTORE_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temp);
        try
        {
            ZipFile.ExtractToDirectory(path, temp, true);
            var dbSource = FindDatabaseInExtractedBackup(temp) ?? throw new InvalidDataException("Yedek içinde restoran veritabanı bulunamadı. Bu yedek eksik oluşturulmuş olabilir.");
            Directory.CreateDirectory(Path.GetDirectoryName(DbPath)!);

            if (File.Exists(DbPath))
            {
                // The rollback file sits next to the database with a second-resolution stamp. It
                // is taken through the backup API, so it is consistent even while open, and this
                // class never deletes it.
                var rollback = DbPath + ".before_restore_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
                CreateConsistentSqliteCopy(DbPath, rollback);
            }

            RestoreSqliteDatabase(dbSource, DbPath);

            var profileSource = Path.Combine(temp, "profile");
            if (Directory.Exists(profileSource))
            {
                Directory.CreateDirectory(TestModeService.ProfileFolder);
                Directory.CreateDirectory(TestModeService.MainAppFolder);
                foreach (var file in Directory.GetFiles(profileSource))
                {
                    var name = Path.GetFileName(file);
                    // Kurulum/lisans/terminal kimliği yedek geri yükleme ile
                    // başka PC profilinden değiştirilmez.
                    if (IsDeviceLocalProfileFile(name)) continue;
                    // Every restored profile file goes to ProfileFolder, including files that were
                    // backed up from MainAppFolder.
                    File.Copy(file, Path.Combine(TestModeService.ProfileFolder, name), true);
                }
            }

            var imageSource = Path.Combine(temp, "RESIMLER");
            if (Directory.Exists(imageSource))
                CopyImageDirectory(imageSource, ProductImageStorage.ImageFolder);
        }
        finally
        {
            try { if (Directory.Exists(temp)) Directory.Delete(temp, true); } catch { }
        }
    }

    /// <summary>
    /// Runs after zipping. It throws if the staged database copy is missing or empty. Otherwise, if
    /// the ZIP lacks a non-empty cyvatix.db entry at any depth, it adds one at the root and checks
    /// again, throwing if it is still absent.
    /// </summary>
    private static void EnsureBackupContainsDatabase(string zipPath, string dbCopyPath)
    {
        if (!File.Exists(dbCopyPath) || new FileInfo(dbCopyPath).Length <= 0)
            throw new InvalidDataException("Restoran veritabanı yedeği oluşturulamadı. Yedek kaydedilmedi.");

        bool hasDb;
        using (var archive = ZipFile.Open(zipPath, ZipArchiveMode.Read))
            hasDb = archive.Entries.Any(e => string.Equals(Path.GetFileName(e.FullName), "cyvatix.db", StringComparison.OrdinalIgnoreCase) && e.Length > 0);

        if (hasDb) return;

        using (var archive = ZipFile.Open(zipPath, ZipArchiveMode.Update))
        {
            // Removes an empty root entry first, so the archive never holds two cyvatix.db
            // entries.
            archive.GetEntry("cyvatix.db")?.Delete();
            archive.CreateEntryFromFile(dbCopyPath, "cyvatix.db", CompressionLevel.Optimal);
        }

        using (var verifyArchive = ZipFile.Open(zipPath, ZipArchiveMode.Read))
        {
            var entry = verifyArchive.Entries.FirstOrDefault(e => string.Equals(Path.GetFileName(e.FullName), "cyvatix.db", StringComparison.OrdinalIgnoreCase));
            if (entry == null || entry.Length <= 0)
                throw new InvalidDataException("Yedek ZIP dosyasına restoran veritabanı eklenemedi. Eksik yedek kaydedilmedi.");
        }
    }

    /// <summary>
    /// Checks the root, data and profile locations first, then searches every subfolder.
    /// Zero-length files are ignored in both passes. A search error returns null, and RestoreBackup
    /// then raises its not-found error.
    /// </summary>
    private static string? FindDatabaseInExtractedBackup(string root)
    {
        var direct = new[]
        {
            Path.Combine(root, "cyvatix.db"),
            Path.Combine(root, "data", "cyvatix.db"),
            Path.Combine(root, "profile", "cyvatix.db")
        };
        foreach (var file in direct)
            if (File.Exists(file) && new FileInfo(file).Length > 0) return file;
        try
        {
            return Directory.GetFiles(root, "cyvatix.db", SearchOption.AllDirectories)
                .FirstOrDefault(f => new FileInfo(f).Length > 0);
        }
        catch { return null; }
    }

    /// <summary>
    /// Only top-level files are copied, so subfolders of the image folder are neither backed up nor
    /// restored.
    /// </summary>
    private static void CopyImageDirectory(string source, string destination)
    {
        Directory.CreateDirectory(destination);
        foreach (var file in Directory.GetFiles(source, "*", SearchOption.TopDirectoryOnly))
            File.Copy(file, Path.Combine(destination, Path.GetFileName(file)), true);
    }

    /// <summary>
    /// A stale target is removed first, and errors from that delete are ignored. Pooling is off, so
    /// handles close when the connections are disposed; ClearAllPools and WaitUntilReadable then
    /// wait until the new file can be opened and is non-empty before it is zipped.
    /// </summary>
    private static void CreateConsistentSqliteCopy(string source, string target)
    {
        if (!File.Exists(source)) throw new FileNotFoundException("Restoran veritabanı bulunamadı.", source);
        try { if (File.Exists(target)) File.Delete(target); } catch { }

        var sourceBuilder = new SqliteConnectionStringBuilder
        {
            DataSource = source,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false,
            DefaultTimeout = 10
        };
        var targetBuilder = new SqliteConnectionStringBuilder
        {
            DataSource = target,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false,
            DefaultTimeout = 10
        };

        using (var sourceConnection = new SqliteConnection(sourceBuilder.ToString()))
        using (var targetConnection = new SqliteConnection(targetBuilder.ToString()))
        {
            sourceConnection.Open();
            targetConnection.Open();
            sourceConnection.BackupDatabase(targetConnection);
        }

        SqliteConnection.ClearAllPools();
        WaitUntilReadable(target);
    }

    /// <summary>
    /// Retries the copy up to 8 times when SQLite or the file system reports an error, for example
    /// while another connection holds the target. Waits grow by 300 ms per attempt (300, 600 … 2400
    /// ms, about 10.8 s in total). After the last failure an IOException wraps the last error.
    /// Other exception types propagate at once.
    /// </summary>
    private static void RestoreSqliteDatabase(string source, string target)
    {
        if (!File.Exists(source)) throw new FileNotFoundException("Geri yüklenecek restoran veritabanı bulunamadı.", source);

        // Closes this process's pooled connections first so they do not hold the target file open
        // during the overwrite.
        SqliteConnection.ClearAllPools();

        Exception? lastError = null;
        for (int attempt = 0; attempt < 8; attempt++)
        {
            try
            {
                var sourceBuilder = new SqliteConnectionStringBuilder
                {
                    DataSource = source,
                    Mode = SqliteOpenMode.ReadOnly,
                    Pooling = false,
                    DefaultTimeout = 15
                };
                var targetBuilder = new SqliteConnectionStringBuilder
                {
                    DataSource = target,
                    Mode = SqliteOpenMode.ReadWriteCreate,
                    Pooling = false,
                    DefaultTimeout = 15
                };

                using (var sourceConnection = new SqliteConnection(sourceBuilder.ToString()))
                using (var targetConnection = new SqliteConnection(targetBuilder.ToString()))
                {
                    sourceConnection.Open();
                    targetConnection.Open();
                    sourceConnection.BackupDatabase(targetConnection);
                }
                SqliteConnection.ClearAllPools();
                return;
            }
            catch (SqliteException ex)
            {
                lastError = ex;
                SqliteConnection.ClearAllPools();
                Thread.Sleep(300 * (attempt + 1));
            }
            catch (IOException ex)
            {
                lastError = ex;
                Thread.Sleep(300 * (attempt + 1));
            }
        }

        throw new IOException("Restoran veritabanı geri yüklenemedi. Veritabanı başka bir işlem tarafından kullanılıyor olabilir.", lastError);
    }

    /// <summary>
    /// Writes every file under sourceFolder into a new ZIP, naming each entry relative to that
    /// folder with '/' separators. For example, temp\profile\print-settings.json becomes
    /// profile/print-settings.json. FileMode.Create replaces any file already at zipPath.
    /// </summary>
    private static void CreateZipFromDirectorySafe(string sourceFolder, string zipPath)
    {
        using var stream = new FileStream(zipPath, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
        using var archive = new ZipArchive(stream, ZipArchiveMode.Create, false);

        var rootFull = Path.GetFullPath(sourceFolder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

        foreach (var filePath in Directory.GetFiles(sourceFolder, "*", SearchOption.AllDirectories))
        {
            var full = Path.GetFullPath(filePath);
            var entryName = full.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase)
                ? full.Substring(rootFull.Length)
                : Path.GetFileName(full);
            entryName = entryName.Replace(Path.DirectorySeparatorChar, '/');

            var entry = archive.CreateEntry(entryName, CompressionLevel.Optimal);
            Exception? lastError = null;

            for (int attempt = 0; attempt < 10; attempt++)
            {
                try
                {
                    // Opening with shared read, write and delete lets the read go ahead even if
                    // another process still has the file open.
                    using var source = new FileStream(
                        full,
                        FileMode.Open,
                        FileAccess.Read,
                        FileShare.Read | FileShare.Write | FileShare.Delete);

                    using var target = entry.Open();
                    source.CopyTo(target);
                    lastError = null;
                    break;
                }
                catch (IOException ex)
                {
                    lastError = ex;
                    // Waits 150, 300 … 1500 ms between tries, about 8.25 s at most per file. After
                    // ten failures the whole backup fails with an error naming the file.
                    Thread.Sleep(150 * (attempt + 1));
                }
            }

            if (lastError != null)
                throw new IOException("Yedek dosyası ZIP'e eklenemedi: " + Path.GetFileName(full), lastError);
        }
    }

    /// <summary>
    /// Probes up to ten times with waits of 120, 240 … 1200 ms, and returns as soon as the file
    /// opens with a non-zero length. It throws if any probe failed to open the file. If every probe
    /// opened it but found it empty, it returns without an error.
    /// </summary>
    private static void WaitUntilReadable(string path)
    {
        Exception? last = null;
        for (int i = 0; i < 10; i++)
        {
            try
            {
                using var probe = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
                if (probe.Length > 0) return;
            }
            catch (IOException ex)
            {
                last = ex;
            }
            Thread.Sleep(120 * (i + 1));
        }
        if (last != null) throw new IOException("Yedek veritabanı dosyası okunamıyor.", last);
    }

    private static void DeleteSidecars(string dbPath)
    {
        foreach (var suffix in new[] { "-wal", "-shm" })
            try { if (File.Exists(dbPath + suffix)) File.Delete(dbPath + suffix); } catch { }
    }

    /// <summary>
    /// With keepDays 30 the cutoff is today's midnight minus 29 days, so ZIPs last written during
    /// the 30 calendar days up to and including today stay. Values below 1 act as 1, which keeps
    /// only today's ZIPs.
    /// </summary>
    private static void CleanupByAge(int keepDays)
    {
        try
        {
            var cutoff = DateTime.Now.Date.AddDays(-(Math.Max(1, keepDays) - 1));

            foreach (var f in Directory.GetFiles(BackupFolder, "BRATEDOR_YEDEK_*.zip"))
            {
                try
                {
                    if (File.GetLastWriteTime(f) < cutoff)
                        File.Delete(f);
                }
                catch { }
            }
        }
        catch { }
    }

    private static void Cleanup(int keep)
    {
        try
        {
            // Keeps the newest keep ZIPs by last-write time and deletes the rest; a file that
            // cannot be deleted is skipped.
            var old = Directory.GetFiles(BackupFolder, "BRATEDOR_YEDEK_*.zip").OrderByDescending(File.GetLastWriteTime).Skip(keep);
            foreach (var f in old) { try { File.Delete(f); } catch { } }
        }
        catch { }
    }

    /// <summary>
    /// Shape of backup-meta.json. Property names are the JSON keys, so renaming one stops that
    /// value being read from existing backups.
    /// </summary>
    private sealed class BackupMeta
    {
        public DateTime CreatedAt { get; set; }
        public string MachineName { get; set; } = "";
        public string TerminalName { get; set; } = "";
        public string Role { get; set; } = "";
        public string Version { get; set; } = "";
        public string LicenseNumber { get; set; } = "";
    }
}
