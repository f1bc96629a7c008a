/*
 * Stores the scale port name and baud rate as indented JSON in the profile folder. Load falls back
 * to defaults (empty port, 9600) when the file is missing, unreadable, or parses to null. TrySave
 * writes a temp file, moves it over the target, and reports success. Save ignores that result.
 */
using System.IO;
using System.Text.Json;

namespace CYVATIX.Services
{
    public sealed class ScaleSettings
    {
        public string PortName { get; set; } = "";
        public int BaudRate { get; set; } = 9600;
    }

    public static class ScaleSettingsService
    {
        private static string FilePath =>
            Path.Combine(TestModeService.ProfileFolder, "scale-settings.json");

        public static ScaleSettings Load()
        {
            try
            {
                if (!File.Exists(FilePath)) return new ScaleSettings();
                var json = File.ReadAllText(FilePath);
                return JsonSerializer.Deserialize<ScaleSettings>(json) ?? new ScaleSettings();
            }
            catch
            {
                return new ScaleSettings();
            }
        }

        public static bool TrySave(ScaleSettings settings)
        {
            try
            {
                var directory = Path.GetDirectoryName(FilePath)!;
                Directory.CreateDirectory(directory);

                var tempFile = FilePath + ".tmp";
                var options = new JsonSerializerOptions { WriteIndented = true };
                var json = JsonSerializer.Serialize(settings, options);

                File.WriteAllText(tempFile, json);
                // The rename replaces the old file in one step, so a failed write leaves the
                // previous settings in place.
                File.Move(tempFile, FilePath, overwrite: true);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static void Save(ScaleSettings settings) => TrySave(settings);
    }
}
