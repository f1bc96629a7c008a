/*
 * Prints the bill for the current order. On a client terminal that is set to use the main receipt
 * printer, it posts the order id to a remote bill-print endpoint and stops there. Otherwise it
 * reads the table, the order and the item lines with positive quantity from the local database,
 * and stamps the order's bill-request time. It then builds a narrow FlowDocument receipt and sends
 * the bill either to a named ESC/POS receipt printer or through the standard print dialog. It may
 * then print an order barcode label before calling backToTables. The tableId and orderId fields of
 * this class must already be set.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Http.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using CYVATIX.Data;
using CYVATIX.Models;
using CYVATIX.Services;
using Microsoft.EntityFrameworkCore;

namespace CYVATIX.Views
{
    public partial class SalesView : UserControl
    {
        /// <summary>
        /// Declared async void, so no caller awaits it; only the remote branch awaits anything, and
        /// the local branch runs synchronously on the UI thread.
        /// </summary>
        private async void PrintBillSample()
        {
            var dbSettings = DatabaseSettingsService.Load();
            // The role check ignores case, so "client" and "CLIENT" both qualify; both conditions
            // must hold, otherwise the bill is printed locally.
            if (string.Equals(dbSettings.Role, "Client", StringComparison.OrdinalIgnoreCase) && PrintSettingsService.Load().UseMainReceiptPrinter)
            {
                try
                {
                    // A new client is created per call with a 12-second timeout; a timeout
                    // surfaces as an exception that the catch below reports.
                    using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(12) };
                    using var msg = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, GalrelixRestClient.BillPrintUrl(dbSettings));
                    // The service token and terminal name go in custom headers;
                    // TryAddWithoutValidation skips header format checks.
                    msg.Headers.TryAddWithoutValidation("X-GALRELIX-TOKEN", dbSettings.ServiceToken);
                    msg.Headers.TryAddWithoutValidation("X-GALRELIX-TERMINAL", dbSettings.TerminalName);
                    msg.Content = System.Net.Http.Json.JsonContent.Create(new RestBillPrintRequest(orderId, false));
                    using var res = await http.SendAsync(msg);
                    var result = await res.Content.ReadFromJsonAsync<RestApplyResult>(RestJson.Options);
                    // Both a success status and Ok == true are required; if the body deserializes
                    // to null, the fixed fallback message is shown.
                    if (!res.IsSuccessStatusCode || result?.Ok != true)
                        CyvatixDialog.ShowWarning(result?.Message ?? "ANA KASA yazıcıya ulaşılamadı.", "HESAP YAZ");
                    else
                        backToTables?.Invoke();
                }
                catch (Exception ex)
                {
                    // GetBaseException unwraps nested exceptions so the innermost error message is
                    // shown.
                    CyvatixDialog.ShowWarning("ANA KASA yazdırma bağlantısı: " + ex.GetBaseException().Message, "HESAP YAZ");
                }
                // The remote branch never opens the local database, so BillRequestedAt is not set
                // here.
                return;
            }
            using var db = new AppDbContext();
            var table = db.RestaurantTables.Find(tableId);
            var order = db.RestaurantOrders.Find(orderId);
            // Lines with zero or negative quantity are dropped, and ordering by Id gives a fixed
            // line order.
            var items = db.RestaurantOrderItems
                .Where(x => x.RestaurantOrderId == orderId && x.Quantity > 0)
                .OrderBy(x => x.Id)
                .ToList();
            // Find may return null for the table or order; only an empty item list stops printing.
            if (items.Count == 0)
            {
                CyvatixDialog.ShowWarning("Yazdırılacak ürün yok.", "HESAP YAZDIR");
                return;
            }

            if (order != null)
            {
                // This is saved before any printing, so the timestamp stays set even if the print
                // dialog is later cancelled.
                order.BillRequestedAt = DateTime.Now;
                db.SaveChanges();
            }

            var settings = PrintSettingsService.Load();
            // A width of zero or less falls back to 80 mm, while a setting of 58 is used as is.
            var widthDip = PrintSettingsService.MmToDip(settings.ReceiptWidthMm <= 0 ? 80 : settings.ReceiptWidthMm);
            // The column width is the page width minus the 7 + 7 side padding, kept at least 80,
            // so the text flows in one column.
            var doc = new FlowDocument { PageWidth = widthDip, PagePadding = new Thickness(7, 5, 7, 5),
                ColumnWidth = Math.Max(80, widthDip - 14),
                FontFamily = new FontFamily("Consolas"), FontSize = 11 };
            doc.Blocks.Add(new Paragraph(new Run(string.IsNullOrWhiteSpace(settings.ReceiptHeader) ? "GALRELIX RESTORAN" : settings.ReceiptHeader))
            {
                FontSize = 15, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 0, 0, 2)
            });
            // A null OpenedByUserName prints as empty text between the table label and the order
            // number.
            doc.Blocks.Add(new Paragraph(new Run($"{TableRegionPrintLabel.ForTable(table, "MASA")} • {order?.OpenedByUserName}   #{orderId}\n{DateTime.Now:dd.MM.yyyy HH:mm}"))
            {
                FontSize = 10, FontWeight = FontWeights.SemiBold, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 0, 0, 3)
            });
            if (!string.IsNullOrWhiteSpace(settings.ReceiptSubHeader))
                doc.Blocks.Add(new Paragraph(new Run(settings.ReceiptSubHeader)) { TextAlignment = TextAlignment.Center, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 2) });
            doc.Blocks.Add(new Paragraph(new Run("--------------------------------")) { FontSize = 9, Margin = new Thickness(0) });
            foreach (var i in items)
            {
                // The format "0.##" drops trailing zeros, so 2 prints as "2x " and 0.333 prints
                // with two decimals.
                var qtyPrefix = i.Quantity.ToString("0.##") + "x ";
                var line = qtyPrefix + i.ProductName + "   " + i.Total.ToString("N2");
                doc.Blocks.Add(new Paragraph(new Run(line)) { FontSize = 13, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 1), LineHeight = 14 });
                if (!string.IsNullOrWhiteSpace(i.Note))
                    doc.Blocks.Add(new Paragraph(new Run("  " + i.Note)) { FontSize = 9, Margin = new Thickness(0), LineHeight = 10 });
            }
            doc.Blocks.Add(new Paragraph(new Run("--------------------------------")) { FontSize = 9, Margin = new Thickness(0) });
            var total = items.Sum(i => i.Total);
            // ToList loads the records before Sum, so the amounts are added in memory; with no
            // records the sum is 0 and the block is skipped.
            var complimentaryTotal = db.RestaurantComplimentaryRecords
                .Where(x => x.RestaurantOrderId == orderId).ToList()
                .Sum(x => x.Amount);
            if (complimentaryTotal > 0)
            {
                doc.Blocks.Add(new Paragraph(new Run("TOPLAM İKRAM  " + complimentaryTotal.ToString("N2") + " TL"))
                { FontSize = 11, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Right });
                // A total at or below 0.009 counts as zero, so a sub-cent remainder still shows as
                // fully complimentary.
                if (total <= 0.009m)
                    doc.Blocks.Add(new Paragraph(new Run("TÜMÜ İKRAM — ÖDENECEK: 0,00 TL"))
                    { FontSize = 11, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Right });
            }
            doc.Blocks.Add(new Paragraph(new Run("TOPLAM  " + total.ToString("N2") + " TL"))
            {
                FontWeight = FontWeights.Bold,
                FontSize = 17,
                TextAlignment = TextAlignment.Right,
                Margin = new Thickness(0, 2, 0, 1)
            });
            // An empty array means no exchange-rate block is added.
            var rates = ExchangeRateService.FormatForReceipt(total, settings);
            if (rates.Length > 0)
                doc.Blocks.Add(new Paragraph(new Run("GÜNCEL KUR KARŞILIĞI\n" + string.Join("\n", rates)))
                { FontSize = 10, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 2, 0, 2) });
            if (!string.IsNullOrWhiteSpace(settings.ReceiptFooter))
                doc.Blocks.Add(new Paragraph(new Run(settings.ReceiptFooter)) { FontSize = settings.ReceiptFontSize, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 1, 0, 0) });
            // The brand footer is one point smaller than the footer but never below 8: a size of
            // 10 gives 9, and 8 stays 8.
            if (!string.IsNullOrWhiteSpace(settings.ReceiptBrandFooter))
                doc.Blocks.Add(new Paragraph(new Run(settings.ReceiptBrandFooter)) { FontSize = Math.Max(8, settings.ReceiptFontSize - 1), TextAlignment = TextAlignment.Center, Margin = new Thickness(0) });
            // The page height is estimated from the item count and the number of noted items, so
            // the page fits the content.
            PrintSettingsService.SetCompactPage(doc, widthDip,
                PrintSettingsService.CompactReceiptHeightMm(items.Count,
                    items.Count(x => !string.IsNullOrWhiteSpace(x.Note))));
            // With a named printer the FlowDocument goes unused; the ESC/POS service gets only the
            // table label, user, order id, lines and both totals.
            if (!string.IsNullOrWhiteSpace(settings.ReceiptPrinter))
            {
                EscPosThermalPrinterService.PrintReceipt(
                    settings.ReceiptPrinter, TableRegionPrintLabel.ForTable(table, "MASA"),
                    order?.OpenedByUserName ?? "", orderId,
                    items.Select(i => new EscPosSaleLine(
                        i.Quantity, i.ProductName, i.Note, i.Total)),
                    items.Sum(i => i.Total), complimentaryTotal);
            }
            else
            {
                var dialog = new PrintDialog();
                // Cancelling returns early, skipping the barcode label and backToTables.
                if (dialog.ShowDialog() != true) return;
                dialog.PrintDocument(((IDocumentPaginatorSource)doc).DocumentPaginator, "Adisyon " + orderId);
            }
            // The label is tried only after the bill has printed; a failure only shows a warning
            // and does not block the return to tables.
            if (settings.BarcodePrintWithBill && !BarcodeOrderLabelService.TryPrintForOrder(db, orderId, settings, out var barcodeErr))
                CyvatixDialog.ShowWarning("Hesap fişi yazıldı ancak barkod etiketi yazdırılamadı: " + barcodeErr, "BARKOD ETİKETİ");

            backToTables?.Invoke();
        }
    }
}
