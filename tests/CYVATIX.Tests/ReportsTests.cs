/*
 * Tests the day-end and payment-summary reports, each on a private database so no other test's
 * rows end up in the sums. DayDb seeds one day with sales, payments, order payments, a
 * complimentary and a return, placed to test both window edges. Calculate gives cash, card and
 * meal-voucher totals; BuildDetailed adds counts, discount, complimentary and return totals and
 * category and user breakdowns. ThermalReportLayout then turns the detailed report into
 * fixed-width receipt lines.
 */
using CYVATIX.Data;
using CYVATIX.Models;
using CYVATIX.Services;

namespace CYVATIX.Tests;

public class ReportsTests
{
    /// <summary>
    /// Start of the report window; each query runs from Day up to, but not including,
    /// Day.AddDays(1).
    /// </summary>
    static readonly DateTime Day = new(2025, 3, 1);

    /// <summary>
    /// One calendar day [Day, Day+1) with: a cash sale without payment rows, a split sale (card +
    /// meal voucher) carrying a discount line, a sale paid exactly at the window end, an unpaid
    /// sale, a part payment on an open order and a payment left on a closed order.
    /// </summary>
    static (AppDbContext Db, Sale Cash, Sale Split) DayDb()
    {
        // A fresh database per call, so the report sums see only the rows seeded here.
        var db = new AppDbContext(TestProfile.NewDatabase("reports"), false);
        var kofte = new Product { Name = "Köfte", Category = "Izgara", Price = 100m };
        var ayran = new Product { Name = "Ayran", Category = "", Price = 25m };
        db.Products.AddRange(kofte, ayran);
        var cash = new Sale { SaleDate = Day.AddHours(9), PaidAt = Day.AddHours(10), TotalAmount = 200m, PaymentType = "Nakit", UserName = "Ali" };
        var split = new Sale { SaleDate = Day.AddHours(11), PaidAt = Day.AddHours(12), TotalAmount = 90m, PaymentType = "Parçalı Ödeme", UserName = "" };
        var nextDay = new Sale { SaleDate = Day.AddDays(1), PaidAt = Day.AddDays(1), TotalAmount = 500m, PaymentType = "Nakit", UserName = "Ali" };
        var unpaid = new Sale { SaleDate = Day.AddHours(14), TotalAmount = 70m, PaymentType = "Cari", IsPaid = false };
        db.Sales.AddRange(cash, split, nextDay, unpaid);
        var open = new RestaurantOrder { OpenedAt = Day.AddHours(12), IsOpen = true };
        var closed = new RestaurantOrder { OpenedAt = Day.AddHours(8), ClosedAt = Day.AddHours(13), IsOpen = false };
        db.RestaurantOrders.AddRange(open, closed);
        // Saved first so the sale, product and order ids exist before the child rows that point at
        // them.
        db.SaveChanges();

        // The discount line is marked by the discount service's Marker barcode, with ProductId 0
        // and a negative total.
        db.SaleItems.AddRange(
            new SaleItem { SaleId = cash.Id, ProductId = kofte.Id, ProductName = "Köfte", Price = 100m, Quantity = 2m, Total = 200m },
            new SaleItem { SaleId = split.Id, ProductId = ayran.Id, ProductName = "Ayran", Price = 25m, Quantity = 4m, Total = 100m },
            new SaleItem { SaleId = split.Id, ProductId = 0, ProductName = "İSKONTO (%10)", Barcode = RestaurantDiscountService.Marker, Price = -10m, Quantity = 1m, Total = -10m },
            new SaleItem { SaleId = nextDay.Id, ProductId = kofte.Id, ProductName = "Köfte", Price = 100m, Quantity = 5m, Total = 500m });
        db.SalePayments.AddRange(
            new SalePayment { SaleId = split.Id, PaymentType = "Kredi Kartı", Amount = 50m, PaymentDate = Day.AddHours(12) },
            new SalePayment { SaleId = split.Id, PaymentType = "Yemek Çeki", Amount = 40m, PaymentDate = Day.AddHours(12) },
            new SalePayment { SaleId = nextDay.Id, PaymentType = "Nakit", Amount = 500m, PaymentDate = Day.AddDays(1) });
        // The open order's 30 is counted as cash for the day; the closed order's 999 is not, as
        // the assertion below shows.
        db.RestaurantOrderPayments.AddRange(
            new RestaurantOrderPayment { RestaurantOrderId = open.Id, PaymentType = "Nakit", Amount = 30m, PaymentDate = Day.AddHours(13) },
            new RestaurantOrderPayment { RestaurantOrderId = closed.Id, PaymentType = "Nakit", Amount = 999m, PaymentDate = Day.AddHours(13) });
        db.RestaurantComplimentaryRecords.Add(new RestaurantComplimentaryRecord { ProductName = "Çay", Quantity = 1m, Amount = 15m, CreatedAt = Day.AddHours(15) });
        db.RestaurantReturnRecords.Add(new RestaurantReturnRecord { ProductName = "Köfte", Quantity = 1m, Amount = 20m, Date = Day.AddHours(16) });
        db.SaveChanges();
        return (db, cash, split);
    }

    [Fact]
    public void DayEndReportSumsTheDayAndLaysOutThe80mmReport()
    {
        var (db, _, _) = DayDb();
        // Disposes the context that DayDb hands back inside the tuple.
        using var _db = db;

        // The split sale's 90 is counted by its payment rows (50 card, 40 voucher); the cash sale
        // has no rows, so its 200 goes to its own payment type.
        var totals = DayEndReportService.Calculate(db, Day, Day.AddDays(1));
        // Cash 200 (sale without payment rows) + 30 (open order part payment); the closed order's
        // 999 and the sale paid exactly at the window end are left out.
        Assert.Equal((230m, 50m, 40m, 320m), (totals.Cash, totals.Card, totals.MealVoucher, totals.Total));

        var report = DayEndReportService.BuildDetailed(db, Day, Day.AddDays(1));
        Assert.Equal(320m, report.Total);
        // The report counts one order, so the average equals the 320 total.
        Assert.Equal(1, report.OrderCount);
        Assert.Equal(320m, report.AverageOrder);
        // The -10 discount line is reported as a positive 10.
        Assert.Equal(10m, report.DiscountTotal);
        Assert.Equal((15m, 20m), (report.ComplimentaryTotal, report.ReturnTotal));
        // The empty category falls under "Diğer"; Ayran counts at its gross 100 and the discount
        // line is left out of the categories.
        Assert.Equal(new[] { new DayEndThermalRow("Izgara", 200m), new DayEndThermalRow("Diğer", 100m) }, report.CategorySales);
        // Sales with an empty user name are grouped as "Eski Kayıt"; user rows use each sale's
        // total, and the unpaid sale is not counted.
        Assert.Equal(new[] { new DayEndThermalRow("Ali", 200m), new DayEndThermalRow("Eski Kayıt", 90m) }, report.UserSales);

        var lines = ThermalReportLayout.DayEnd(report, "Gün Sonu Raporu").Lines.Select(x => x.Text).ToList();
        // Every laid-out line must fit the thermal receipt width.
        Assert.All(lines, x => Assert.True(x.Length <= ThermalReportDocument.Columns));
        // Label on the left and amount right-aligned to 42 characters, with a comma decimal
        // separator.
        Assert.Contains("TOPLAM SATIŞ".PadRight(42 - "320,00".Length) + "320,00", lines);
        // Payment rows use a 20-character label, a 7-character share and a 15-character amount;
        // 230 / 320 = 71.875 is shown as "%71,88".
        Assert.Contains("Nakit".PadRight(20) + "%71,88".PadLeft(7) + "230,00".PadLeft(15), lines);
        Assert.Contains("İskontolar".PadRight(42 - "-10,00".Length) + "-10,00", lines);
        // The after-discount line is 320 - 10 = 290.
        Assert.Contains("İSKONTO SONRASI".PadRight(42 - "290,00".Length) + "290,00", lines);
    }

    [Fact]
    public void ChannelFilteredSummaryCountsOnlyTheAllowedSalesAndOrders()
    {
        var (db, cash, _) = DayDb();
        using var _db = db;

        // As LoadReport passes it under a channel filter: the shown sales and the channel's orders.
        var summary = PaymentSummaryService.Calculate(db, Day, Day.AddDays(1), [cash.Id], []);
        Assert.Equal((200m, 0m, 0m), (summary.Cash, summary.Card, summary.MealVoucher));
    }

    [Fact]
    public void AMealVoucherCardCountsAsMealVoucherNotCard()
    {
        var db = new AppDbContext(TestProfile.NewDatabase("reports-meal"), false);
        using var _db = db;
        // A sale with the meal-card payment type and no payment rows; all 60 must go to the
        // meal-voucher total.
        db.Sales.Add(new Sale { SaleDate = Day.AddHours(10), PaidAt = Day.AddHours(10), TotalAmount = 60m, PaymentType = "Yemek Kartı" });
        db.SaveChanges();

        var summary = PaymentSummaryService.Calculate(db, Day, Day.AddDays(1));
        Assert.Equal((0m, 60m), (summary.Card, summary.MealVoucher));
    }

    [Fact]
    public void DayEndReportRefusesAReversedRange()
    {
        var db = new AppDbContext(TestProfile.NewDatabase("reports-range"), false);
        using var _db = db;
        // A range whose start equals its end is refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => DayEndReportService.BuildDetailed(db, Day, Day));
    }
}
