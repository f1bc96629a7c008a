/*
 * Handles the waiter app's token-authenticated item cancellation, item return and notification
 * acknowledgement, and writes raw HTTP responses back onto the socket. Authorize is the gate for
 * each handler: it checks the cached license, finds the session, confirms the user is an active
 * waiter inside the licensed seat count, and refreshes the session's account fields and LastSeen.
 * Sessions live in the shared sessions map and are mirrored to a JSON file by
 * LoadRememberedSessions and SaveRememberedSessions. Handlers return a (status, content type,
 * body) tuple built by JsonOk or JsonError, which WriteResponse turns into an HTTP/1.1 reply.
 */
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.IO;
using CYVATIX.Data;
using CYVATIX.Models;
using Microsoft.EntityFrameworkCore;

namespace CYVATIX.Services;

public sealed partial class MobileWaiterServer : IDisposable
{
    /// <summary>
    /// Reads JSON case-insensitively and writes camelCase; it is shared by request parsing, the
    /// session file and JsonOk.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    /// <summary>
    /// The session file is replaced through a sibling file with ".tmp" appended, so that path must
    /// be writable too.
    /// </summary>
    private readonly string sessionFilePath;

    /// <summary>
    /// Removes one line from a table's open order, and for a return also logs a return record,
    /// refusing any change that would push the order total below what has already been collected.
    /// </summary>
    private (int Status, string Type, string Body) ChangeOrderItem(string body, bool isReturn)
    {
        var req = JsonSerializer.Deserialize<ChangeItemRequest>(body, JsonOpts);
        // Authorization runs before the null check on req, so an unparsable or empty body gets the
        // 401 from Authorize rather than a 400.
        var auth = Authorize(req?.Token);
        if (auth.Response is not null) return auth.Response.Value;
        // The permission key is "return" or "cancel" depending on isReturn, and it is checked
        // before the request fields are validated.
        if (!Has(auth.Session!, isReturn ? "return" : "cancel")) return JsonError(403, "Bu işlem için yetkiniz bulunmuyor.");
        if (req is null || req.TableId <= 0 || req.ItemId <= 0) return JsonError(400, "Masa ve ürün satırı seçilmedi.");
        if (isReturn && string.IsNullOrWhiteSpace(req.Reason)) return JsonError(400, "İade nedeni zorunludur.");
        using var db = new AppDbContext();
        var order = db.RestaurantOrders.FirstOrDefault(x => x.RestaurantTableId == req.TableId && x.IsOpen);
        if (order is null) return JsonError(404, "Açık adisyon bulunamadı.");
        // The line must belong to the table's currently open order, so an ItemId from a closed or
        // different order gives 404.
        var item = db.RestaurantOrderItems.FirstOrDefault(x => x.Id == req.ItemId && x.RestaurantOrderId == order.Id);
        if (item is null) return JsonError(404, "Ürün satırı artık bu adisyonda değil.");
        // Only lines with positive quantity count toward the total; both sums are taken in memory
        // after the values are fetched.
        var beforeTotal = db.RestaurantOrderItems.Where(x => x.RestaurantOrderId == order.Id && x.Quantity > 0).Select(x => x.Total).AsEnumerable().Sum();
        var collectedTotal = db.RestaurantOrderPayments.Where(x => x.RestaurantOrderId == order.Id).Select(x => x.Amount).AsEnumerable().Sum();
        // The .001 margin lets a result equal to the collected amount pass. Example: with a total
        // of 100, an item of 30 and 75 collected, 70.001 < 75 gives 409; with 70 collected the
        // change is allowed.
        if (beforeTotal - item.Total + .001m < collectedTotal)
            return JsonError(409, "İptal/iade sonrası tutar alınmış ödemeden düşük olamaz.");
        if (isReturn)
            db.RestaurantReturnRecords.Add(new RestaurantReturnRecord
            {
                RestaurantOrderId = order.Id,
                RestaurantTableId = order.RestaurantTableId,
                ProductId = item.ProductId,
                ProductName = item.ProductName,
                Quantity = item.Quantity,
                Amount = item.Total,
                Reason = req.Reason.Trim(),
                UserName = auth.Session.DisplayName,
                Date = DateTime.Now
            });

        // A cancellation slip is printed only for quantity already sent to the kitchen; any print
        // failure is swallowed so the removal still goes through.
        if (item.SentToKitchenQuantity > 0)
        {
            try
            {
                var settings = PrintSettingsService.Load();
                var table = db.RestaurantTables.Find(order.RestaurantTableId);
                ProductPrinterRoutingService.PrintCancellationRouted(db, settings, TableRegionPrintLabel.ForTable(table, "MASA"), order.Id, item, item.SentToKitchenQuantity);
            }
            catch { }
        }
        db.RestaurantOrderItems.Remove(item);
        // Example: a total of 100 with a 30 line removed stores 70; Math.Max stops the total from
        // going negative.
        order.TotalAmount = Math.Max(0, beforeTotal - item.Total);
        // The removal has not been saved yet, so the database query would still see this line; it
        // is therefore excluded by Id to test whether any other live line remains.
        if (!db.RestaurantOrderItems.Any(x => x.RestaurantOrderId == order.Id && x.Id != item.Id && x.Quantity > 0))
        {
            // A returned last item on an order already sent to the kitchen closes the order with a
            // zero total instead of deleting it. Otherwise the empty order is deleted unless
            // PreserveEmptyTrackedOrderClosure returns true.
            if (isReturn && order.KitchenSentAt != null)
            {
                order.IsOpen = false;
                order.ClosedAt ??= DateTime.Now;
                order.TotalAmount = 0;
            }
            else if (!TsmAutoSyncService.PreserveEmptyTrackedOrderClosure(order))
            {
                db.RestaurantOrders.Remove(order);
            }
        }
        db.SaveChanges();
        // Listeners are notified only after the changes are saved.
        OrderReceived?.Invoke();
        return JsonOk(new { success = true, message = isReturn ? "Ürün iade kaydına işlendi." : "Ürün iptal edildi." });
    }

    /// <summary>
    /// Returns either a refreshed session or a ready error tuple, never both; callers must return
    /// Response whenever it is set.
    /// </summary>
    private (MobileSession? Session, (int Status, string Type, string Body)? Response) Authorize(string? token)
    {
        if (!TryGetWaiterLimit(out var maxWaiters))
            return (null, JsonError(403, "Garson Uygulama lisansı aktif değil."));
        if (string.IsNullOrWhiteSpace(token) || !sessions.TryGetValue(token, out var s))
        {
            // Tokens that LoadRememberedSessions displaced get a distinct 401 that says another
            // device logged in.
            if (!string.IsNullOrWhiteSpace(token) && sessionsReplacedByOtherDevice.ContainsKey(token))
                return (null, JsonError(401, "Bu kullanıcı hesabıyla başka bir cihazdan giriş yapıldı. Oturumunuz sonlandırıldı."));

            return (null, JsonError(401, "Oturum bulunamadı veya başka cihazda açıldı. Yeniden giriş yapın."));
        }
        // Sessions idle for more than 30 days are dropped, and the file is rewritten so they do
        // not come back on the next load.
        if (DateTime.Now - s.LastSeen > TimeSpan.FromDays(30))
        {
            sessions.TryRemove(token!, out _);
            SaveRememberedSessions();
            return (null, JsonError(401, "Oturum süresi dolmuş. Yeniden giriş yapın."));
        }

        using var db = new AppDbContext();
        var user = db.Users.FirstOrDefault(x => x.Id == s.UserId && x.IsActive && x.Role == "Garson");
        // The licensed seats go to the lowest Ids among active "Garson" users. Example: with a
        // limit of 3 and waiter Ids 4, 7, 9 and 12, a session for user 12 is revoked with 403.
        var waiterIds = db.Users
            .Where(x => x.IsActive && x.Role == "Garson")
            .OrderBy(x => x.Id)
            .Take(maxWaiters)
            .Select(x => x.Id)
            .ToList();
        if (user is null || !waiterIds.Contains(s.UserId))
        {
            sessions.TryRemove(token!, out _);
            SaveRememberedSessions();
            return (null, JsonError(403, "Garson hesabı aktif değil veya lisans sınırı dışında."));
        }

        // Hesap bilgilerini her zaman güncel tut.
        s = s with
        {
            Username = user.Username,
            DisplayName = string.IsNullOrWhiteSpace(user.FullName) ? user.Username : user.FullName,
            Role = user.Role,
            Permissions = user.Permissions ?? ""
        };
        // The disk copy is rewritten only when more than 10 minutes have passed since the last
        // sighting, so the saved LastSeen can lag the in-memory value by up to that long.
        var oldSeen = s.LastSeen;
        var refreshed = s with { LastSeen = DateTime.Now };
        sessions[token!] = refreshed;
        if (DateTime.Now - oldSeen > TimeSpan.FromMinutes(10))
            SaveRememberedSessions();
        return (refreshed, null);
    }

    /// <summary>
    /// Removes every token held by the user and persists the change, which forces the next request
    /// from that user's devices to fail with 401.
    /// </summary>
    public void RevokeUserSessions(int userId)
    {
        foreach (var item in sessions.Where(x => x.Value.UserId == userId).ToList())
            sessions.TryRemove(item.Key, out _);
        SaveRememberedSessions();
    }

    /// <summary>
    /// Restores sessions from disk and keeps at most one token per user: the newest sighting within
    /// 30 days. The user's other tokens are recorded as replaced so that Authorize can explain the
    /// logout.
    /// </summary>
    private void LoadRememberedSessions()
    {
        try
        {
            if (!File.Exists(sessionFilePath)) return;
            var loaded = JsonSerializer.Deserialize<Dictionary<string, MobileSession>>(File.ReadAllText(sessionFilePath, Encoding.UTF8), JsonOpts);
            if (loaded is null) return;

            var cutoff = DateTime.Now.AddDays(-30);
            foreach (var group in loaded.Where(x => x.Value.LastSeen >= cutoff).GroupBy(x => x.Value.UserId))
            {
                var newest = group.OrderByDescending(x => x.Value.LastSeen).First();
                sessions[newest.Key] = newest.Value;

                foreach (var older in group.Where(x => x.Key != newest.Key))
                    sessionsReplacedByOtherDevice[older.Key] = DateTime.Now;
            }
        }
        catch
        {
            // Bozuk oturum dosyası varsa uygulamayı kilitlemeyip temiz başlat.
        }
    }

    /// <summary>
    /// Prunes sessions and replacement markers older than 30 days, then writes only the sessions
    /// map. The file is written to a temp file and moved over the target so it is replaced whole,
    /// and the lock stops concurrent saves from sharing that temp path.
    /// </summary>
    private void SaveRememberedSessions()
    {
        try
        {
            lock (sessionFileLock)
            {
                var cutoff = DateTime.Now.AddDays(-30);
                foreach (var expired in sessions.Where(x => x.Value.LastSeen < cutoff).ToList())
                    sessions.TryRemove(expired.Key, out _);

                foreach (var oldReplaced in sessionsReplacedByOtherDevice.Where(x => x.Value < DateTime.Now.AddDays(-30)).ToList())
                    sessionsReplacedByOtherDevice.TryRemove(oldReplaced.Key, out _);

                var json = JsonSerializer.Serialize(sessions.ToDictionary(x => x.Key, x => x.Value), JsonOpts);
                var tempPath = sessionFilePath + ".tmp";
                File.WriteAllText(tempPath, json, Encoding.UTF8);
                File.Move(tempPath, sessionFilePath, true);
            }
        }
        catch
        {
            // Oturum dosyası kilitliyse aktif canlı oturumlar sessiz devam eder.
        }
    }


    /// <summary>
    /// Marks a waiter call as "Tamamlandı" for any authorized session, with no extra permission
    /// needed; an Id that does not exist still returns success.
    /// </summary>
    private (int Status, string Type, string Body) AcknowledgeNotification(string body)
    {
        var req = JsonSerializer.Deserialize<NotificationRequest>(body, JsonOpts);
        var auth = Authorize(req?.Token);
        if (auth.Response is not null) return auth.Response.Value;
        if (req is null || req.NotificationId <= 0) return JsonError(400, "Bildirim seçilmedi.");
        using var db = new AppDbContext();
        var notification = db.QrWaiterCalls.Find(req.NotificationId);
        if (notification is not null)
        {
            notification.Status = "Tamamlandı";
            db.SaveChanges();
        }
        return JsonOk(new { success = true });
    }


    /// <summary>
    /// Reads the cached license status and reports the waiter seat count, clamped to 0..10, so a
    /// licensed 25 becomes 10. Any exception, an unusable license or a count of zero gives false,
    /// which makes Authorize reject with 403.
    /// </summary>
    private static bool TryGetWaiterLimit(out int maxWaiters)
    {
        maxWaiters = 0;
        try
        {
            var status = new CentralLicenseService().GetCachedStatus();
            if (status?.CanUse != true || !status.MobileWaiterEnabled || status.MaxMobileWaiters <= 0)
                return false;
            maxWaiters = Math.Clamp(status.MaxMobileWaiters, 0, 10);
            return maxWaiters > 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Roles "Patron" and "Yönetici" match exactly and pass every check. "Garson"
    /// (case-insensitive) always has "sales". Otherwise the comma list is trimmed and matched
    /// case-insensitively, so "cancel, return" grants "return".
    /// </summary>
    private static bool Has(MobileSession s, string permission) =>
        s.Role is "Patron" or "Yönetici"
        || string.Equals(s.Role, "Garson", StringComparison.OrdinalIgnoreCase) && string.Equals(permission, "sales", StringComparison.OrdinalIgnoreCase)
        || (s.Permissions ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Contains(permission, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The Permissions array is expanded to each entry of PermissionService.All that the session
    /// passes, which includes role-implied grants as well as the stored list.
    /// </summary>
    private static object UserJson(MobileSession s) => new
    {
        s.UserId,
        s.Username,
        s.DisplayName,
        s.Role,
        Permissions = PermissionService.All.Where(p => Has(s, p)).ToArray()
    };

    private static (int Status, string Type, string Body) JsonOk(object o) => (200, "application/json; charset=utf-8", JsonSerializer.Serialize(o, JsonOpts));
    /// <summary>
    /// Uses default options, but the anonymous properties are already lowercase, so the output
    /// shape matches JsonOk.
    /// </summary>
    private static (int Status, string Type, string Body) JsonError(int status, string error) => (status, "application/json; charset=utf-8", JsonSerializer.Serialize(new { success = false, error }));
    /// <summary>
    /// Any status other than 200 gets the reason phrase "Internal Server Error", and replies may be
    /// cached publicly for a day.
    /// </summary>
    private static async Task WriteBinaryResponse(NetworkStream stream, int status, string contentType, byte[] bytes, CancellationToken token)
    {
        var reason = status == 200 ? "OK" : "Internal Server Error";
        var headers = Encoding.ASCII.GetBytes($"HTTP/1.1 {status} {reason}\r\nContent-Type: {contentType}\r\nContent-Length: {bytes.Length}\r\nCache-Control: public, max-age=86400\r\nAccess-Control-Allow-Origin: *\r\nConnection: close\r\n\r\n");
        await stream.WriteAsync(headers, token);
        await stream.WriteAsync(bytes, token);
    }
    private static async Task WriteResponse(NetworkStream stream, int status, string contentType, string body, CancellationToken token)
    {
        // Content-Length must be the UTF-8 byte count, not the string length, because messages
        // contain non-ASCII characters.
        var bytes = Encoding.UTF8.GetBytes(body);
        // Codes not listed here, for example 405, are sent with the reason phrase "Internal Server
        // Error".
        var reason = status == 200 ? "OK" : status == 400 ? "Bad Request" : status == 401 ? "Unauthorized" : status == 403 ? "Forbidden" : status == 404 ? "Not Found" : status == 409 ? "Conflict" : "Internal Server Error";
        var headers = Encoding.ASCII.GetBytes($"HTTP/1.1 {status} {reason}\r\nContent-Type: {contentType}\r\nContent-Length: {bytes.Length}\r\nCache-Control: no-store\r\nAccess-Control-Allow-Origin: *\r\nConnection: close\r\n\r\n");
        await stream.WriteAsync(headers, token);
        await stream.WriteAsync(bytes, token);
    }

    /// <summary>
    /// Disposing the server just delegates to Stop.
    /// </summary>
    public void Dispose() => Stop();

    private sealed class ChannelStartRequest : TokenRequest { public string Channel { get; set; } = ""; }
    private sealed class ChannelUpdateRequest : TableRequest { public string CustomerName { get; set; } = ""; public string CustomerPhone { get; set; } = ""; public string CustomerAddress { get; set; } = ""; public string CourierName { get; set; } = ""; public string DeliveryStatus { get; set; } = ""; }
    private class ManagementTokenRequest { public string ManagementToken { get; set; } = ""; }
    private sealed class ManagementStockRequest : ManagementTokenRequest { public int ProductId { get; set; } public decimal Delta { get; set; } }
    private sealed class ManagementCourierRequest : ManagementTokenRequest { public string Name { get; set; } = ""; public string Phone { get; set; } = ""; }
    private sealed class ManagementProductRequest : ManagementTokenRequest { public int ProductId { get; set; } public string Name { get; set; } = ""; public string Category { get; set; } = ""; public decimal Price { get; set; } }
    private sealed class PcWeighingPrintRequest : TableRequest { public string Code { get; set; } = ""; }
    /// <summary>
    /// Base for requests that carry the session token Authorize looks up; a null or blank token
    /// gets 401.
    /// </summary>
    private class TokenRequest { public string? Token { get; set; } }
    // TemplateIndex -1 is the main receipt layout; 0.. pick a named template.
    private class TableRequest : TokenRequest { public int TableId { get; set; } public bool UseSelectedPrintRoute { get; set; } public int TemplateIndex { get; set; } = -1; public string? PrinterName { get; set; } }
    private sealed class PaymentRequest : TableRequest { public string PaymentType { get; set; } = ""; public decimal Amount { get; set; } public bool SuppressAutoReceiptOnServer { get; set; } }
    private sealed class LoginRequest { public string Username { get; set; } = ""; public string Password { get; set; } = ""; }
    private sealed class WaiterOrderRequest : TokenRequest { public int TableId { get; set; } public List<WaiterOrderItem>? Items { get; set; } public string? OrderNote { get; set; } }
    private sealed class WaiterOrderItem { public int ProductId { get; set; } public decimal Quantity { get; set; } public List<int>? ExtraOptionIds { get; set; } public string? Note { get; set; } }
    private sealed class ProductOptionsRequest : TokenRequest { public int ProductId { get; set; } }
    private sealed class PcWeighingClaimRequest : TokenRequest { public int TableId { get; set; } public string? Code { get; set; } }
    private sealed class PcQuantityRequest : TokenRequest { public int TableId { get; set; } public int ItemId { get; set; } public int Delta { get; set; } }
    private sealed class PcMultiItemRequest : TokenRequest { public int TableId { get; set; } public List<int>? ItemIds { get; set; } public string? Reason { get; set; } }
    private sealed class OrderNoteRequest : TokenRequest { public int TableId { get; set; } public string? OrderNote { get; set; } }
    private sealed class NotificationRequest : TokenRequest { public int NotificationId { get; set; } }
    /// <summary>
    /// Reason defaults to an empty string, and a return is rejected with 400 when it is blank; it
    /// is trimmed before being stored.
    /// </summary>
    private sealed class ChangeItemRequest : TokenRequest { public int TableId { get; set; } public int ItemId { get; set; } public string Reason { get; set; } = ""; }
    private sealed partial record MobileSession(int UserId, string Username, string DisplayName, string Role, string Permissions, DateTime LastSeen);
}
