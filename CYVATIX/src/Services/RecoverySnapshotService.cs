using Microsoft.Data.Sqlite;

namespace CYVATIX.Services;

/// <summary>
/// Keeps the "last known good" copies that ACIL KURTARMA.cmd and --emergency-recovery restore:
/// the program folder (SON_CALISAN\PROGRAM) and the live database (SON_CALISAN\VERI).
/// </summary>
public static class RecoverySnapshotService
{
    private const string SnapshotRoot = @"C:\GALRELIX RESTORAN YEDEK\SON_CALISAN";
    public static string ProgramSnapshotFolder => Path.Combine(SnapshotRoot, "PROGRAM");
    public static string DataSnapshotFolder => Path.Combine(SnapshotRoot, "VERI");
    private static readonly TimeSpan DataDelay = TimeSpan.FromSeconds(30);
    private static int _dataQueued;

    /// <summary>
    /// Saves come in bursts, so one copy is taken a short while after the first save of a burst.
    /// </summary>
    public static void QueueLiveDataSnapshot()
    {
        if (Interlocked.Exchange(ref _dataQueued, 1) == 1) return;
        _ = Task.Run(async () =>
        {
            await Task.Delay(DataDelay);
            Interlocked.Exchange(ref _dataQueued, 0);
            try { SnapshotLiveData(); } catch { }
        });
    }

    /// <summary>
    /// Copies the live database with SQLite's online backup, so a copy taken during a write is
    /// still consistent. Client terminals hold only a mirror, which is not snapshotted.
    /// </summary>
    public static void SnapshotLiveData()
    {
        if (string.Equals(DatabaseSettingsService.Current.Role, "Client", StringComparison.OrdinalIgnoreCase)) return;
        var source = Path.Combine(TestModeService.ProfileFolder, "cyvatix.db");
        if (!File.Exists(source)) return;
        Directory.CreateDirectory(DataSnapshotFolder);
        var target = Path.Combine(DataSnapshotFolder, "cyvatix.db");
        var temp = target + ".tmp";
        using (var from = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = source, Pooling = false }.ToString()))
        using (var to = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = temp, Pooling = false }.ToString()))
        {
            from.Open();
            to.Open();
            from.BackupDatabase(to);
        }
        File.Move(temp, target, true);
    }

    /// <summary>
    /// Called once the program has started and run well: the running program files become the
    /// copy that the emergency launcher restores.
    /// </summary>
    public static Task EnsureLastKnownGoodAsync() => Task.Run(() =>
    {
        var root = Path.GetFullPath(AppContext.BaseDirectory);
        foreach (var file in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(root, file);
            if (relative.Equals("ACIL KURTARMA.cmd", StringComparison.OrdinalIgnoreCase)) continue;
            var dest = Path.Combine(ProgramSnapshotFolder, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            try { File.Copy(file, dest, true); } catch { }
        }
        SnapshotLiveData();
    });
}
