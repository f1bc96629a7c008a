/*
 * Uploads the local daily backup zip to the license server once per day, recording the date in a
 * JSON state file in the profile folder. Skipped, failed or thrown uploads leave the day
 * unrecorded, so a later call on the same day tries again.
 */
using System.Net.Http.Headers;
using System.Text.Json;

namespace CYVATIX.Services;

public static class CloudBackupService
{
    private sealed class State
    {
        public DateTime LastUploadedDate { get; set; } = DateTime.MinValue;
        public DateTime LastUploadedAt { get; set; }
        public string LastPath { get; set; } = "";
    }

    private static readonly HttpClient Http = new()
    {
        BaseAddress = new Uri("https://license-server.example"),
        Timeout = TimeSpan.FromMinutes(5)
    };
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private static string StateFile => Path.Combine(TestModeService.ProfileFolder, "cloud-backup-state.json");

    public static async Task EnsureDailyCloudBackupAsync()
    {
        if (string.Equals(DatabaseSettingsService.Current.Role, "Client", StringComparison.OrdinalIgnoreCase)) return;
        // A zero timeout makes WaitAsync return false at once if another upload holds the gate, so
        // this call returns without waiting. The return sits before the try, so Release is not
        // called for a gate that was never taken.
        if (!await Gate.WaitAsync(0)) return;
        try
        {
            var today = DateTime.Today;
            if (LoadState().LastUploadedDate.Date == today) return;
            var reg = new LicenseService().GetRegistration();
            if (reg is null || string.IsNullOrWhiteSpace(reg.LicenseKey)) return;
            var installId = new CentralLicenseService().GetInstallationId();
            if (string.IsNullOrWhiteSpace(installId)) return;
            var backupPath = AutoBackupService.EnsureDailyBackup();
            if (!File.Exists(backupPath)) return;
            using var form = new MultipartFormDataContent();
            form.Add(new StringContent(today.ToString("yyyy-MM-dd")), "backupDate");
            form.Add(new StringContent(reg.LicenseKey), "licenseKey");
            form.Add(new StringContent(DatabaseSettingsService.Current.TerminalName ?? "KASA-1"), "terminalName");
            // The share flags let other code keep reading, writing or deleting the backup while it
            // streams. The final argument opens the file for asynchronous I/O.
            await using var stream = new FileStream(backupPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1024 * 1024, true);
            using var file = new StreamContent(stream, 1024 * 1024);
            file.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
            form.Add(file, "backup", Path.GetFileName(backupPath));
            using var response = await Http.PostAsync("/lisans/api/client/" + Uri.EscapeDataString(installId) + "/daily-backup", form);
            if (response.IsSuccessStatusCode)
                SaveState(new State { LastUploadedDate = today, LastUploadedAt = DateTime.Now, LastPath = backupPath });
        }
        catch { }
        finally { Gate.Release(); }
    }

    private static State LoadState()
    {
        // A missing file, unreadable JSON or a JSON null each yield a new State, and its MinValue
        // date never equals today.
        try { if (File.Exists(StateFile)) return JsonSerializer.Deserialize<State>(File.ReadAllText(StateFile)) ?? new State(); }
        catch { }
        return new State();
    }

    private static void SaveState(State state)
    {
        try
        {
            Directory.CreateDirectory(TestModeService.ProfileFolder);
            var tmp = StateFile + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true }));
            // The state is written to a temp file, which is then moved over StateFile with
            // overwrite, so a half-written file never replaces it. Errors are swallowed, so the
            // next call uploads again.
            File.Move(tmp, StateFile, true);
        }
        catch { }
    }
}
