/*
 * Totals cash, card and meal-voucher takings within a half-open time window by matching substrings
 * in each payment's type text. Calculate gathers three sources: sale payment rows, payments on
 * restaurant orders that are still open, and paid sales that have no payment rows. It then sends
 * each amount through one shared classifier into running totals and returns them as a read-only
 * summary.
 */
using Microsoft.EntityFrameworkCore;
using CYVATIX.Data;
using CYVATIX.Models;

namespace CYVATIX.Services;

public static class PaymentSummaryService
{
    public static bool IsCash(string type) => !string.IsNullOrWhiteSpace(type) && type.Contains("Nakit", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A type containing both "Kart" and a voucher keyword, such as "Yemek Kartı", is treated as a
    /// meal voucher, not a card.
    /// </summary>
    public static bool IsCard(string type) =>
        !string.IsNullOrWhiteSpace(type) &&
        type.Contains("Kart", StringComparison.OrdinalIgnoreCase) &&
        !IsMealVoucher(type);

    public static bool IsMealVoucher(string type) =>
        !string.IsNullOrWhiteSpace(type) &&
        (type.Contains("Yemek", StringComparison.OrdinalIgnoreCase) ||
         type.Contains("Çek", StringComparison.OrdinalIgnoreCase) ||
         type.Contains("Cek", StringComparison.OrdinalIgnoreCase) ||
         type.Contains("Voucher", StringComparison.OrdinalIgnoreCase));

    public static PaymentSummary Calculate(
        AppDbContext db,
        DateTime start,
        DateTime endExclusive,
        HashSet<int>? allowedSaleIds = null,
        HashSet<int>? allowedOrderIds = null)
    {
        // An empty or reversed window is widened to one tick, so only payments stamped exactly at
        // start can match.
        if (endExclusive <= start) endExclusive = start.AddTicks(1);

        var salePayments = db.SalePayments.Where(x => x.PaymentDate >= start && x.PaymentDate < endExclusive).ToList();
        if (allowedSaleIds != null) salePayments = salePayments.Where(x => allowedSaleIds.Contains(x.SaleId)).ToList();

        // Order payments count only while their order is still open, whatever the payment date;
        // the optional id set narrows that open set further.
        var openOrderIds = db.RestaurantOrders.Where(x => x.IsOpen).Select(x => x.Id).ToHashSet();
        if (allowedOrderIds != null) openOrderIds.IntersectWith(allowedOrderIds);
        var orderPayments = db.RestaurantOrderPayments
            .Where(x => x.PaymentDate >= start && x.PaymentDate < endExclusive)
            .ToList()
            .Where(x => openOrderIds.Contains(x.RestaurantOrderId))
            .ToList();

        // The window is applied in memory after loading every paid sale, using PaidAt or, when
        // that is null, SaleDate.
        var paidSales = db.Sales
            .Where(x => x.IsPaid)
            .ToList()
            .Where(x => (x.PaidAt ?? x.SaleDate) >= start && (x.PaidAt ?? x.SaleDate) < endExclusive)
            .ToList();
        if (allowedSaleIds != null) paidSales = paidSales.Where(x => allowedSaleIds.Contains(x.Id)).ToList();
        var paidSaleIds = paidSales.Select(x => x.Id).ToHashSet();
        // Finds paid sales that have payment rows on any date, so a sale with rows is never also
        // counted by its header total; the query is skipped when no sale qualifies.
        var saleIdsWithPaymentRows = paidSaleIds.Count == 0
            ? new HashSet<int>()
            : db.SalePayments
                .Where(x => paidSaleIds.Contains(x.SaleId))
                .Select(x => x.SaleId)
                .Distinct()
                .ToList()
                .ToHashSet();
        var headerPayments = paidSales.Where(x => !saleIdsWithPaymentRows.Contains(x.Id)).ToList();

        decimal cash = 0, card = 0, meal = 0;
        // Checks run in the order cash, card, voucher, so the first match wins; a null type is
        // treated as empty, and a type matching none adds nothing.
        void Add(string? type, decimal amount)
        {
            if (IsCash(type ?? "")) cash += amount;
            else if (IsCard(type ?? "")) card += amount;
            else if (IsMealVoucher(type ?? "")) meal += amount;
        }

        foreach (var payment in salePayments) Add(payment.PaymentType, payment.Amount);
        foreach (var payment in orderPayments) Add(payment.PaymentType, payment.Amount);
        foreach (var sale in headerPayments) Add(sale.PaymentType, sale.TotalAmount);

        return new PaymentSummary { Cash = cash, Card = card, MealVoucher = meal };
    }
}

public sealed class PaymentSummary
{
    public decimal Cash { get; init; }
    public decimal Card { get; init; }
    public decimal MealVoucher { get; init; }
    /// <summary>
    /// Recomputed from the three parts on each read.
    /// </summary>
    public decimal Total => Cash + Card + MealVoucher;
}
