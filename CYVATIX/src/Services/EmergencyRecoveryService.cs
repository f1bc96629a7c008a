using Microsoft.Data.Sqlite;

namespace CYVATIX.Services;

/// <summary>
/// Used by --emergency-recovery: when the live database fails SQLite's quick_check, the damaged
/// file is kept aside and the last known good copy from RecoverySnapshotService takes its place.
/// </summary>
public static class EmergencyRecoveryService
{
    public static bool EnsureDatabaseHealthy(out string message)
    {
        var health = DatabaseHealthCheckService.QuickCheck();
        if (health.ok)
        {
            message = "Veritabanı sağlam. " + health.message;
            return true;
        }
        // Client terminals hold only a mirror of the main register, which is not snapshotted.
        if (string.Equals(DatabaseSettingsService.Current.Role, "Client", StringComparison.OrdinalIgnoreCase))
        {
            message = "EK KASA veritabanı hatalı: " + health.message;
            return false;
        }
        var snapshot = Path.Combine(RecoverySnapshotService.DataSnapshotFolder, "cyvatix.db");
        if (!File.Exists(snapshot))
        {
            message = "Veritabanı hatalı (" + health.message + ") ve son çalışan veri kopyası bulunamadı.";
            return false;
        }
        SqliteConnection.ClearAllPools();
        var live = Path.Combine(TestModeService.ProfileFolder, "cyvatix.db");
        var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        // The journal files belong to the damaged file, so they are moved aside with it.
        foreach (var suffix in new[] { "", "-wal", "-shm" })
        {
            if (File.Exists(live + suffix)) File.Move(live + suffix, $"{live}.bozuk_{stamp}{suffix}", true);
        }
        File.Copy(snapshot, live, true);
        message = "Veritabanı hatalıydı (" + health.message + "). Son çalışan veri kopyası geri yüklendi; hatalı dosya " + Path.GetFileName(live) + ".bozuk_" + stamp + " olarak saklandı.";
        return true;
    }
}
