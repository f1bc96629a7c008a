/*
 * Produces day-end figures for the half-open window from start up to endExclusive. Calculate
 * returns only the payment totals from PaymentSummaryService. BuildDetailed adds sales per user
 * and per category, the closed order count, the average order, and complimentary, return and
 * discount totals. TrySavePdf builds the detailed report for an inclusive end time and renders it
 * into a RAPORLAR folder on the desktop. It reports failure through its out parameters instead of
 * throwing.
 */
using System.IO;
using System.Windows.Xps.Packaging;
using CYVATIX.Data;

namespace CYVATIX.Services;

public sealed class DayEndTotals
{
    public decimal Cash { get; init; }
    public decimal Card { get; init; }
    public decimal MealVoucher { get; init; }
    public decimal Total { get; init; }
}

public sealed record DayEndThermalRow(string Name, decimal Amount);

public sealed class DayEndThermalReport
{
    public DateTime Start { get; init; }
    public DateTime End { get; init; }
    public decimal Cash { get; init; }
    public decimal Card { get; init; }
    public decimal MealVoucher { get; init; }
    public decimal Total { get; init; }
    public decimal ComplimentaryTotal { get; init; }
    public decimal ReturnTotal { get; init; }
    public int OrderCount { get; init; }
    /// <summary>
    /// This is left null when no orders closed in the window, which avoids dividing by zero.
    /// </summary>
    public decimal? AverageOrder { get; init; }
    public decimal? CancellationTotal { get; init; }
    public decimal? DiscountTotal { get; init; }
    public decimal? ExtrasTotal { get; init; }
    public IReadOnlyList<DayEndThermalRow> UserSales { get; init; } = Array.Empty<DayEndThermalRow>();
    public IReadOnlyList<DayEndThermalRow> CategorySales { get; init; } = Array.Empty<DayEndThermalRow>();
}

public static class DayEndReportService
{
    public static DayEndTotals Calculate(AppDbContext db, DateTime start, DateTime endExclusive)
    {
        var payment = PaymentSummaryService.Calculate(db, start, endExclusive);
        return new DayEndTotals
        {
            Cash = payment.Cash,
            Card = payment.Card,
            MealVoucher = payment.MealVoucher,
            Total = payment.Total
        };
    }

    public static DayEndThermalReport BuildDetailed(AppDbContext db, DateTime start, DateTime endExclusive)
    {
        // An empty or reversed window is rejected. When the call comes from TrySavePdf, this
        // message ends up in its error output.
        if (endExclusive <= start) throw new ArgumentException("Gün sonu bitiş tarihi başlangıçtan sonra olmalıdır.");

        var payment = PaymentSummaryService.Calculate(db, start, endExclusive);
        // Paid sales are filtered in memory on PaidAt, or on SaleDate when PaidAt is null, so each
        // sale counts in the window in which it was paid.
        var sales = db.Sales.Where(s => s.IsPaid).ToList().Where(s => (s.PaidAt ?? s.SaleDate) >= start && (s.PaidAt ?? s.SaleDate) < endExclusive).ToList();
        var saleIds = sales.Select(s => s.Id).ToHashSet();
        // Discount lines are left out of the category sums; discounts appear separately as
        // DiscountTotal.
        var saleItems = db.SaleItems.Where(i => saleIds.Contains(i.SaleId)).ToList().Where(i => !RestaurantDiscountService.IsDiscount(i)).ToList();
        var products = db.Products.ToList().ToDictionary(p => p.Id, p => string.IsNullOrWhiteSpace(p.Category) ? "Diğer" : p.Category.Trim());

        // Items whose product is missing or has no category fall into the same fallback category.
        // Rows are sorted by amount, largest first, and ties are ordered by name.
        var categoryRows = saleItems
            .GroupBy(i => products.TryGetValue(i.ProductId, out var c) ? c : "Diğer")
            .Select(g => new DayEndThermalRow(g.Key, g.Sum(i => i.Total)))
            .OrderByDescending(x => x.Amount)
            .ThenBy(x => x.Name)
            .ToList();
        // User rows add up each sale's TotalAmount, grouped by trimmed user name, and blank names
        // share one fallback label.
        var userRows = sales
            .GroupBy(s => string.IsNullOrWhiteSpace(s.UserName) ? "Eski Kayıt" : s.UserName.Trim())
            .Select(g => new DayEndThermalRow(g.Key, g.Sum(s => s.TotalAmount)))
            .OrderByDescending(x => x.Amount)
            .ThenBy(x => x.Name)
            .ToList();
        // Only closed orders whose ClosedAt falls in the window are counted, and AverageOrder
        // divides the payment total by this count. Example: 1500 paid with 6 closed orders gives
        // 250.
        int orders = db.RestaurantOrders.Count(o => !o.IsOpen && o.ClosedAt.HasValue && o.ClosedAt.Value >= start && o.ClosedAt.Value < endExclusive);
        var complimentary = db.RestaurantComplimentaryRecords.Where(c => c.CreatedAt >= start && c.CreatedAt < endExclusive).ToList();
        var returns = db.RestaurantReturnRecords.Where(r => r.Date >= start && r.Date < endExclusive).ToList();

        return new DayEndThermalReport
        {
            Start = start,
            End = endExclusive,
            Cash = payment.Cash,
            Card = payment.Card,
            MealVoucher = payment.MealVoucher,
            Total = payment.Total,
            OrderCount = orders,
            AverageOrder = orders <= 0 ? null : payment.Total / orders,
            ComplimentaryTotal = complimentary.Sum(c => c.Amount),
            ReturnTotal = returns.Sum(r => r.Amount),
            DiscountTotal = RestaurantDiscountService.ReportTotal(db, start, endExclusive),
            UserSales = userRows,
            CategorySales = categoryRows
        };
    }

    public static bool TrySavePdf(DateTime start, DateTime end, string startedBy, string endedBy, out string path, out string error)
    {
        path = "";
        error = "";
        try
        {
            using var db = new AppDbContext();
            // The end time is treated as inclusive, so one tick is added to get the exclusive
            // bound that BuildDetailed expects.
            var report = BuildDetailed(db, start, end.AddTicks(1));
            var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            // If the system desktop path is empty or does not exist, a Desktop folder under the
            // user profile is used instead.
            if (string.IsNullOrWhiteSpace(desktop) || !Directory.Exists(desktop)) desktop = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Desktop");
            var dir = Path.Combine(desktop, "RAPORLAR");
            Directory.CreateDirectory(dir);
            // The file name carries the end time to the second, so two reports for the same end
            // second write to the same file.
            path = Path.Combine(dir, $"GALRELIX_GUN_SONU_{end:yyyyMMdd_HHmmss}.pdf");
            ThermalPdfWriter.Save(path, ThermalReportLayout.DayEnd(report, "Gün Sonu Raporu"));
            // A missing or empty file after writing is turned into an error, so a writer that
            // fails without throwing still makes the method return false.
            if (!File.Exists(path) || new FileInfo(path).Length == 0) throw new IOException("Gün sonu raporu PDF dosyası oluşturulamadı.");
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            path = "";
            return false;
        }
    }
}
