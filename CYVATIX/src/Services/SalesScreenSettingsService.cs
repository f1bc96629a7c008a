/*
 * Loads and saves the sales screen toggles as indented JSON in the profile folder. Load also runs
 * a one-time step. If the marker file is missing, it forces ShowOnline off, rewrites the settings
 * file and then creates the marker. After that, saved values are used unchanged.
 */
using System;
using System.IO;
using System.Text.Json;

namespace CYVATIX.Services
{
    public sealed class SalesScreenSettings
    {
        // Satış Ekranındaki "Online Müşteri" tiki varsayılan KAPALI gelir.
        public bool ShowTables { get; set; } = true;
        public bool ShowOnline { get; set; } = false;
        public bool ShowPackage { get; set; } = true;
        public bool ShowQuick { get; set; } = true;
        public bool QuickSalePrintReceipt { get; set; } = true;
    }

    public static class SalesScreenSettingsService
    {
        private static string FilePath =>
            System.IO.Path.Combine(TestModeService.ProfileFolder, "sales-screen-settings.json");

        // Tek seferlik "ilk açılış" işareti — önceki sürümde True olarak kaydedilmiş
        // bir ayar dosyası varsa bile, bir kerelik OnlineSatis tikini kapatıp ayar dosyasını
        // YAZARIZ.
        private static string OnlineDefaultHiddenMarker =>
            System.IO.Path.Combine(TestModeService.ProfileFolder,
                "r76-online-sales-default-hidden.flag");

        public static SalesScreenSettings Load()
        {
            try
            {
                // A missing file, or JSON that parses to null, falls back to the defaults.
                var loaded = File.Exists(FilePath)
                    ? JsonSerializer.Deserialize<SalesScreenSettings>(File.ReadAllText(FilePath))
                    : null;

                var settings = loaded ?? new SalesScreenSettings();

                // The marker is written only after the settings file. If that write throws, the
                // catch returns defaults without a marker, and the step runs again on the next
                // load.
                if (!File.Exists(OnlineDefaultHiddenMarker))
                {
                    settings.ShowOnline = false;
                    Directory.CreateDirectory(TestModeService.ProfileFolder);
                    File.WriteAllText(FilePath,
                        JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
                    // Only the marker's existence is checked; the timestamp inside is never read.
                    File.WriteAllText(OnlineDefaultHiddenMarker, DateTime.Now.ToString("O"));
                }

                return settings;
            }
            catch
            {
                // A corrupt file or IO error gives defaults, with ShowOnline off.
                return new SalesScreenSettings();
            }
        }

        /// <summary>
        /// Unlike Load, this does not catch errors, so IO exceptions reach the caller.
        /// </summary>
        public static void Save(SalesScreenSettings x)
        {
            Directory.CreateDirectory(TestModeService.ProfileFolder);
            File.WriteAllText(
                FilePath,
                JsonSerializer.Serialize(x, new JsonSerializerOptions { WriteIndented = true }));
        }
    }
}
