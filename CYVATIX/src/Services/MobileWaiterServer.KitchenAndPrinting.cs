/*
 * Serves the mobile waiter's requests for order notes, kitchen dispatch, receipt template choices,
 * receipt data and bill printing. Each handler deserializes a JSON body, authorizes its token and
 * checks the "sales" permission before doing any work, then returns a status, content type and
 * body tuple built by JsonOk or JsonError. The handlers that change data open their own
 * AppDbContext, find the table's open order, save, and raise OrderReceived so listeners can
 * refresh. Receipt templates are chosen by index: -1 is the main settings template and 0 upward
 * selects an entry of ReceiptTemplates.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using CYVATIX.Data;
using CYVATIX.Models;
using System.Printing;
using System.Text.Json;

namespace CYVATIX.Services;

public sealed partial class MobileWaiterServer : IDisposable
{
    private (int statusCode, string contentType, string body) SaveOrderNote(string body)
    {
        var req = JsonSerializer.Deserialize<OrderNoteRequest>(body, JsonOpts);
        var (session, error) = Authorize(req?.Token);
        if (error.HasValue) return error.Value;
        if (!Has(session!, "sales")) return JsonError(403, "Adisyon notu değiştirme yetkiniz yok.");
        if (req is null || req.TableId <= 0) return JsonError(400, "Masa seçilmedi.");

        using var db = new AppDbContext();
        var order = db.RestaurantOrders.FirstOrDefault(x => x.RestaurantTableId == req.TableId && x.IsOpen);
        if (order is null) return JsonError(404, "Açık adisyon bulunamadı.");
        // A missing note is stored as an empty string, and surrounding whitespace is trimmed.
        order.Note = (req.OrderNote ?? "").Trim();
        db.SaveChanges();
        OrderReceived?.Invoke();
        return JsonOk(new { ok = true, message = "Adisyon notu kaydedildi." });
    }

    private (int statusCode, string contentType, string body) SendKitchen(string body)
    {
        var req = JsonSerializer.Deserialize<TableRequest>(body, JsonOpts);
        var (session, error) = Authorize(req?.Token);
        if (error.HasValue) return error.Value;
        if (!Has(session!, "sales")) return JsonError(403, "Mutfağa gönderme yetkiniz yok.");
        if (req is null) return JsonError(400, "Geçersiz istek.");

        using var db = new AppDbContext();
        var order = db.RestaurantOrders.FirstOrDefault(x => x.RestaurantTableId == req.TableId && x.IsOpen);
        // The table may be null; TableRegionPrintLabel.ForTable receives it with "MASA" as the
        // fallback label.
        var table = db.RestaurantTables.Find(req.TableId);
        if (order is null) return JsonError(404, "Açık adisyon bulunamadı.");
        // Only lines with unsent quantity are picked; for example, Quantity 3 with
        // SentToKitchenQuantity 1 is included, while 2 with 2 is not.
        var items = db.RestaurantOrderItems
            .Where(x => x.RestaurantOrderId == order.Id && x.Quantity > x.SentToKitchenQuantity)
            .OrderBy(x => x.Id)
            .ToList();
        // Returns 409 when every line has already gone to the kitchen, so nothing is printed
        // twice.
        if (items.Count == 0) return JsonError(409, "Mutfağa gönderilecek yeni ürün yok.");
        var settings = PrintSettingsService.Load();
        // Printing runs before any state change, so if it throws, SaveChanges is never reached and
        // the lines stay unsent.
        ProductPrinterRoutingService.PrintKitchenRouted(db, settings, TableRegionPrintLabel.ForTable(table, "MASA"),
            session!.DisplayName, order.Id, items, order.Note);
        // Marks the full current quantity as sent, so the next call picks up only quantities added
        // after this one.
        foreach (var item in items) item.SentToKitchenQuantity = item.Quantity;
        order.KitchenSentAt = DateTime.Now;
        // The order has just been sent, so any scheduled kitchen time is cleared.
        order.ScheduledKitchenAt = null;
        order.LastWaiterName = session!.DisplayName;
        db.SaveChanges();
        OrderReceived?.Invoke();
        return JsonOk(new { ok = true, message = "Sipariş mutfağa gönderildi." });
    }

    private (int statusCode, string contentType, string body) PcReceiptOptions(string body)
    {
        var req = JsonSerializer.Deserialize<TokenRequest>(body, JsonOpts);
        var (session, error) = Authorize(req?.Token);
        if (error.HasValue) return error.Value;
        if (!Has(session!, "sales")) return JsonError(403, "Fiş ayarlarını görme yetkiniz yok.");

        var settings = PrintSettingsService.Load();
        // Index -1 stands for the main receipt settings and its ReceiptPrinter; the indexes match
        // the TemplateIndex that PcPrintData and PrintBill later check.
        var templates = new List<object>
        {
            new { index = -1, name = "ANA FİŞ ŞABLONU", printerName = settings.ReceiptPrinter }
        };
        // A null ReceiptTemplates list yields only the main entry.
        for (var i = 0; i < (settings.ReceiptTemplates?.Count ?? 0); i++)
        {
            var tpl = settings.ReceiptTemplates![i];
            templates.Add(new { index = i, name = tpl.Name, printerName = tpl.PrinterName });
        }
        return JsonOk(new { ok = true, templates, printers = PrintSettingsService.GetPrinterNames() });
    }

    private static (string printerName, NamedPrinterTemplate? template, string error) ResolveReceiptSelection(
        TableRequest req, PrintSettings settings)
    {
        // Rejects indexes outside -1 to Count-1; with two templates, -1, 0 and 1 pass, while -2
        // and 2 fail, for example when templates were removed after the client loaded them.
        if (req.TemplateIndex < -1 || req.TemplateIndex >= (settings.ReceiptTemplates?.Count ?? 0))
            return ("", null, "Fiş şablonu değişmiş. Ek Kasada seçimlerinizi yenileyin.");

        var template = req.TemplateIndex >= 0
            ? settings.ReceiptTemplates![req.TemplateIndex]
            : null;
        // The printer comes from the request first, then from the template, then from the main
        // ReceiptPrinter.
        var printerName = !string.IsNullOrWhiteSpace(req.PrinterName)
            ? req.PrinterName.Trim()
            : (template?.PrinterName ?? settings.ReceiptPrinter);
        if (string.IsNullOrWhiteSpace(printerName))
            return ("", null, "Seçilen şablon için yazıcı belirtilmemiş.");

        var installed = PrintSettingsService.GetPrinterNames();
        // Compares names without regard to case against the printers installed on this machine.
        if (!installed.Contains(printerName, StringComparer.OrdinalIgnoreCase))
            return ("", null, "Seçilen Windows yazıcısı ana kasada kurulu değil. Ek Kasa ayarlarından yazıcı seçin.");

        // An empty error string means success; PrintBill tests for "".
        return (printerName, template, "");
    }

    private (int statusCode, string contentType, string body) PcPrintData(string body)
    {
        var req = JsonSerializer.Deserialize<TableRequest>(body, JsonOpts);
        var (session, error) = Authorize(req?.Token);
        if (error.HasValue) return error.Value;
        if (!Has(session!, "sales")) return JsonError(403, "Hesap yazdırma yetkiniz yok.");
        if (req is null || req.TableId <= 0) return JsonError(400, "Masa seçilmedi.");

        using var db = new AppDbContext();
        var table = db.RestaurantTables.Find(req.TableId);
        // Besides the open order, closed package-sale orders also qualify; open orders sort first,
        // then the highest Id wins.
        var order = db.RestaurantOrders.Where(x => x.RestaurantTableId == req.TableId
            && (x.IsOpen || x.OrderChannel == "Paket Satış"))
            .OrderByDescending(x => x.IsOpen).ThenByDescending(x => x.Id).FirstOrDefault();
        if (order is null) return JsonError(404, "Adisyon bulunamadı.");
        // Package-sale orders also need the "package" permission.
        if (order.OrderChannel == "Paket Satış" && !Has(session!, "package"))
            return JsonError(403, "Paket Servis yetkiniz yok.");

        var items = db.RestaurantOrderItems
            .Where(x => x.RestaurantOrderId == order.Id && x.Quantity > 0)
            .OrderBy(x => x.Id)
            .Select(x => new { x.ProductName, x.Quantity, x.Total, x.Note })
            .ToList();
        // Only lines with a positive quantity are listed, and with none the request fails with
        // 409.
        if (items.Count == 0) return JsonError(409, "Yazdırılacak ürün yok.");

        var sett = PrintSettingsService.Load();
        // Same index range rule as ResolveReceiptSelection, but printer checks are skipped because
        // this handler only returns data for the client to print.
        if (req.TemplateIndex < -1 || req.TemplateIndex >= (sett.ReceiptTemplates?.Count ?? 0))
            return JsonError(409, "Fiş şablonu değişti; Ek Kasa ayarlarını yenileyin.");
        var template = req.TemplateIndex >= 0
            ? sett.ReceiptTemplates![req.TemplateIndex]
            : null;

        // Each template field falls back on its own to the main setting when the template or that
        // field is null.
        return JsonOk(new {
            ok = true,
            receiptHeader = template?.Header ?? sett.ReceiptHeader,
            receiptSubHeader = template?.SubHeader ?? sett.ReceiptSubHeader,
            receiptFooter = template?.Footer ?? sett.ReceiptFooter,
            receiptBrandFooter = template?.BrandFooter ?? sett.ReceiptBrandFooter,
            receiptWidthMm = template?.WidthMm ?? sett.ReceiptWidthMm,
            tableName = TableRegionPrintLabel.ForTable(table, "MASA"),
            orderId = order.Id,
            waiterName = session!.DisplayName,
            createdText = DateTime.Now.ToString("dd.MM.yyyy HH:mm"),
            customerName = order.CustomerName,
            customerPhone = order.CustomerPhone,
            customerAddress = order.CustomerAddress,
            courierName = order.CourierName,
            items,
            total = items.Sum(x => x.Total)
        });
    }

    private (int statusCode, string contentType, string body) PrintBill(string body)
    {
        var req = JsonSerializer.Deserialize<TableRequest>(body, JsonOpts);
        var (session, error) = Authorize(req?.Token);
        if (error.HasValue) return error.Value;
        if (!Has(session!, "sales")) return JsonError(403, "Hesap yazdırma yetkiniz yok.");
        if (req is null || req.TableId <= 0) return JsonError(400, "Masa seçilmedi.");

        using var db = new AppDbContext();
        var table = db.RestaurantTables.Find(req.TableId);
        var order = db.RestaurantOrders.FirstOrDefault(x => x.RestaurantTableId == req.TableId && x.IsOpen);
        if (order is null) return JsonError(404, "Açık adisyon bulunamadı.");
        var items = db.RestaurantOrderItems
            .Where(x => x.RestaurantOrderId == order.Id && x.Quantity > 0)
            .OrderBy(x => x.Id)
            .ToList();
        if (items.Count == 0) return JsonError(409, "Yazdırılacak ürün yok.");

        var settings = PrintSettingsService.Load();
        // Without a selected route, the main ReceiptPrinter must be set; otherwise the request is
        // rejected before printing.
        if (!req.UseSelectedPrintRoute && string.IsNullOrWhiteSpace(settings.ReceiptPrinter))
            return JsonError(409, "Ana kasada hesap/fiş yazıcısı seçilmemiş. Yönetim > Genel Ayarlar bölümünden seçin.");

        // On the default route, the tuple stays at its default and is never read.
        var route = req.UseSelectedPrintRoute
            ? ResolveReceiptSelection(req, settings)
            : default;
        if (req.UseSelectedPrintRoute && route.error != "")
            return JsonError(409, route.error);

        try
        {
            var total = items.Sum(x => x.Total);
            var receiptItems = items
                .Select(x => new EscPosSaleLine(x.Quantity, x.ProductName, x.Note, x.Total))
                .ToArray();
            // Complimentary amounts recorded for this order are summed and passed to the printer
            // next to the item total.
            var complimentaryTotal = db.RestaurantComplimentaryRecords
                .Where(x => x.RestaurantOrderId == order.Id)
                .ToList()
                .Sum(x => x.Amount);
            // The selected route prints to the resolved printer and template; the other route uses
            // the main ReceiptPrinter.
            if (req.UseSelectedPrintRoute)
            {
                EscPosThermalPrinterService.PrintReceiptSelected(
                    route.printerName, route.template, TableRegionPrintLabel.ForTable(table, "MASA"), session!.DisplayName, order.Id, receiptItems, total, complimentaryTotal);
            }
            else
            {
                EscPosThermalPrinterService.PrintReceipt(
                    settings.ReceiptPrinter, TableRegionPrintLabel.ForTable(table, "MASA"), session!.DisplayName, order.Id, receiptItems, total, complimentaryTotal);
            }
            // BillRequestedAt and LastWaiterName are saved only after printing succeeds; any
            // exception skips them and returns 500 with the exception message.
            order.BillRequestedAt = DateTime.Now;
            order.LastWaiterName = session!.DisplayName;
            db.SaveChanges();
            OrderReceived?.Invoke();
            // The message names the table, or "Masa" when the table was not found.
            return JsonOk(new { ok = true, message = $"{table?.Name ?? "Masa"} hesabı yazdırıldı." });
        }
        catch (Exception ex)
        {
            return JsonError(500, "Hesap yazdırılamadı: " + ex.Message);
        }
    }

    /// <summary>
    /// Marks the bill as requested without printing anything; unlike PrintBill, it does not set
    /// LastWaiterName.
    /// </summary>
    private (int statusCode, string contentType, string body) BillRequest(string body)
    {
        var req = JsonSerializer.Deserialize<TableRequest>(body, JsonOpts);
        var (session, error) = Authorize(req?.Token);
        if (error.HasValue) return error.Value;
        if (!Has(session!, "sales")) return JsonError(403, "Hesap işlemi yetkiniz yok.");

        using var db = new AppDbContext();
        var order = db.RestaurantOrders.FirstOrDefault(x => x.RestaurantTableId == req!.TableId && x.IsOpen);
        if (order is null) return JsonError(404, "Açık adisyon bulunamadı.");
        order.BillRequestedAt = DateTime.Now;
        db.SaveChanges();
        OrderReceived?.Invoke();
        return JsonOk(new { ok = true, message = "Hesap istendi olarak işaretlendi." });
    }
}
