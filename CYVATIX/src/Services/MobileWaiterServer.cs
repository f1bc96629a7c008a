/*
 * Runs a small HTTP server over a raw TcpListener that serves the waiter and PC web pages and
 * their JSON endpoints to devices on the restaurant's local network. Start launches an accept loop
 * that hands each connection to HandleClient on the thread pool. HandleClient rejects non-private
 * addresses, parses one request with ReadRequest, serves the two icons directly, and passes
 * everything else to Route, whose tuple is written back as a single response. The channel
 * endpoints here open quick-sale and package orders on generated tables, list them and update
 * delivery details, raising OrderReceived after each committed change. The session dictionaries
 * are shared by all request threads, so they use concurrent collections.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.IO.Compression;
using System.Text.Json;
using QRCoder;
using CYVATIX.Data;
using CYVATIX.Models;
using WindowsPrinting = System.Printing;

namespace CYVATIX.Services;

public sealed partial class MobileWaiterServer : IDisposable
{
    /// <summary>
    /// Holds the port from the last successful Start and stays at the default until then;
    /// GetLocalUrl builds its address from it.
    /// </summary>
    public int Port { get; private set; } = 8787;
    /// <summary>
    /// Running state comes only from the listener field, so Stop setting it to null is what lets
    /// Start run again.
    /// </summary>
    public bool IsRunning => listener != null;
    /// <summary>
    /// Raised on whichever thread-pool thread handled the request, not on a UI thread, so
    /// subscribers must marshal themselves.
    /// </summary>
    public event Action? OrderReceived;
    private readonly ConcurrentDictionary<string, MobileSession> sessions = new();
    /// <summary>
    /// Maps a key to a user id and expiry time; Stop clears this map, so management logins end on
    /// restart while entries in sessions stay in memory.
    /// </summary>
    private readonly ConcurrentDictionary<string, (int UserId, DateTime Expires)> managementSessions = new();
    private readonly ConcurrentDictionary<string, DateTime> sessionsReplacedByOtherDevice = new();
    private readonly object waiterLoginLock = new();
    private readonly object sessionFileLock = new();
    private TcpListener? listener;
    /// <summary>
    /// Its token reaches AcceptLoop and every HandleClient; Stop cancels it before stopping the
    /// listener.
    /// </summary>
    private CancellationTokenSource? cts;

    public MobileWaiterServer()
    {
        // CreateDirectory does nothing when the folder already exists, so constructing the server
        // repeatedly is harmless.
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRATEDOR");
        Directory.CreateDirectory(folder);
        sessionFilePath = Path.Combine(folder, "mobile_waiter_sessions.json");
        // Loading happens in the constructor, so remembered sessions exist before Start is ever
        // called.
        LoadRememberedSessions();
    }

    public void Start(int port = 8787)
    {
        // A second Start while running is ignored, even when a different port is passed.
        if (IsRunning) return;
        // The fields are assigned only after the listener starts, so a bind failure such as a busy
        // port leaves IsRunning false.
        var startedCts = new CancellationTokenSource();
        var startedListener = new TcpListener(IPAddress.Any, port);
        try
        {
            startedListener.Start();
            Port = port;
            cts = startedCts;
            listener = startedListener;
            // The loop runs without being awaited; its own catch blocks handle failures, so
            // nothing surfaces here.
            _ = AcceptLoop(startedCts.Token);
        }
        catch
        {
            try { startedListener.Stop(); } catch { }
            startedCts.Dispose();
            // Rethrown after cleanup so the caller sees why the port could not be opened.
            throw;
        }
    }

    public void Stop()
    {
        // Cancelling first makes the pending AcceptTcpClientAsync and in-flight handlers observe
        // cancellation; stopping the listener then releases the socket.
        try { cts?.Cancel(); } catch { }
        try { listener?.Stop(); } catch { }
        listener = null;
        managementSessions.Clear();
        cts?.Dispose();
        cts = null;
    }

    public string GetLocalUrl()
    {
        // UDP soketi bağlanarak yönlendirme tablosundan birincil LAN adresini seçer
        try
        {
            using var sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            sock.Connect("8.8.8.8", 65530);
            // After Connect the local endpoint is the interface the OS would route through; since
            // nothing is written, no datagram leaves the machine.
            if (sock.LocalEndPoint is IPEndPoint ep)
                return $"http://{ep.Address}:{Port}/garson";
        }
        catch { }
        // Used when there is no IPv4 route or the socket call throws.
        var best = LocalNetworkInfo.GetLanIp();
        return $"http://{best}:{Port}/garson";
    }

    private async Task AcceptLoop(CancellationToken token)
    {
        // The null check also ends the loop once Stop has cleared the listener.
        while (!token.IsCancellationRequested && listener != null)
        {
            try
            {
                var client = await listener.AcceptTcpClientAsync(token);
                // Each client gets its own task, so a slow client cannot block further accepts.
                _ = Task.Run(() => HandleClient(client, token), token);
            }
            catch (OperationCanceledException) { break; }
            catch
            {
                // Any other accept failure while not cancelled shuts the server down, making
                // IsRunning false so Start can be called again.
                if (!token.IsCancellationRequested)
                    Stop();
                break;
            }
        }
    }

    private async Task HandleClient(TcpClient client, CancellationToken token)
    {
        // Disposing client and stream closes the connection after one response, so each connection
        // carries exactly one request.
        using (client)
        using (var stream = client.GetStream())
        {
            try
            {
                // The address check runs before any bytes are read, so outside clients never reach
                // the parser.
                if (!IsLocalNetworkClient(client.Client.RemoteEndPoint))
                {
                    await WriteResponse(stream, 403, "text/plain; charset=utf-8", "GALRELIX Garson yalnız restoranın yerel Wi-Fi/LAN ağından kullanılabilir.", token);
                    return;
                }
                var request = await ReadRequest(stream, token);
                if (request == null) return;
                // The query string is dropped for icon matching; Route strips it again for its own
                // matching.
                var path = request.Value.Path.Split('?')[0];
                if (request.Value.Method == "GET" && path == "/app-icon.png")
                {
                    await WriteBinaryResponse(stream, 200, "image/png", Convert.FromBase64String(AppIconPngBase64), token);
                    return;
                }

                if (request.Value.Method == "GET" && path == "/pc-app-icon.png")
                {
                    await WriteBinaryResponse(stream, 200, "image/png", Convert.FromBase64String(PcAppIconPngBase64), token);
                    return;
                }

                var response = Route(request.Value.Method, request.Value.Path, request.Value.Body);
                await WriteResponse(stream, response.Status, response.ContentType, response.Body, token);
            }
            catch (Exception ex)
            {
                // Exceptions from parsing or any handler become a JSON 500 carrying the message;
                // if the connection is already gone, that write failure is swallowed.
                try { await WriteResponse(stream, 500, "application/json; charset=utf-8", JsonSerializer.Serialize(new { ok=false, message=ex.Message }), token); } catch { }
            }
        }
    }
    private static bool IsLocalNetworkClient(EndPoint? endpoint)
    {
        if (endpoint is not IPEndPoint ip) return false;
        var a = ip.Address;
        if (IPAddress.IsLoopback(a)) return true;
        if (a.AddressFamily != AddressFamily.InterNetwork) return false;
        var b = a.GetAddressBytes();
        if (b[0] == 10) return true;
        if (b[0] == 192 && b[1] == 168) return true;
        if (b[0] == 172 && b[1] >= 16 && b[1] <= 31) return true;
        if (b[0] == 169 && b[1] == 254) return true;
        return false;
    }

    private static async Task<(string Method, string Path, string Body)?> ReadRequest(NetworkStream stream, CancellationToken token)
    {
        // Accumulates reads until the blank line ending the headers is found and Content-Length
        // bytes follow it. With headerEnd=100 and Content-Length 50, reading stops once 154 bytes
        // are held.
        var buffer = new byte[8192];
        using var ms = new MemoryStream();
        int headerEnd = -1, contentLength = 0;
        // The cap is checked before each read, so up to 1 MiB plus 8191 bytes can accumulate;
        // reaching it or end of stream stops the loop.
        while (ms.Length < 1024 * 1024)
        {
            int read = await stream.ReadAsync(buffer.AsMemory(0, buffer.Length), token);
            if (read <= 0) break;
            ms.Write(buffer, 0, read);
            var arr = ms.ToArray();
            // The whole buffer is copied and rescanned on every read, so a terminator split across
            // two reads is still found.
            headerEnd = IndexOf(arr, new byte[] { 13, 10, 13, 10 });
            if (headerEnd >= 0)
            {
                var header = Encoding.UTF8.GetString(arr, 0, headerEnd);
                foreach (var line in header.Split("\r\n"))
                    if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                        int.TryParse(line.Split(':', 2)[1].Trim(), out contentLength);
                if (arr.Length >= headerEnd + 4 + contentLength) break;
            }
        }
        // Returns null when the stream ended or the cap was hit before the header terminator
        // appeared.
        if (headerEnd < 0) return null;
        var all = ms.ToArray();
        // Method and path are the first two space-separated tokens, so "POST /api/order HTTP/1.1"
        // gives ("POST", "/api/order").
        var firstLine = Encoding.UTF8.GetString(all, 0, headerEnd).Split("\r\n")[0];
        var parts = firstLine.Split(' ');
        if (parts.Length < 2) return null;
        // The length is clamped to the bytes actually received, so a short body is decoded as far
        // as it arrived instead of throwing.
        string body = contentLength > 0 ? Encoding.UTF8.GetString(all, headerEnd + 4, Math.Min(contentLength, all.Length - headerEnd - 4)) : "";
        return (parts[0], parts[1], body);
    }
    /// <summary>
    /// Naive scan returning the first match offset, or -1 when none exists or the source is shorter
    /// than the pattern.
    /// </summary>
    private static int IndexOf(byte[] source, byte[] pattern)
    {
        for (int i = 0; i <= source.Length - pattern.Length; i++)
        {
            bool ok = true;
            for (int j = 0; j < pattern.Length; j++) if (source[i + j] != pattern[j]) { ok = false; break; }
            if (ok) return i;
        }
        return -1;
    }
    /// <summary>
    /// Matching is exact and case-sensitive on method and query-free path; pages, manifests and the
    /// service worker are GETs, every API is a POST with a JSON body, and anything else gets a
    /// plain 404.
    /// </summary>
    private (int Status, string ContentType, string Body) Route(string method, string rawPath, string body)
    {
        var path = rawPath.Split('?')[0];
        if (method == "GET" && (path == "/" || path == "/index.html" || path == "/garson" || path == "/garson/"))
            return (200, "text/html; charset=utf-8", WaiterHtml);
        if (method == "GET" && (path == "/pc" || path == "/pc/" || path == "/garson/pc"))
            return (200, "text/html; charset=utf-8", PcWaiterHtml);
        if (method == "GET" && path == "/pc-manifest.json")
            return (200, "application/manifest+json; charset=utf-8", PcManifestJson);
        if (method == "GET" && path == "/manifest.json")
            return (200, "application/manifest+json; charset=utf-8", ManifestJson);
        if (method == "GET" && path == "/sw.js")
            return (200, "application/javascript; charset=utf-8", ServiceWorkerJs);
        if (method == "POST" && path == "/api/login") return Login(body);
        if (method == "POST" && path == "/api/pc/manage-login") return ManagementLogin(body);
        if (method == "POST" && path == "/api/pc/manage-state") return ManagementState(body);
        if (method == "POST" && path == "/api/pc/manage-logout") return ManagementLogout(body);
        if (method == "POST" && path == "/api/pc/manage-product") return ManagementProduct(body);
        if (method == "POST" && path == "/api/pc/manage-stock") return ManagementStock(body);
        if (method == "POST" && path == "/api/pc/manage-courier") return ManagementCourier(body);
        if (method == "POST" && path == "/api/pc/channel-start") return ChannelStart(body);
        if (method == "POST" && path == "/api/pc/channel-state") return ChannelState(body);
        if (method == "POST" && path == "/api/pc/channel-update") return ChannelUpdate(body);
        if (method == "POST" && path == "/api/pc/package-print") return PackagePrint(body);
        if (method == "POST" && path == "/api/pc/package-report") return PackageReport(body);
        if (method == "POST" && path == "/api/state") return State(body);
        if (method == "POST" && path == "/api/table") return TableDetail(body);
        if (method == "POST" && path == "/api/product-options") return ProductOptions(body);
        if (method == "POST" && path == "/api/order") return CreateOrder(body);
        if (method == "POST" && path == "/api/pc/item-quantity") return PcItemQuantity(body);
        if (method == "POST" && path == "/api/pc/cancel-items") return PcChangeItems(body, false);
        if (method == "POST" && path == "/api/pc/return-items") return PcChangeItems(body, true);
        if (method == "POST" && path == "/api/cancel-item") return ChangeOrderItem(body, false);
        if (method == "POST" && path == "/api/return-item") return ChangeOrderItem(body, true);
        if (method == "POST" && path == "/api/order-note") return SaveOrderNote(body);
        if (method == "POST" && path == "/api/send-kitchen") return SendKitchen(body);
        if (method == "POST" && path == "/api/print-bill") return PrintBill(body);
        if (method == "POST" && path == "/api/pc/print-data") return PcPrintData(body);
        if (method == "POST" && path == "/api/pc/scale-status") return PcScaleStatus(body);
        if (method == "POST" && path == "/api/pc/weighing-save") return PcWeighingSave(body);
        if (method == "POST" && path == "/api/pc/weighing-claim") return PcWeighingClaim(body);
        if (method == "POST" && path == "/api/pc/weighing-print-main") return PcWeighingPrintMain(body);
        if (method == "POST" && path == "/api/pc/receipt-options") return PcReceiptOptions(body);
        if (method == "POST" && path == "/api/pay") return Pay(body);
        if (method == "POST" && path == "/api/bill-request") return BillRequest(body);
        if (method == "POST" && path == "/api/notification-ack") return AcknowledgeNotification(body);
        return (404, "text/plain; charset=utf-8", "Not found");
    }

    private (int, string, string) ChannelStart(string body)
    {
        var req = JsonSerializer.Deserialize<ChannelStartRequest>(body, JsonOpts);
        var (session, error) = Authorize(req?.Token);
        if (error != null) return error.Value;
        // && binds tighter than ||, so this rejects a null request or any channel other than the
        // two named ones.
        if (req == null || req.Channel != "Hızlı Satış" && req.Channel != "Paket Satış")
            return JsonError(400, "Geçersiz satış bölümü.");
        // Both channels need "sales"; a package channel also needs "package".
        if (!Has(session!, "sales") || req.Channel == "Paket Satış" && !Has(session!, "package"))
            return JsonError(403, "Bu satış bölümü için yetkiniz yok.");
        using var db = new AppDbContext();
        // Orders can only be opened while a day session is open; otherwise 409 is returned before
        // any write.
        if (!db.DaySessions.Any(x => x.IsOpen)) return JsonError(409, "Ana kasada önce GÜN BAŞI yapılmalı.");
        using var tx = db.Database.BeginTransaction();
        // Each order gets its own table named from the clock, for example "Paket 143025123".
        // SortOrder is 9995 plus the current table count, so 12 tables give 10007.
        var table = new RestaurantTable{ Name = (req.Channel=="Hızlı Satış" ? "Hızlı Satış " : "Paket ") + DateTime.Now.ToString("HHmmssfff"), Area="SERVİS", SortOrder=9995+db.RestaurantTables.Count(), IsActive = true };
        // Saving here generates table.Id before the order refers to it; the transaction rolls both
        // back if the second save fails.
        db.RestaurantTables.Add(table); db.SaveChanges();
        var order = new RestaurantOrder { RestaurantTableId=table.Id, IsOpen=true, OpenedAt=DateTime.Now, OrderChannel=req.Channel, OpenedByUserName=session!.DisplayName, DeliveryStatus=req.Channel=="Paket Satış" ? "Mutfakta" : "" };
        db.RestaurantOrders.Add(order); db.SaveChanges(); tx.Commit();
        OrderReceived?.Invoke();
        return JsonOk(new { ok=true, tableId=table.Id, orderId=order.Id });
    }

    private (int, string, string) ChannelState(string body)
    {
        var req = JsonSerializer.Deserialize<TokenRequest>(body, JsonOpts);
        var auth = Authorize(req?.Token);
        if (auth.Response != null) return auth.Response.Value;
        using var db = new AppDbContext();
        // Quick sales appear only while open, but package orders stay listed until delivered, even
        // after payment closes them.
        var orders = db.RestaurantOrders.Where(o => (o.OrderChannel=="Hızlı Satış" && o.IsOpen) || (o.OrderChannel=="Paket Satış" && o.DeliveryStatus!="Teslim Edildi"))
            .OrderByDescending(o=>o.OpenedAt).Take(150).ToList().Where(o => o.OrderChannel=="Hızlı Satış" ? Has(auth.Session!,"sales") : Has(auth.Session!,"package")).ToList();
        // The courier list is filled only for users with courier or package rights; others receive
        // an empty list.
        return JsonOk(new { ok=true, orders = orders.Select(o=>new { o.Id,o.RestaurantTableId,o.OrderChannel,o.CustomerName,o.CustomerPhone,o.CustomerAddress,o.CourierName,o.DeliveryStatus,o.TotalAmount,o.KitchenSentAt,o.OpenedAt,o.Note,o.IsOpen }), couriers = Has(auth.Session!,"courier") || Has(auth.Session!,"package") ? db.Couriers.Where(c=>c.IsActive).OrderBy(c=>c.Name).Select(c=>c.Name).ToList() : new List<string>() });
    }

    private (int, string, string) ChannelUpdate(string body)
    {
        var req = JsonSerializer.Deserialize<ChannelUpdateRequest>(body, JsonOpts);
        var auth = Authorize(req?.Token);
        if (auth.Response != null) return auth.Response.Value;
        if (req == null || req.TableId <= 0) return JsonError(400, "Paket seçilmedi.");
        if (!Has(auth.Session!, "package")) return JsonError(403, "Paket servis yetkiniz yok.");
        using var db = new AppDbContext();
        // Prefers an open package order on the table and then the highest Id, so a reused table
        // resolves to its current order.
        var order = db.RestaurantOrders.Where(o => o.RestaurantTableId == req.TableId && o.OrderChannel == "Paket Satış")
            .OrderByDescending(o => o.IsOpen).ThenByDescending(o => o.Id).FirstOrDefault();
        if (order == null) return JsonError(404, "Paket siparişi bulunamadı.");
        if (order.DeliveryStatus == "Teslim Edildi") return JsonError(409, "Bu sipariş zaten teslim edilmiş.");
        var status = (req.DeliveryStatus ?? "").Trim();
        // An empty status passes and leaves the current DeliveryStatus unchanged.
        if (status != "" && status != "Mutfakta" && status != "Hazır" && status != "Yolda" && status != "Teslim Edildi")
            return JsonError(400, "Bilinmeyen paket durumu.");
        var courier = (req.CourierName ?? "").Trim();
        if (courier.Length > 0 && !db.Couriers.Any(c => c.IsActive && c.Name == courier)) return JsonError(400, "Kurye ana kasada kayıtlı değil.");
        // Only the courier sent in this request counts; one already stored on the order does not
        // satisfy this check.
        if (status == "Yolda" && courier.Length == 0) return JsonError(400, "Yola çıkarmadan önce kurye seçin.");
        // Delivery can be marked only once the order is closed and a paid sale references it.
        if (status == "Teslim Edildi" && (order.IsOpen || !db.Sales.Any(s => s.RestaurantOrderId == order.Id && s.IsPaid))) return JsonError(409, "Siparişin tahsilatını tamamlayın; ardından TESLİM EDİLDİ işaretleyin.");
        // Customer fields are always overwritten, trimmed and cut to 120, 40 and 300 characters; a
        // missing or blank value clears the stored one.
        order.CustomerName = (req.CustomerName ?? "").Trim().Length > 120 ? req.CustomerName!.Trim()[..120] : (req.CustomerName ?? "").Trim();
        order.CustomerPhone = (req.CustomerPhone ?? "").Trim().Length > 40 ? req.CustomerPhone!.Trim()[..40] : (req.CustomerPhone ?? "").Trim();
        order.CustomerAddress = (req.CustomerAddress ?? "").Trim().Length > 300 ? req.CustomerAddress!.Trim()[..300] : (req.CustomerAddress ?? "").Trim();
        if (status != "") order.DeliveryStatus = status;
        if (courier.Length > 0) order.CourierName = courier;
        // Both timestamps are set only the first time their status is reached, so repeating an
        // update keeps the original times.
        if (status == "Yolda" && order.CourierAssignedAt == null) order.CourierAssignedAt = DateTime.Now;
        if (status == "Teslim Edildi" && order.DeliveredAt == null) order.DeliveredAt = DateTime.Now;
        db.SaveChanges();
        OrderReceived?.Invoke();
        return JsonOk(new { ok = true, note = "Paket bilgileri ana kasada güncellendi." });
    }
}
