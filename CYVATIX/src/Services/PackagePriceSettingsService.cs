using System.IO;
using System.Text.Json;
using CYVATIX.Models;

namespace CYVATIX.Services;

/// <summary>
/// "Paket Satış" kanalının fiyatları: açık/kapalı, tüm ürünlere uygulanan yüzde ve ürüne özel
/// fiyatlar.
/// </summary>
public sealed class PackagePriceSettings
{
    public bool Enabled { get; set; }
    public decimal GlobalPercent { get; set; }
    public Dictionary<int, decimal> ProductPrices { get; set; } = new();
}

public static class PackagePriceSettingsService
{
    private static string FilePath => Path.Combine(TestModeService.ProfileFolder, "package-price-settings.json");

    public static PackagePriceSettings Load()
    {
        // Okuma veya JSON hatasında varsayılan (kapalı) ayar döner.
        try { return File.Exists(FilePath) ? JsonSerializer.Deserialize<PackagePriceSettings>(File.ReadAllText(FilePath)) ?? new() : new(); }
        catch { return new(); }
    }

    public static void Save(PackagePriceSettings value)
    {
        Directory.CreateDirectory(TestModeService.ProfileFolder);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(value, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Kapalıyken satış fiyatı; açıkken ürüne özel fiyat, yoksa fiyat × (1 + yüzde/100), 2 haneye
    /// yuvarlanmış. Örnek: 100 ₺ ve %15 → 115 ₺.
    /// </summary>
    public static decimal GetPrice(Product product)
    {
        var settings = Load();
        if (!settings.Enabled) return product.Price;
        if (settings.ProductPrices.TryGetValue(product.Id, out var price)) return price;
        return decimal.Round(product.Price * (1 + settings.GlobalPercent / 100m), 2, MidpointRounding.AwayFromZero);
    }
}
