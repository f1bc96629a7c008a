/*
 * Keeps a cloud QR menu in step with the local restaurant database and turns remote guest requests
 * into local records. A sync first pushes a snapshot of categories, products with their option
 * groups, and visible tables. It then pulls pending events, applies each one inside its own
 * database transaction and posts back the ids it handled. Both steps resolve a license identity
 * first and retry once with a freshly resolved identity after a 401. A single-slot semaphore keeps
 * syncs from overlapping, and the last result, last snapshot time and last error message are
 * static state shared with callers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CYVATIX.Data;
using CYVATIX.Models;
using Microsoft.EntityFrameworkCore;

namespace CYVATIX.Services;

public static class CloudQrMenuService
{
    /// <summary>
    /// One shared client serves every snapshot, event and ack call; the 8-second timeout bounds
    /// each single request, not a whole sync.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        BaseAddress = new Uri("https://galrelix.example"),
        Timeout = TimeSpan.FromSeconds(8)
    };

    /// <summary>
    /// Capacity one, so only one push/pull cycle runs at a time: SyncAndPullAsync skips when the
    /// slot is taken, while ForceSyncAsync waits for it.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    /// <summary>
    /// Starts at MinValue so the first SyncAndPullAsync call always pushes a snapshot, since UtcNow
    /// minus MinValue is far above 10 seconds.
    /// </summary>
    private static DateTime _lastSnapshotAt = DateTime.MinValue;
    /// <summary>
    /// Last successful snapshot response; failed pushes leave it unchanged, so callers keep seeing
    /// the previous result.
    /// </summary>
    private static CloudQrSyncResult? _lastResult;
    private static HashSet<long>? _processedIds;
    /// <summary>
    /// Text of the latest failure from any step; only a successful snapshot response clears it back
    /// to empty.
    /// </summary>
    private static string _lastError = "";

    public const string StandardPublicBase = "https://galrelix.example/restoranqrmenu";
    public const string OnlinePublicBase = "https://galrelix.example/onlineqrmenu";
    public static CloudQrSyncResult? LastResult => _lastResult;
    public static string LastError => _lastError;

    private static readonly object ProcessedLock = new();

    /// <summary>
    /// Case-insensitive matching lets event payload JSON bind to the payload classes whatever
    /// casing the property names arrive in.
    /// </summary>
    private static JsonSerializerOptions JsonOptions { get; } = new() { PropertyNameCaseInsensitive = true };

    public static async Task<CloudQrSyncResult?> SyncAndPullAsync(bool forceSnapshot = false)
    {
        // QR olaylarını yalnız Server okur.
        if (string.Equals(DatabaseSettingsService.Current.Role, "Client", StringComparison.OrdinalIgnoreCase))
            return _lastResult;

        // A zero timeout makes this a try-acquire: when another sync holds the gate, the call
        // returns the cached result at once instead of queueing.
        if (!await Gate.WaitAsync(0).ConfigureAwait(false))
            return _lastResult;

        try
        {
            // Zorlanmışsa veya son snapshot'tan bu yana 10 sn geçmişse snapshot gönder.
            if (forceSnapshot || DateTime.UtcNow - _lastSnapshotAt >= TimeSpan.FromSeconds(10))
            {
                var snap = await PushSnapshotCoreAsync().ConfigureAwait(false);
                // The timestamp moves only on success, so a failed push is retried on the next
                // call rather than 10 seconds later.
                if (snap != null) { _lastResult = snap; _lastSnapshotAt = DateTime.UtcNow; }
            }

            // Events are pulled even when the snapshot was skipped or failed, because pulling
            // resolves its own identity.
            await PullEventsCoreAsync().ConfigureAwait(false);
            return _lastResult;
        }
        finally { Gate.Release(); }
    }

    /// <summary>
    /// Always pushes a snapshot, and returns the fresh snapshot response rather than the cached
    /// one.
    /// </summary>
    public static async Task<CloudQrSyncResult?> ForceSyncAsync()
    {
        // Başka bir senkron sürüyorsa atlamak yerine gate'i bekler.
        await Gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var result = await PushSnapshotCoreAsync().ConfigureAwait(false);
            if (result != null) { _lastResult = result; _lastSnapshotAt = DateTime.UtcNow; }
            // A failed push returns null and skips the event pull; _lastError then holds the
            // reason.
            if (result == null) return null;
            await PullEventsCoreAsync().ConfigureAwait(false);
            return result;
        }
        finally { Gate.Release(); }
    }

    /// <summary>
    /// Fire-and-forget forced sync on a thread-pool thread. Exceptions are swallowed, and if a sync
    /// already holds the gate this request is dropped rather than queued.
    /// </summary>
    public static void TriggerSoon()
    {
        _ = Task.Run(async () => { try { await SyncAndPullAsync(true).ConfigureAwait(false); } catch { } });
    }

    /// <summary>
    /// Returns the parsed server response, or null after recording the reason in _lastError; it
    /// never throws past the request stage because network and parse errors are caught.
    /// </summary>
    private static async Task<CloudQrSyncResult?> PushSnapshotCoreAsync()
    {
        var identity = await GetIdentityAsync().ConfigureAwait(false);
        if (identity == null) { _lastError = "Lisans kimliği alınamadı."; return null; }

        using var db = new AppDbContext();
        // Ingredient products are excluded here, so they never reach the menu or its category
        // list.
        var orderedCategoryRows = db.RestaurantMenuCategories.OrderBy(x => x.SortOrder).ThenBy(x => x.Name).ToList();
        var orderedProducts = db.Products.Where(x => !x.IsIngredient).OrderBy(x => x.Name).ToList();

        var categories = orderedCategoryRows
            .Where(x => !string.IsNullOrWhiteSpace(x.Name))
            .Select(x => new CloudQrCategory { Name = x.Name.Trim(), SortOrder = x.SortOrder })
            .ToList();

        // Case-insensitive so a product category that differs only in case from a defined category
        // adds no duplicate.
        var existingCategories = categories.Select(x => x.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Categories that only appear on products are appended alphabetically after the highest
        // defined sort order. For example, defined orders 3 and 7 give nextSort 8, so two extra
        // names sorted as A then B get 8 and 9.
        var nextSort = categories.Count == 0 ? 1 : categories.Max(x => x.SortOrder) + 1;
        foreach (var cat in orderedProducts.Select(x => (x.Category ?? "").Trim())
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x))
        {
            if (existingCategories.Add(cat))
                categories.Add(new CloudQrCategory { Name = cat, SortOrder = nextSort++ });
        }

        // These tables are loaded whole so the per-product option-group matching below runs in
        // memory.
        var productAssignments = db.ProductExtraGroups.ToList();
        var categoryAssignments = db.CategoryExtraGroups.ToList();
        var extraGroups = db.MenuExtraGroups.ToList();
        var extraOptions = db.MenuExtraOptions.Where(x => x.IsActive).ToList();

        // A product gets a group when it is assigned directly or through its category
        // (case-insensitive). Groups with no active option are dropped, and products with a blank
        // category are sent under a fixed fallback category name.
        var products = orderedProducts.Select(x => new CloudQrProduct
        {
            Id = x.Id,
            Name = x.Name,
            Category = string.IsNullOrWhiteSpace(x.Category) ? "Diğer" : x.Category.Trim(),
            Price = x.Price,
            Description = x.Description ?? "",
            Allergens = x.Allergens ?? "",
            ImageUrl = ProductImageStorage.ForWeb(ProductImageStorage.Resolve(x.ImageUrl, x.Id)),
            OptionGroups = extraGroups
                .Where(g => productAssignments.Any(a => a.ProductId == x.Id && a.MenuExtraGroupId == g.Id)
                    || categoryAssignments.Any(a => string.Equals(a.Category, x.Category, StringComparison.OrdinalIgnoreCase) && a.MenuExtraGroupId == g.Id))
                .Select(g => new CloudQrOptionGroup
                {
                    Id = g.Id,
                    Name = g.Name,
                    Required = g.IsRequired,
                    MultiSelect = g.MultiSelect,
                    Options = extraOptions.Where(o => o.MenuExtraGroupId == g.Id).Select(o => new CloudQrExtraOption
                    {
                        Id = o.Id,
                        Name = o.Name,
                        Price = o.ExtraPrice
                    }).ToList()
                })
                .Where(g => g.Options.Count > 0)
                .ToList()
        }).ToList();

        // Ids of tables holding an open order are passed, together with the active tables, to
        // RestaurantTableListService.VisibleTables, whose result decides which tables are sent.
        var occupiedIds = db.RestaurantOrders.Where(x => x.IsOpen).Select(x => x.RestaurantTableId).Distinct().ToList();
        var tableRows = RestaurantTableListService.VisibleTables(db.RestaurantTables
            .Where(x => x.IsActive)
            .OrderBy(x => x.SortOrder)
            .ThenBy(x => x.Name)
            .ThenBy(x => x.Id)
            .ToList(), occupiedIds);
        var tables = tableRows.Select(x => new CloudQrTable
        {
            Id = x.Id,
            Name = x.Name,
            Area = x.Area,
            SortOrder = x.SortOrder,
            IsActive = x.IsActive
        }).ToList();

        var request = new CloudQrSyncRequest
        {
            LicenseNumber = identity.Value.LicenseNumber,
            InstallationId = identity.Value.InstallationId,
            LicenseKey = identity.Value.LicenseKey,
            BusinessName = identity.Value.BusinessName,
            Categories = categories,
            Products = products,
            Tables = tables
        };

        try
        {
            var response = await SendSnapshotAsync(request, identity.Value).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                // 401 alınırsa kimlik merkezden yeniden alınır ve aynı istek yeni kimlikle bir kez tekrarlanır.
                response.Dispose();
                var refreshed = await GetIdentityAsync(true).ConfigureAwait(false);
                if (refreshed != null)
                {
                    // Only the credential fields are replaced; the business name in the body stays
                    // from the first identity.
                    request.LicenseNumber = refreshed.Value.LicenseNumber;
                    request.InstallationId = refreshed.Value.InstallationId;
                    request.LicenseKey = refreshed.Value.LicenseKey;
                    response = await SendSnapshotAsync(request, refreshed.Value).ConfigureAwait(false);
                }
            }
            using (response)
            {
                if (!response.IsSuccessStatusCode)
                {
                    var detail = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // The server's body is appended, cut to at most 180 characters, so a
                    // 500-character body contributes only its first 180.
                    _lastError = $"QR sunucu HTTP {(int)response.StatusCode} {response.ReasonPhrase}" + (string.IsNullOrWhiteSpace(detail) ? "" : " • " + detail[..Math.Min(detail.Length, 180)]);
                    return null;
                }

                var result = await response.Content.ReadFromJsonAsync<CloudQrSyncResult>().ConfigureAwait(false);
                if (result == null) { _lastError = "QR sunucusu boş yanıt verdi."; return null; }
                _lastError = "";
                return result;
            }
        }
        catch (Exception ex)
        {
            // GetBaseException reports the innermost exception's message rather than that of a
            // wrapping exception.
            _lastError = "QR bağlantı hatası: " + ex.GetBaseException().Message;
            return null;
        }
    }

    /// <summary>
    /// Credentials go both in the query string and in headers. The request message is disposed when
    /// this returns, while the response is handed to the caller, which must dispose it.
    /// </summary>
    private static async Task<HttpResponseMessage> SendSnapshotAsync(CloudQrSyncRequest request, (string LicenseNumber, string InstallationId, string BusinessName, string LicenseKey) identity)
    {
        var path = $"/restoranqr/api/client/sync?licenseNumber={Uri.EscapeDataString(identity.LicenseNumber)}&installationId={Uri.EscapeDataString(identity.InstallationId)}&licenseKey={Uri.EscapeDataString(identity.LicenseKey)}";
        using var message = new HttpRequestMessage(HttpMethod.Post, path)
        {
            Content = JsonContent.Create(request)
        };
        ApplyAuthHeaders(message, identity);
        return await Http.SendAsync(message).ConfigureAwait(false);
    }

    /// <summary>
    /// GET counterpart of SendSnapshotAsync for pending events; the caller owns the returned
    /// response.
    /// </summary>
    private static async Task<HttpResponseMessage> SendEventsAsync((string LicenseNumber, string InstallationId, string BusinessName, string LicenseKey) identity)
    {
        var path = $"/restoranqr/api/client/events?licenseNumber={Uri.EscapeDataString(identity.LicenseNumber)}&installationId={Uri.EscapeDataString(identity.InstallationId)}&licenseKey={Uri.EscapeDataString(identity.LicenseKey)}";
        using var message = new HttpRequestMessage(HttpMethod.Get, path);
        ApplyAuthHeaders(message, identity);
        return await Http.SendAsync(message).ConfigureAwait(false);
    }

    /// <summary>
    /// Unlike the snapshot path, exceptions from the HTTP calls or JSON parsing here are not caught
    /// and reach the caller of the sync.
    /// </summary>
    private static async Task PullEventsCoreAsync()
    {
        var identity = await GetIdentityAsync().ConfigureAwait(false);
        if (identity == null) return;

        var eventMessage = await SendEventsAsync(identity.Value).ConfigureAwait(false);
        if (eventMessage.StatusCode == HttpStatusCode.Unauthorized)
        {
            // As with snapshots, there is one retry after a 401. The identity variable is replaced
            // so the ack below also carries the refreshed credentials.
            eventMessage.Dispose();
            var refreshed = await GetIdentityAsync(true).ConfigureAwait(false);
            if (refreshed == null) return;
            identity = refreshed;
            eventMessage = await SendEventsAsync(identity.Value).ConfigureAwait(false);
        }
        using (eventMessage)
        {
            if (!eventMessage.IsSuccessStatusCode) { _lastError = $"Online QR olay sorgusu HTTP {(int)eventMessage.StatusCode} {eventMessage.ReasonPhrase}"; return; }
            // A null body is treated as an empty list.
            var list = await eventMessage.Content.ReadFromJsonAsync<List<CloudQrEvent>>().ConfigureAwait(false) ?? new();
            if (list.Count == 0) return;

            var acked = new List<long>();
            // Events are applied in ascending id order.
            foreach (var ev in list.OrderBy(x => x.Id))
            {
                try
                {
                    // Unknown event types yield false and are not acked. An exception from a
                    // handler is swallowed so one bad event does not block the rest, and that
                    // event also stays unacknowledged.
                    var processed = string.Equals(ev.EventType, "order", StringComparison.OrdinalIgnoreCase) ? ProcessOrder(ev)
                        : string.Equals(ev.EventType, "waiter", StringComparison.OrdinalIgnoreCase) ? ProcessWaiter(ev)
                        : string.Equals(ev.EventType, "bill", StringComparison.OrdinalIgnoreCase) ? ProcessBill(ev)
                        : false;
                    if (processed) acked.Add(ev.Id);
                }
                catch { }
            }
            if (acked.Count == 0) return;

            var ackRequest = new CloudQrAckRequest
            {
                LicenseNumber = identity.Value.LicenseNumber,
                InstallationId = identity.Value.InstallationId,
                LicenseKey = identity.Value.LicenseKey,
                EventIds = acked
            };
            var ackPath = $"/restoranqr/api/client/events/ack?licenseNumber={Uri.EscapeDataString(identity.Value.LicenseNumber)}&installationId={Uri.EscapeDataString(identity.Value.InstallationId)}&licenseKey={Uri.EscapeDataString(identity.Value.LicenseKey)}";
            using var ackMessage = new HttpRequestMessage(HttpMethod.Post, ackPath) { Content = JsonContent.Create(ackRequest) };
            ApplyAuthHeaders(ackMessage, identity.Value);
            // The ack response is disposed without a status check. If the same events are returned
            // again, ClaimEvent turns them into no-ops that are acked again.
            using var ack = await Http.SendAsync(ackMessage).ConfigureAwait(false);
        }
    }

    // QR olay işleme idempotenttir: her olayın anahtarı QrProcessedCloudRequests tablosuna yazılır;
    // aynı olay yeniden indirilirse ikinci kez uygulanmaz.
    private static string BuildEventKey(CloudQrEvent ev)
    {
        // With a request key, type "Order" and key "abc" give "order:abc". Without one, the key
        // falls back to the event id and creation text, e.g. "waiter:legacy:42:" when CreatedAt is
        // empty.
        var requestKey = (ev.RequestKey ?? "").Trim();
        return string.IsNullOrWhiteSpace(requestKey)
            ? $"{(ev.EventType ?? "event").Trim().ToLowerInvariant()}:legacy:{ev.Id}:{(ev.CreatedAt ?? "").Trim()}"
            : $"{(ev.EventType ?? "event").Trim().ToLowerInvariant()}:{requestKey}";
    }

    /// <summary>
    /// The claim uses INSERT OR IGNORE, so a key already stored affects zero rows and false means
    /// the event was applied before. Because it runs inside the caller's transaction, a later
    /// rollback removes the claim and the event can be tried again.
    /// </summary>
    private static bool ClaimEvent(AppDbContext db, CloudQrEvent ev)
    {
        var eventKey = BuildEventKey(ev);
        var affected = db.Database.ExecuteSqlRaw(
            "INSERT OR IGNORE INTO QrProcessedCloudRequests(EventKey,EventId,EventType,AppliedAt) VALUES({0},{1},{2},{3})",
            eventKey,
            ev.Id,
            ev.EventType ?? "",
            DateTime.UtcNow.ToString("O"));
        return affected > 0;
    }

    private static bool ProcessOrder(CloudQrEvent ev)
    {
        // Malformed JSON throws here and leaves the event unacked. An order with no items returns
        // true without a claim, so it is acknowledged and dropped.
        var payload = JsonSerializer.Deserialize<CloudQrOrderPayload>(ev.Payload, JsonOptions) ?? new();
        if (payload.Items.Count == 0) return true;

        using var db = new AppDbContext();
        using var tx = db.Database.BeginTransaction();

        // Already claimed: roll back and report success so the event is acknowledged again without
        // changing data.
        if (!ClaimEvent(db, ev)) { tx.Rollback(); return true; }

        // The table is matched by id first, then by exact name, among active tables only.
        var table = db.RestaurantTables.FirstOrDefault(x => x.Id == ev.TableId && x.IsActive)
            ?? db.RestaurantTables.FirstOrDefault(x => x.Name == ev.TableName && x.IsActive);
        // A missing table returns false, keeping the event unacknowledged; the rollback also
        // releases the claim, so later pulls retry it.
        if (table == null) { tx.Rollback(); return false; }

        var lines = new List<(Product Product, int Quantity, string Note, string PrintName, decimal PayableUnitPrice)>();
        // Lines with a non-positive product id or quantity are skipped silently, as are unknown or
        // ingredient products.
        foreach (var item in payload.Items.Where(x => x.ProductId > 0 && x.Quantity > 0))
        {
            var product = db.Products.FirstOrDefault(x => x.Id == item.ProductId && !x.IsIngredient);
            if (product == null) continue;

            // Allowed groups are the union of the product's own assignments and its category's
            // assignments.
            var allowedGroupIds = db.ProductExtraGroups.Where(x => x.ProductId == product.Id).Select(x => x.MenuExtraGroupId).ToList();
            allowedGroupIds.AddRange(db.CategoryExtraGroups.Where(x => x.Category == product.Category).Select(x => x.MenuExtraGroupId).ToList());
            allowedGroupIds = allowedGroupIds.Distinct().ToList();

            // Duplicate option ids collapse, so picking the same option twice counts once and is
            // charged once.
            var selectedIds = (item.ExtraOptionIds ?? new()).Distinct().ToList();
            var selectedOptions = selectedIds.Count == 0 ? new List<MenuExtraOption>()
                : db.MenuExtraOptions.Where(x => x.IsActive && selectedIds.Contains(x.Id) && allowedGroupIds.Contains(x.MenuExtraGroupId)).ToList();
            // A count mismatch means some id is inactive, unknown or outside the allowed groups,
            // and the whole order is rejected, not only this line.
            if (selectedOptions.Count != selectedIds.Count) { tx.Rollback(); return false; }

            var groups = db.MenuExtraGroups.Where(g => allowedGroupIds.Contains(g.Id)).ToList();
            foreach (var group in groups)
            {
                var selectedCount = selectedOptions.Count(o => o.MenuExtraGroupId == group.Id);
                // A single-choice group may hold at most one pick. The required check only applies
                // once the guest chose at least one option, so an item sent with no extras passes
                // even when groups are required.
                if (!group.MultiSelect && selectedCount > 1) { tx.Rollback(); return false; }
                if (selectedIds.Count > 0 && group.IsRequired && selectedCount == 0) { tx.Rollback(); return false; }
            }

            // The portion group is found by its literal name; when no group matches, portionId is
            // 0.
            var portionId = groups.Where(g => g.Name == "PORSİYON SEÇİMİ").Select(g => g.Id).FirstOrDefault();
            var portionOption = selectedOptions.FirstOrDefault(o => o.MenuExtraGroupId == portionId);
            var noteOptions = selectedOptions.Where(o => o.MenuExtraGroupId != portionId).Select(o => o.Name).ToList();
            var noteParts = new List<string>();
            if (!string.IsNullOrWhiteSpace(item.Note)) noteParts.Add(item.Note.Trim());
            if (portionOption != null) noteParts.Add($"Porsiyon: {portionOption.Name}");
            if (noteOptions.Count > 0) noteParts.Add($"Extra: {string.Join(", ", noteOptions)}");

            // The portion name is appended to the printed name unless the option is named
            // "Normal".
            var printName = portionOption == null || portionOption.Name == "Normal"
                ? product.Name
                : $"{product.Name} ({portionOption.Name})";
            // The unit price includes every selected option: a price of 100 with options of 15 and
            // 5 gives 120, and quantity 3 later makes a total of 360.
            var unitPrice = product.Price + selectedOptions.Sum(o => o.ExtraPrice);
            // Quantity is clamped to 1..50, so a request for 80 is stored as 50.
            lines.Add((product, Math.Clamp(item.Quantity, 1, 50), string.Join(" | ", noteParts), printName, unitPrice));
        }
        // Rejected when every line was skipped, so an order that matches no product creates
        // nothing.
        if (lines.Count == 0) { tx.Rollback(); return false; }

        // Mobil Garson siparişlerinde kanal ve açan kullanıcı mobil akıştan gelir;
        // diğer siparişler Online QR Menü kanalına yazılır.
        var isMobileWaiterOrder = string.Equals(payload.Source, "Mobil Garson", StringComparison.OrdinalIgnoreCase);
        var orderChannel = isMobileWaiterOrder ? "Mobil Garson" : "Online QR Menü";
        // A waiter name is used only for mobile-waiter orders that carry one; otherwise the
        // channel name is recorded as the opener.
        var openedByUserName = isMobileWaiterOrder && !string.IsNullOrWhiteSpace(payload.WaiterName)
            ? payload.WaiterName.Trim()
            : orderChannel;

        // New lines join the newest open order on the table.
        var order = db.RestaurantOrders
            .Where(x => x.RestaurantTableId == table.Id && x.IsOpen)
            .OrderByDescending(x => x.OpenedAt)
            .FirstOrDefault();
        if (order == null)
        {
            order = new RestaurantOrder
            {
                RestaurantTableId = table.Id,
                OpenedAt = DateTime.Now,
                IsOpen = true,
                CustomerName = isMobileWaiterOrder ? "Mobil Garson - " + table.Name : "Online QR - " + table.Name,
                OrderChannel = orderChannel,
                OpenedByUserName = openedByUserName,
                Note = payload.Note ?? "",
                KitchenSentAt = DateTime.Now,
                TotalAmount = 0
            };
            db.RestaurantOrders.Add(order);
            // Saved now so the new order has its generated key before the items below reference it
            // through order.Id.
            db.SaveChanges();
        }
        else
        {
            // An existing channel is kept. A new note is appended with the channel as prefix, e.g.
            // "old | <channel>: new".
            order.OrderChannel = string.IsNullOrWhiteSpace(order.OrderChannel) ? orderChannel : order.OrderChannel;
            order.KitchenSentAt = DateTime.Now;
            if (!string.IsNullOrWhiteSpace(payload.Note))
                order.Note = string.IsNullOrWhiteSpace(order.Note) ? payload.Note.Trim() : order.Note + " | " + orderChannel + ": " + payload.Note.Trim();
        }

        var persistedItems = new List<RestaurantOrderItem>();
        foreach (var line in lines)
        {
            var total = line.PayableUnitPrice * line.Quantity;
            var orderItem = new RestaurantOrderItem
            {
                RestaurantOrderId = order.Id,
                ProductId = line.Product.Id,
                ProductName = line.PrintName,
                Price = line.PayableUnitPrice,
                Quantity = line.Quantity,
                Total = total,
                Note = line.Note,
                SentToKitchenQuantity = line.Quantity
            };
            db.RestaurantOrderItems.Add(orderItem);
            persistedItems.Add(orderItem);
        }

        db.SaveChanges();
        // The total is recomputed over all positive-quantity items of the order, so items added
        // earlier still count.
        order.TotalAmount = db.RestaurantOrderItems.Where(x => x.RestaurantOrderId == order.Id && x.Quantity > 0).Sum(x => x.Total);
        db.SaveChanges();
        // Committing before the sound and printing means failures there cannot undo the stored
        // order.
        tx.Commit();

        if (!isMobileWaiterOrder)
        {
            try { System.Media.SystemSounds.Exclamation.Play(); } catch { }
            try
            {
                var printSettings = PrintSettingsService.Load();
                // Printing works on copies with SentToKitchenQuantity 0, leaving the stored rows'
                // kitchen quantities untouched.
                var printableItems = persistedItems.Select(x => new RestaurantOrderItem
                {
                    ProductId = x.ProductId,
                    ProductName = x.ProductName,
                    Price = x.Price,
                    Quantity = x.Quantity,
                    Total = x.Total,
                    Note = x.Note,
                    SentToKitchenQuantity = 0
                }).ToList();
                ProductPrinterRoutingService.PrintKitchenRouted(db, printSettings, "ONLINE QR • " + table.Name, "ONLINE QR", order.Id, printableItems, order.Note ?? "");
                // The printer assignment is copied back by index, relying on printableItems
                // keeping persistedItems' order one-to-one.
                for (var i = 0; i < printableItems.Count; i++) persistedItems[i].PrintedKitchenPrinter = printableItems[i].PrintedKitchenPrinter;
                // This save runs after the commit, outside the transaction, and its failure is
                // swallowed with the rest.
                db.SaveChanges();
            }
            catch { }
        }
        return true;
    }

    /// <summary>
    /// Records a waiter call for the event's table; the claim-first and table-lookup rules match
    /// ProcessOrder.
    /// </summary>
    private static bool ProcessWaiter(CloudQrEvent ev)
    {
        using var db = new AppDbContext();
        using var tx = db.Database.BeginTransaction();
        if (!ClaimEvent(db, ev)) { tx.Rollback(); return true; }

        var table = db.RestaurantTables.FirstOrDefault(x => x.Id == ev.TableId && x.IsActive)
            ?? db.RestaurantTables.FirstOrDefault(x => x.Name == ev.TableName && x.IsActive);
        if (table == null) { tx.Rollback(); return false; }

        // This default note stays when the payload is missing, blank or malformed.
        var note = "Garson çağrısı";
        try
        {
            var payload = JsonSerializer.Deserialize<CloudQrWaiterPayload>(ev.Payload, JsonOptions);
            if (!string.IsNullOrWhiteSpace(payload?.Note)) note = payload!.Note.Trim();
        }
        catch { }

        db.QrWaiterCalls.Add(new QrWaiterCall
        {
            RestaurantTableId = table.Id,
            TableName = table.Name,
            CustomerNote = note,
            RequestedAt = DateTime.Now,
            Status = "Bekliyor"
        });
        db.SaveChanges();
        tx.Commit();
        return true;
    }

    /// <summary>
    /// Records a bill request as a waiter call with a fixed note, and stamps the table's open order
    /// if there is one.
    /// </summary>
    private static bool ProcessBill(CloudQrEvent ev)
    {
        using var db = new AppDbContext();
        using var tx = db.Database.BeginTransaction();
        if (!ClaimEvent(db, ev)) { tx.Rollback(); return true; }

        var table = db.RestaurantTables.FirstOrDefault(x => x.Id == ev.TableId && x.IsActive)
            ?? db.RestaurantTables.FirstOrDefault(x => x.Name == ev.TableName && x.IsActive);
        if (table == null) { tx.Rollback(); return false; }

        var order = db.RestaurantOrders
            .Where(x => x.RestaurantTableId == table.Id && x.IsOpen)
            .OrderByDescending(x => x.OpenedAt)
            .FirstOrDefault();
        // Only the newest open order is stamped; the call record below is added even when the
        // table has no open order.
        if (order != null) order.BillRequestedAt = DateTime.Now;

        db.QrWaiterCalls.Add(new QrWaiterCall
        {
            RestaurantTableId = table.Id,
            TableName = table.Name,
            CustomerNote = "HESAP İSTE • Müşteri hesabı istiyor",
            RequestedAt = DateTime.Now,
            Status = "Bekliyor"
        });
        db.SaveChanges();
        tx.Commit();
        return true;
    }

    /// <summary>
    /// Snapshot body posted to the sync endpoint, carrying the same credentials as the query string
    /// and headers.
    /// </summary>
    private sealed class CloudQrSyncRequest
    {
        public string LicenseNumber { get; set; } = "";
        public string InstallationId { get; set; } = "";
        public string LicenseKey { get; set; } = "";
        public string BusinessName { get; set; } = "";
        public List<CloudQrCategory> Categories { get; set; } = new();
        public List<CloudQrProduct> Products { get; set; } = new();
        public List<CloudQrTable> Tables { get; set; } = new();
    }

    private sealed class CloudQrCategory
    {
        public string Name { get; set; } = "";
        public int SortOrder { get; set; }
    }

    private sealed class CloudQrProduct
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public string Category { get; set; } = "";
        public decimal Price { get; set; }
        public string Description { get; set; } = "";
        public string ImageUrl { get; set; } = "";
        public string Allergens { get; set; } = "";
        public List<CloudQrOptionGroup> OptionGroups { get; set; } = new();
    }

    private sealed class CloudQrOptionGroup
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public bool Required { get; set; }
        public bool MultiSelect { get; set; }
        public List<CloudQrExtraOption> Options { get; set; } = new();
    }

    private sealed class CloudQrExtraOption
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public decimal Price { get; set; }
    }

    private sealed class CloudQrTable
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public string Area { get; set; } = "";
        public int SortOrder { get; set; }
        public bool IsActive { get; set; }
    }

    /// <summary>
    /// One pending cloud event. Payload holds type-specific JSON, and RequestKey, when present,
    /// drives the idempotency key.
    /// </summary>
    private sealed class CloudQrEvent
    {
        public long Id { get; set; }
        public int TableId { get; set; }
        public string TableName { get; set; } = "";
        public string EventType { get; set; } = "";
        public string Payload { get; set; } = "";
        public string CreatedAt { get; set; } = "";
        public string RequestKey { get; set; } = "";
    }

    private sealed class CloudQrAckRequest
    {
        public string LicenseNumber { get; set; } = "";
        public string InstallationId { get; set; } = "";
        public string LicenseKey { get; set; } = "";
        public List<long> EventIds { get; set; } = new();
    }

    /// <summary>
    /// Order payload. Source selects the mobile-waiter channel, and WaiterName is used only in that
    /// case.
    /// </summary>
    private sealed class CloudQrOrderPayload
    {
        public string Note { get; set; } = "";
        public List<CloudQrOrderItem> Items { get; set; } = new();
        public string Source { get; set; } = "";
        public string WaiterName { get; set; } = "";
    }

    private sealed class CloudQrOrderItem
    {
        public int ProductId { get; set; }
        public int Quantity { get; set; }
        public string Note { get; set; } = "";
        public List<int> ExtraOptionIds { get; set; } = new();
    }

    private sealed class CloudQrWaiterPayload
    {
        public string Note { get; set; } = "";
    }

    /// <summary>
    /// Resolves the credentials used for every QR call, or returns null after recording why in
    /// _lastError; exceptions are caught and reported the same way.
    /// </summary>
    internal static async Task<(string LicenseNumber, string InstallationId, string BusinessName, string LicenseKey)?> GetIdentityAsync(bool forceResolve = false)
    {
        try
        {
            var central = new CentralLicenseService();
            var registration = new LicenseService().GetRegistration();
            // An empty online answer falls back to the cached status.
            var status = await central.GetStatusAsync(false).ConfigureAwait(false) ?? central.GetCachedStatus();
            if (forceResolve)
                status = await central.GetStatusAsync(false).ConfigureAwait(false) ?? central.GetCachedStatus();
            var installationId = central.GetInstallationId();
            // Requires a usable status whose installation id matches this installation's id,
            // compared case-insensitively.
            if (status == null || !status.CanUse || !string.Equals(status.InstallationId, installationId, StringComparison.OrdinalIgnoreCase))
            {
                _lastError = "QR için doğrulanmış lisans/kurulum eşleşmesi bulunamadı; kurulum kimliği değiştirilmedi.";
                return null;
            }

            var licenseNumber = (status.LicenseNumber ?? "").Trim();
            // A locally registered license number, when present, must equal the centrally verified
            // one.
            if (string.IsNullOrWhiteSpace(licenseNumber) || (registration != null && !string.IsNullOrWhiteSpace(registration.LicenseNumber) && !string.Equals(registration.LicenseNumber.Trim(), licenseNumber, StringComparison.OrdinalIgnoreCase)))
            {
                _lastError = "QR lisans numarası merkezdeki doğrulanmış lisansla eşleşmiyor.";
                return null;
            }

            var licenseKey = (status.LicenseKey ?? "").Trim();
            if (string.IsNullOrWhiteSpace(licenseKey))
            {
                _lastError = "QR için merkezde doğrulanmış lisans anahtarı bulunamadı.";
                return null;
            }

            // The business name comes from the local registration, then the central status, then a
            // fixed default.
            var businessName = (registration?.BusinessName ?? "").Trim();
            if (string.IsNullOrWhiteSpace(businessName)) businessName = (status.BusinessName ?? "").Trim();
            if (string.IsNullOrWhiteSpace(businessName)) businessName = "GALRELIX RESTORAN";
            return (licenseNumber, installationId, businessName, licenseKey);
        }
        catch (Exception ex)
        {
            _lastError = "QR lisans bağlantı hatası: " + ex.GetBaseException().Message;
            return null;
        }
    }

    /// <summary>
    /// The key header is added only when the key is non-empty; TryAddWithoutValidation skips the
    /// header value format checks.
    /// </summary>
    internal static void ApplyAuthHeaders(HttpRequestMessage request, (string LicenseNumber, string InstallationId, string BusinessName, string LicenseKey) identity)
    {
        request.Headers.TryAddWithoutValidation("X-GALRELIX-LICENSE", identity.LicenseNumber);
        request.Headers.TryAddWithoutValidation("X-GALRELIX-INSTALLATION", identity.InstallationId);
        if (!string.IsNullOrWhiteSpace(identity.LicenseKey))
            request.Headers.TryAddWithoutValidation("X-GALRELIX-LICENSE-KEY", identity.LicenseKey);
    }

    private static bool IsWebUrl(string? value)
    {
        return Uri.TryCreate(value?.Trim(), UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
    }
}
