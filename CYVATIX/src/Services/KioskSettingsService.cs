/*
 * Stores KioskSettings as indented JSON in kiosk_settings.json under the profile folder. Load
 * returns defaults when the file is missing, unreadable or deserializes to null, so callers always
 * get an object. Save creates the folder if needed and overwrites the whole file.
 */
using System.IO;
using System.Text.Json;

namespace CYVATIX.Services;

/// <summary>
/// These initial values apply to a new object and to any property absent from the stored JSON.
/// </summary>
public sealed class KioskSettings
{
    public bool Enabled { get; set; } = true;
    public string KioskName { get; set; } = "KIOSK-1";
    public string UserName { get; set; } = "";
    public string PasswordHash { get; set; } = "";
    public string PaymentProvider { get; set; } = "";
    public string KitchenPrinter { get; set; } = "";
    public bool CardOnly { get; set; } = true;
}

public static class KioskSettingsService
{
    private static string FilePath => Path.Combine(TestModeService.ProfileFolder, "kiosk_settings.json");
    public static KioskSettings Load()
    {
        try { return File.Exists(FilePath) ? JsonSerializer.Deserialize<KioskSettings>(File.ReadAllText(FilePath)) ?? new() : new(); }
        catch { return new(); }
    }
    public static void Save(KioskSettings value)
    {
        Directory.CreateDirectory(TestModeService.ProfileFolder);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(value, new JsonSerializerOptions { WriteIndented = true }));
    }
}
