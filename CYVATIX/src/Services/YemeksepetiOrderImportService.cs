/*
 * Turns an order read from the Yemeksepeti partner panel into a stored online order, but only
 * after checking its details, status, amounts and line sum against the panel total.
 * ImportVerifiedOrder runs every check before touching the database. It then works under a
 * process-wide lock and a transaction: it returns the stored id if that order number was already
 * imported, or else inserts the order and its lines. FindOrder looks an order up by the same key.
 * MarkCancelledAfterRemoteConfirmation sets the cancelled status only for orders with no ticket
 * that are not on the way or delivered.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;

namespace CYVATIX.Services;

public static class YemeksepetiOrderImportService
{
    /// <summary>
    /// Serializes imports within this process, so two calls with the same order number cannot both
    /// pass the duplicate check and insert twice.
    /// </summary>
    static readonly object Gate = new();
    static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// Strips the ₺ sign and TL in any case, then parses with Turkish rules, where dot groups
    /// thousands and comma marks decimals: "1.234,50 TL" gives 1234.50. A null value becomes empty
    /// and fails with FormatException.
    /// </summary>
    public static decimal ParseMoney(string value)
    {
        var txt = (value ?? "").Replace("₺", "").Replace("TL", "", StringComparison.OrdinalIgnoreCase).Trim();
        if (decimal.TryParse(txt, NumberStyles.Number, Tr, out var n)) return n;
        throw new FormatException("Tutar okunamadı: " + value);
    }

    public static (int onlineOrderId, bool created) ImportVerifiedOrder(YemeksepetiPanelOrder source)
    {
        if (!source.DetailsComplete) throw new InvalidOperationException("Ürün, fiyat ve sipariş numarası eksik; otomatik kayıt yapılmadı.");
        if (source.OrderNo.Length > 64) throw new InvalidOperationException("Sipariş numarası geçersiz.");
        // Status is matched by substring, ignoring case; an order whose status contains none of
        // these fragments is refused.
        if (!source.Status.Contains("yeni", StringComparison.OrdinalIgnoreCase) &&
            !source.Status.Contains("bekli", StringComparison.OrdinalIgnoreCase) &&
            !source.Status.Contains("alındı", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Yalnız yeni/aktif siparişler otomatik içe alınır.");
        var total = ParseMoney(source.TotalText);
        if (total is <= 0 or > 1_000_000) throw new InvalidOperationException("Toplam tutar geçersiz.");
        // Every price is parsed up front, so one unreadable price aborts the import before
        // anything is saved.
        var items = source.Items.Select(x => new { Model = x, Price = ParseMoney(x.PriceText) }).ToList();
        if (items.Any(x => x.Price < 0 || x.Model.Quantity > 1_000) || items.Count > 100)
            throw new InvalidOperationException("Ürün tutarı/adedi geçersiz.");
        // Platform kalemlerinde genellikle KDV dahil birim fiyat + adet tutar verir.
        // Panel toplamıyla uyuşmayan veriyi sipariş numarası diye kaydederek
        // görünür satış toplamını bozmamak için otomatik aktarımı zorunlu durduruyoruz.
        var lineTotal = items.Sum(x => x.Price * x.Model.Quantity);
        // The 0.05 tolerance absorbs rounding: items 2 × 37.50 = 75.00 pass against a panel total
        // of 75.04 but fail against 75.10.
        if (Math.Abs(total - lineTotal) > .05m)
            throw new InvalidOperationException($"Ürünler {lineTotal:N2} TL, panel toplamı {total:N2} TL. Tutar uyuşmadığından içe aktarılmadı.");

        lock (Gate)
        {
            using var db = new CYVATIX.Data.AppDbContext();
            using var tx = db.Database.BeginTransaction();
            // The duplicate check runs inside the lock and the transaction, so it sees rows
            // committed by earlier imports.
            var old = db.OnlineOrders.FirstOrDefault(x => x.Platform == "Yemeksepeti" && x.ExternalOrderNo == source.OrderNo);
            // Returns created=false with the stored id, so repeated scans of the same panel order
            // do not insert it again.
            if (old != null) return (old.Id, false);
            var o = new CYVATIX.Models.OnlineOrder {
                Platform = "Yemeksepeti", ExternalOrderNo = source.OrderNo, CustomerName = source.Customer,
                CustomerPhone = source.Phone, CustomerAddress = source.Address,
                Note = "Yemeksepeti açık panelinden alınan sipariş; ödeme platformda ayrıca doğrulanmalı.",
                TotalAmount = total, Status = "Yeni", CreatedAt = DateTime.Now };
            // Saved first so the generated order id exists before the lines reference it.
            db.OnlineOrders.Add(o); db.SaveChanges();
            foreach (var entry in items)
            {
                // Matches by exact name among non-ingredient products. An unmatched line keeps
                // ProductId 0 but still stores its name, price and quantity.
                var product = db.Products.FirstOrDefault(p => p.Name == entry.Model.Name && !p.IsIngredient);
                db.OnlineOrderItems.Add(new CYVATIX.Models.OnlineOrderItem {
                    OnlineOrderId = o.Id, ProductId = product?.Id ?? 0, ProductName = entry.Model.Name,
                    Price = entry.Price, Quantity = entry.Model.Quantity, Total = entry.Price * entry.Model.Quantity,
                    Note = entry.Model.Note });
            }
            // If anything throws before Commit, the transaction is disposed uncommitted and the
            // order row inserted above is rolled back with it.
            db.SaveChanges(); tx.Commit();
            return (o.Id, true);
        }
    }

    /// <summary>
    /// Returns null when no Yemeksepeti order has that external number.
    /// </summary>
    public static CYVATIX.Models.OnlineOrder? FindOrder(string orderNo)
    {
        using var db = new CYVATIX.Data.AppDbContext();
        return db.OnlineOrders.FirstOrDefault(x => x.Platform == "Yemeksepeti" && x.ExternalOrderNo == orderNo);
    }

    public static void MarkCancelledAfterRemoteConfirmation(int onlineOrderId)
    {
        using var db = new CYVATIX.Data.AppDbContext();
        using var tx = db.Database.BeginTransaction();
        var o = db.OnlineOrders.Find(onlineOrderId) ?? throw new InvalidOperationException("Sipariş bulunamadı.");
        // An order that already has a restaurant ticket (RestaurantOrderId > 0), or is on the way
        // or delivered, is refused and keeps its status.
        if (o.RestaurantOrderId > 0) throw new InvalidOperationException("GALRELIX'ta adisyon açılmış. İptal için stok/ödeme kontrolü gerekli; otomatik kapatılmadı.");
        if (o.Status == "Teslim Edildi" || o.Status == "Yola Çıktı") throw new InvalidOperationException("Yoldaki veya teslim edilmiş sipariş otomatik iptal edilmez.");
        o.Status = "İptal Edildi";
        db.SaveChanges(); tx.Commit();
    }
}
