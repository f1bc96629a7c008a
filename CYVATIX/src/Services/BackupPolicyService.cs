/*
 * Keeps the settings for two extra backup copies, a weekly copy into a cloud folder and a copy
 * into a third folder, in one in-memory object. That object is read from a JSON file in the
 * profile folder when the class is first used. Every setter rewrites the file, and so does each
 * successful cloud copy. BackupService calls the two copy methods after it writes a backup ZIP.
 * Each returns the path it wrote, or null when nothing was copied.
 */
using System;
using System.IO;
using System.Text.Json;

namespace CYVATIX.Services;

public sealed class BackupPolicy
{
    public bool WeeklyCloudEnabled { get; set; }
    public DateTime? LastCloudBackupAt { get; set; }
    public string CloudBackupFolder { get; set; } = "";
    public string ThirdBackupFolder { get; set; } = "";
}

public static class BackupPolicyService
{
    /// <summary>
    /// Load runs once, the first time the class is used. Later edits to the file on disk are not
    /// picked up by the running process.
    /// </summary>
    public static BackupPolicy Current { get; private set; } = Load();

    private static string SettingsFile => Path.Combine(TestModeService.ProfileFolder, "backup-policy.json");

    public static void SetCloudFolder(string folder)
    {
        // Null becomes an empty string, and a blank folder turns off the copy method that uses it.
        Current.CloudBackupFolder = (folder ?? "").Trim();
        Save();
    }

    public static void SetWeeklyCloudEnabled(bool enabled)
    {
        Current.WeeklyCloudEnabled = enabled;
        Save();
    }

    public static void SetThirdBackupFolder(string folder)
    {
        Current.ThirdBackupFolder = (folder ?? "").Trim();
        Save();
    }

    public static string? CopyToThirdTarget(string localBackupPath)
    {
        if (string.IsNullOrWhiteSpace(Current.ThirdBackupFolder) || !File.Exists(localBackupPath))
            return null;
        Directory.CreateDirectory(Current.ThirdBackupFolder);
        var target = Path.Combine(Current.ThirdBackupFolder, Path.GetFileName(localBackupPath));
        // A file with the same name already in the third folder is overwritten.
        File.Copy(localBackupPath, target, true);
        return target;
    }

    public static string? EnsureWeeklyCloudCopy(string localBackupPath)
    {
        if (!Current.WeeklyCloudEnabled || string.IsNullOrWhiteSpace(Current.CloudBackupFolder)) return null;
        if (!File.Exists(localBackupPath)) return null;
        var now = DateTime.Now;
        // Copies at most once per seven days, measured in local time. If the last copy was 6.5
        // days ago the method returns null; at 7.0 days or more it copies again.
        if (Current.LastCloudBackupAt.HasValue && (now - Current.LastCloudBackupAt.Value).TotalDays < 7) return null;

        Directory.CreateDirectory(Current.CloudBackupFolder);
        var target = Path.Combine(Current.CloudBackupFolder, Path.GetFileName(localBackupPath));
        File.Copy(localBackupPath, target, true);
        // Turns "BRATEDOR_YEDEK_yyyyMMdd_HHmmss.zip" into "yyyyMMdd_HHmmss", which is then used to
        // find the matching image folder in BackupFolder.
        var stamp = Path.GetFileNameWithoutExtension(localBackupPath)
            .Replace("BRATEDOR_YEDEK_", "", StringComparison.OrdinalIgnoreCase);
        // If the ZIP name lacks the prefix, the whole name without extension becomes the stamp.
        // The image folder is then usually not found, so only the ZIP is copied.
        var imageSource = Path.Combine(BackupService.BackupFolder, "GALRELIX_RESIMLER_" + stamp);
        if (Directory.Exists(imageSource))
        {
            var imageTarget = Path.Combine(Current.CloudBackupFolder, "GALRELIX_RESIMLER_" + stamp);
            CopyDirectory(imageSource, imageTarget);
        }
        // The timestamp is set only after every copy above has finished. If one throws, the date
        // stays unchanged and the next backup tries the cloud copy again.
        Current.LastCloudBackupAt = now;
        Save();
        return target;
    }

    private static BackupPolicy Load()
    {
        try
        {
            // A missing, unreadable or malformed file, or a JSON literal null, gives default
            // settings: weekly copy off, no date, blank folders.
            if (File.Exists(SettingsFile))
                return JsonSerializer.Deserialize<BackupPolicy>(File.ReadAllText(SettingsFile)) ?? new BackupPolicy();
        }
        catch { }
        return new BackupPolicy();
    }

    private static void Save()
    {
        try
        {
            // Errors are swallowed, so a failed write leaves the change only in memory until the
            // process ends.
            Directory.CreateDirectory(TestModeService.ProfileFolder);
            File.WriteAllText(SettingsFile, JsonSerializer.Serialize(Current, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    /// <summary>
    /// Copies recursively and overwrites files with the same name. Files already in the destination
    /// that are not in the source stay in place.
    /// </summary>
    private static void CopyDirectory(string source, string destination)
    {
        Directory.CreateDirectory(destination);
        foreach (var file in Directory.GetFiles(source))
            File.Copy(file, Path.Combine(destination, Path.GetFileName(file)), true);
        foreach (var dir in Directory.GetDirectories(source))
            CopyDirectory(dir, Path.Combine(destination, Path.GetFileName(dir)));
    }
}
