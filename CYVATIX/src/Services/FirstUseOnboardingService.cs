/*
 * Tracks first-use setup through marker files in the profile folder. One file marks the first-use
 * choice as done, and another flags pending client setup. Only whether a file exists is checked;
 * the timestamp written into it is never read here.
 */
using System.IO;

namespace CYVATIX.Services;

public static class FirstUseOnboardingService
{
    private const string MarkerFileName = "first-use-registration-v2_4_19_72.done";

    private static string MarkerPath => Path.Combine(TestModeService.ProfileFolder, MarkerFileName);
    private static string ClientPendingPath => Path.Combine(TestModeService.ProfileFolder, "ek-kasa-kurulum-bekliyor.flag");

    public static bool IsCompleted
    {
        // An error while checking counts as not completed.
        get { try { return File.Exists(MarkerPath); } catch { return false; } }
    }

    public static void MarkCompleted()
    {
        // Creating the folder first keeps writes working on a fresh profile; unlike the checks,
        // write errors reach the caller.
        Directory.CreateDirectory(TestModeService.ProfileFolder);
        File.WriteAllText(MarkerPath, $"GALRELIX ilk kullanım seçimi tamamlandı.{Environment.NewLine}{DateTime.Now:O}");
    }

    public static bool IsClientSetupPending
    {
        get { try { return File.Exists(ClientPendingPath); } catch { return false; } }
    }

    public static void MarkClientSetupPending()
    {
        Directory.CreateDirectory(TestModeService.ProfileFolder);
        File.WriteAllText(ClientPendingPath, DateTime.Now.ToString("O"));
    }

    public static void ClearClientSetupPending()
    {
        // Failure is ignored, so the flag may remain.
        try { if (File.Exists(ClientPendingPath)) File.Delete(ClientPendingPath); } catch { }
    }
}
