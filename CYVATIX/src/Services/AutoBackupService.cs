/*
 * A thin wrapper over BackupService that adds a once-per-day backup check, tracked in a small JSON
 * state file in the profile folder. Its other members only forward to BackupService.
 */
using System;
using System.Text.Json;
using System.IO;
using System.Linq;

namespace CYVATIX.Services;

/// <summary>Uygulama açılışındaki eski otomatik yedek denetimi için geriye dönük ince sarmalayıcı.</summary>
public static class AutoBackupService
{
    private static string StateFile => Path.Combine(TestModeService.ProfileFolder, "backup-state.json");
    public static string BackupFolder => BackupService.BackupFolder;
    public static string? LastBackupPath => BackupService.ListBackups().FirstOrDefault();
    public static DateTime? LastBackupAt => LastBackupPath is { } path && File.Exists(path) ? File.GetLastWriteTime(path) : null;
    public static string CreateBackup() => BackupService.CreateManualBackup();
    public static string CreateManualBackup() => BackupService.CreateManualBackup();
    public static string EnsureDailyBackup()
    {
        Directory.CreateDirectory(TestModeService.ProfileFolder);
        try
        {
            if (File.Exists(StateFile))
            {
                var state = JsonSerializer.Deserialize<State>(File.ReadAllText(StateFile));
                // The recorded backup is reused only if it was made today by local date and the
                // file still exists. An unreadable or malformed state file falls into the empty
                // catch, so a new backup is made.
                if (state?.Last.Date == DateTime.Today && !string.IsNullOrWhiteSpace(state.Path) && File.Exists(state.Path))
                    return state.Path;
            }
        }
        catch { }

        var path = BackupService.CreateManualBackup();
        // This is written only after the backup succeeds, so a throwing backup leaves the previous
        // state untouched.
        File.WriteAllText(StateFile, JsonSerializer.Serialize(new State { Last = DateTime.Now, Path = path }));
        return path;
    }
    public static void RunIfNeeded() => EnsureDailyBackup();
    public static void Restore(string backupFile) => BackupService.RestoreBackup(backupFile);
    private sealed class State
    {
        public DateTime Last { get; set; }
        public string Path { get; set; } = "";
    }
}
