/*
 * Records a sale discount on a restaurant order as a single line with a negative total, marked by
 * product id 0, the marker value and a name starting with the line name, so product rows keep
 * their prices. Apply checks the input, replaces any earlier discount lines inside a transaction
 * and sets the order total to the discounted base. CurrentDiscount and ReportTotal read those
 * lines back as positive sums: the first for one order, the second for paid sales in a half-open
 * time window.
 */
using Microsoft.EntityFrameworkCore.Storage;
using CYVATIX.Data;
using CYVATIX.Models;

namespace CYVATIX.Services;

/// <summary>
/// Satış iskontolarını adisyona negatif tutarlı tek bir iskonto satırı olarak uygular.
/// Ürün satırlarının fiyatlarına dokunmaz.
/// </summary>
public static class RestaurantDiscountService
{
    /// <summary>
    /// Order items carry the marker in Note, but sale items are matched on Barcode, so both row
    /// kinds are recognised by this same value.
    /// </summary>
    public const string Marker = "GALRELIX_SALE_DISCOUNT_V1";
    public const string LineName = "İSKONTO";

    /// <summary>
    /// All three checks must hold, so a product with id 0 or a row that has only the marker is not
    /// treated as a discount.
    /// </summary>
    public static bool IsDiscount(RestaurantOrderItem item)
        => item.ProductId == 0 && item.Note == Marker && item.ProductName.StartsWith(LineName, StringComparison.OrdinalIgnoreCase);

    public static bool IsDiscount(SaleItem item)
        => item.ProductId == 0 && item.Barcode == Marker && item.ProductName.StartsWith(LineName, StringComparison.OrdinalIgnoreCase);

    /// <summary>Adisyondaki iskonto satırlarının pozitif ekran karşılığı.</summary>
    public static decimal CurrentDiscount(AppDbContext db, int restaurantOrderId)
        => db.RestaurantOrderItems.Where(x => x.RestaurantOrderId == restaurantOrderId).ToList()
            .Where(IsDiscount).Sum(x => Math.Max(0m, -x.Total));

    /// <summary>Mevcut iskonto satırlarını yenisiyle değiştirir; hesabı veya kalan borcu sıfırlayan iskontoyu reddeder ve kalan borcu döndürür.</summary>
    public static decimal Apply(AppDbContext db, int restaurantOrderId, decimal input, bool percentage)
    {
        // A fixed amount only has to be non-negative. An input of 0 is allowed and removes the
        // existing discount without adding a new line.
        if (input < 0 || (percentage && input > 100)) throw new InvalidOperationException("İskonto tutarı pozitif, oranı %0 ile %100 arasında olmalıdır.");
        // Discounts are refused outright while the settings report OkcMode.
        if (OkcSettingsService.Load().OkcMode) throw new InvalidOperationException("TSM/ÖKC aktifken iskonto mali cihazda da hesaplanmadan uygulanamaz. Bu ekrandaki iskonto şu anda yalnız TSM kapalı satışta kullanılabilir.");
        using IDbContextTransaction tx = db.Database.BeginTransaction();
        // A missing order and a closed order give the same message.
        RestaurantOrder order = db.RestaurantOrders.Find(restaurantOrderId) ?? throw new InvalidOperationException("İskonto için açık adisyon bulunamadı.");
        if (!order.IsOpen) throw new InvalidOperationException("İskonto için açık adisyon bulunamadı.");

        var rows = db.RestaurantOrderItems.Where(x => x.RestaurantOrderId == restaurantOrderId).ToList();
        var existingDiscounts = rows.Where(IsDiscount).ToList();
        // The base counts only positive-quantity non-discount rows, so a new discount replaces the
        // old one instead of stacking on it. For example, items worth 200 with 10% give a discount
        // of 20.00 and a total of 180.
        decimal regularBase = rows.Where(x => x.Quantity > 0 && !IsDiscount(x)).Sum(x => x.Total);
        if (regularBase <= 0) throw new InvalidOperationException("İskonto uygulanacak ürün bulunamadı.");
        // Rounds to two places with halves going up, e.g. 15% of 99.99 is 14.9985, which becomes
        // 15.00.
        decimal discount = Math.Round(percentage ? regularBase * input / 100m : input, 2, MidpointRounding.AwayFromZero);
        decimal savedPayments = db.RestaurantOrderPayments.Where(x => x.RestaurantOrderId == restaurantOrderId).ToList().Sum(x => x.Amount);
        decimal discountedTotal = regularBase - discount;
        // A remaining total below 0.01 counts as zero.
        if (discountedTotal <= 0.009m) throw new InvalidOperationException("İskonto hesabı tamamen sıfırlayamaz. Tamamı ücretsiz işlem için mevcut İKRAM seçeneğini kullanın.");
        // Saved payments must leave a debt: with a base of 200, payments of 150 and a discount of
        // 60, the result is 140 - 150 = -10, which is rejected.
        if (discountedTotal - savedPayments <= 0.009m) throw new InvalidOperationException("İskonto mevcut tahsilatları aşamaz ve kalan borcu sıfırlayamaz. Önce ödeme kayıtlarını kontrol edin.");

        // Removing every old discount line before adding the new one leaves at most one discount
        // line after SaveChanges.
        foreach (RestaurantOrderItem old in existingDiscounts) db.RestaurantOrderItems.Remove(old);
        if (discount > 0)
            db.RestaurantOrderItems.Add(new RestaurantOrderItem
            {
                RestaurantOrderId = restaurantOrderId,
                ProductId = 0,
                ProductName = percentage ? $"{LineName} (%{input:0.##})" : $"{LineName} (TL)",
                Price = -discount,
                Quantity = 1,
                Total = -discount,
                Note = Marker,
                SentToKitchenQuantity = 1,
                AddedAt = DateTime.Now
            });
        // The total is set from the base, not adjusted from the previous TotalAmount.
        order.TotalAmount = discountedTotal;
        db.SaveChanges();
        tx.Commit();
        // The guard above makes this remaining debt greater than 0.009.
        return discountedTotal - savedPayments;
    }

    /// <summary>Tarih aralığında ödenmiş satışlardaki iskonto satırlarının pozitif toplamı.</summary>
    public static decimal ReportTotal(AppDbContext db, DateTime start, DateTime endExclusive, HashSet<int>? allowedSaleIds = null)
    {
        // All paid sales are loaded and then filtered in memory. PaidAt falls back to SaleDate,
        // and the window includes start but not endExclusive.
        var settledIds = db.Sales.Where(s => s.IsPaid).ToList()
            .Where(s => (s.PaidAt ?? s.SaleDate) >= start && (s.PaidAt ?? s.SaleDate) < endExclusive)
            .Select(s => s.Id).ToHashSet();
        // An empty allowed set narrows the result to nothing, and the method returns 0.
        if (allowedSaleIds != null) settledIds.IntersectWith(allowedSaleIds);
        if (settledIds.Count == 0) return 0;
        // Math.Max makes any matching row with a positive total add nothing.
        return db.SaleItems.Where(i => settledIds.Contains(i.SaleId)).ToList()
                 .Where(IsDiscount).Sum(x => Math.Max(0m, -x.Total));
    }
}
