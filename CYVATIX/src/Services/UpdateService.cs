using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace CYVATIX.Services;

/// <summary>
/// Program güncellemesi: kurulum dosyasını web sitesinden indirir, yedek alır, kurulumu
/// /update /target="program klasörü" ile başlatır ve kurulum bitince programı yeniden açtırır.
/// Kurulumun /update kipi programı kendisi açmaz; bunu burada yazılan .cmd yapar.
/// </summary>
public static class UpdateService
{
    private const string SetupUrl = "https://galrelix.example/indir/GALRELIX_RESTORAN_KURULUM.exe";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(15) };

    public static string CurrentVersion => SystemHealthService.AppVersion;

    public static async Task<string> DownloadWebsiteRestaurantUpdateAsync(IProgress<int> progress, IProgress<string> status)
    {
        string folder = Path.Combine(Path.GetTempPath(), "GALRELIX_GUNCELLEME");
        Directory.CreateDirectory(folder);
        string setup = Path.Combine(folder, "GALRELIX_RESTORAN_KURULUM.exe");

        status.Report("PROGRAM GÜNCELLENİYOR • İndiriliyor...");
        using (var response = await Http.GetAsync(SetupUrl, HttpCompletionOption.ResponseHeadersRead))
        {
            response.EnsureSuccessStatusCode();
            long? total = response.Content.Headers.ContentLength;
            await using var source = await response.Content.ReadAsStreamAsync();
            await using var file = new FileStream(setup, FileMode.Create, FileAccess.Write);
            var buffer = new byte[81920];
            long done = 0;
            int read;
            while ((read = await source.ReadAsync(buffer)) > 0)
            {
                await file.WriteAsync(buffer.AsMemory(0, read));
                done += read;
                if (total > 0) progress.Report((int)(done * 100 / total.Value));
            }
        }
        progress.Report(100);

        status.Report("PROGRAM GÜNCELLENİYOR • Yedek alınıyor...");
        await Task.Run(BackupService.CreateManualBackup);

        status.Report("PROGRAM GÜNCELLENİYOR • Kurulum başlatılıyor...");
        // No trailing backslash: in /target="C:\X\" the \" would escape the closing quote.
        string appDir = AppContext.BaseDirectory.TrimEnd('\\', '/');
        string exe = Path.Combine(appDir, "GALRELIX_RESTORAN.exe");
        string script = Path.Combine(folder, $"galrelix_guncelle_{Guid.NewGuid():N}.cmd");
        int currentId = Environment.ProcessId;
        // Waits for this process to exit (the installer overwrites its files), runs the setup
        // (start uses the shell, so the setup's administrator prompt appears) and reopens the program.
        string content = string.Join(Environment.NewLine,
            "@echo off",
            "setlocal",
            ":WAIT_GALRELIX",
            $"tasklist /FI \"PID eq {currentId}\" 2>NUL | find \"{currentId}\" >NUL",
            "if not errorlevel 1 (",
            "  >NUL 2>&1 ping 127.0.0.1 -n 2",
            "  goto WAIT_GALRELIX",
            ")",
            "start \"\" /wait \"" + setup + "\" /update /target=\"" + appDir + "\"",
            "start \"\" \"" + exe + "\"",
            "del \"%~f0\" >NUL 2>&1");
        File.WriteAllText(script, content);
        if (Process.Start(new ProcessStartInfo
        {
            FileName = "cmd.exe",
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = folder,
            ArgumentList = { "/c", script }
        }) == null)
            throw new InvalidOperationException("Güncelleme kurulumu başlatılamadı.");

        System.Windows.Application.Current.Shutdown();
        return "Güncelleme kuruluyor. Program kapanıp güncel sürümle yeniden açılacak.";
    }
}
