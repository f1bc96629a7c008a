using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using CYVATIX.Data;
using Microsoft.EntityFrameworkCore;

namespace CYVATIX.Services;

/// <summary>
/// Prints the barcode label that goes with a bill: customer name, products, total and the order
/// number, on the barcode printer at the label size of the print settings; placed as the label
/// designer laid them out when its layout is enabled, else as one centred text.
/// </summary>
public static class BarcodeOrderLabelService
{
    public static bool TryPrintForOrder(AppDbContext db, int orderId, PrintSettings settings, out string error)
    {
        error = "";
        try
        {
            var order = db.RestaurantOrders.AsNoTracking().FirstOrDefault(x => x.Id == orderId);
            if (order == null) { error = "Adisyon bulunamadı."; return false; }
            var items = db.RestaurantOrderItems.AsNoTracking().Where(x => x.RestaurantOrderId == orderId && x.Quantity > 0).OrderBy(x => x.Id).ToList();
            var product = string.Join(", ", items.Select(x => x.ProductName));
            var price = items.Sum(x => x.Total).ToString("N2", new CultureInfo("tr-TR")) + " TL";
            var parts = new List<string> { order.CustomerName ?? "" };
            if (settings.BarcodeShowProductName) parts.Add(product);
            if (settings.BarcodeShowPrice) parts.Add(price);
            if (settings.BarcodeShowNumber) parts.Add(order.Id.ToString());
            string text = string.Join("\n", parts.Where(x => !string.IsNullOrWhiteSpace(x)));

            // WPF pages are built on the UI thread; the REST service calls in from a Kestrel thread.
            void Print()
            {
                var queue = PrintSettingsService.GetPrintQueue(settings.BarcodePrinter);
                var w = PrintSettingsService.MmToDip(settings.BarcodeWidthMm); var h = PrintSettingsService.MmToDip(settings.BarcodeHeightMm);
                FixedPage page;
                if (settings.BarcodeCustomLayoutEnabled) page = BarcodeLabelLayoutRenderer.CreatePage(settings, order.CustomerName ?? "", product, price, order.Id.ToString());
                else
                {
                    page = new FixedPage { Width = w, Height = h, Background = Brushes.White };
                    var label = new TextBlock { Text = text, Width = Math.Max(10, w - 12), Height = Math.Max(10, h - 12), FontSize = 13, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap };
                    FixedPage.SetLeft(label, 6); FixedPage.SetTop(label, 6); page.Children.Add(label);
                }
                var ticket = queue.DefaultPrintTicket.Clone();
                ticket.PageMediaSize = new System.Printing.PageMediaSize(w, h);
                ticket.PageOrientation = System.Printing.PageOrientation.Portrait;
                System.Printing.PrintQueue.CreateXpsDocumentWriter(queue).Write(page, ticket);
            }
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher != null && !dispatcher.CheckAccess()) dispatcher.Invoke(Print); else Print();
            return true;
        }
        catch (Exception ex)
        {
            error = ex.GetBaseException().Message;
            return false;
        }
    }
}
