/*
 * Serves the mobile waiter endpoints for product editing, waiter login, the main screen state and
 * a single table's detail. Each handler takes a JSON body and returns a status, body and content
 * type. Callers authorize first, through AuthorizeManagement or Authorize, before touching the
 * database. Each handler opens its own AppDbContext. Login writes the shared sessions dictionary
 * that Authorize reads, under waiterLoginLock, and persists it afterwards.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using CYVATIX.Data;
using CYVATIX.Models;

namespace CYVATIX.Services;

public sealed partial class MobileWaiterServer : IDisposable
{
    private (int status, string body, string contentType) ManagementProduct(string body)
    {
        var req = JsonSerializer.Deserialize<ManagementProductRequest>(body, JsonOpts);
        // A null result means the management token passed; otherwise the returned error response
        // is sent as is.
        var auth = AuthorizeManagement(req?.ManagementToken);
        if (auth != null) return auth.Value;
        // Price must lie between 0 and 100,000,000 inclusive, so a free item at 0 is accepted.
        if (req == null || req.ProductId <= 0 || req.Price < 0 || req.Price > 100000000 || string.IsNullOrWhiteSpace(req.Name) || string.IsNullOrWhiteSpace(req.Category))
            return JsonError(400, "Ürün adı, kategori ve satış fiyatını kontrol edin.");
        using var db = new AppDbContext();
        var product = db.Products.Find(req.ProductId);
        // Ingredient rows are treated as not found, so this endpoint can only edit sellable
        // products.
        if (product == null || product.IsIngredient) return JsonError(404, "Ürün bulunamadı.");
        // The name is trimmed and then cut to 160 characters, and the category to 120; shorter
        // values are stored trimmed.
        product.Name = req.Name.Trim().Length > 160 ? req.Name.Trim()[..160] : req.Name.Trim();
        product.Category = req.Category.Trim().Length > 120 ? req.Category.Trim()[..120] : req.Category.Trim();
        product.Price = req.Price;
        db.SaveChanges();
        // Raising OrderReceived lets listeners on the main register reload after the product
        // change.
        OrderReceived?.Invoke();
        return JsonOk(new { success = true, message = "Ürün ana kasada güncellendi." });
    }

    private (int status, string body, string contentType) Login(string body)
    {
        var req = JsonSerializer.Deserialize<LoginRequest>(body, JsonOpts);
        if (req == null || string.IsNullOrWhiteSpace(req.Username) || string.IsNullOrWhiteSpace(req.Password)) return JsonError(400, "Kullanıcı adı ve şifre zorunlu.");
        // The licence check runs before any database work, so an inactive licence rejects even
        // valid credentials.
        if (!TryGetWaiterLimit(out var allowedWaiters)) return JsonError(403, "Garson Uygulama lisansı aktif değil.");
        using var db = new AppDbContext();
        var user = db.Users.FirstOrDefault(x => x.IsActive && x.Role == "Garson" && x.Username == req.Username.Trim());
        if (user == null || !PasswordHelper.VerifyPassword(req.Password, user.PasswordHash)) return JsonError(401, "Kullanıcı adı veya şifre hatalı.");
        // Only the first allowedWaiters active waiters by Id may log in. For example, with a limit
        // of 3 and active waiter Ids 2, 5, 7 and 9, Id 9 is refused.
        var allowedIds = db.Users.Where(x => x.IsActive && x.Role == "Garson").OrderBy(x => x.Id).Take(allowedWaiters).Select(x => x.Id).ToList();
        if (!allowedIds.Contains(user.Id)) return JsonError(403, "Bu garson hesabı lisans kullanıcı sınırının dışında.");
        // The token is two GUIDs without dashes joined together, which gives 64 hex characters.
        var token = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
        lock (waiterLoginLock)
        {
            // Logging in ends any earlier session of the same user. The removed token is recorded
            // with the time so its device can be told it was replaced.
            foreach (var old in sessions.Where(x => x.Value.UserId == user.Id).ToList())
                if (sessions.TryRemove(old.Key, out _)) sessionsReplacedByOtherDevice[old.Key] = DateTime.Now;
            sessions[token] = new(user.Id, user.Username, string.IsNullOrWhiteSpace(user.FullName) ? user.Username : user.FullName, user.Role, user.Permissions ?? "", DateTime.Now);
            // Saving inside the lock keeps the persisted sessions in step with the dictionary.
            SaveRememberedSessions();
        }
        return JsonOk(new { success = true, token, user = UserJson(sessions[token]), message = "Giriş başarılı. Bu cihaz hatırlanacak." });
    }

    private (int status, string body, string contentType) State(string body)
    {
        var req = JsonSerializer.Deserialize<TokenRequest>(body, JsonOpts); var auth = Authorize(req?.Token); if (auth.Response != null) return auth.Response.Value;
        // Empty open orders are cleaned up first so they neither mark tables as busy nor add to
        // the counts below.
        using var db = new AppDbContext(); RestaurantOrderService.CleanupEmptyOpenOrders(db);
        var open = db.RestaurantOrders.Where(x => x.IsOpen).ToList();
        // Tables in the SERVİS area are left out here. VisibleTables also receives the table Ids
        // that have open orders.
        var tables = RestaurantTableListService.VisibleTables(db.RestaurantTables.Where(x => x.IsActive && x.Area != "SERVİS").OrderBy(x => x.SortOrder).ThenBy(x => x.Name).ThenBy(x => x.Id).ToList(), open.Select(x => x.RestaurantTableId));
        // A section with Id 0 is put first, matching tables whose SectionId is null.
        var sections = new[] { new { id = 0, name = "Salon" } }
            .Concat(RestaurantSectionService.VisibleSections(db).OrderBy(x => x.SortOrder).ThenBy(x => x.Id)
                .Select(x => new { id = x.Id, name = x.Name })).ToList();
        // Names are compared trimmed and case-insensitively within one section. For example, "Masa
        // 1" and "masa 1 " in Salon are both flagged.
        var duplicateNames = tables
            .GroupBy(x => (x.SectionId ?? 0) + "|" + (x.Name ?? "").Trim(), StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Count() > 1).SelectMany(g => g.Select(t => t.Id)).ToHashSet();
        var categories = db.RestaurantMenuCategories.Where(x => x.IsActive).OrderBy(x => x.SortOrder).ThenBy(x => x.Id).Select(x => x.Name).ToList();
        // A product uses the portion model when it is linked to a required, single-select group
        // with this exact name.
        var portionGroups = db.MenuExtraGroups.Where(g => g.Name == "PORSİYON SEÇİMİ" && g.IsRequired && !g.MultiSelect).Select(g => g.Id).ToList();
        var portionProductIds = db.ProductExtraGroups.Where(g => portionGroups.Contains(g.MenuExtraGroupId)).Select(g => g.ProductId).ToHashSet();
        var products = db.Products.Where(x => !x.IsIngredient).OrderBy(x => x.Category).ThenBy(x => x.Name).AsEnumerable().Select(x => new { x.Id, x.Name, x.Category, x.Price, taxRate = x.VatRate, x.Barcode, low_stock = x.MinStock, portion_model = portionProductIds.Contains(x.Id) }).ToList();
        // Henüz ürün eklenmemiş kategorilere de garson girişi açılabilsin
        var allCategories = categories.Concat(products.Select(p => p.Category)).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => Array.IndexOf(CategoryService.DefaultNames, x) is var si && si >= 0 ? si : CategoryService.DefaultNames.Length).ThenBy(x => x).ToList();
        var openIds = open.Select(x => x.Id).ToList();
        // The count query is skipped when no orders are open. It counts items with more quantity
        // than has been sent to the kitchen.
        var pendingKitchenItemCount = openIds.Count == 0 ? 0 : db.RestaurantOrderItems.Count(x => openIds.Contains(x.RestaurantOrderId) && x.Quantity > x.SentToKitchenQuantity);
        // Only the 20 newest calls that are not completed are sent. Their type is chosen from the
        // note text, with "ready" checked before "bill", and any other note becomes "waiter".
        var calls = db.QrWaiterCalls.Where(x => x.Status != "Tamamlandı").OrderByDescending(x => x.RequestedAt).Take(20).AsEnumerable().Select(x => new { x.Id, tableId = x.RestaurantTableId, tableName = x.TableName, type = (x.CustomerNote ?? "").Contains("SİPARİŞ HAZIR", StringComparison.OrdinalIgnoreCase) ? "ready" : (x.CustomerNote ?? "").Contains("HESAP İSTE", StringComparison.OrdinalIgnoreCase) ? "bill" : "waiter", message = string.IsNullOrWhiteSpace(x.CustomerNote) ? "Garson çağrısı" : x.CustomerNote, time = x.RequestedAt }).ToList();
        // orderId takes the first open order of a table, while total and note cover all of that
        // table's open orders.
        return JsonOk(new { success = true, dayOpen = db.DaySessions.Any(x => x.IsOpen), user = UserJson(auth.Session!), kitchenOpen = open.Count(IsKitchenFinalized), billRequested = open.Count(x => x.BillRequestedAt != null), pendingKitchenItems = pendingKitchenItemCount, calls, sections, tables = tables.Select(x => new { x.Id, x.Name, x.Area, orderId = open.FirstOrDefault(o => o.RestaurantTableId == x.Id)?.Id, total = open.Where(o => o.RestaurantTableId == x.Id).Sum(o => o.TotalAmount), note = string.Join(" | ", open.Where(o => o.RestaurantTableId == x.Id && !string.IsNullOrWhiteSpace(o.Note)).Select(o => o.Note)), x.SectionId, hasDuplicateName = duplicateNames.Contains(x.Id) }), products, categories = allCategories });
    }

    // Sent to the kitchen counts as finalized for the kitchen.
    private static bool IsKitchenFinalized(RestaurantOrder o) => o.KitchenSentAt != null;
    // There is no course field in the model, so the item note is sent as it is.
    private static string ItemNote(RestaurantOrderItem x) => x.Note;

    private (int status, string body, string contentType) TableDetail(string body)
    {
        var req = JsonSerializer.Deserialize<TableRequest>(body, JsonOpts); var auth = Authorize(req?.Token); if (auth.Response != null) return auth.Response.Value;
        if (req == null || req.TableId <= 0) return JsonError(400, "Masa seçilmedi.");
        using var db = new AppDbContext(); var table = db.RestaurantTables.Find(req.TableId); if (table == null) return JsonError(404, "Masa bulunamadı.");
        // Package tables, meaning SERVİS-area tables whose name starts with "Paket ", need the
        // "package" permission.
        if (table.Area == "SERVİS" && table.Name.StartsWith("Paket ") && !Has(auth.Session!, "package")) return JsonError(403, "Paket Servis yetkiniz yok.");
        var order = db.RestaurantOrders.FirstOrDefault(x => x.RestaurantTableId == req.TableId && x.IsOpen);
        // Items whose quantity has dropped to zero are hidden from the detail.
        var items = order == null ? new List<RestaurantOrderItem>() : db.RestaurantOrderItems.Where(x => x.RestaurantOrderId == order.Id && x.Quantity > 0).OrderBy(x => x.Id).ToList();
        var paid = order == null ? 0m : db.RestaurantOrderPayments.Where(x => x.RestaurantOrderId == order.Id).AsEnumerable().Sum(x => x.Amount);
        // remaining is clamped at zero, so with a total of 100 and 120 paid it reports 0 rather
        // than -20.
        return JsonOk(new { success = true, table = new { table.Id, table.Name, table.Area }, order = order == null ? null : new { order.Id, order.TotalAmount, paid, remaining = Math.Max(0m, order.TotalAmount - paid), order.Note, order.GuestCount, kitchenSentAt = order.KitchenSentAt, billRequestedAt = order.BillRequestedAt }, items = items.Select(x => new { x.Id, x.ProductId, x.ProductName, x.Price, x.Quantity, x.Total, note = ItemNote(x), sentToKitchenQuantity = x.SentToKitchenQuantity }) });
    }
}
