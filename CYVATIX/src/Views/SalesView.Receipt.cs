/*
 * Prints the sales receipt for one restaurant order and, when settings call for it, its barcode
 * label. PrintReceipt reads the order and its lines from the database, builds a narrow
 * FlowDocument sized from the saved print settings, then picks one output path: a client terminal
 * hands the job to the main register over HTTP, a configured thermal printer gets ESC/POS output
 * built from the order data, or a Windows print dialog prints the FlowDocument. Label printing
 * runs afterwards, only on the local path. Every failure ends as a warning dialog, never as an
 * exception to the caller.
 */
using CYVATIX.Data;
using CYVATIX.Models;
using CYVATIX.Services;
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;

namespace CYVATIX.Views
{
    public partial class SalesView : UserControl
    {
        /// <summary>
        /// forceNamedLabel asks for a barcode label when the order has a customer name, even if
        /// label printing is off in settings; on a client terminal it is passed on to the main
        /// register instead.
        /// </summary>
        private void PrintReceipt(int targetOrderId, bool showDialog, bool forceNamedLabel = false)
        {
            try
            {
                using var db = new AppDbContext();
                // Find may return null; the lines are still loaded by id, and later uses of the
                // order fall back to empty text or a null table.
                var order = db.RestaurantOrders.Find(targetOrderId);
                // Only lines with a positive quantity are printed, in insertion order; with none
                // left nothing is printed and no warning is shown.
                var items = db.RestaurantOrderItems.Where(x => x.RestaurantOrderId == targetOrderId && x.Quantity > 0).OrderBy(x => x.Id).ToList();
                if (items.Count == 0) return;

                var s = PrintSettingsService.Load();
                // A width of zero or less in settings falls back to 80 mm. The 14 DIP subtracted
                // from the column width matches the 7 DIP left and right padding, and the column
                // is never narrower than 80 DIP.
                double w = PrintSettingsService.MmToDip(s.ReceiptWidthMm <= 0 ? 80 : s.ReceiptWidthMm);
                var doc = new System.Windows.Documents.FlowDocument
                {
                    PageWidth = w,
                    PagePadding = new Thickness(7, 5, 7, 5),
                    ColumnWidth = Math.Max(80, w - 14),
                    FontFamily = new FontFamily("Consolas"),
                    FontSize = 11
                };
                doc.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(string.IsNullOrWhiteSpace(s.ReceiptHeader) ? "GALRELIX RESTORAN" : s.ReceiptHeader)) { FontSize = 15, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 0, 0, 2) });
                if (!string.IsNullOrWhiteSpace(s.ReceiptSubHeader)) doc.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(s.ReceiptSubHeader)) { FontSize = s.ReceiptFontSize, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 0, 0, 2) });
                doc.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run($"#{targetOrderId} • {DateTime.Now:dd.MM.yyyy HH:mm}")) { FontSize = 9, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 0, 0, 2) });

                foreach (var item in items)
                {
                    doc.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run($"{item.Quantity:0.##}x {item.ProductName}   {item.Total:N2}")) { FontSize = 13, FontWeight = FontWeights.Bold, Margin = new Thickness(0), LineHeight = 14 });
                }

                // Line totals are summed here, so complimentary amounts are stored and added up
                // separately below.
                decimal total = items.Sum(x => x.Total);
                decimal complimentTotal = db.RestaurantComplimentaryRecords
                    .Where(x => x.RestaurantOrderId == targetOrderId)
                    .ToList()
                    .Sum(x => x.Amount);
                if (complimentTotal > 0)
                {
                    doc.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run($"TOPLAM İKRAM  {complimentTotal:N2} TL")) { FontSize = 11, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center });
                    // A total of at most 0.009 counts as zero, so an order whose lines are all
                    // complimentary gets the extra zero-payable line.
                    if (total <= 0.009m)
                    {
                        doc.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run("TÜMÜ İKRAM — ÖDENECEK: 0,00 TL")) { FontSize = 11, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center });
                    }
                }
                doc.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run($"TOPLAM  {total:N2} TL")) { FontSize = 17, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 2, 0, 1) });
                var fxLines = ExchangeRateService.FormatForReceipt(total, s);
                if (fxLines.Length > 0)
                    doc.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run("GÜNCEL KUR KARŞILIĞI\n" + string.Join("\n", fxLines))) { FontSize = 10, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 2, 0, 2) });
                if (!string.IsNullOrWhiteSpace(s.ReceiptFooter)) doc.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(s.ReceiptFooter)) { FontSize = s.ReceiptFontSize, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center, Margin = new Thickness(0) });
                if (!string.IsNullOrWhiteSpace(s.ReceiptBrandFooter)) doc.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(s.ReceiptBrandFooter)) { FontSize = Math.Max(8, s.ReceiptFontSize - 1), TextAlignment = TextAlignment.Center, Margin = new Thickness(0) });
                // The page height is computed from the number of lines and the number of lines
                // with notes, keeping the printout close to its content.
                PrintSettingsService.SetCompactPage(doc, w, PrintSettingsService.CompactReceiptHeightMm(items.Count, items.Count(x => !string.IsNullOrWhiteSpace(x.Note))));

                var settings = DatabaseSettingsService.Load();
                // The FlowDocument built above is printed only by the dialog branch; the HTTP and
                // ESC/POS branches send order data instead.
                if (string.Equals(settings.Role, "Client", StringComparison.OrdinalIgnoreCase)
                    && s.UseMainReceiptPrinter)
                {
                    // The request runs synchronously with a 12 second timeout. A non-success
                    // status, or a reply whose Ok is not true, throws and is reported by the catch
                    // below, using the server message when there is one.
                    using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
                    using var req = new HttpRequestMessage(HttpMethod.Post, GalrelixRestClient.BillPrintUrl(settings));
                    req.Headers.TryAddWithoutValidation("X-GALRELIX-TOKEN", settings.ServiceToken);
                    req.Headers.TryAddWithoutValidation("X-GALRELIX-TERMINAL", settings.TerminalName);
                    req.Content = System.Net.Http.Json.JsonContent.Create(new RestBillPrintRequest(targetOrderId, forceNamedLabel));
                    using var resp = http.SendAsync(req).GetAwaiter().GetResult();
                    var result = resp.Content.ReadFromJsonAsync<RestApplyResult>(RestJson.Options).GetAwaiter().GetResult();
                    if (!resp.IsSuccessStatusCode || result?.Ok != true)
                        throw new InvalidOperationException(result?.Message ?? "ANA KASA yazıcıya ulaşılamadı.");
                    // The main register may print the receipt but fail the label; that case comes
                    // back as a successful reply whose message is shown as a separate warning.
                    if (result.Message?.Contains("barkod etiketi yazdırılamadı", StringComparison.OrdinalIgnoreCase) == true)
                        CyvatixDialog.ShowWarning(result.Message, "BARKOD ETİKETİ");
                }
                else if (!string.IsNullOrWhiteSpace(s.ReceiptPrinter))
                {
                    // The table is only looked up when the order exists; a null table still goes
                    // to the label helper.
                    var sourceTable = order == null ? null : db.RestaurantTables.Find(order.RestaurantTableId);
                    EscPosThermalPrinterService.PrintReceipt(
                        s.ReceiptPrinter!,
                        TableRegionPrintLabel.ForTable(sourceTable, "SATIS"),
                        order?.OpenedByUserName ?? "",
                        targetOrderId,
                        items.Select(x => new EscPosSaleLine(x.Quantity, x.ProductName, x.Note, x.Total)),
                        items.Sum(x => x.Total),
                        complimentTotal);
                }
                else if (showDialog)
                {
                    var dialog = new PrintDialog();
                    if (dialog.ShowDialog() == true) dialog.PrintDocument(((IDocumentPaginatorSource)doc).DocumentPaginator, "Satış Fişi");
                }
                else
                {
                    // Reached only when no printer is configured and showDialog is false.
                    CyvatixDialog.ShowWarning("Ödeme kaydedildi ancak fiş yazdırılamadı. Yönetim > Yazıcı Ayarları bölümünden fiş yazıcısını seçin.", "FİŞ YAZICISI");
                }

                // This is the negation of the delegation condition above, so labels are printed
                // here only when the main register did not already handle them.
                if (!string.Equals(settings.Role, "Client", StringComparison.OrdinalIgnoreCase) || !s.UseMainReceiptPrinter)
                {
                    var customerForLabel = order?.CustomerName ?? "";
                    if ((forceNamedLabel && !string.IsNullOrWhiteSpace(customerForLabel)) || s.BarcodePrintWithBill)
                    {
                        // Setting this on the loaded settings object before the call makes the
                        // label service print even when the setting was off and the label came
                        // from forceNamedLabel.
                        s.BarcodePrintWithBill = true;
                        if (!BarcodeOrderLabelService.TryPrintForOrder(db, targetOrderId, s, out var barcodeError))
                            CyvatixDialog.ShowWarning($"Barkod etiketi yazdırılamadı: {barcodeError}", "BARKOD ETİKETİ");
                    }
                }
            }
            catch (Exception ex)
            {
                // Every error, including a failed HTTP reply, ends here as a warning, so the
                // caller continues as if printing had been attempted.
                CyvatixDialog.ShowWarning($"Fiş yazdırılamadı: {ex.Message}", "YAZICI HATASI");
            }
        }
    }
}
