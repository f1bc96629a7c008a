using System.IO;
using System.Text.Json;
using CYVATIX.Data;

namespace CYVATIX.Services;

public sealed class DayEndSettings
{
    public bool AutoEndEnabled { get; set; }
    public bool BlockWhenOpenOrders { get; set; } = true;
    public bool PrintReport { get; set; }
    public int Hour { get; set; } = 23;
    public int Minute { get; set; } = 59;
}

/// <summary>
/// Gün işlemleri tercihleri ve otomatik gün sonu. MainWindow TryRunAutomaticEnd'i 30 sn'de bir
/// çağırır.
/// </summary>
public static class DayEndSettingsService
{
    private static string FilePath => Path.Combine(TestModeService.ProfileFolder, "day-end-settings.json");

    public static DayEndSettings Load()
    {
        try { return File.Exists(FilePath) ? JsonSerializer.Deserialize<DayEndSettings>(File.ReadAllText(FilePath)) ?? new() : new(); }
        catch { return new(); }
    }

    public static void Save(DayEndSettings value)
    {
        Directory.CreateDirectory(TestModeService.ProfileFolder);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(value, new JsonSerializerOptions { WriteIndented = true }));
    }

    public static bool TryRunAutomaticEnd(out string message) => TryRunAutomaticEnd(DateTime.Now, out message);

    /// <summary>
    /// Açık gün, ayarlı saat geldiğinde ve o saatten önce açılmışsa kapatılır. Ayarlı saat
    /// bugün henüz gelmediyse dünkü saat esas alınır; böylece 23:59'u kaçıran program ertesi
    /// açılışta dünkü günü kapatır, gece yarısından sonra açılan günü ise kapatmaz.
    /// </summary>
    public static bool TryRunAutomaticEnd(DateTime now, out string message)
    {
        message = "";
        var s = Load();
        if (!s.AutoEndEnabled) return false;
        var endAt = now.Date.AddHours(s.Hour).AddMinutes(s.Minute);
        if (now < endAt) endAt = endAt.AddDays(-1);

        using var db = new AppDbContext();
        var open = db.DaySessions.Where(x => x.IsOpen).OrderByDescending(x => x.StartedAt).FirstOrDefault();
        if (open is null || open.StartedAt >= endAt) return false;

        // Elle gün sonundaki gibi: boş adisyonlar temizlenir, kalem içeren açık adisyon varsa ve
        // ayar istiyorsa gün kapatılmaz.
        RestaurantOrderService.CleanupEmptyOpenOrders(db);
        if (s.BlockWhenOpenOrders)
        {
            var realOpenIds = db.RestaurantOrderItems.Where(x => x.Quantity > 0).Select(x => x.RestaurantOrderId).Distinct().ToList();
            var openOrders = db.RestaurantOrders.Count(x => x.IsOpen && realOpenIds.Contains(x.Id));
            if (openOrders > 0)
            {
                message = $"Otomatik gün sonu yapılamadı. {openOrders} açık adisyon bulunuyor.";
                return false;
            }
        }

        open.EndedAt = now;
        open.EndedBy = "Otomatik Gün Sonu";
        open.IsOpen = false;
        db.SaveChanges();

        var autoReportMessage = "";
        if (s.PrintReport)
        {
            if (DayEndReportService.TrySavePdf(open.StartedAt, now, open.StartedBy, open.EndedBy, out var path, out var error)) autoReportMessage = $"\n\nGün sonu raporu otomatik kaydedildi:\n{path}";
            else if (!string.IsNullOrWhiteSpace(error)) autoReportMessage = "\n\nRapor kaydedilemedi: " + error;
        }
        message = $"Otomatik gün sonu yapıldı.\n\nGün Başı: {open.StartedAt:dd.MM.yyyy HH:mm:ss}\nGün Sonu: {now:dd.MM.yyyy HH:mm:ss}{autoReportMessage}";
        return true;
    }
}
