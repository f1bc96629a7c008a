/*
 * Builds two report grids and supplies helpers for writing a minimal spreadsheet into a zip
 * archive, along with the row types the report grids and exports use. RefreshCategoryDetail reads
 * the category filter and the class's categorySales collection, then groups those sales' items by
 * product. LoadCourierReport works on sales and orders the caller has already loaded and on the
 * caller's open context, which it queries for split payments. For sheets, AppendSheetRow writes
 * one row of inline-string cells using ColumnLetter and EscapeXml and advances a row counter it
 * shares with its caller, and WriteZipEntry stores finished text as an archive entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Compression;
using System.IO;
using System.Security;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using System.Windows.Input;
using CYVATIX.Data;
using CYVATIX.Models;
using SystemIo = System.IO;

namespace CYVATIX.Views;

public partial class ReportsView : UserControl
{
    private void RefreshCategoryDetail()
    {
        // When nothing is selected, or the selected item is not a string, the grid and summary are
        // left unchanged.
        if (CategoryReportFilter?.SelectedItem is not string category)
        {
            return;
        }

        using var db = new AppDbContext();
        var ids = categorySales.Select(x => x.Id).ToHashSet();
        var productIds = db.Products.Where(x => x.Category == category).Select(x => x.Id).ToHashSet();
        // The SaleId filter runs in the database, while the product filter and grouping run in
        // memory after ToList. Grouping is by ProductName, so two products with the same name
        // merge into one row: 2 + 3 units at 40 + 60 ₺ become 5 units and 100 ₺.
        var rows = db.SaleItems.Where(x => ids.Contains(x.SaleId)).ToList()
            .Where(x => productIds.Contains(x.ProductId))
            .GroupBy(x => x.ProductName)
            .Select(g => new CategoryProductRow
            {
                ProductName = g.Key,
                Quantity = g.Sum(x => x.Quantity),
                Revenue = g.Sum(x => x.Total)
            })
            .OrderByDescending(x => x.Revenue).ToList();
        CategoryProductGrid.ItemsSource = rows;
        // Both totals are sums over the grouped rows and are formatted with two decimals.
        CategorySummaryText.Text = $"{category}  •  {rows.Sum(x => x.Quantity):N2} adet  •  {rows.Sum(x => x.Revenue):N2} ₺";
    }

    private void LoadCourierReport(AppDbContext db, List<Sale> sales, List<RestaurantOrder> orders, DateTime start, DateTime end)
    {
        // Keeps package orders that overlap the range: opened before end and closed at or after
        // start, with a still-open order treated as closed now. An order opened yesterday and
        // still open therefore counts for today's range.
        var packages = orders.Where(x => x.OrderChannel == "Paket Satış" && x.OpenedAt < end && (x.ClosedAt ?? DateTime.Now) >= start).ToList();
        // One order can have several sales, so each order id maps to a list. Sales without an
        // order id (zero or less) are left out.
        var saleByOrder = sales.Where(x => x.RestaurantOrderId > 0).GroupBy(x => x.RestaurantOrderId).ToDictionary(g => g.Key, g => g.ToList());
        var rows = packages.GroupBy(x => string.IsNullOrWhiteSpace(x.CourierName) ? "Kurye Atanmamış" : x.CourierName).Select(g =>
        {
            decimal cash = 0, card = 0, voucher = 0;
            foreach (var order in g)
            {
                // Orders with no matching sale still count in PackageCount but add no money.
                if (!saleByOrder.TryGetValue(order.Id, out var orderSales)) continue;
                foreach (var sale in orderSales)
                {
                    // The split payments for each sale are read from the context with one query
                    // per sale.
                    var payments = db.SalePayments.Where(x => x.SaleId == sale.Id).ToList();
                    // When a sale has no split payments, its whole TotalAmount goes into one
                    // bucket based on the PaymentType text. "Kart" is tested before "Yemek", and
                    // anything else counts as cash, so "Kredi Kartı" is counted as card.
                    if (payments.Count == 0)
                    {
                        if (sale.PaymentType.Contains("Kart", StringComparison.OrdinalIgnoreCase)) card += sale.TotalAmount;
                        else if (sale.PaymentType.Contains("Yemek", StringComparison.OrdinalIgnoreCase)) voucher += sale.TotalAmount;
                        else cash += sale.TotalAmount;
                        continue;
                    }
                    // With split payments, each payment adds to every bucket whose keyword its
                    // type contains. A type that contains none of the keywords is not counted, so
                    // Total leaves it out.
                    cash += payments.Where(x => x.PaymentType.Contains("Nakit", StringComparison.OrdinalIgnoreCase)).Sum(x => x.Amount);
                    card += payments.Where(x => x.PaymentType.Contains("Kart", StringComparison.OrdinalIgnoreCase)).Sum(x => x.Amount);
                    voucher += payments.Where(x => x.PaymentType.Contains("Yemek", StringComparison.OrdinalIgnoreCase)).Sum(x => x.Amount);
                }
            }
            // OpenCount counts the orders in the group that are still open. Rows are then ordered
            // by Total, highest first.
            return new CourierReportRow { Name = g.Key, PackageCount = g.Count(), Cash = cash, Card = card, Voucher = voucher, Total = cash + card + voucher, OpenCount = g.Count(x => x.IsOpen) };
        }).OrderByDescending(x => x.Total).ToList();
        CourierReportGrid.ItemsSource = rows;
    }

    private static bool IsCashOrCardPayment(string paymentType)
    {
        // The keyword checks ignore case, and blank or null input yields false.
        return !string.IsNullOrWhiteSpace(paymentType)
            && (paymentType.Contains("Nakit", StringComparison.OrdinalIgnoreCase) || paymentType.Contains("Kart", StringComparison.OrdinalIgnoreCase));
    }

    private static void WriteZipEntry(ZipArchive archive, string name, string content)
    {
        // UTF8Encoding(false) writes no byte-order mark. Disposing the writer closes the entry
        // stream, and a ZipArchive in create mode allows only one open entry at a time.
        using var writer = new StreamWriter(archive.CreateEntry(name).Open(), new UTF8Encoding(false));
        writer.Write(content);
    }

    private static string EscapeXml(string text)
    {
        // SecurityElement.Escape replaces <, >, &, quotes and apostrophes, and it returns null for
        // null input, which becomes an empty string here.
        return SecurityElement.Escape(text) ?? "";
    }

    /// <summary>
    /// Converts a 1-based column number to bijective base-26 letters: 1→A, 26→Z, 27→AA. For 28,
    /// 28→27 gives 'B' and 27/26=1, then 1→0 gives 'A', so the result is "AB". Zero or a negative
    /// number yields "".
    /// </summary>
    private static string ColumnLetter(int number)
    {
        var letters = "";
        while (number > 0)
        {
            number--;
            letters = (char)('A' + number % 26) + letters;
            number /= 26;
        }
        return letters;
    }

    /// <summary>
    /// Cells start at column A and are written as inline strings, so no shared-string table is
    /// needed and every value is stored as text. rowIndex is incremented once per call, so repeated
    /// calls number rows consecutively.
    /// </summary>
    private static void AppendSheetRow(StringBuilder xml, ref int rowIndex, IEnumerable<string> cells)
    {
        xml.Append($"<row r=\"{rowIndex}\">");
        var column = 1;
        foreach (var cell in cells)
        {
            var reference = ColumnLetter(column++) + rowIndex;
            xml.Append($"<c r=\"{reference}\" t=\"inlineStr\"><is><t>{EscapeXml(cell)}</t></is></c>");
        }
        xml.Append("</row>");
        rowIndex++;
    }

    /// <summary>
    /// The constructor sets five properties, while OrderId, User and Status are set only through
    /// object initializers.
    /// </summary>
    private sealed class PartialIncomeRow
    {
        public PartialIncomeRow(DateTime date, string reference, string type, decimal amount, string table)
        {
            Date = date;
            Reference = reference;
            Type = type;
            Amount = amount;
            Table = table;
        }

        public DateTime Date { get; init; }
        public string Reference { get; init; } = "";
        public int OrderId { get; init; }
        public string Table { get; init; } = "";
        public decimal Amount { get; init; }
        public string User { get; init; } = "";
        public string Type { get; init; } = "";
        public string Status { get; init; } = "";
    }

    private sealed class ProfitReportRow
    {
        public string ProductName { get; set; } = "";
        public string Status { get; set; } = "";
        public decimal Quantity { get; set; }
        public decimal Revenue { get; set; }
        public decimal? Cost { get; set; }
        public decimal? Profit { get; set; }
    }

    /// <summary>
    /// Title and FileToken default to "RAPOR". Each row is a list of strings, matching the string
    /// cells AppendSheetRow writes.
    /// </summary>
    private sealed class ExportReport
    {
        public string Title { get; init; } = "RAPOR";
        public string FileToken { get; init; } = "RAPOR";
        public List<string> Headers { get; init; } = [];
        public List<List<string>> Rows { get; init; } = [];
    }

    private sealed class SaleRow
    {
        public int Id { get; set; }
        public DateTime SaleDate { get; set; }
        public string Channel { get; set; } = "";
        public string UserName { get; set; } = "";
        public string PaymentType { get; set; } = "";
        public decimal TotalAmount { get; set; }
        public string Adisyon { get; set; } = "";
        public DateTime Tarih { get; set; }
        public string Musteri { get; set; } = "";
        public string MusteriInfo { get; set; } = "";
        public string TurType { get; set; } = "";
        public string Kanal { get; set; } = "";
        public string Iskonto { get; set; } = "";
        public string IskontoBilgi { get; set; } = "";
        public string Iptal { get; set; } = "";
        public decimal Tutar { get; set; }
        public string Odeme { get; set; } = "";
        public string Personel { get; set; } = "";
        public string PersonelBilgi { get; set; } = "";
        public string Garson { get; set; } = "";
    }

    private sealed class ProductReportRow
    {
        public string ProductName { get; set; } = "";
        public string Barcode { get; set; } = "";
        public decimal Quantity { get; set; }
        public decimal Revenue { get; set; }
        public decimal AveragePrice { get; set; }
        public decimal Share { get; set; }
    }

    private sealed class StaffReportRow
    {
        public string Name { get; set; } = "";
        public int OrderCount { get; set; }
        public int SaleCount { get; set; }
        public decimal Revenue { get; set; }
        public decimal AverageTicket { get; set; }
    }

    private sealed class StockReportRow
    {
        public string ProductName { get; set; } = "";
        public string Category { get; set; } = "";
        public string Unit { get; set; } = "";
        public decimal Stock { get; set; }
        public decimal SoldQuantity { get; set; }
        public decimal Price { get; set; }
        public decimal PurchasePrice { get; set; }
        public decimal StockValue { get; set; }
        public decimal ExpectedProfit { get; set; }
        public string Status { get; set; } = "";
    }

    private sealed class ReceivableRow
    {
        public int CustomerId { get; set; }
        public string Name { get; set; } = "";
        public string Phone { get; set; } = "";
        public decimal Debt { get; set; }
        public DateTime LastMovement { get; set; }
    }

    /// <summary>
    /// RefreshCategoryDetail creates one of these per product name in the selected category.
    /// </summary>
    private sealed class CategoryProductRow
    {
        public string ProductName { get; set; } = "";
        public decimal Quantity { get; set; }
        public decimal Revenue { get; set; }
    }

    /// <summary>
    /// LoadCourierReport creates one per courier name, and sets Total to Cash + Card + Voucher.
    /// </summary>
    private sealed class CourierReportRow
    {
        public string Name { get; set; } = "";
        public int PackageCount { get; set; }
        public decimal Cash { get; set; }
        public decimal Card { get; set; }
        public decimal Voucher { get; set; }
        public decimal Total { get; set; }
        public int OpenCount { get; set; }
    }
}
