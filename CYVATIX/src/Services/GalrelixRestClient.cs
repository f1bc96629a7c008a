/*
 * Connects a client terminal to the main register's HTTP service: it builds URLs, sends change
 * bundles and heartbeats, reads terminal status and pulls a full snapshot into a local mirror
 * database. Each refresh first flushes the offline outbox and pulls only when nothing is left
 * queued. A full pull deletes every mirrored table and reinserts the server's rows in one
 * transaction, carrying over product images found on the device. ApplyChanges retries only certain
 * order id conflicts, and records created offline get negative temporary ids kept apart by
 * terminal. One lock serializes pulls, and at most one background refresh exists at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using CYVATIX.Data;
using CYVATIX.Models;
using Microsoft.EntityFrameworkCore;

namespace CYVATIX.Services;

public static class GalrelixRestClient
{
    /// <summary>
    /// Used for full pulls, health checks and terminal status, which can return large bodies; a
    /// pull also passes its own cancellation token, so the shorter of the two limits applies.
    /// </summary>
    private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Short limit for change submissions, so a write the main register does not answer fails
    /// within about three seconds per attempt.
    /// </summary>
    private static readonly HttpClient WriteHttp = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
    /// <summary>
    /// Shared by heartbeats and the stamp read, so these small probes fail fast when the main
    /// register is unreachable.
    /// </summary>
    private static readonly HttpClient HeartbeatHttp = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
    /// <summary>
    /// Held around every full pull so a forced refresh and a background refresh never rebuild the
    /// mirror at the same time.
    /// </summary>
    private static readonly object RefreshSync = new();
    private static DateTime _lastRefreshUtc = DateTime.MinValue;
    private static DateTime _lastFullPullUtc = DateTime.MinValue;
    /// <summary>
    /// Seeded from the tick count masked to 28 bits, giving a non-negative start between 0 and
    /// 268,435,455 that differs between launches; AllocateTemporaryId increments it.
    /// </summary>
    private static int _tempCounter = Environment.TickCount & 0x0fffffff;
    /// <summary>
    /// Earliest time the next background refresh may start; each background run moves it one second
    /// ahead, whether it failed or not.
    /// </summary>
    private static DateTime _nextRefreshUtc = DateTime.MinValue;
    /// <summary>
    /// 1 while a background refresh task is queued or running, 0 otherwise; switched with
    /// Interlocked so that only one such task exists at a time.
    /// </summary>
    private static int _refreshQueued;
    /// <summary>
    /// Updated from a successful full pull only when the server sends a non-zero stamp.
    /// </summary>
    private static long _lastRemoteStamp;

    /// <summary>
    /// Goes through BuildUrl, so the scheme and any port in the server setting are dropped in
    /// favour of the service port; no token headers are added.
    /// </summary>
    public static string BillPrintUrl(DatabaseSettings settings)
    {
        return BuildUrl(settings, "/api/print/bill");
    }

    public static int PendingOfflineChangeCount => RestOfflineOutbox.PendingCount;
    public static bool IsOfflineSyncing => RestOfflineOutbox.IsFlushing;

    public static void QueueBackgroundOutboxFlush()
    {
        RestOfflineOutbox.QueueFlush();
    }

    /// <summary>
    /// Compared case-insensitively, so "client" and "CLIENT" both count; any other role, including
    /// null, is treated as the main register.
    /// </summary>
    public static bool IsClient => string.Equals(DatabaseSettingsService.Current.Role, "Client", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Unauthenticated probe; a non-success status throws from EnsureSuccessStatusCode, and network
    /// errors propagate to the caller.
    /// </summary>
    public static void TestConnection(DatabaseSettings settings)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, BuildUrl(settings, "/health"));
        Http.Send(request).EnsureSuccessStatusCode();
    }

    public static void ForceRefresh(DatabaseSettings settings)
    {
        // Queued offline changes are sent first; if any remain, the pull is refused with the
        // operator message instead of replacing the mirror.
        RestOfflineOutbox.FlushNow(250);
        if (RestOfflineOutbox.PendingCount > 0)
        {
            throw new InvalidOperationException("EK KASA'da aktarilmayi bekleyen offline islemler var. ANA KASA baglantisini kontrol edin.");
        }

        lock (RefreshSync)
        {
            PullIntoLocalMirror(settings, TimeSpan.FromSeconds(30));
            _lastRefreshUtc = DateTime.UtcNow;
            _lastFullPullUtc = DateTime.UtcNow;
        }
    }

    public static void RefreshIfNeeded()
    {
        // Never pulls inline: callers return at once and see new data only after the background
        // task finishes.
        QueueBackgroundRefresh();
    }

    public static void QueueBackgroundRefresh()
    {
        // Does nothing on the main register and during the one-second pause after the previous
        // background run.
        if (!IsClient || DateTime.UtcNow < _nextRefreshUtc) return;
        // Claims the flag atomically; a caller that loses the race returns, so concurrent calls
        // queue at most one task.
        if (Interlocked.CompareExchange(ref _refreshQueued, 1, 0) != 0) return;

        _ = Task.Run(() =>
        {
            try
            {
                RestOfflineOutbox.FlushNow(250);
                // Changes still queued after the flush put the pull off by a second rather than
                // rebuilding the mirror now.
                if (RestOfflineOutbox.PendingCount > 0)
                {
                    _nextRefreshUtc = DateTime.UtcNow.AddSeconds(1);
                    return;
                }

                lock (RefreshSync)
                {
                    // Checked again under the lock, because another background run may have
                    // finished and moved the pause forward while this one waited.
                    if (DateTime.UtcNow < _nextRefreshUtc) return;

                    PullIntoLocalMirror(DatabaseSettingsService.Current, TimeSpan.FromSeconds(10));
                    _lastRefreshUtc = DateTime.UtcNow;
                    _lastFullPullUtc = DateTime.UtcNow;
                    _nextRefreshUtc = DateTime.UtcNow.AddSeconds(1);
                }
            }
            catch (Exception ex)
            {
                // Failures also pause for a second, so an unreachable main register is retried at
                // most once per second rather than on every call.
                _nextRefreshUtc = DateTime.UtcNow.AddSeconds(1);
                // The failure is appended to a log file under the local application data folder;
                // the inner empty catch keeps a logging error from faulting the task.
                try
                {
                    var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRATEDOR");
                    Directory.CreateDirectory(folder);
                    File.AppendAllText(Path.Combine(folder, "ek_kasa_baglanti.log"), $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Arka plan veri yenileme: {ex.GetBaseException().Message}{Environment.NewLine}");
                }
                catch { }
            }
            finally
            {
                // Cleared on every exit path, including the early returns, so the next call can
                // queue a new task.
                Interlocked.Exchange(ref _refreshQueued, 0);
            }
        });
    }

    /// <summary>
    /// Adds its own two-second token on top of the three-second client limit; a null body yields 0.
    /// </summary>
    private static long ReadRemoteStamp(DatabaseSettings settings)
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        using var request = Authorized(settings, HttpMethod.Get, "/api/sync/stamp");
        using var response = HeartbeatHttp.Send(request, cts.Token);
        response.EnsureSuccessStatusCode();
        var result = response.Content.ReadFromJsonAsync<RestSyncStamp>(RestJson.Options, cts.Token).GetAwaiter().GetResult();
        return result?.Stamp ?? 0L;
    }

    private static void PullIntoLocalMirror(DatabaseSettings settings, TimeSpan requestTimeout)
    {
        // The token limits the send; a non-success status becomes an exception carrying the status
        // code, and an empty body is rejected before the local database is touched.
        using var cts = new CancellationTokenSource(requestTimeout);
        using var request = Authorized(settings, HttpMethod.Get, "/api/sync/all");
        using var response = Http.Send(request, cts.Token);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"ANA KASA REST veri servisi cevap vermedi ({(int)response.StatusCode}).");

        var payload = response.Content.ReadFromJsonAsync<RestSyncPayload>(RestJson.Options).GetAwaiter().GetResult()
            ?? throw new InvalidOperationException("ANA KASA boş veri gönderdi.");

        // Opens the local mirror without seeding; the transaction is committed only after both the
        // deletes and the inserts are saved, so an exception in between rolls back to the previous
        // mirror contents when the transaction is disposed.
        using var db = new AppDbContext(DatabaseSettingsService.LocalClientMirrorConnectionString(), false, skipSeed: true);
        using var transaction = db.Database.BeginTransaction();

        // Clear in FK-safe order: children first, parents last
        db.OnlineOrderItems.RemoveRange(db.OnlineOrderItems);
        db.RestaurantOrderItems.RemoveRange(db.RestaurantOrderItems);
        db.RestaurantOrderPayments.RemoveRange(db.RestaurantOrderPayments);
        db.RestaurantReturnRecords.RemoveRange(db.RestaurantReturnRecords);
        db.SalePayments.RemoveRange(db.SalePayments);
        db.SaleItems.RemoveRange(db.SaleItems);
        db.RecipeItems.RemoveRange(db.RecipeItems);
        db.StockMovements.RemoveRange(db.StockMovements);
        db.CashTransactions.RemoveRange(db.CashTransactions);
        db.CustomerAccountTransactions.RemoveRange(db.CustomerAccountTransactions);
        db.CourierAccountTransactions.RemoveRange(db.CourierAccountTransactions);
        db.OrderReopenLogs.RemoveRange(db.OrderReopenLogs);
        db.ProductExtraGroups.RemoveRange(db.ProductExtraGroups);
        db.CategoryExtraGroups.RemoveRange(db.CategoryExtraGroups);
        db.MenuExtraOptions.RemoveRange(db.MenuExtraOptions);
        db.MenuExtraGroups.RemoveRange(db.MenuExtraGroups);
        db.QuickProducts.RemoveRange(db.QuickProducts);
        db.RestaurantOrders.RemoveRange(db.RestaurantOrders);
        db.Sales.RemoveRange(db.Sales);
        db.OnlineOrders.RemoveRange(db.OnlineOrders);

        // Preserve local image references before removing products
        var existingProductImages = db.Products.AsNoTracking()
            .Select(x => new { x.Id, x.ImageUrl })
            .ToList()
            .ToDictionary(x => x.Id, x => ProductImageStorage.Resolve(x.ImageUrl, x.Id));

        // Remember valid local images before removing products so they survive
        foreach (var kvp in existingProductImages)
        {
            // A value counts only if it is a cloud image or a file that exists on this device;
            // those are passed to RememberProduct.
            if (!string.IsNullOrWhiteSpace(kvp.Value)
                && (ProductImageStorage.IsCloudImage(kvp.Value) || File.Exists(kvp.Value)))
                ProductImageStorage.RememberProduct(kvp.Key, kvp.Value);
        }

        db.Products.RemoveRange(db.Products);
        db.QuickCategories.RemoveRange(db.QuickCategories);
        db.RestaurantMenuCategories.RemoveRange(db.RestaurantMenuCategories);
        db.RestaurantTables.RemoveRange(db.RestaurantTables);
        db.RestaurantCustomers.RemoveRange(db.RestaurantCustomers);
        db.CallerIdSettings.RemoveRange(db.CallerIdSettings);
        db.CallerCallLogs.RemoveRange(db.CallerCallLogs);
        db.QrWaiterCalls.RemoveRange(db.QrWaiterCalls);
        db.DaySessions.RemoveRange(db.DaySessions);
        db.Couriers.RemoveRange(db.Couriers);
        db.Users.RemoveRange(db.Users);
        db.CustomerRegistrations.RemoveRange(db.CustomerRegistrations);
        // Saving the deletes first means the server's rows, which reuse the same keys, go into
        // empty tables.
        db.SaveChanges();

        // Merge image URLs: prefer any available image — newer server URL, or saved device image as fallback
        foreach (var product in payload.Products)
        {
            // Products that are new on the server have no entry, so localImg stays null and
            // hasLocalImage is false.
            existingProductImages.TryGetValue(product.Id, out var localImg);
            bool hasServerImage = !string.IsNullOrWhiteSpace(product.ImageUrl)
                && (ProductImageStorage.IsCloudImage(product.ImageUrl) || File.Exists(product.ImageUrl));
            bool hasLocalImage = !string.IsNullOrWhiteSpace(localImg)
                && (ProductImageStorage.IsCloudImage(localImg) || File.Exists(localImg));

            // Example: the server sends an empty ImageUrl and the device holds an existing file
            // for that id, so the device path is kept; if the server sends a cloud URL, the cloud
            // check fails this test and the server URL stays.
            if (hasLocalImage && (!hasServerImage || (!ProductImageStorage.IsCloudImage(product.ImageUrl!) && !ProductImageStorage.IsStoredFile(product.ImageUrl))))
                product.ImageUrl = localImg; // server has no cloud/file URL (empty or old local path) — keep device image
            else if (hasServerImage)
                product.ImageUrl = product.ImageUrl; // server's cloud/file URL is authoritative
            else if (hasLocalImage)
                product.ImageUrl = localImg; // server unavailable — device image as fallback
        }

        // Ensure local paths are stable image files before merging; skip folder paths and URLs that don't resolve
        foreach (var product in payload.Products)
        {
            // The barcode is passed as an extra hint; the result replaces ImageUrl only when it
            // names a stored file, and other values are left as they are.
            var resolved = ProductImageStorage.Resolve(product.ImageUrl, product.Id, product.Barcode);
            if (ProductImageStorage.IsStoredFile(resolved))
                product.ImageUrl = resolved;
        }

        // All inserts go out in one SaveChanges; EF Core orders them by foreign keys, so the order
        // of these AddRange calls need not follow the dependencies.
        db.Products.AddRange(payload.Products);
        db.Sales.AddRange(payload.Sales);
        db.SalePayments.AddRange(payload.SalePayments);
        db.SaleItems.AddRange(payload.SaleItems);
        db.RecipeItems.AddRange(payload.RecipeItems);
        db.StockMovements.AddRange(payload.StockMovements);
        db.CashTransactions.AddRange(payload.CashTransactions);
        db.Users.AddRange(payload.Users);
        db.QuickCategories.AddRange(payload.QuickCategories);
        db.QuickProducts.AddRange(payload.QuickProducts);
        db.RestaurantTables.AddRange(payload.RestaurantTables);
        db.RestaurantOrders.AddRange(payload.RestaurantOrders);
        db.RestaurantOrderItems.AddRange(payload.RestaurantOrderItems);
        db.RestaurantMenuCategories.AddRange(payload.RestaurantMenuCategories);
        db.MenuExtraGroups.AddRange(payload.MenuExtraGroups);
        db.MenuExtraOptions.AddRange(payload.MenuExtraOptions);
        db.ProductExtraGroups.AddRange(payload.ProductExtraGroups);
        db.CategoryExtraGroups.AddRange(payload.CategoryExtraGroups);
        db.RestaurantCustomers.AddRange(payload.RestaurantCustomers);
        db.RestaurantOrderPayments.AddRange(payload.RestaurantOrderPayments);
        db.RestaurantReturnRecords.AddRange(payload.RestaurantReturnRecords);
        db.CustomerAccountTransactions.AddRange(payload.CustomerAccountTransactions);
        db.CourierAccountTransactions.AddRange(payload.CourierAccountTransactions);
        db.CallerIdSettings.AddRange(payload.CallerIdSettings);
        db.CallerCallLogs.AddRange(payload.CallerCallLogs);
        db.QrWaiterCalls.AddRange(payload.QrWaiterCalls);
        db.DaySessions.AddRange(payload.DaySessions);
        db.OrderReopenLogs.AddRange(payload.OrderReopenLogs);
        db.Couriers.AddRange(payload.Couriers);
        db.OnlineOrders.AddRange(payload.OnlineOrders);
        db.OnlineOrderItems.AddRange(payload.OnlineOrderItems);
        db.CustomerRegistrations.AddRange(payload.CustomerRegistrations);
        db.SaveChanges();
        transaction.Commit();
        // Reached only after the commit succeeds, so a failed pull keeps the previous stamp.
        if (payload.ServerStamp != 0) _lastRemoteStamp = payload.ServerStamp;
    }

    public static void ApplyChanges(RestChangeBundle bundle)
    {
        var settings = DatabaseSettingsService.Current;
        for (var attempt = 0; attempt < 3; attempt++)
        {
            // The request is built again on each attempt because an HttpRequestMessage cannot be
            // sent twice.
            using var request = Authorized(settings, HttpMethod.Post, "/api/changes/apply");
            request.Content = JsonContent.Create(bundle, options: RestJson.Options);
            using var response = WriteHttp.Send(request);
            RestApplyResult? result = null;
            try
            {
                // An empty or non-JSON body leaves result null, so the status-code message below
                // is used.
                result = response.Content.ReadFromJsonAsync<RestApplyResult>(RestJson.Options).GetAwaiter().GetResult();
            }
            catch
            {
                // Keep HTTP status fallback below.
            }

            // Success needs both a 2xx status and Ok set to true in the body.
            if (response.IsSuccessStatusCode && result?.Ok == true)
                break;

            var message = result?.Message ?? $"ANA KASA kayıt işlemini kabul etmedi ({(int)response.StatusCode}).";
            // Only a 409 whose message names a restaurant order or order item id is retried; every
            // other failure throws at once.
            var transientIdConflict =
                response.StatusCode == HttpStatusCode.Conflict &&
                (message.Contains("RestaurantOrder #", StringComparison.OrdinalIgnoreCase) ||
                 message.Contains("RestaurantOrderItem #", StringComparison.OrdinalIgnoreCase));
            if (!transientIdConflict || attempt == 2)
                throw new InvalidOperationException(message);

            // Waits 200 ms after the first failure and 400 ms after the second; a third failure
            // throws.
            Thread.Sleep(200 * (attempt + 1));
        }
    }

    public static int AllocateTemporaryId()
    {
        // A missing name falls back to KASA-2, and unknown names share slot 1 with KASA-2.
        var terminal = (DatabaseSettingsService.Current.TerminalName ?? "KASA-2").ToUpperInvariant();
        var terminalNo = terminal switch
        {
            "KASA-2" => 1,
            "KASA-3" => 2,
            "KASA-4" => 3,
            "KASA-5" => 4,
            "KASA-6" => 5,
            _ => 1
        };
        // Example: KASA-3 gives terminalNo 2, and a counter value of 5 gives the id -(600,000,000
        // + 5 + 1) = -600,000,006. Because cycle stays below 250,000,000, each terminal's ids lie
        // in their own 300,000,000-wide band, and the largest magnitude, 1,750,000,000, fits in an
        // int.
        var cycle = Math.Abs(Interlocked.Increment(ref _tempCounter)) % 250_000_000;
        return -((terminalNo * 300_000_000) + cycle + 1);
    }

    public static bool TryHeartbeat(out string message)
    {
        // Never throws: exceptions become false with the base exception's message, and on the main
        // register it reports success without any network call.
        message = "";
        try
        {
            var settings = DatabaseSettingsService.Current;
            if (!IsClient)
            {
                message = "ANA KASA";
                return true;
            }

            // Reports this terminal's name, the machine name and the first non-loopback IPv4
            // address.
            var request = new RestTerminalHeartbeat
            {
                TerminalName = settings.TerminalName ?? "",
                MachineName = Environment.MachineName,
                IpAddress = LocalIpAddress()
            };

            using var httpRequest = Authorized(settings, HttpMethod.Post, "/api/terminals/heartbeat");
            httpRequest.Content = JsonContent.Create(request, options: RestJson.Options);
            using var response = HeartbeatHttp.Send(httpRequest);
            if (!response.IsSuccessStatusCode)
            {
                message = $"HTTP {(int)response.StatusCode}";
                return false;
            }

            message = "ANA KASA BAĞLI";
            return true;
        }
        catch (Exception ex)
        {
            message = ex.GetBaseException().Message;
            return false;
        }
    }

    public static List<RestTerminalStatus> GetTerminalStatus(DatabaseSettings? settings = null)
    {
        // Uses the current settings when none are passed; a non-success status throws, and a null
        // body returns an empty list.
        settings ??= DatabaseSettingsService.Current;
        using var request = Authorized(settings, HttpMethod.Get, "/api/terminals/status");
        using var response = Http.Send(request);
        response.EnsureSuccessStatusCode();
        return response.Content.ReadFromJsonAsync<List<RestTerminalStatus>>(RestJson.Options).GetAwaiter().GetResult() ?? [];
    }

    private static string LocalIpAddress()
    {
        try
        {
            // Takes the first IPv4 address that is not loopback; returns an empty string when
            // there is none or name lookup fails.
            return Dns.GetHostAddresses(Dns.GetHostName())
                .FirstOrDefault(x => x.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(x))
                ?.ToString() ?? "";
        }
        catch
        {
            return "";
        }
    }

    internal static HttpRequestMessage Authorized(DatabaseSettings settings, HttpMethod method, string path)
    {
        var request = new HttpRequestMessage(method, BuildUrl(settings, path));
        // TryAddWithoutValidation skips header format checks; a null token or terminal name is
        // sent as an empty value.
        request.Headers.TryAddWithoutValidation("X-GALRELIX-TOKEN", settings.ServiceToken ?? "");
        request.Headers.TryAddWithoutValidation("X-GALRELIX-TERMINAL", settings.TerminalName ?? "");
        return request;
    }

    private static string BuildUrl(DatabaseSettings settings, string path)
    {
        var server = (settings.Server ?? "").Trim();
        if (server.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            server = server[7..];
        if (server.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            server = server[8..];
        if (server.Contains(',')) server = server.Split(',')[0];
        if (server.Contains(':')) server = server.Split(':')[0];

        // A port written in the server string is ignored; ServicePort wins when it is positive,
        // otherwise the service default is used.
        var port = settings.ServicePort > 0 ? settings.ServicePort : GalrelixRestDataService.DefaultPort;
        if (string.IsNullOrWhiteSpace(server))
            throw new InvalidOperationException("ANA KASA IP adresi bulunamadı.");

        // The scheme is always plain http, whatever the settings held.
        return $"http://{server}:{port}{path}";
    }
}
