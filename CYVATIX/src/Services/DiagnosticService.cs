using System.IO.Compression;

namespace CYVATIX.Services;

/// <summary>
/// For the technical service screen: the last logged error and a support package that holds the
/// profile's log and settings files in one zip.
/// </summary>
public static class DiagnosticService
{
    /// <summary>
    /// The newest entry of startup_error.log (its stage line and first exception line), or "YOK".
    /// </summary>
    public static string LastError
    {
        get
        {
            try
            {
                var path = Path.Combine(TestModeService.MainAppFolder, "startup_error.log");
                if (!File.Exists(path)) return "YOK";
                var entries = File.ReadAllText(path).Split("\r\n\r\n", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                if (entries.Length == 0) return "YOK";
                return string.Join(" - ", entries[^1].Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Take(2));
            }
            catch
            {
                return "YOK";
            }
        }
    }

    /// <summary>
    /// Writes TANILAMA\GALRELIX_TANILAMA_&lt;time&gt;.zip in the profile folder with every .log and
    /// .json file of the profile folder (and of the main app folder when it differs), and returns
    /// its path.
    /// </summary>
    public static string CreatePackage()
    {
        var folder = Path.Combine(TestModeService.ProfileFolder, "TANILAMA");
        Directory.CreateDirectory(folder);
        var file = Path.Combine(folder, $"GALRELIX_TANILAMA_{DateTime.Now:yyyyMMdd_HHmmss}.zip");
        using var zip = ZipFile.Open(file, ZipArchiveMode.Create);
        var added = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var source in new[] { TestModeService.ProfileFolder, TestModeService.MainAppFolder }.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!Directory.Exists(source)) continue;
            foreach (var path in Directory.GetFiles(source))
            {
                var name = Path.GetFileName(path);
                if (!name.EndsWith(".log", StringComparison.OrdinalIgnoreCase) && !name.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) continue;
                if (!added.Add(name)) continue;
                // Opened shared, since the program may still be writing to a log.
                using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using var output = zip.CreateEntry(name).Open();
                input.CopyTo(output);
            }
        }
        return file;
    }
}
