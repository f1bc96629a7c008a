/*
 * Handles the payment and weighing-ticket requests of the waiter server. Each handler parses a
 * JSON body, checks the session token and a permission through Authorize and Has, and answers with
 * the tuple built by JsonOk or JsonError. Pay records payments against a table's open order. When
 * nothing remains, it turns that order into a Sale with items, payments and cash income, consumes
 * recipe stock, closes the order, and may print a receipt. PcWeighingSave moves an unpaid
 * quick-sale order into a stored weighing ticket, and PcWeighingPrintMain prints a stored ticket
 * again. OrderReceived is raised after order changes so listeners can refresh.
 */
using CYVATIX.Data;
using CYVATIX.Models;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using System.Net.Sockets;
using System.Collections.Concurrent;
using System.Text.Json;

namespace CYVATIX.Services;

public sealed partial class MobileWaiterServer : IDisposable
{
    /// <summary>
    /// Takes one payment, which can be partial, for the open order of req.TableId, and closes the
    /// order into a sale once the running total is covered.
    /// </summary>
    private (int,string,string) Pay(string body)
    {
        PaymentRequest? req = JsonSerializer.Deserialize<PaymentRequest>(body, JsonOpts);
        // Authorization runs before the null check on req, so a body that fails to parse reaches
        // Authorize with a null token and gets its denial.
        var (session, denied) = Authorize(req?.Token);
        if (denied.HasValue) return denied.Value;
        if (!Has(session!, "payment")) return JsonError(403, "Ödeme alma yetkiniz yok.");
        if (req == null || req.TableId <= 0) return JsonError(400, "Geçersiz ödeme isteği.");
        if (req.PaymentType != "Nakit" && req.PaymentType != "Kredi Kartı" && req.PaymentType != "Yemek Çeki") return JsonError(400, "Geçersiz ödeme türü.");
        var ptype = req.PaymentType;
        using var db = new AppDbContext();
        var order = db.RestaurantOrders.FirstOrDefault(x => x.RestaurantTableId == req.TableId && x.IsOpen);
        if (order == null) return JsonError(404, "Açık adisyon bulunamadı.");
        if (order.OrderChannel == "Paket Satış" && !Has(session!, "package")) return JsonError(403, "Paket Servis yetkiniz yok.");
        // Only lines with a positive quantity count toward the total and later become sale items.
        var lines = db.RestaurantOrderItems.Where(x => x.RestaurantOrderId == order.Id && x.Quantity > 0).ToList();
        if (lines.Count == 0) return JsonError(409, "Adisyonda ürün yok.");
        var total = lines.Sum(x => x.Total);
        // The stored amounts are pulled into memory and summed there.
        var paid = db.RestaurantOrderPayments.Where(x => x.RestaurantOrderId == order.Id).Select(x => x.Amount).AsEnumerable().Sum();
        var remain = Math.Max(0m, total - paid);
        // An Amount of zero or less means the whole remainder. With total 100 and paid 40, remain
        // is 60 and the payment becomes 60.
        var amount = req.Amount <= 0 ? remain : req.Amount;
        // A 0.01 tolerance lets rounding pass. With remain 60, an amount of 60.005 is accepted and
        // 70 is rejected.
        if (amount <= 0 || amount - remain > 0.01m) return JsonError(400, "Tahsilat tutarı kalan tutardan büyük olamaz.");
        db.RestaurantOrderPayments.Add(new RestaurantOrderPayment { RestaurantOrderId = order.Id, PaymentDate = DateTime.Now, PaymentType = ptype, Amount = amount });
        db.SaveChanges();
        var paidAfter = paid + amount;
        var remainAfter = Math.Max(0m, total - paidAfter);
        // The order closes when at most 0.009 is left. Otherwise execution falls through to the
        // partial-payment reply at the end.
        if (remainAfter <= 0.009m)
        {
            var payments = db.RestaurantOrderPayments.Where(x => x.RestaurantOrderId == order.Id).OrderBy(x => x.PaymentDate).ToList();
            var now = DateTime.Now;
            // If the collected payments use more than one distinct type, the sale is recorded as
            // "Parçalı Ödeme"; otherwise it takes the type of this payment.
            var sale = new Sale { SaleDate = now, PaymentType = payments.Select(x => x.PaymentType).Distinct().Count() > 1 ? "Parçalı Ödeme" : ptype, TotalAmount = total, RestaurantOrderId = order.Id, UserName = session!.DisplayName, IsPaid = true, PaidAt = now };
            db.Sales.Add(sale);
            // Saving here assigns sale.Id, which the SaleItem and SalePayment rows below refer to.
            db.SaveChanges();
            foreach (var line in lines)
            {
                var product = db.Products.Find(line.ProductId);
                if (product != null) RecipeStockService.ConsumeForSale(db, product, line.Quantity, now);
                // A product that no longer exists still yields a sale item, with an empty barcode,
                // and no recipe stock is consumed for it.
                db.SaleItems.Add(new SaleItem { SaleId = sale.Id, ProductId = line.ProductId, ProductName = line.ProductName, Barcode = product?.Barcode ?? "", Price = line.Price, Quantity = line.Quantity, Total = line.Total, PurchaseCostAtSale = SaleCostSnapshotService.Capture(db, product) });
            }
            foreach (var payment in payments)
            {
                db.SalePayments.Add(new SalePayment { SaleId = sale.Id, PaymentDate = payment.PaymentDate, PaymentType = payment.PaymentType, Amount = payment.Amount });
                // Each interim payment is copied to the sale and also booked as a separate "Gelir"
                // cash entry dated at its original payment time.
                db.CashTransactions.Add(new CashTransaction { Type = "Gelir", Amount = payment.Amount, Description = $"Restoran Adisyon #{order.Id} - {payment.PaymentType}", Date = payment.PaymentDate });
            }
            // The interim order payments are removed once they have been copied, so only the sale
            // keeps the payment history.
            db.RestaurantOrderPayments.RemoveRange(payments);
            order.TotalAmount = total;
            order.IsOpen = false;
            order.ClosedAt = now;
            db.SaveChanges();
            // Fiş tamamlandı: içine gömülü tartım fişini de aktif listeden düş (yeniden açılamasın).
            const string weighingTicketTag = "[TARTIM:";
            // Only the last tag in the note is used. The 14 characters right after it are taken as
            // the ticket code. With the tag at index 5, the note must be at least 5 + 8 + 14 = 27
            // characters long.
            var tagIndex = (order.Note ?? "").LastIndexOf(weighingTicketTag, StringComparison.Ordinal);
            if (tagIndex >= 0 && (order.Note ?? "").Length >= tagIndex + weighingTicketTag.Length + 14)
            {
                var tcode = order.Note!.Substring(tagIndex + weighingTicketTag.Length, 14);
                try
                {
                    // The update only touches a ticket still in status 1 that was claimed by this
                    // order, for example "WEBPC:42" for order 42. Any error here is ignored, so
                    // the sale already saved stays closed.
                    db.Database.ExecuteSqlInterpolated($"UPDATE WeighingTickets SET Status=2, PaidAt={now} WHERE Code={tcode} AND Status=1 AND ClaimedTerminal={"WEBPC:" + order.Id}");
                }
                catch { }
            }
            OrderReceived?.Invoke();
            var receipt = "";
            // Automatic printing happens only for quick-sale and package orders, and only when the
            // client has not asked to suppress it.
            if (!req.SuppressAutoReceiptOnServer && (order.OrderChannel == "Hızlı Satış" || order.OrderChannel == "Paket Satış"))
            {
                try
                {
                    var settings = PrintSettingsService.Load();
                    var receiptSel = req.UseSelectedPrintRoute ? ResolveReceiptSelection(req, settings) : default;
                    // A non-empty third item from ResolveReceiptSelection is treated as a message
                    // and appended to the reply, and nothing is printed.
                    if (req.UseSelectedPrintRoute && receiptSel.Item3 != "")
                    {
                        // The leading space separates this text from the sentence it is appended
                        // to in the final message.
                        receipt = " " + receiptSel.Item3;
                    }
                    else
                    {
                        // The selected route supplies its own printer. Otherwise the receipt
                        // printer from the saved print settings is used.
                        var printer = req.UseSelectedPrintRoute ? receiptSel.Item1 : settings.ReceiptPrinter;
                        var title = order.OrderChannel == "Hızlı Satış" ? "HIZLI SATIŞ" : "PAKET SERVİS";
                        var receiptBody = lines.Select(i => new EscPosSaleLine(i.Quantity, i.ProductName, i.Note, i.Total));
                        if (string.IsNullOrWhiteSpace(printer))
                            receipt = " Fiş yazıcısı ana kasada seçilmemiş.";
                        else if (req.UseSelectedPrintRoute)
                            EscPosThermalPrinterService.PrintReceiptSelected(printer, receiptSel.Item2, title,
                                session!.DisplayName, order.Id, receiptBody, total, 0m);
                        else
                            EscPosThermalPrinterService.PrintReceipt(printer, title,
                                session!.DisplayName, order.Id, receiptBody, total, 0m);
                    }
                }
                catch (Exception)
                {
                    // A printing failure does not undo the payment. It only adds a warning to the
                    // success message.
                    receipt = " Fiş otomatik yazdırılamadı, ana kasa yazıcısını kontrol edin.";
                }
            }
            return JsonOk(new { success = true, closed = true, message = $"{total:N2} TL ödeme tamamlandı. Satış kapatıldı.{receipt}" });
        }
        OrderReceived?.Invoke();
        // The partial-payment reply reports the new remainder, so the client can ask for the next
        // payment.
        return JsonOk(new { success = true, closed = false, remain = remainAfter, message = $"{amount:N2} TL {ptype} alındı. Kalan {remainAfter:N2} TL." });
    }

    /// <summary>
    /// Reports the latest scale reading from the main till; when there is no reading, the weight is
    /// reported as 0.
    /// </summary>
    private (int,string,string) PcScaleStatus(string body)
    {
        var req = JsonSerializer.Deserialize<TokenRequest>(body, JsonOpts);
        var (session, denied) = Authorize(req?.Token); if (denied.HasValue) return denied.Value;
        if (!Has(session!, "sales")) return JsonError(403, "Terazi goruntuleme yetkisi yok.");
        var snap = ScaleWebSnapshot.Get();
        return JsonOk(new { success = true, hasReading = snap.Item1, weight = snap.Item1 ? snap.Item2 : 0m, source = "ANA KASA", message = snap.Item1 ? "Terazi bagli" : "Ana kasa terazisinden guncel veri yok. Ek kasa COM terazisi icin yerel baglanti programi gerekir." });
    }

    /// <summary>
    /// Turns an unpaid quick-sale order into a stored weighing ticket, then empties the order so
    /// the table is free again.
    /// </summary>
    private (int,string,string) PcWeighingSave(string body)
    {
        var req = JsonSerializer.Deserialize<TableRequest>(body, JsonOpts);
        var (session, denied) = Authorize(req?.Token); if (denied.HasValue) return denied.Value;
        if (!Has(session!, "sales")) return JsonError(403, "Tartim kaydetme yetkisi yok.");
        if (req == null || req.TableId <= 0) return JsonError(400, "Hizli satis secilmedi.");
        try
        {
            using var db = new AppDbContext();
            // The table must be active, lie in the "SERVİS" area and have a name starting with
            // "Hızlı Satış "; otherwise the request is refused.
            var table = db.RestaurantTables.FirstOrDefault(t => t.Id == req.TableId && t.IsActive && t.Area == "SERVİS" && t.Name.StartsWith("Hızlı Satış "));
            if (table == null) return JsonError(400, "Yalniz hizli satista tartim kaydedilir.");
            var order = db.RestaurantOrders.FirstOrDefault(x => x.RestaurantTableId == table.Id && x.IsOpen && x.OrderChannel == "Hızlı Satış");
            if (order == null) return JsonError(409, "Acik hizli satis adisyonu bulunamadi.");
            // An order that already has a sale or any interim payment is refused, so money already
            // taken is never moved into a ticket.
            if (db.Sales.Any(x => x.RestaurantOrderId == order.Id) || db.RestaurantOrderPayments.Any(x => x.RestaurantOrderId == order.Id)) return JsonError(409, "Odeme baslamis adisyon tartim fisi olarak kaydedilemez.");
            var lines = db.RestaurantOrderItems.Where(x => x.RestaurantOrderId == order.Id && x.Quantity > 0).OrderBy(x => x.Id).ToList();
            if (lines.Count == 0) return JsonError(409, "Once urun ekleyin.");
            // Lines already sent to the kitchen block the transfer.
            if (lines.Any(x => x.SentToKitchenQuantity > 0)) return JsonError(409, "Mutfaga gonderilmis urun tartim fisi olarak aktarılamaz.");
            // The ticket is created with terminal "WEBPC", a copy of every line, and the sum of
            // the line totals as its amount.
            var ticket = WeighingTicketService.SaveMain(new WeighingTicketPayload { Terminal = "WEBPC", Lines = lines.Select(x => new WeighingTicketLine { ProductId = x.ProductId, Name = x.ProductName, Quantity = x.Quantity, UnitPrice = x.Price, Total = x.Total, Note = x.Note }).ToList(), Amount = lines.Sum(x => x.Total) });
            db.RestaurantOrderItems.RemoveRange(lines);
            // The order row itself is deleted unless PreserveEmptyTrackedOrderClosure returns true
            // for it; the lines above are removed in either case.
            if (!TsmAutoSyncService.PreserveEmptyTrackedOrderClosure(order)) db.RestaurantOrders.Remove(order);
            db.SaveChanges();
            OrderReceived?.Invoke();
            // The reply carries the ticket code, amount and lines, plus a 280-wide barcode SVG
            // built from the code.
            return JsonOk(new { success = true, code = ticket.Code, amount = ticket.Amount, lines = ticket.Lines, barcodeSvg = WeighingTicketPrintService.BuildBarcodeSvg(ticket.Code, 280d), message = "Tartim kaydi olusturuldu. Odeme alinmadi." });
        }
        catch (Exception ex) { return JsonError(409, "Tartim kaydi: " + ex.GetBaseException().Message); }
    }

    /// <summary>
    /// Prints a stored weighing ticket, found by its code, on the main till printer.
    /// </summary>
    private (int,string,string) PcWeighingPrintMain(string body)
    {
        var req = JsonSerializer.Deserialize<PcWeighingPrintRequest>(body, JsonOpts);
        var (session, denied) = Authorize(req?.Token); if (denied.HasValue) return denied.Value;
        if (!Has(session!, "sales")) return JsonError(403, "Yazdirma yetkisi yok.");
        if (req == null || string.IsNullOrWhiteSpace(req.Code)) return JsonError(400, "Barkod belirtilmedi.");
        try
        {
            using var db = new AppDbContext(); var ticket = db.WeighingTickets.AsNoTracking().FirstOrDefault(x => x.Code == req.Code); if (ticket == null) return JsonError(404, "Tartim kaydi bulunamadi.");
            // The ticket lines are read from the JSON stored with the ticket, using default
            // serializer options; a ticket with no lines is rejected.
            var lines = System.Text.Json.JsonSerializer.Deserialize<List<WeighingTicketLine>>(ticket.LinesJson) ?? new(); if (lines.Count == 0) return JsonError(409, "Tartim kaydi bos.");
            var payload = new WeighingTicketPayload { Code = ticket.Code, Amount = ticket.Amount, Lines = lines };
            var settings = PrintSettingsService.Load(); var receipt = ResolveReceiptSelection(req, settings);
            // Unlike Pay, a message from the print route selection is returned here as a 400 error
            // instead of being appended to a success reply.
            if (req.UseSelectedPrintRoute && !string.IsNullOrWhiteSpace(receipt.Item3)) return JsonError(400, receipt.Item3);
            var printer = req.UseSelectedPrintRoute ? receipt.Item1 : settings.ReceiptPrinter;
            // Printing runs on the WPF application's dispatcher thread, and Invoke makes the
            // request wait until it finishes, so print errors reach the catch below.
            System.Windows.Application.Current.Dispatcher.Invoke(() => WeighingTicketPrintService.Print(payload, printer));
            return JsonOk(new { success = true, message = "Barkodlu tartim fisi ana kasa yazicisina gonderildi." });
        }
        catch (Exception ex) { return JsonError(409, "Tartim fisi yazdirilamadi: " + ex.GetBaseException().Message); }
    }
}
