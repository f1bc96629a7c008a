/*
 * Sends the local menu to a cloud kiosk service, pulls back paid kiosk orders and writes each one
 * as a local restaurant order, printing it to the kitchen. SyncAndPullAsync pushes the menu and
 * then pulls paid orders, both under one gate. Push and pull need a cached central license status
 * with a license number and quietly do nothing without one. Imported order ids are kept in a JSON
 * file in the profile folder, so an order is not imported twice, including across restarts. The
 * file also fetches an admin notice and queries an OKC license status.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CYVATIX.Data;
using CYVATIX.Models;

namespace CYVATIX.Services;

public static class KioskCloudService
{
    /// <summary>
    /// Shared client for the relative kiosk paths below, with an 8 second timeout; a timeout
    /// surfaces as an exception to the caller.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        BaseAddress = new Uri("https://pos-cloud.example"),
        Timeout = TimeSpan.FromSeconds(8)
    };

    /// <summary>
    /// WaitAsync(0) never waits, so a sync started while another is running returns at once instead
    /// of queuing.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    private static string ProcessedFile => Path.Combine(TestModeService.ProfileFolder, "kiosk_processed.json");

    public static async Task SyncAndPullAsync(bool force = false)
    {
        if (string.Equals(DatabaseSettingsService.Current.Role, "Client", StringComparison.OrdinalIgnoreCase)) return; // KİOSK yalnız ana bilgisayar çalışmalı
        var cfg = KioskSettingsService.Load();
        // Enabled and the default name are set only on this in-memory copy; the settings file is
        // not saved here.
        cfg.Enabled = true;
        if (string.IsNullOrWhiteSpace(cfg.KioskName)) cfg.KioskName = "KIOSK-1";
        if (!await Gate.WaitAsync(0)) return;
        try
        {
            // If PushMenu throws, for example on a non-success status, PullPaid is skipped and the
            // exception reaches the caller; finally still releases the gate.
            await PushMenu(cfg);
            await PullPaid(cfg);
        }
        finally { Gate.Release(); }
    }

    /// <summary>
    /// Takes neither the gate nor the role check, so it can run alongside SyncAndPullAsync and on
    /// client machines.
    /// </summary>
    public static async Task ForceMenuSyncAsync()
    {
        var cfg = KioskSettingsService.Load();
        cfg.Enabled = true;
        if (string.IsNullOrWhiteSpace(cfg.KioskName)) cfg.KioskName = "KIOSK-1";
        await PushMenu(cfg);
    }

    private static async Task PushMenu(KioskSettings cfg)
    {
        var central = new CentralLicenseService();
        var st = central.GetCachedStatus();
        if (st == null || string.IsNullOrWhiteSpace(st.LicenseNumber)) return;
        using var db = new AppDbContext();
        // Ingredient products are excluded. The rows are loaded with ToList first, and image paths
        // are resolved and converted for web use in memory, per product id.
        var products = db.Products.Where(x => !x.IsIngredient).OrderBy(x => x.Name)
            .Select(x => new { x.Id, x.Name, x.Category, x.Price, x.Description, x.ImageUrl })
            .ToList().Select(x => new { x.Id, x.Name, x.Category, x.Price, x.Description, ImageUrl = ProductImageStorage.ForWeb(ProductImageStorage.Resolve(x.ImageUrl, x.Id)) }).ToList();
        // The kiosk name falls back to KIOSK-1 again in case a caller passes a blank one.
        var dto = new { LicenseNumber = st.LicenseNumber, InstallationId = central.GetInstallationId(), BusinessName = st.BusinessName, KioskName = string.IsNullOrWhiteSpace(cfg.KioskName) ? "KIOSK-1" : cfg.KioskName, UserName = cfg.UserName, PasswordHash = cfg.PasswordHash, cfg.PaymentProvider, Products = products };
        using var r = await Http.PostAsJsonAsync("/kiosk/api/client/sync", dto);
        r.EnsureSuccessStatusCode();
    }

    private static async Task PullPaid(KioskSettings cfg)
    {
        var central = new CentralLicenseService();
        var st = central.GetCachedStatus();
        if (st == null || string.IsNullOrWhiteSpace(st.LicenseNumber)) return;
        var url = "/kiosk/api/client/paid?licenseNumber=" + Uri.EscapeDataString(st.LicenseNumber) +
                  "&installationId=" + Uri.EscapeDataString(central.GetInstallationId());
        // A null body becomes an empty list; network or JSON errors are not caught and propagate
        // to the caller.
        var list = await Http.GetFromJsonAsync<List<KioskPaidOrder>>(url) ?? new();
        var processed = LoadProcessed();
        // Orders whose status is not PAID are skipped without being recorded, so they are checked
        // again on the next pull.
        foreach (var k in list.Where(x => !processed.Contains(x.Id)))
        {
            if (!string.Equals(k.PaymentStatus, "PAID", StringComparison.OrdinalIgnoreCase)) continue;
            // If ProcessPaid throws, the loop stops and that id is not recorded, so the order is
            // retried on the next sync.
            ProcessPaid(k, cfg);
            processed.Add(k.Id);
            // Saving after each order means that a later failure in the loop does not cause
            // already-imported orders to be imported again.
            SaveProcessed(processed);
            // Acknowledgement errors are ignored; duplicates are still prevented by the local
            // processed set.
            try { await Http.PostAsJsonAsync("/kiosk/api/client/ack", new { LicenseNumber = st.LicenseNumber, InstallationId = central.GetInstallationId(), OrderId = k.Id }); } catch { }
        }
    }

    /// <summary>
    /// Returns an empty string when there is no license number, on any error, or when the message
    /// is missing; otherwise it returns the trimmed message.
    /// </summary>
    public static async Task<string> GetAdminNoticeAsync()
    {
        try
        {
            var central = new CentralLicenseService();
            var st = central.GetCachedStatus();
            if (st == null || string.IsNullOrWhiteSpace(st.LicenseNumber)) return "";
            var url = "/kiosk/api/client/notice?licenseNumber=" + Uri.EscapeDataString(st.LicenseNumber) +
                      "&installationId=" + Uri.EscapeDataString(central.GetInstallationId());
            var dto = await Http.GetFromJsonAsync<AdminNoticeResponse>(url);
            return dto?.Message?.Trim() ?? "";
        }
        catch { return ""; }
    }

    private sealed class AdminNoticeResponse
    {
        public string Message { get; set; } = "";
    }

    private static void ProcessPaid(KioskPaidOrder k, KioskSettings cfg)
    {
        using var db = new AppDbContext();
        // Finds or creates the shared KİOSK table in area SERVİS. SaveChanges assigns table.Id
        // before the order refers to it.
        var table = db.RestaurantTables.FirstOrDefault(x => x.Area == "SERVİS" && x.Name == "KİOSK");
        if (table == null)
        {
            table = new RestaurantTable { Name = "KİOSK", Area = "SERVİS", SortOrder = 9998, IsActive = true };
            db.RestaurantTables.Add(table);
            db.SaveChanges();
        }
        var no = DailyOrderNumberService.NextConfirmedOrderNumber();
        var order = new RestaurantOrder
        {
            RestaurantTableId = table.Id,
            OpenedAt = DateTime.Now,
            IsOpen = true,
            OrderChannel = "KIOSK",
            OpenedByUserName = cfg.KioskName,
            DeliveryStatus = "Ödendi",
            Note = $"KİOSK • SİPARİŞ NO: {no} • ÖDEME: {k.PaymentReference}"
        };
        db.RestaurantOrders.Add(order);
        // Saved before the items are added so that order.Id exists for their RestaurantOrderId.
        db.SaveChanges();
        foreach (var i in k.Items)
            db.RestaurantOrderItems.Add(new RestaurantOrderItem { RestaurantOrderId = order.Id, ProductId = i.ProductId, ProductName = i.Name, Price = i.Price, Quantity = i.Quantity, Total = i.Price * i.Quantity, Note = i.Note, SentToKitchenQuantity = i.Quantity });
        // The total comes from the cloud item lines, not from local product prices.
        order.TotalAmount = k.Items.Sum(x => x.Price * x.Quantity);
        order.KitchenSentAt = DateTime.Now;
        db.SaveChanges();
        // A kiosk-specific printer overrides the global kitchen printer; if both are blank,
        // nothing is printed and the order stays saved.
        var printer = string.IsNullOrWhiteSpace(cfg.KitchenPrinter) ? PrintSettingsService.Load().KitchenPrinter : cfg.KitchenPrinter;
        if (!string.IsNullOrWhiteSpace(printer))
        {
            // A print failure is swallowed; the order remains saved, but PrintedKitchenPrinter is
            // not set on its items.
            try
            {
                EscPosThermalPrinterService.PrintKitchen(printer, $"SİPARİŞ NO: {no} / KİOSK", cfg.KioskName, order.Id, k.Items.Select(x => new EscPosSaleLine(x.Quantity, x.Name, x.Note, x.Price * x.Quantity)), order.Note, $"KİOSK - SİPARİŞ NO: {no}");
                foreach (var item in db.RestaurantOrderItems.Where(x => x.RestaurantOrderId == order.Id)) item.PrintedKitchenPrinter = printer;
                db.SaveChanges();
            }
            catch { }
        }
    }

    private static HashSet<long> LoadProcessed()
    {
        // A missing, empty or unreadable file yields an empty set, after which every paid order
        // the server returns would be imported again.
        try { return File.Exists(ProcessedFile) ? JsonSerializer.Deserialize<HashSet<long>>(File.ReadAllText(ProcessedFile)) ?? new() : new(); }
        catch { return new(); }
    }
    private static void SaveProcessed(HashSet<long> x)
    {
        Directory.CreateDirectory(TestModeService.ProfileFolder);
        // Rewrites the whole set each time, so the file grows by one id per imported order.
        File.WriteAllText(ProcessedFile, JsonSerializer.Serialize(x));
    }

    /// <summary>
    /// Uses its own client with a 5 second timeout and an absolute URL. Ok is false for a blank
    /// number, a non-success status or any exception; for example, a non-boolean "active" makes
    /// GetBoolean throw and the call return Ok false. A missing expiresAt, or one that is not a
    /// parseable string, leaves Expires null.
    /// </summary>
    public static async Task<(bool Ok, bool Active, DateTime? Expires, int MaxDevices)> GetOkcLicenseAsync(string licenseNumber)
    {
        if (string.IsNullOrWhiteSpace(licenseNumber))
            return (false, false, null, 0);
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            using var response = await http.GetAsync($"https://pos-cloud.example/kiosk/api/client/okc-license?licenseNumber={Uri.EscapeDataString(licenseNumber.Trim())}");
            if (!response.IsSuccessStatusCode)
                return (false, false, null, 0);
            var json = await response.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            var active = root.TryGetProperty("active", out var a) && a.GetBoolean();
            DateTime? expires = null;
            if (root.TryGetProperty("expiresAt", out var e) && e.ValueKind == JsonValueKind.String &&
                DateTime.TryParse(e.GetString(), out var dt))
                expires = dt;
            // A missing or non-integer maxDevices gives 0.
            var max = root.TryGetProperty("maxDevices", out var m) && m.TryGetInt32(out var mi) ? mi : 0;
            return (true, active, expires, max);
        }
        catch
        {
            return (false, false, null, 0);
        }
    }

    /// <summary>
    /// Shape of the paid-order JSON; Id is the key recorded in the processed file and sent back in
    /// the acknowledgement.
    /// </summary>
    public sealed class KioskPaidOrder
    {
        public long Id { get; set; }
        public string PaymentStatus { get; set; } = "";
        public string PaymentReference { get; set; } = "";
        public List<KioskPaidItem> Items { get; set; } = new();
    }
    public sealed class KioskPaidItem
    {
        public int ProductId { get; set; }
        public string Name { get; set; } = "";
        public decimal Price { get; set; }
        /// <summary>
        /// Quantity is a decimal, so fractional quantities pass through to order lines and totals.
        /// </summary>
        public decimal Quantity { get; set; }
        public string Note { get; set; } = "";
    }
}
