using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using CYVATIX.Models;

namespace CYVATIX.Services;

/// <summary>
/// Adisyon (hesap) fişini FlowDocument olarak hazırlar ve yazıcı ayarlarındaki fiş yazıcısına gönderir.
/// </summary>
public static class PrinterService
{
    public static FlowDocument CreateReceiptDocument(string title, string businessName, string tableName, string regionLabel,
        string user, List<RestaurantOrderItem> items, PrintSettings settings, decimal discount)
    {
        // A width of zero or less falls back to 80 mm, as on the other receipts.
        var widthDip = PrintSettingsService.MmToDip(settings.ReceiptWidthMm <= 0 ? 80 : settings.ReceiptWidthMm);
        var doc = new FlowDocument
        {
            PageWidth = widthDip,
            PagePadding = new Thickness(7, 5, 7, 5),
            ColumnWidth = Math.Max(80, widthDip - 14),
            FontFamily = new FontFamily("Consolas"),
            FontSize = 11
        };
        var header = string.IsNullOrWhiteSpace(businessName)
            ? (string.IsNullOrWhiteSpace(settings.ReceiptHeader) ? "GALRELIX RESTORAN" : settings.ReceiptHeader)
            : businessName;
        doc.Blocks.Add(new Paragraph(new Run(header)) { FontSize = 15, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 0, 0, 2) });
        doc.Blocks.Add(new Paragraph(new Run($"{title} • {user}\n{DateTime.Now:dd.MM.yyyy HH:mm}")) { FontSize = 10, FontWeight = FontWeights.SemiBold, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 0, 0, 3) });
        if (!string.IsNullOrWhiteSpace(tableName) && !string.Equals(tableName, title, StringComparison.OrdinalIgnoreCase))
            doc.Blocks.Add(new Paragraph(new Run(string.IsNullOrWhiteSpace(regionLabel) ? tableName : regionLabel)) { FontSize = 10, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 0, 0, 2) });
        doc.Blocks.Add(new Paragraph(new Run("--------------------------------")) { FontSize = 9, Margin = new Thickness(0) });
        // The discount row, with its internal marker note, is printed once as the İSKONTO line below.
        foreach (var i in items.Where(x => !RestaurantDiscountService.IsDiscount(x)))
        {
            doc.Blocks.Add(new Paragraph(new Run($"{i.Quantity:0.##}x {i.ProductName}   {i.Total:N2}")) { FontSize = 13, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 1), LineHeight = 14 });
            if (!string.IsNullOrWhiteSpace(i.Note))
                doc.Blocks.Add(new Paragraph(new Run("  " + i.Note)) { FontSize = 9, Margin = new Thickness(0), LineHeight = 10 });
        }
        doc.Blocks.Add(new Paragraph(new Run("--------------------------------")) { FontSize = 9, Margin = new Thickness(0) });
        // The discount row is still in the items, so the total below already has it subtracted.
        if (discount > 0)
            doc.Blocks.Add(new Paragraph(new Run($"İSKONTO  {discount:N2} TL")) { FontSize = 11, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Right });
        doc.Blocks.Add(new Paragraph(new Run($"TOPLAM  {items.Sum(x => x.Total):N2} TL")) { FontSize = 17, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Right, Margin = new Thickness(0, 2, 0, 1) });
        if (!string.IsNullOrWhiteSpace(settings.ReceiptFooter))
            doc.Blocks.Add(new Paragraph(new Run(settings.ReceiptFooter)) { FontSize = settings.ReceiptFontSize, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 1, 0, 0) });
        PrintSettingsService.SetCompactPage(doc, widthDip,
            PrintSettingsService.CompactReceiptHeightMm(items.Count, items.Count(x => !string.IsNullOrWhiteSpace(x.Note))));
        return doc;
    }

    /// <summary>
    /// Prints without a dialog on the receipt printer of the print settings, or on the default
    /// printer when none is set or it is not found; a missing printer throws.
    /// </summary>
    public static void PrintReceipt(FlowDocument doc)
    {
        new PrintDialog { PrintQueue = PrintSettingsService.GetPrintQueue(PrintSettingsService.Load().ReceiptPrinter) }.PrintDocument(((IDocumentPaginatorSource)doc).DocumentPaginator, "Adisyon");
    }
}
