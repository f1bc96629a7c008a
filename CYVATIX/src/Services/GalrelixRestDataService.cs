/*
 * Hosts a small HTTP service, started only when the settings role is "Main", through which other
 * terminals on the network read and write the local SQLite database. Start builds and starts one
 * shared WebApplication under a lock, and Stop disposes it, so at most one server runs at a time.
 * Every endpoint except /health checks the X-GALRELIX-TOKEN header against the configured token
 * and opens its own short-lived AppDbContext. Terminals report heartbeats into an in-memory map,
 * poll a cheap file-based stamp, download full data, and push change bundles that ApplyChange and
 * ApplyEntity replay in one transaction.
 */
using System.Net.Sockets;
using System.Text.Json;
using CYVATIX.Data;
using CYVATIX.Models;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;

namespace CYVATIX.Services;

public static class GalrelixRestDataService
{
    /// <summary>
    /// Used when DatabaseSettings.ServicePort is zero or negative.
    /// </summary>
    public const int DefaultPort = 48241;
    /// <summary>
    /// Guards _app so that concurrent Start and Stop calls cannot build, assign or dispose the
    /// server twice.
    /// </summary>
    private static readonly object Sync = new();
    /// <summary>
    /// Assigned only after StartAsync succeeds, so IsRunning is true only while a started server
    /// exists.
    /// </summary>
    private static WebApplication? _app;
    /// <summary>
    /// Last heartbeat per terminal, keyed by terminal or machine name without regard to case; kept
    /// in memory only and empty after every process start.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, RestTerminalHeartbeat> Terminals = new(StringComparer.OrdinalIgnoreCase);
    public static bool IsRunning => _app is not null;

    public static void Start(DatabaseSettings settings)
    {
        // Any role other than "Main", in any letter case, returns without starting a server.
        if (!string.Equals(settings.Role, "Main", StringComparison.OrdinalIgnoreCase)) return;
        lock (Sync)
        {
            // Makes a repeated Start a no-op while a server is already running.
            if (_app is not null) return;
            int port = settings.ServicePort > 0 ? settings.ServicePort : DefaultPort;
            var builder = WebApplication.CreateSlimBuilder();
            // Binds to all IPv4 interfaces over plain HTTP, so other machines on the network can
            // reach the service.
            builder.WebHost.UseUrls($"http://0.0.0.0:{port}");
            var app = builder.Build();

            app.MapPost("/api/weighing-ticket/save", async (HttpRequest req) =>
            {
                string supplied = req.Headers["X-GALRELIX-TOKEN"].FirstOrDefault() ?? "";
                // An empty or whitespace ServiceToken rejects every request, so the service cannot
                // be used until a token is configured.
                if (string.IsNullOrWhiteSpace(settings.ServiceToken) || !FixedEquals(supplied, settings.ServiceToken)) return Microsoft.AspNetCore.Http.Results.Unauthorized();
                try
                {
                    var payload = await req.ReadFromJsonAsync<WeighingTicketPayload>(RestJson.Options);
                    if (payload is null) return Microsoft.AspNetCore.Http.Results.BadRequest();
                    // The handler's response is whatever SaveMain returns, serialized with the
                    // shared REST JSON options; any exception in reading or saving becomes a 400
                    // with the exception message.
                    return Microsoft.AspNetCore.Http.Results.Json(WeighingTicketService.SaveMain(payload), RestJson.Options);
                }
                catch (Exception ex) { return Microsoft.AspNetCore.Http.Results.BadRequest(new { error = ex.Message }); }
            });

            app.MapPost("/api/weighing-ticket/claim", async (HttpRequest req) =>
            {
                string supplied = req.Headers["X-GALRELIX-TOKEN"].FirstOrDefault() ?? "";
                if (string.IsNullOrWhiteSpace(settings.ServiceToken) || !FixedEquals(supplied, settings.ServiceToken)) return Microsoft.AspNetCore.Http.Results.Unauthorized();
                try
                {
                    var payload = await req.ReadFromJsonAsync<WeighingTicketPayload>(RestJson.Options);
                    if (payload is null) return Microsoft.AspNetCore.Http.Results.BadRequest();
                    // Same token check and error handling as the save endpoint, but the payload is
                    // passed to ClaimMain.
                    return Microsoft.AspNetCore.Http.Results.Json(WeighingTicketService.ClaimMain(payload), RestJson.Options);
                }
                catch (Exception ex) { return Microsoft.AspNetCore.Http.Results.BadRequest(new { error = ex.Message }); }
            });

            app.MapPost("/api/weighing-ticket/paid", async (HttpRequest req) =>
            {
                string supplied = req.Headers["X-GALRELIX-TOKEN"].FirstOrDefault() ?? "";
                if (string.IsNullOrWhiteSpace(settings.ServiceToken) || !FixedEquals(supplied, settings.ServiceToken)) return Microsoft.AspNetCore.Http.Results.Unauthorized();
                try
                {
                    var payload = await req.ReadFromJsonAsync<WeighingTicketPayload>(RestJson.Options);
                    if (payload is null) return Microsoft.AspNetCore.Http.Results.BadRequest();
                    // Same shape as save and claim, delegating to MarkPaidMain.
                    return Microsoft.AspNetCore.Http.Results.Json(WeighingTicketService.MarkPaidMain(payload), RestJson.Options);
                }
                catch (Exception ex) { return Microsoft.AspNetCore.Http.Results.BadRequest(new { error = ex.Message }); }
            });

            // Left open without a token so a terminal can check that the service is reachable
            // before it has valid credentials.
            app.MapGet("/health", () => Microsoft.AspNetCore.Http.Results.Json(new { ok = true, service = "GALRELIX", version = "REST-LAN-V1", machine = Environment.MachineName, terminal = settings.TerminalName, serverTime = DateTime.Now }));

            app.MapPost("/api/terminals/heartbeat", async (HttpRequest req) =>
            {
                if (!IsAuthorized(req, settings)) return Microsoft.AspNetCore.Http.Results.Unauthorized();
                // A missing body or a JSON null falls back to an empty heartbeat instead of
                // failing.
                var hb = await req.ReadFromJsonAsync<RestTerminalHeartbeat>(RestJson.Options) ?? new RestTerminalHeartbeat();
                // The server's clock is used, not the terminal's, so the 25-second connected check
                // in the status endpoint compares times from one clock.
                hb.LastSeenAt = DateTime.Now;
                string name = string.IsNullOrWhiteSpace(hb.TerminalName) ? hb.MachineName : hb.TerminalName;
                // A heartbeat with neither a terminal nor a machine name is answered but not
                // stored; a repeated name replaces the earlier entry.
                if (!string.IsNullOrWhiteSpace(name)) Terminals[name] = hb;
                return Microsoft.AspNetCore.Http.Results.Json(new { ok = true, serverTime = DateTime.Now }, RestJson.Options);
            });

            app.MapGet("/api/terminals/status", (HttpRequest req) =>
            {
                if (!IsAuthorized(req, settings)) return Microsoft.AspNetCore.Http.Results.Unauthorized();
                using var db = OpenMainDb();
                var today = DateTime.Today; var tomorrow = today.AddDays(1);
                // Totals today's sales per terminal, from local midnight up to the next midnight;
                // sales with no terminal name are grouped under the empty string.
                var salesByTerminal = db.Sales.AsNoTracking().Where(x => x.SaleDate >= today && x.SaleDate < tomorrow)
                    .GroupBy(x => x.TerminalName).Select(x => new { terminal = x.Key, total = x.Sum(y => y.TotalAmount) }).ToList()
                    .ToDictionary(x => x.terminal ?? "", x => x.total, StringComparer.OrdinalIgnoreCase);
                // Reports a fixed set of five terminals, KASA-2 to KASA-6, shown as "EK KASA 1" to
                // "EK KASA 5" since i - 1 runs from 1 to 5. A terminal counts as connected only if
                // its last heartbeat is under 25 seconds old; with no heartbeat it appears with
                // empty fields and Connected false.
                var list = Enumerable.Range(2, 5).Select(i => { string tn = $"KASA-{i}"; Terminals.TryGetValue(tn, out var hb); return new RestTerminalStatus { TerminalName = tn, FriendlyName = $"EK KASA {i - 1}", MachineName = hb?.MachineName ?? "", IpAddress = hb?.IpAddress ?? "", LastSeenAt = hb?.LastSeenAt, Connected = hb is not null && DateTime.Now - hb.LastSeenAt < TimeSpan.FromSeconds(25), TodaySales = salesByTerminal.TryGetValue(tn, out var t) ? t : 0m }; }).ToList();
                return Microsoft.AspNetCore.Http.Results.Json(list, RestJson.Options);
            });

            app.MapGet("/api/sync/stamp", (HttpRequest req) =>
            {
                if (!IsAuthorized(req, settings)) return Microsoft.AspNetCore.Http.Results.Unauthorized();
                // Returns only the data stamp, so a terminal can detect changes without
                // downloading the full data set.
                return Microsoft.AspNetCore.Http.Results.Json(new RestSyncStamp(CurrentMainDataStamp()), RestJson.Options);
            });
            app.MapGet("/api/sync/all", (HttpRequest req) =>
            {
                if (!IsAuthorized(req, settings)) return Microsoft.AspNetCore.Http.Results.Unauthorized();
                try
                {
                    using var db = OpenMainDb();
                    var payload = RestSyncPayload.From(db);
                    // The stamp is taken after the snapshot is read, so a change written in
                    // between gives a newer stamp on the next poll.
                    payload.ServerStamp = CurrentMainDataStamp();
                    return Microsoft.AspNetCore.Http.Results.Json(payload, RestJson.Options);
                }
                catch (Exception ex)
                {
                    // Any read failure becomes a problem response that carries the innermost
                    // exception message.
                    return Microsoft.AspNetCore.Http.Results.Problem("ANA KASA veri okuma hatası: " + ex.GetBaseException().Message);
                }
            });

            app.MapPost("/api/changes/apply", async (HttpRequest req) =>
            {
                if (!IsAuthorized(req, settings)) return Microsoft.AspNetCore.Http.Results.Unauthorized();
                try
                {
                    var bundle = await req.ReadFromJsonAsync<RestChangeBundle>(RestJson.Options);
                    // A missing body or a null Changes list is rejected before any database work;
                    // an empty list passes and commits nothing.
                    if (bundle?.Changes is null) return Microsoft.AspNetCore.Http.Results.BadRequest(new RestApplyResult(false, "Değişiklik paketi boş."));
                    using var db = OpenMainDb();
                    // Every change in the bundle is applied inside one transaction: if any change
                    // throws, Commit is never reached and the whole bundle is discarded, and the
                    // 409 response carries the innermost error.
                    using var tx = db.Database.BeginTransaction();
                    foreach (var change in bundle.Changes) ApplyChange(db, change);
                    db.SaveChanges();
                    tx.Commit();
                    return Microsoft.AspNetCore.Http.Results.Json(new RestApplyResult(true, "OK"), RestJson.Options);
                }
                catch (Exception ex) { return Microsoft.AspNetCore.Http.Results.Json(new RestApplyResult(false, "ANA KASA kayıt hatası: " + ex.GetBaseException().Message), RestJson.Options, statusCode: 409); }
            });

            app.MapPost("/api/print/bill", async (HttpRequest req) =>
            {
                if (!IsAuthorized(req, settings)) return Microsoft.AspNetCore.Http.Results.Unauthorized();
                try
                {
                    var input = await req.ReadFromJsonAsync<RestBillPrintRequest>(RestJson.Options);
                    // Order ids of zero or below are rejected before the database is opened.
                    if (input is null || input.OrderId <= 0) return Microsoft.AspNetCore.Http.Results.BadRequest(new RestApplyResult(false, "Geçersiz adisyon."));
                    using var db = OpenMainDb();
                    var order = db.RestaurantOrders.AsNoTracking().FirstOrDefault(x => x.Id == input.OrderId);
                    if (order is null) return Microsoft.AspNetCore.Http.Results.NotFound(new RestApplyResult(false, "Adisyon ANA KASA'da bulunamadı. Senkronizasyonu kontrol edin."));
                    // Only lines with a positive quantity are printed, in insertion order by Id.
                    var items = db.RestaurantOrderItems.AsNoTracking().Where(x => x.RestaurantOrderId == input.OrderId && x.Quantity > 0).OrderBy(x => x.Id).ToList();
                    if (items.Count == 0) return Microsoft.AspNetCore.Http.Results.BadRequest(new RestApplyResult(false, "Yazdırılacak ürün yok."));
                    var printSettings = PrintSettingsService.Load();
                    string printer = printSettings.ReceiptPrinter;
                    // The receipt printer configured on this machine is used, not anything sent by
                    // the caller.
                    if (string.IsNullOrWhiteSpace(printer)) return Microsoft.AspNetCore.Http.Results.BadRequest(new RestApplyResult(false, "ANA KASA'da hesap yazıcısı seçilmemiş."));
                    var table = db.RestaurantTables.AsNoTracking().FirstOrDefault(x => x.Id == order.RestaurantTableId);
                    // The complimentary records are loaded first and summed in memory, and that
                    // total is passed to the receipt together with the sum of the line totals.
                    EscPosThermalPrinterService.PrintReceipt(printer, TableRegionPrintLabel.ForTable(table, "MASA"), order.OpenedByUserName ?? "", order.Id, items.Select(x => new EscPosSaleLine(x.Quantity, x.ProductName, x.Note, x.Total)), items.Sum(x => x.Total), db.RestaurantComplimentaryRecords.Where(x => x.RestaurantOrderId == order.Id).ToList().Sum(x => x.Amount));
                    bool printerOk = true; string printerMessage = "";
                    // A barcode label is printed either when the settings ask for it with every
                    // bill, or when the caller forces a named label and the order has a customer
                    // name.
                    if (printSettings.BarcodePrintWithBill || (input.ForceNamedLabel && !string.IsNullOrWhiteSpace(order.CustomerName)))
                    {
                        // Turns the flag on in the settings object passed to the label service,
                        // for the case where only ForceNamedLabel triggered printing.
                        printSettings.BarcodePrintWithBill = true;
                        printerOk = BarcodeOrderLabelService.TryPrintForOrder(db, order.Id, printSettings, out printerMessage);
                    }
                    // A label failure does not fail the request: the receipt has already been
                    // sent, so success is reported with the label error appended.
                    return Microsoft.AspNetCore.Http.Results.Json(new RestApplyResult(true, printerOk ? "Fiş ANA KASA yazıcısına gönderildi." : "Fiş yazıldı; barkod etiketi yazdırılamadı: " + printerMessage), RestJson.Options);
                }
                catch (Exception ex) { return Microsoft.AspNetCore.Http.Results.Json(new RestApplyResult(false, "ANA KASA yazdırma hatası: " + ex.GetBaseException().Message), RestJson.Options, statusCode: 500); }
            });

            app.MapGet("/api/company", (HttpRequest req) =>
            {
                if (!IsAuthorized(req, settings)) return Microsoft.AspNetCore.Http.Results.Unauthorized();
                using var db = OpenMainDb();
                var reg = db.CustomerRegistrations.AsNoTracking().OrderByDescending(x => x.Id).FirstOrDefault();
                // Returns the registration with the highest Id, or a JSON null when none exist.
                return Microsoft.AspNetCore.Http.Results.Json(reg, RestJson.Options);
            });

            try
            {
                // Retries only IOException, the usual result of a port still held by a previous
                // socket. Tracing it: attempts 0 to 3 each sleep 750 ms and retry, and a failure
                // at attempts 4 no longer matches the filter, giving at most five starts before
                // the error reaches the outer catch.
                int attempts = 0;
                while (true)
                {
                    try { app.StartAsync().GetAwaiter().GetResult(); break; }
                    catch (IOException) when (attempts < 4) { System.Threading.Thread.Sleep(750); }
                    attempts++;
                }
                _app = app;
            }
            catch
            {
                // The built app is disposed on any start failure so its resources are freed; _app
                // stays null and the original exception is rethrown.
                try { app.DisposeAsync().AsTask().GetAwaiter().GetResult(); } catch { }
                throw;
            }
        }
    }

    public static void Stop()
    {
        lock (Sync)
        {
            if (_app is null) return;
            // Gives running requests up to two seconds; errors from stopping and disposing are
            // swallowed, so Stop always ends with _app cleared and a later Start can build a new
            // server.
            try { _app.StopAsync(TimeSpan.FromSeconds(2)).GetAwaiter().GetResult(); } catch { }
            try { _app.DisposeAsync().AsTask().GetAwaiter().GetResult(); } catch { }
            _app = null;
        }
    }

    private static bool IsAuthorized(HttpRequest req, DatabaseSettings settings)
    {
        string supplied = req.Headers["X-GALRELIX-TOKEN"].FirstOrDefault() ?? "";
        // Same rule as the inline checks in the weighing-ticket endpoints: a blank configured
        // token denies everything.
        return !string.IsNullOrWhiteSpace(settings.ServiceToken) && FixedEquals(supplied, settings.ServiceToken);
    }

    /// <summary>
    /// Each call creates a new context over the local SQLite connection string, and every caller
    /// disposes it with using.
    /// </summary>
    private static AppDbContext OpenMainDb() => new(DatabaseSettingsService.LocalSqliteConnectionString(), false, true);


    /// <summary>
    /// Builds a change indicator from the last write time and length of the database file and its
    /// "-wal" file, mixing each value in with XOR and then a multiplication that wraps on overflow.
    /// Any write that changes either file's time or size gives a different value, and a missing
    /// file is skipped.
    /// </summary>
    private static long CurrentMainDataStamp()
    {
        try
        {
            string path = Path.GetFullPath(new SqliteConnectionStringBuilder(DatabaseSettingsService.LocalSqliteConnectionString()).DataSource);
            long hash = 1469598103934665603L;
            foreach (string file in new[] { path, path + "-wal" })
            {
                if (!System.IO.File.Exists(file)) continue;
                var fi = new FileInfo(file);
                unchecked
                {
                    hash ^= fi.LastWriteTimeUtc.Ticks;
                    hash *= 0x100000001b3;
                    hash ^= fi.Length;
                    hash *= 0x100000001b3;
                }
            }
            // If neither file exists the seed value is returned unchanged, so the stamp stays
            // constant until one appears.
            return hash;
        }
        catch { return DateTime.UtcNow.Ticks / TimeSpan.TicksPerSecond; }
    }

    /// <summary>
    /// Maps the trimmed type name, with case significant, to the entity set that ApplyEntity
    /// updates; an unknown name throws, which rolls back the whole bundle in the apply endpoint.
    /// </summary>
    private static void ApplyChange(AppDbContext db, RestEntityChange c)
    {
        string entityType = (c.EntityType ?? "").Trim();
        switch (entityType)
        {
            case "Product": ApplyEntity<Product>(db, c, x => x.Id, (target, current, original) =>
                {
                    // Ürün güncellenirken gelen stok farkı ANA KASA'daki mevcut stoğa eklenir.
                    decimal delta = current.Stock - (original?.Stock ?? current.Stock);
                    // SetValues below copies the terminal's stock over the main stock, so the main
                    // value is saved first and the delta is added to it. Example: original 10,
                    // current 7, main 20 gives 20 + (7 - 10) = 17; with no original JSON the delta
                    // is 0 and the main stock is kept.
                    decimal targetStock = target.Stock;
                    db.Entry(target).CurrentValues.SetValues(current);
                    target.Stock = targetStock + delta;
                }); break;
            case "Sale": ApplyEntity<Sale>(db, c, x => x.Id); break;
            case "SalePayment": ApplyEntity<SalePayment>(db, c, x => x.Id); break;
            case "SaleItem": ApplyEntity<SaleItem>(db, c, x => x.Id); break;
            case "RecipeItem": ApplyEntity<RecipeItem>(db, c, x => x.Id); break;
            case "StockMovement": ApplyEntity<StockMovement>(db, c, x => x.Id); break;
            case "CashTransaction": ApplyEntity<CashTransaction>(db, c, x => x.Id); break;
            case "User": ApplyEntity<User>(db, c, x => x.Id); break;
            case "QuickCategory": ApplyEntity<QuickCategory>(db, c, x => x.Id); break;
            case "QuickProduct": ApplyEntity<QuickProduct>(db, c, x => x.Id); break;
            case "RestaurantTable": ApplyEntity<RestaurantTable>(db, c, x => x.Id); break;
            case "RestaurantOrder": ApplyEntity<RestaurantOrder>(db, c, x => x.Id); break;
            case "RestaurantOrderItem": ApplyEntity<RestaurantOrderItem>(db, c, x => x.Id); break;
            case "RestaurantMenuCategory": ApplyEntity<RestaurantMenuCategory>(db, c, x => x.Id); break;
            case "MenuExtraGroup": ApplyEntity<MenuExtraGroup>(db, c, x => x.Id); break;
            case "MenuExtraOption": ApplyEntity<MenuExtraOption>(db, c, x => x.Id); break;
            case "ProductExtraGroup": ApplyEntity<ProductExtraGroup>(db, c, x => x.Id); break;
            case "CategoryExtraGroup": ApplyEntity<CategoryExtraGroup>(db, c, x => x.Id); break;
            case "RestaurantCustomer": ApplyEntity<RestaurantCustomer>(db, c, x => x.Id); break;
            case "RestaurantOrderPayment": ApplyEntity<RestaurantOrderPayment>(db, c, x => x.Id); break;
            case "RestaurantReturnRecord": ApplyEntity<RestaurantReturnRecord>(db, c, x => x.Id); break;
            case "CustomerAccountTransaction": ApplyEntity<CustomerAccountTransaction>(db, c, x => x.Id); break;
            case "CallerIdSetting": ApplyEntity<CallerIdSetting>(db, c, x => x.Id); break;
            case "CallerCallLog": ApplyEntity<CallerCallLog>(db, c, x => x.Id); break;
            case "QrWaiterCall": ApplyEntity<QrWaiterCall>(db, c, x => x.Id); break;
            case "DaySession": ApplyEntity<DaySession>(db, c, x => x.Id); break;
            case "OrderReopenLog": ApplyEntity<OrderReopenLog>(db, c, x => x.Id); break;
            case "Courier": ApplyEntity<Courier>(db, c, x => x.Id); break;
            case "CourierAccountTransaction": ApplyEntity<CourierAccountTransaction>(db, c, x => x.Id); break;
            case "OnlineOrder": ApplyEntity<OnlineOrder>(db, c, x => x.Id); break;
            case "OnlineOrderItem": ApplyEntity<OnlineOrderItem>(db, c, x => x.Id); break;
            case "CustomerRegistration": ApplyEntity<CustomerRegistration>(db, c, x => x.Id); break;
            default: throw new InvalidOperationException("Desteklenmeyen veri türü: " + entityType);
        }
    }

    /// <summary>
    /// Replays one change on the given context without saving; the caller calls SaveChanges and
    /// commits. The key comes from the current JSON, then the original, else 0, and the operation
    /// is trimmed and upper-cased before it is compared.
    /// </summary>
    private static void ApplyEntity<T>(AppDbContext db, RestEntityChange c, Func<T, int> key, Action<T, T, T?>? customModify = null) where T : class
    {
        var set = db.Set<T>();
        string op = (c.Operation ?? "").Trim().ToUpperInvariant();
        var current = string.IsNullOrWhiteSpace(c.CurrentJson) ? null : JsonSerializer.Deserialize<T>(c.CurrentJson!, RestJson.Options);
        var original = string.IsNullOrWhiteSpace(c.OriginalJson) ? null : JsonSerializer.Deserialize<T>(c.OriginalJson!, RestJson.Options);
        int id = current is not null ? key(current) : original is not null ? key(original) : 0;
        if (op == "DELETE")
        {
            // A delete for a row that is not present is ignored, so repeated deletes in one bundle
            // or across bundles do not fail.
            var local = set.Find(id);
            if (local is not null) set.Remove(local);
            return;
        }
        // Every operation other than DELETE needs the current JSON.
        if (current is null) throw new InvalidOperationException(typeof(T).Name + " verisi boş.");
        var target = set.Find(id);
        if (op == "ADD")
        {
            // ADD behaves as an upsert: a new row is inserted, and a row with an existing Id is
            // overwritten in full, stock included, without the delta logic.
            if (target is null) set.Add(current); else db.Entry(target).CurrentValues.SetValues(current);
            return;
        }
        // Ürün kimlikle bulunamazsa önce tek eşleşen barkod, sonra tek eşleşen
        // isim+kategori+birim+fiyat aranır; o da yoksa ürün yeni kayıt olarak eklenir.
        if (target is null && typeof(T) == typeof(Product) && current is Product pByBarcode
            && !string.IsNullOrWhiteSpace(pByBarcode.Barcode))
        {
            string barcode = pByBarcode.Barcode.Trim();
            // Take(2) is enough to tell one match from several; two or more products with this
            // barcode count as ambiguous and the name match is tried next.
            var barcodeMatches = db.Products.Where(p => p.Barcode == barcode).Take(2).ToList();
            if (barcodeMatches.Count == 1)
            {
                Product barcodeMatch = barcodeMatches[0];
                decimal barcodeStockDelta = pByBarcode.Stock - ((original as Product)?.Stock ?? pByBarcode.Stock);
                decimal barcodeCurrentStock = barcodeMatch.Stock;
                int barcodePreservedId = barcodeMatch.Id;
                db.Entry(barcodeMatch).CurrentValues.SetValues(pByBarcode);
                // SetValues copies the incoming Id as well, so the matched product's own Id is
                // written back and the row keeps its key.
                barcodeMatch.Id = barcodePreservedId;
                // Stock follows the same delta rule as the Product update: the terminal's change
                // is added to the matched row's current stock.
                barcodeMatch.Stock = barcodeCurrentStock + barcodeStockDelta;
                return;
            }
        }
        if (target is null && typeof(T) == typeof(Product) && current is Product pByName
            && !string.IsNullOrWhiteSpace(pByName.Name))
        {
            string name = pByName.Name.Trim();
            string category = (pByName.Category ?? "").Trim();
            string unit = (pByName.Unit ?? "").Trim();
            // All products are loaded into memory so that name, category and unit can be trimmed
            // and compared without regard to case, with an exact price match; again only a single
            // match is used.
            var nameMatches = db.Products.AsEnumerable().Where(p =>
                    string.Equals((p.Name ?? "").Trim(), name, StringComparison.OrdinalIgnoreCase)
                    && string.Equals((p.Category ?? "").Trim(), category, StringComparison.OrdinalIgnoreCase)
                    && string.Equals((p.Unit ?? "").Trim(), unit, StringComparison.OrdinalIgnoreCase)
                    && p.Price == pByName.Price)
                .Take(2).ToList();
            if (nameMatches.Count == 1)
            {
                Product nameMatch = nameMatches[0];
                decimal nameStockDelta = pByName.Stock - ((original as Product)?.Stock ?? pByName.Stock);
                decimal nameCurrentStock = nameMatch.Stock;
                int namePreservedId = nameMatch.Id;
                db.Entry(nameMatch).CurrentValues.SetValues(pByName);
                nameMatch.Id = namePreservedId;
                nameMatch.Stock = nameCurrentStock + nameStockDelta;
                return;
            }
        }
        if (target is null && typeof(T) == typeof(Product) && current is Product pAdd && !string.IsNullOrWhiteSpace(pAdd.Name))
        {
            Product addCopy = new();
            db.Entry(addCopy).CurrentValues.SetValues(pAdd);
            // The Id is reset to 0 so the database assigns a new key instead of reusing the
            // terminal's Id, which is not present here.
            addCopy.Id = 0;
            db.Products.Add(addCopy);
            return;
        }
        // Only Product has fallbacks; any other type with a missing target fails and names the
        // type and Id.
        if (target is null) throw new InvalidOperationException($"{typeof(T).Name} #{id} ANA KASA'da bulunamadı.");
        // Product uses its stock-delta action here; every other type is overwritten field by field
        // from the current JSON.
        if (customModify is not null) customModify(target, current, original); else db.Entry(target).CurrentValues.SetValues(current);
    }

    private static bool FixedEquals(string a, string b)
    {
        var x = System.Text.Encoding.UTF8.GetBytes(a ?? "");
        var y = System.Text.Encoding.UTF8.GetBytes(b ?? "");
        // Strings of different byte lengths are rejected at once, and equal-length strings are
        // compared with FixedTimeEquals, whose running time does not depend on where the bytes
        // differ.
        return x.Length == y.Length && System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(x, y);
    }
}
