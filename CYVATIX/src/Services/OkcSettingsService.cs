/*
 * Stores fiscal device (ÖKC) settings as indented JSON in a folder under the user's local
 * application data, and manages product VAT rates in the database. Read paths go through Load,
 * which falls back to normalized defaults on any error. Each setter instead uses LoadForUpdate,
 * changes one field and calls Save, so a file read error aborts the update. NormalizeSettings runs
 * on every load and save: it fills null collections, seeds VAT rates, binds GMP3 devices to this
 * terminal's label and copies the global VAT section map into per-serial maps for TSM devices.
 * Device lookups filter enabled devices by connection type, then pick the one whose DeviceKey
 * equals the stored preferred key, else the first match.
 */
using Microsoft.EntityFrameworkCore;using System;using System.Collections.Generic;using System.IO;using System.Linq;using System.Net;using System.Net.NetworkInformation;using System.Net.Sockets;using System.Text.Json;using CYVATIX.Data;using CYVATIX.Models;
namespace CYVATIX.Services;
/// <summary>ÖKC ayarları ve KDV yönetimi.</summary>
public static class OkcSettingsService
{
    private static string Dir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRATEDOR");
    private static string FilePath => Path.Combine(Dir, "okc_settings.json");
    public static string CurrentTerminalName
    {
        get
        {
            var t = DatabaseSettingsService.Current.TerminalName;
            // A blank or whitespace name becomes KASA-1; trimming and upper-casing let " kasa-2"
            // match the switch below.
            return string.IsNullOrWhiteSpace(t) ? "KASA-1" : t.Trim().ToUpperInvariant();
        }
    }
    /// <summary>
    /// Any name not listed, including KASA-1 and for example KASA-7, maps to ANA KASA.
    /// </summary>
    public static string CurrentTerminalLabel => CurrentTerminalName switch
    {
        "KASA-2" => "EK KASA 1",
        "KASA-3" => "EK KASA 2",
        "KASA-4" => "EK KASA 3",
        "KASA-5" => "EK KASA 4",
        "KASA-6" => "EK KASA 5",
        _ => "ANA KASA"
    };
    private static bool IsGmp3(OkcDevice? d) => d != null && d.ConnectionType.Equals("GMP3", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// For settings that went through NormalizeSettings, every GMP3 device's Usage has been
    /// overwritten with the current label, so this check then passes for them.
    /// </summary>
    private static bool IsLocalUsage(OkcDevice d) => string.IsNullOrWhiteSpace(d.Usage)
        || d.Usage.Equals(CurrentTerminalLabel, StringComparison.OrdinalIgnoreCase)
        || d.Usage.Equals(CurrentTerminalName, StringComparison.OrdinalIgnoreCase);
    public static string DeviceKey(OkcDevice d)
    {
        if (!string.IsNullOrWhiteSpace(d.SerialNo))
            return d.SerialNo.Trim().ToUpperInvariant();
        return $"{d.Name?.Trim().ToUpperInvariant()}|{d.ListenIp?.Trim()}|{d.Port}";
    }
    /// <summary>
    /// Passing settings lets a caller reuse one loaded instance instead of re-reading the file on
    /// every call.
    /// </summary>
    public static List<OkcDevice> GetLocalGmp3Devices(OkcSettings? settings = null)
    {
        var s = settings ?? Load();
        return s.Devices
            .Where(x => x.Enabled && IsGmp3(x) && IsLocalUsage(x))
            .ToList();
    }
    public static List<OkcDevice> GetActiveTsmDevices(OkcSettings? settings = null)
    {
        var s = settings ?? Load();
        return s.Devices
            .Where(x => x.Enabled && x.ConnectionType.Equals("TSM", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(x.TsmMatchId))
            .ToList();
    }
    public static OkcDevice? GetLocalGmp3Device(OkcSettings? settings = null)
    {
        var s = settings ?? Load();
        var list = GetLocalGmp3Devices(s);
        // With no stored preference the key compared is the empty string, so the first local
        // device is returned, or null when the list is empty.
        return list.FirstOrDefault(x => DeviceKey(x).Equals(s.PreferredGmp3DeviceKey ?? "", StringComparison.OrdinalIgnoreCase))
            ?? list.FirstOrDefault();
    }
    public static OkcDevice? GetPreferredTsmDevice(OkcSettings? settings = null)
    {
        var s = settings ?? Load();
        var list = GetActiveTsmDevices(s);
        // Only TSM devices that have a TsmMatchId are candidates, and the fallback is the first of
        // them.
        return list.FirstOrDefault(x => DeviceKey(x).Equals(s.PreferredTsmDeviceKey ?? "", StringComparison.OrdinalIgnoreCase))
            ?? list.FirstOrDefault();
    }
    /// <summary>
    /// The preference is stored as a key, so it survives reordering of the device list but no
    /// longer matches once the serial number, or the name, IP or port of a serial-less device,
    /// changes.
    /// </summary>
    public static void SetPreferredGmp3Device(OkcDevice d)
    {
        var s = LoadForUpdate();
        s.PreferredGmp3DeviceKey = DeviceKey(d);
        Save(s);
    }
    public static void SetPreferredTsmDevice(OkcDevice d)
    {
        var s = LoadForUpdate();
        s.PreferredTsmDeviceKey = DeviceKey(d);
        Save(s);
    }
    public static bool HasLocalGmp3(OkcSettings? settings = null) => GetLocalGmp3Devices(settings).Count > 0;
    /// <summary>
    /// Read errors such as a locked file are swallowed here too, so the result is meant for
    /// reading; setters use LoadForUpdate so that defaults are not saved over the file.
    /// </summary>
    public static OkcSettings Load()
    {
        try { return LoadForUpdate(); }
        catch { }
        var fresh = new OkcSettings();
        NormalizeSettings(fresh);
        return fresh;
    }
    /// <summary>
    /// Load for a read-modify-save cycle: read errors propagate so a locked file is not replaced
    /// with defaults; parse errors still yield defaults.
    /// </summary>
    private static OkcSettings LoadForUpdate()
    {
        if (File.Exists(FilePath))
        {
            // The read sits outside the try, so I/O exceptions reach the caller, while only parse
            // failures fall through to defaults.
            var text = File.ReadAllText(FilePath);
            try
            {
                // A file containing the JSON literal null deserializes to null and is replaced by
                // a fresh object.
                var s = JsonSerializer.Deserialize<OkcSettings>(text) ?? new OkcSettings();
                NormalizeSettings(s);
                return s;
            }
            catch { }
        }
        var fresh = new OkcSettings();
        NormalizeSettings(fresh);
        return fresh;
    }
    /// <summary>
    /// Creates the folder on first save and normalizes before writing, so the written JSON has
    /// every collection filled.
    /// </summary>
    public static void Save(OkcSettings s) { Directory.CreateDirectory(Dir); NormalizeSettings(s); File.WriteAllText(FilePath, JsonSerializer.Serialize(s, new JsonSerializerOptions { WriteIndented = true })); }
    /// <summary>
    /// Default rates 0, 1, 10 and 20 are added only while fewer than 8 rates exist. For example, a
    /// list with 7 custom rates gains 0 and then stops at 8.
    /// </summary>
    private static void NormalizeSettings(OkcSettings s)
    {
        s.Devices ??= new List<OkcDevice>();
        s.VatRates ??= new List<decimal>();
        s.ProductVat ??= new Dictionary<int, decimal>();
        s.VatSectionMap ??= new Dictionary<decimal, int>();
        s.DeviceSections ??= new Dictionary<string, List<OkcSectionInfo>>();
        s.DeviceVatSectionMap ??= new Dictionary<string, Dictionary<decimal, int>>();
        // Missing button profiles are seeded from the flat Show*Payment flags with split payment
        // shown; profiles that already exist are left unchanged.
        s.TablePaymentButtons ??= new PaymentButtonProfile
        {
            ShowCash = s.ShowCashPayment,
            ShowCard = s.ShowCardPayment,
            ShowVoucher = s.ShowVoucherPayment,
            ShowOpenAccount = s.ShowOpenAccountPayment,
            ShowAllCash = s.ShowAllCashPayment,
            ShowAllCard = s.ShowAllCardPayment,
            ShowInposCash = s.ShowInposCashPayment,
            ShowInposCard = s.ShowInposCardPayment,
            ShowInposPartial = s.ShowInposPartialPayment,
            ShowSplit = true
        };
        s.QuickPaymentButtons ??= new PaymentButtonProfile
        {
            ShowCash = s.ShowCashPayment,
            ShowCard = s.ShowCardPayment,
            ShowVoucher = s.ShowVoucherPayment,
            ShowOpenAccount = s.ShowOpenAccountPayment,
            ShowAllCash = s.ShowAllCashPayment,
            ShowAllCard = s.ShowAllCardPayment,
            ShowInposCash = s.ShowInposCashPayment,
            ShowInposCard = s.ShowInposCardPayment,
            ShowInposPartial = s.ShowInposPartialPayment,
            ShowSplit = true
        };
        // Yeni varsayılan KDV oranları: 0 / 1 / 10 / 20.
        foreach (var v in new[] { 0m, 1m, 10m, 20m })
            if (!s.VatRates.Contains(v) && s.VatRates.Count < 8) s.VatRates.Add(v);
        // GMP3 cihazı o bilgisayardaki kasaya bağlıdır.
        foreach (var d in s.Devices.Where(IsGmp3)) d.Usage = CurrentTerminalLabel;
        // Eski genel KDV eşleme formatından cihaz serisi tabanlı formata geçiş.
        if (s.VatSectionMap != null && s.VatSectionMap.Count > 0)
        {
            // Only enabled TSM devices with a serial are migrated, keyed by the upper-cased serial
            // that GetVatSectionForDevice looks up. A device whose map is already non-empty keeps
            // it. The global map is not cleared, so this runs on every load but changes nothing
            // once the maps are filled.
            foreach (var d in s.Devices.Where(x => x.Enabled && x.ConnectionType.Equals("TSM", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(x.SerialNo)))
            {
                var sn = d.SerialNo.Trim().ToUpperInvariant();
                // Only sections 1–8 are copied; for example {10→2, 20→9} becomes {10→2}.
                if (!s.DeviceVatSectionMap.TryGetValue(sn, out var map) || map == null || map.Count == 0)
                    s.DeviceVatSectionMap[sn] = s.VatSectionMap.Where(x => x.Value >= 1 && x.Value <= 8).ToDictionary(x => x.Key, x => x.Value);
            }
        }
    }
    public static string PreferredLocalIpv4()
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Where(x => x.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(x.Address))
                .Select(x => x.Address.ToString())
                .FirstOrDefault() ?? "0.0.0.0";
        }
        catch
        {
            return "0.0.0.0";
        }
    }
    /// <summary>
    /// Loads every product into memory and commits all changes in one SaveChanges, then records the
    /// rate in the settings.
    /// </summary>
    public static void AssignVatToAll(decimal v)
    {
        using var db = new AppDbContext();
        foreach (var p in db.Products.ToList()) p.VatRate = v;
        db.SaveChanges();
        RememberVatRate(v);
    }
    public static void AssignVatToCategory(string c, decimal v)
    {
        using var db = new AppDbContext();
        foreach (var p in db.Products.Where(x => x.Category == c).ToList()) p.VatRate = v;
        db.SaveChanges();
        RememberVatRate(v);
    }
    public static decimal? GetProductVat(int id)
    {
        using var db = new AppDbContext();
        // The nullable projection makes a missing product yield null rather than 0.
        return db.Products.Where(x => x.Id == id).Select(x => (decimal?)x.VatRate).FirstOrDefault();
    }
    public static decimal GetRequiredProductVat(int id)
    {
        using var db = new AppDbContext();
        var vat = db.Products.Where(x => x.Id == id).Select(x => (decimal?)x.VatRate).FirstOrDefault();
        // Satış fişine KDV geçmek zorunda olan bu yolda, KDV kaydı bulunmazsa
        // işlem sessizce devam edilmez.
        if (!vat.HasValue) throw new InvalidOperationException($"Ürün #{id} için gerçek KDV kaydı bulunamadı. Satış gönderilmedi.");
        return vat.Value;
    }
    /// <summary>
    /// Eski ve tüm cihazlar için geçerli genel KDV bölüm eşlemesi.
    /// Yeni GMP3/TSM işlemlerinde cihaza özel eşleme önceliklidir.
    /// </summary>
    public static int GetVatSection(decimal vat)
    {
        var s = Load();
        // A section outside 1–8, or an unmapped rate, returns 0.
        if (s.VatSectionMap != null && s.VatSectionMap.TryGetValue(vat, out var n) && n >= 1 && n <= 8) return n;
        return 0;
    }
    /// <summary>Seçili ÖKC cihazına göre gerçek KDV bölümü; kayıtlı eşleme yoksa 0.</summary>
    public static int GetVatSectionForDevice(OkcDevice? d, decimal vat)
    {
        var s = Load();
        var sn = (d?.SerialNo ?? "").Trim().ToUpperInvariant();
        // A device without a serial gets 0. Otherwise a non-empty section list decides alone,
        // returning 0 if no section has this rate. Next comes the per-device map, then the global
        // map for TSM devices only. Example: a TSM device with serial ab12, no sections and no
        // per-device map, and a global map {10→2}, gets 2 for VAT 10.
        if (string.IsNullOrWhiteSpace(sn)) return 0;

        // Öncelik 1: Cihaza kayıtlı bölüm listesi.
        if (s.DeviceSections != null && s.DeviceSections.TryGetValue(sn, out var sections) && sections != null && sections.Count > 0)
            return sections.FirstOrDefault(x => x.VatRate == vat)?.Number ?? 0;

        // Öncelik 2: Cihaza özel KDV->bölüm eşleme.
        if (s.DeviceVatSectionMap != null && s.DeviceVatSectionMap.TryGetValue(sn, out var map) && map.TryGetValue(vat, out var n) && n >= 1 && n <= 8) return n;
        // Önceki sürümlerle uyumluluk: TSM cihaz mapping'i yoksa eski genel eşleme kullanılabilir.
        if (d != null && d.ConnectionType.Equals("TSM", StringComparison.OrdinalIgnoreCase) && s.VatSectionMap != null && s.VatSectionMap.TryGetValue(vat, out var legacy) && legacy >= 1 && legacy <= 8) return legacy;
        return 0;
    }
    public static void SetVatSection(decimal vat, int section)
    {
        var s = LoadForUpdate();
        // The section is clamped, so 0 is stored as 1 and 12 as 8.
        s.VatSectionMap ??= new(); s.VatSectionMap[vat] = Math.Clamp(section, 1, 8); Save(s);
    }
    public static void SetProductVat(int id, decimal vat)
    {
        using var db = new AppDbContext();
        // An unknown id returns without changing the database or the settings.
        var p = db.Products.Find(id); if (p == null) return; p.VatRate = vat; db.SaveChanges();
        RememberVatRate(vat);
    }
    private static void RememberVatRate(decimal vat)
    {
        var s = LoadForUpdate();
        // When 8 rates already exist, a new rate is not recorded, although the product was still
        // updated.
        if (!s.VatRates.Contains(vat) && s.VatRates.Count < 8) s.VatRates.Add(vat);
        // The ProductVat dictionary is emptied on every call, leaving the database VatRate as what
        // GetProductVat reads.
        if (s.ProductVat.Count > 0) s.ProductVat.Clear();
        Save(s);
    }
}
