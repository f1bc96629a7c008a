/*
 * Serves the package-order and management endpoints of the mobile waiter server. Each handler
 * deserializes a JSON body, checks authorization, works on a fresh AppDbContext and returns a
 * status, body and content type tuple. Package printing and reporting use the waiter session from
 * Authorize plus permission checks through Has. Management endpoints use the separate
 * managementSessions token store, which ManagementLogin fills and AuthorizeManagement checks
 * before any state, stock or courier action. Stock and courier writes raise OrderReceived after
 * saving.
 */
using System;
using System.Net.NetworkInformation;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using CYVATIX.Data;
using CYVATIX.Models;
using QRCoder;
using System.Collections.Concurrent;
using Microsoft.EntityFrameworkCore;

namespace CYVATIX.Services;

public sealed partial class MobileWaiterServer : IDisposable
{
    /// <summary>
    /// Sends a package order's lines to a receipt printer. The printer is either the main receipt
    /// printer from PrintSettingsService or, when UseSelectedPrintRoute is set, the one chosen by
    /// ResolveReceiptSelection. Checks run in this order: token, then TableId, then both the
    /// "sales" and "package" permissions.
    /// </summary>
    private (int Status, string Body, string ContentType) PackagePrint(string body)
    {
        var req = JsonSerializer.Deserialize<TableRequest>(body, JsonOpts);
        var (session, authError) = Authorize(req?.Token); if (authError != null) return authError.Value;
        if (req == null || req.TableId <= 0) return JsonError(400, "Paket seçilmedi.");
        if (!Has(session, "sales") || !Has(session, "package")) return JsonError(403, "Paket fişi yazdırma yetkiniz yok.");
        using var db = new AppDbContext();
        // A paid package stays printable until delivered; the open order, else the newest, is the
        // current one.
        var order = db.RestaurantOrders.Where(o => o.RestaurantTableId == req.TableId && o.OrderChannel == "Paket Satış")
            .OrderByDescending(o => o.IsOpen).ThenByDescending(o => o.Id).FirstOrDefault();
        if (order == null) return JsonError(404, "Paket siparişi bulunamadı.");
        // Lines with zero or negative quantity are left off the receipt, and the rest print in
        // ascending Id order.
        var items = db.RestaurantOrderItems.Where(i => i.RestaurantOrderId == order.Id && i.Quantity > 0).OrderBy(i => i.Id).ToList();
        if (items.Count == 0) return JsonError(409, "Yazdırılacak ürün yok.");
        var printer = PrintSettingsService.Load();
        (string Printer, NamedPrinterTemplate? Template, string Error) route = req.UseSelectedPrintRoute ? ResolveReceiptSelection(req, printer) : default;
        if (req.UseSelectedPrintRoute && route.Error != "")
            return JsonError(409, route.Error);
        var printerName = req.UseSelectedPrintRoute ? route.Printer : printer.ReceiptPrinter;
        if (string.IsNullOrWhiteSpace(printerName)) return JsonError(409, "Ana kasada fiş yazıcısı tanımlı değil.");
        try
        {
            // A blank customer name gives the generic header; otherwise the name is trimmed, so "
            // ABC " prints as "PAKET: ABC".
            var header = string.IsNullOrWhiteSpace(order.CustomerName) ? "PAKET SERVİS" : "PAKET: " + order.CustomerName.Trim();
            if (req.UseSelectedPrintRoute)
                EscPosThermalPrinterService.PrintReceiptSelected(printerName, route.Template, header, session.DisplayName, order.Id,
                    items.Select(i => new EscPosSaleLine(i.Quantity, i.ProductName, i.Note, i.Total)), items.Sum(i => i.Total), 0);
            else
                EscPosThermalPrinterService.PrintReceipt(printerName, header, session.DisplayName, order.Id,
                    items.Select(i => new EscPosSaleLine(i.Quantity, i.ProductName, i.Note, i.Total)), items.Sum(i => i.Total), 0);
            return JsonOk(new { Success = true, Message = "Paket siparişi ana kasa yazıcısına gönderildi." });
        }
        catch (Exception)
        {
            // Any printer exception is collapsed into this one 500 response, and the exception
            // detail is not returned to the client.
            return JsonError(500, "Paket yazdırılamadı. Ana kasadaki yazıcıyı kontrol edin.");
        }
    }

    /// <summary>
    /// Lists the 150 most recently delivered, closed package orders with the payments of their paid
    /// sales. It runs three queries (orders, then paid sales for those order ids, then payments for
    /// those sale ids) and joins them in memory.
    /// </summary>
    private (int Status, string Body, string ContentType) PackageReport(string body)
    {
        var req = JsonSerializer.Deserialize<TokenRequest>(body, JsonOpts);
        var (session, authError) = Authorize(req?.Token); if (authError != null) return authError.Value;
        if (!Has(session, "package")) return JsonError(403, "Paket raporu yetkiniz yok.");
        using var db = new AppDbContext();
        var orders = db.RestaurantOrders
            .Where(o => o.OrderChannel == "Paket Satış" && o.DeliveryStatus == "Teslim Edildi" && !o.IsOpen)
            .OrderByDescending(o => o.DeliveredAt)
            .Take(150)
            .ToList();
        var ids = orders.Select(o => o.Id).ToList();
        var sales = db.Sales.Where(s => ids.Contains(s.RestaurantOrderId) && s.IsPaid).ToList();
        var saleIds = sales.Select(s => s.Id).ToList();
        var payments = db.SalePayments.Where(p => saleIds.Contains(p.SaleId)).ToList();
        // Payments are matched per order by nested in-memory filtering, so an order without a paid
        // sale gets an empty Payments list.
        return JsonOk(new
        {
            Success = true,
            Orders = orders.Select(o => new { o.Id, o.CustomerName, o.CourierName, o.DeliveredAt, o.TotalAmount,
                Payments = sales.Where(s => s.RestaurantOrderId == o.Id).SelectMany(s => payments.Where(p => p.SaleId == s.Id).Select(p => new { p.PaymentType, p.Amount })).ToList() }).ToList()
        });
    }

    /// <summary>
    /// Issues a management token only to an active user with role "Patron" or "Yönetici" whose
    /// password verifies. An unknown user and a wrong password get the same 401 message.
    /// </summary>
    private (int Status, string Body, string ContentType) ManagementLogin(string body)
    {
        var req = JsonSerializer.Deserialize<LoginRequest>(body, JsonOpts);
        if (req == null || string.IsNullOrWhiteSpace(req.Username) || string.IsNullOrWhiteSpace(req.Password))
            return JsonError(400, "Yönetim kullanıcı adı ve şifresi zorunlu.");
        // The license check runs before the database is opened and is repeated on every
        // AuthorizeManagement call.
        if (!TryGetWaiterLimit(out _)) return JsonError(403, "Ek Kasa web modülü lisanslı değil.");
        using var db = new AppDbContext();
        var user = db.Users.FirstOrDefault(u => u.IsActive && u.Username == req.Username.Trim()
            && (u.Role == "Patron" || u.Role == "Yönetici"));
        if (user == null || !PasswordHelper.VerifyPassword(req.Password, user.PasswordHash))
            return JsonError(401, "Yönetim kullanıcı adı veya şifresi hatalı.");
        // Two GUIDs in "N" format give a 64-character hex token.
        var token = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
        // The expiry is fixed at login and not extended by later use; the indexer overwrites any
        // entry with the same key.
        managementSessions[token] = (user.Id, DateTime.UtcNow.AddMinutes(45));
        return JsonOk(new { Success = true, ManagementToken = token, DisplayName = user.FullName, user.Role });
    }

    /// <summary>
    /// Returns null when access is allowed, otherwise the error tuple to send back. Checks run in
    /// order: token present, not expired, license, and the user still active with a management
    /// role. So deactivating the user or changing the role blocks the next call even before the
    /// token expires.
    /// </summary>
    private (int Status, string Body, string ContentType)? AuthorizeManagement(string? token)
    {
        if (string.IsNullOrWhiteSpace(token) || !managementSessions.TryGetValue(token, out var session))
            return JsonError(401, "Yönetim girişi gerekli.");
        if (session.Expires <= DateTime.UtcNow)
        { managementSessions.TryRemove(token, out _); return JsonError(401, "Yönetim oturumu sona erdi."); }
        if (!TryGetWaiterLimit(out _)) return JsonError(403, "Ek Kasa web modülü lisanslı değil.");
        using var db = new AppDbContext();
        if (!db.Users.Any(u => u.Id == session.UserId && u.IsActive && (u.Role == "Patron" || u.Role == "Yönetici")))
            return JsonError(403, "Yönetim yetkiniz bulunmuyor.");
        return null;
    }

    /// <summary>
    /// Always reports success, even for an empty or unknown token.
    /// </summary>
    private (int Status, string Body, string ContentType) ManagementLogout(string body)
    {
        var req = JsonSerializer.Deserialize<ManagementTokenRequest>(body, JsonOpts);
        if (!string.IsNullOrEmpty(req?.ManagementToken)) managementSessions.TryRemove(req.ManagementToken, out _);
        return JsonOk(new { Success = true });
    }

    /// <summary>
    /// Builds the management dashboard snapshot. The product list skips ingredients and is capped
    /// at 5000 rows, while Summary.Products counts every product, ingredients included.
    /// OnlineCouriers is simply the number of active couriers, and OpenTables counts open orders on
    /// the "Masa" channel.
    /// </summary>
    private (int Status, string Body, string ContentType) ManagementState(string body)
    {
        var req = JsonSerializer.Deserialize<ManagementTokenRequest>(body, JsonOpts);
        var authError = AuthorizeManagement(req?.ManagementToken); if (authError != null) return authError.Value;
        using var db = new AppDbContext();
        var products = db.Products.Where(p => !p.IsIngredient).OrderBy(p => p.Category).ThenBy(p => p.Name).Take(5000)
            .Select(p => new { p.Id, p.Name, p.Category, p.Price, p.Stock, p.Unit }).ToList();
        var today = DateTime.Today;
        // Today is local time, and the range is [today, tomorrow). The day's sales are loaded so
        // that the sum and the count come from one query.
        var todaySales = db.Sales.Where(s => s.SaleDate >= today && s.SaleDate < today.AddDays(1)).ToList();
        var menuCategories = db.RestaurantMenuCategories.Where(c => c.IsActive).OrderBy(c => c.SortOrder).Select(c => c.Name).ToList();
        var couriers = db.Couriers.Where(c => c.IsActive).OrderBy(c => c.Name).Select(c => new { c.Id, c.Name, c.Phone }).ToList();
        return JsonOk(new
        {
            Success = true, Products = products, MenuCategories = menuCategories, Couriers = couriers,
            Summary = new { Products = db.Products.Count(), OnlineCouriers = db.Couriers.Count(c => c.IsActive),
                TodayNet = todaySales.Sum(x => x.TotalAmount), TodaySales = todaySales.Count,
                OpenTables = db.RestaurantOrders.Count(o => o.IsOpen && o.OrderChannel == "Masa") }
        });
    }

    /// <summary>
    /// Applies a signed stock change to a non-ingredient product and records a matching stock
    /// movement. For example, with stock 10, a Delta of -15 is refused with 409, while -4 leaves 6
    /// and logs Quantity -4 as "Stok Çıkış".
    /// </summary>
    private (int Status, string Body, string ContentType) ManagementStock(string body)
    {
        var req = JsonSerializer.Deserialize<ManagementStockRequest>(body, JsonOpts);
        var authError = AuthorizeManagement(req?.ManagementToken); if (authError != null) return authError.Value;
        if (req == null || req.ProductId <= 0 || req.Delta == 0 || Math.Abs(req.Delta) > 100000)
            return JsonError(400, "Geçerli bir stok giriş/çıkış miktarı yazın.");
        using var db = new AppDbContext();
        var product = db.Products.Find(req.ProductId);
        if (product == null || product.IsIngredient) return JsonError(404, "Ürün bulunamadı.");
        // This check uses the value just loaded, before the transaction begins.
        if (product.Stock + req.Delta < 0) return JsonError(409, "Mevcut stoktan fazla çıkış yapılamaz.");
        // The stock update and the movement row are committed together. If SaveChanges throws,
        // disposing the uncommitted transaction rolls both back.
        using var transaction = db.Database.BeginTransaction();
        product.Stock += req.Delta;
        db.StockMovements.Add(new StockMovement { ProductId = product.Id, ProductName = product.Name, Quantity = req.Delta,
            Type = req.Delta > 0 ? "Stok Giriş" : "Stok Çıkış", Date = DateTime.Now });
        db.SaveChanges();
        transaction.Commit();
        // Raised only after the commit, so listeners see the saved stock.
        OrderReceived?.Invoke();
        return JsonOk(new { Success = true, Message = "Stok ana kasada ve stok hareketlerinde kaydedildi." });
    }

    /// <summary>
    /// Registers a new active courier. A null phone becomes empty, and the name and phone are
    /// trimmed before the length limits of 100 and 40 are checked.
    /// </summary>
    private (int Status, string Body, string ContentType) ManagementCourier(string body)
    {
        var req = JsonSerializer.Deserialize<ManagementCourierRequest>(body, JsonOpts);
        var authError = AuthorizeManagement(req?.ManagementToken); if (authError != null) return authError.Value;
        if (req == null || string.IsNullOrWhiteSpace(req.Name)) return JsonError(400, "Kurye adı girin.");
        var name = req.Name.Trim(); var phone = (req.Phone ?? "").Trim();
        if (name.Length > 100 || phone.Length > 40) return JsonError(400, "Kurye bilgileri çok uzun.");
        using var db = new AppDbContext();
        // Only active couriers with the exact trimmed name count as duplicates, so an inactive
        // courier with the same name does not block a new one.
        if (db.Couriers.Any(c => c.IsActive && c.Name == name)) return JsonError(409, "Bu kurye zaten kayıtlı.");
        db.Couriers.Add(new Courier { Name = name, Phone = phone, IsActive = true });
        db.SaveChanges();
        OrderReceived?.Invoke();
        return JsonOk(new { Success = true, Message = "Kurye ana kasada kaydedildi." });
    }
}
