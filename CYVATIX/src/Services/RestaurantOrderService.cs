/*
 * Deletes order rows with zero or negative quantity, then deletes open orders that have no
 * positive-quantity rows and a guest count of zero or less, and returns how many orders it
 * removed. IsRealOpenOrder uses the same test: an order counts only if it is open and has at least
 * one positive-quantity row.
 */
using CYVATIX.Data;

namespace CYVATIX.Services;

public static class RestaurantOrderService
{
    /// <summary>Miktarı sıfır satırları ve geride kalan boş açık adisyonları temizler; ürünü olan sipariş silinmez.</summary>
    public static int CleanupEmptyOpenOrders(AppDbContext db)
    {
        // This step covers closed orders too, not only open ones.
        var zeroRows = db.RestaurantOrderItems.Where(x => x.Quantity <= 0).ToList();
        if (zeroRows.Count > 0) { db.RestaurantOrderItems.RemoveRange(zeroRows); db.SaveChanges(); }
        var openOrders = db.RestaurantOrders.Where(x => x.IsOpen).ToList();
        if (openOrders.Count == 0) return 0;
        var openIds = openOrders.Select(o => o.Id).ToList();
        var orderIdsWithItems = db.RestaurantOrderItems
            .Where(x => openIds.Contains(x.RestaurantOrderId) && x.Quantity > 0)
            .Select(x => x.RestaurantOrderId).Distinct().ToHashSet();
        var emptyOrders = openOrders
            .Where(x => !orderIdsWithItems.Contains(x.Id) && x.GuestCount <= 0)
            .ToList();
        if (emptyOrders.Count == 0) return 0;
        db.RestaurantOrders.RemoveRange(emptyOrders);
        db.SaveChanges();
        return emptyOrders.Count;
    }

    public static bool IsRealOpenOrder(AppDbContext db, int orderId)
        => db.RestaurantOrders.Any(x => x.Id == orderId && x.IsOpen)
           && db.RestaurantOrderItems.Any(x => x.RestaurantOrderId == orderId && x.Quantity > 0);
}
