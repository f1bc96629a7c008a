/*
 * Keeps slideshow settings for the customer display (campaign text, slide duration and media list)
 * as JSON in a dedicated folder, and copies imported images or videos into that same folder. Load
 * cleans up what it reads, and Save clamps before writing. Import only copies the file and returns
 * its new path; adding that path to MediaFiles and saving is left to the caller.
 */
using System.IO;
using System.Text.Json;

namespace CYVATIX.Services;

public sealed class CustomerDisplayMediaSettings
{
    public string CampaignText { get; set; } = "";
    public int SlideSeconds { get; set; } = 5;
    public List<string> MediaFiles { get; set; } = new();
}

public static class CustomerDisplayMediaService
{
    private static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GALRELIX", "CustomerDisplayMedia");
    private static readonly string SettingsFile = Path.Combine(Folder, "settings.json");

    /// <summary>
    /// The extension is lower-cased before the check, so ".JPG" matches; any extension outside
    /// these lists is rejected.
    /// </summary>
    public static bool IsImage(string path) => new[] { ".jpg", ".jpeg", ".png", ".bmp", ".webp" }.Contains(Path.GetExtension(path).ToLowerInvariant());
    public static bool IsVideo(string path) => new[] { ".mp4", ".wmv", ".avi" }.Contains(Path.GetExtension(path).ToLowerInvariant());

    public static CustomerDisplayMediaSettings Load()
    {
        try
        {
            var settings = File.Exists(SettingsFile)
                ? JsonSerializer.Deserialize<CustomerDisplayMediaSettings>(File.ReadAllText(SettingsFile))
                : null;
            settings ??= new CustomerDisplayMediaSettings();
            // Clamps to 3–60 seconds: 1 becomes 3 and 120 becomes 60.
            settings.SlideSeconds = Math.Clamp(settings.SlideSeconds, 3, 60);
            // A null list becomes empty, entries no longer on disk are dropped, and
            // case-insensitive duplicates keep only their first occurrence.
            settings.MediaFiles = (settings.MediaFiles ?? new()).Where(File.Exists).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            return settings;
        }
        catch { return new CustomerDisplayMediaSettings(); }
    }

    public static void Save(CustomerDisplayMediaSettings settings)
    {
        Directory.CreateDirectory(Folder);
        // The clamp changes the caller's own instance, and write errors propagate.
        settings.SlideSeconds = Math.Clamp(settings.SlideSeconds, 3, 60);
        File.WriteAllText(SettingsFile, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
    }

    public static string Import(string file)
    {
        // A missing file or an unsupported extension throws before anything is copied.
        if (!File.Exists(file) || (!IsImage(file) && !IsVideo(file))) throw new InvalidOperationException("Desteklenmeyen medya türü.");
        Directory.CreateDirectory(Folder);
        // A GUID in "N" format gives 32 hex digits plus the lower-cased extension, so imports of
        // files with the same name never overwrite each other.
        var name = Guid.NewGuid().ToString("N") + Path.GetExtension(file).ToLowerInvariant();
        var target = Path.Combine(Folder, name);
        File.Copy(file, target);
        return target;
    }
}
