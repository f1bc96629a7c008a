/*
 * Periodically sends the unpaid lines of open table orders to a TSM device through
 * InposTsmService, and turns payments the device reports back into local payment rows or a full
 * sale, checking at each step for stale or mismatched state. RunOnceAsync is the single worker: a
 * timer or Kick starts it, the running flag serializes it, and it runs in order: it closes remote
 * rows for orders closed locally, sends each open order's unpaid cart, settles manual partial
 * payments, books receipts for orders the devices report closed, and at most once a minute sweeps
 * remote rows. Each booked receipt is written to TsmAppliedReceipts inside the same database
 * transaction as its payment rows, and WasPaymentApplied reads that table to skip receipts already
 * recorded. The public Is/Has checks test a key of the form "id|OpenedAt" against the current
 * database and return false on any failure, except IsOrderStillOpenForTsm. Warnings go out through
 * WarningRaised, with a cooldown per key.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using CYVATIX.Data;
using CYVATIX.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace CYVATIX.Services;

public static class TsmAutoSyncService
{
    /// <summary>
    /// Subscribers receive human-readable warning text. WarnOnce invokes it outside the lock and
    /// discards any exception a subscriber throws, so a failing handler cannot stop the sync loop.
    /// </summary>
    public static event Action<string>? WarningRaised;
    private static readonly object WarningGate = new();
    /// <summary>
    /// Holds the last delivery time for each warning key and is guarded by WarningGate; entries are
    /// overwritten but never removed.
    /// </summary>
    private static readonly Dictionary<string, DateTime> WarningTimes = new();

    /// <summary>
    /// Suppresses repeated warnings per key: keys containing "|MISMATCH" or "|STALE" wait three
    /// minutes between deliveries, all others twenty seconds. The timestamp is recorded before the
    /// handler runs, so a failing delivery still starts the cooldown. Example: "7|...|VAT" raised
    /// at 0s and at 15s is delivered once; raised again at 25s it is delivered a second time.
    /// </summary>
    private static void WarnOnce(string key, string message)
    {
        lock (WarningGate)
        {
            var now = DateTime.UtcNow;
            var cooldown = key.Contains("|MISMATCH", StringComparison.Ordinal) ||
                           key.Contains("|STALE", StringComparison.Ordinal)
                ? TimeSpan.FromMinutes(3) : TimeSpan.FromSeconds(20);
            if (WarningTimes.TryGetValue(key, out var last) && now - last < cooldown) return;
            WarningTimes[key] = now;
        }
        try { WarningRaised?.Invoke(message); } catch { }
    }

    /// <summary>
    /// Null until Start runs; Stop disposes it and resets it to null so a later Start can create a
    /// new one.
    /// </summary>
    private static Timer? timer;
    /// <summary>
    /// Is 1 while a RunOnceAsync pass is in progress. It is set and cleared with Interlocked, so
    /// timer ticks and Kick calls cannot run two passes at once.
    /// </summary>
    private static int running;
    /// <summary>
    /// Kick sets this to 1. A pass clears it when it begins, and if it is 1 again when the pass
    /// ends, the finally block starts another pass so a request made mid-pass is not lost.
    /// </summary>
    private static int kickRequested;
    /// <summary>
    /// Maps each key to the last UTC time a remote delete was tried for it. Only RunOnceAsync
    /// touches it, and the running flag keeps that access single-threaded; it is pruned once it
    /// holds more than 512 entries.
    /// </summary>
    private static readonly Dictionary<string, DateTime> recentClosureAttempts =
        new(StringComparer.Ordinal);
    /// <summary>
    /// UTC ticks of the last historical cleanup sweep, read and written with Interlocked; the sweep
    /// runs at most once per minute.
    /// </summary>
    private static long lastHistoricalCleanupTicks;

    /// <summary>
    /// Raised with the local order id after ApplyTsmPayment fully closes an order from a receipt
    /// the device reported.
    /// </summary>
    public static event Action<int>? OrderClosed;
    /// <summary>
    /// ??= makes repeated Start calls do nothing while a timer exists. The first tick comes after 3
    /// seconds and then every 10; each tick discards the task, and RunOnceAsync catches its own
    /// exceptions.
    /// </summary>
    public static void Start() => timer ??= new Timer(_ => _ = RunOnceAsync(), null, TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(10));
    public static void Stop() { timer?.Dispose(); timer = null; }

    /// <summary>
    /// Requests an immediate pass. The flag is raised first, so if a pass is already running the
    /// new task returns at once and the running pass restarts itself in its finally block.
    /// </summary>
    public static void Kick()
    {
        Interlocked.Exchange(ref kickRequested, 1);
        _ = Task.Run(RunOnceAsync);
    }

    /// <summary>
    /// Identifies one opening of an order: the id, a bar, and OpenedAt in round-trip "O" format.
    /// Because OpenedAt is part of the key, a remote row built for an earlier opening with the same
    /// id never matches an order whose OpenedAt differs.
    /// </summary>
    private static string Key(RestaurantOrder o) => o.Id + "|" + o.OpenedAt.ToString("O");

    /// <summary>
    /// Reports whether key still names an open table order whose balance equals expectedRemaining.
    /// Any of these gives false: an empty or non-numeric id, an unknown or closed order, a
    /// different OpenedAt, one of the four excluded channels, an inactive or "SERVİS" table, a paid
    /// Sale, or any exception. The balance is item totals minus every payment row, floored at zero.
    /// Example: items 150.00 and payments 50.00 leave 100.00; an expected 100.01 passes, 100.02
    /// fails.
    /// </summary>
    public static bool IsOrderEligibleForTsm(string key, decimal expectedRemaining)
    {
        try
        {
            var split = key.IndexOf('|');
            // split is 0 when the key starts with a bar and -1 when it has none; both reject the
            // key before the id is parsed.
            if (split <= 0 || !int.TryParse(key[..split], out var id)) return false;
            using var db = new AppDbContext();
            var o = db.RestaurantOrders.AsNoTracking().FirstOrDefault(x => x.Id == id && x.IsOpen && x.ClosedAt == null);
            if (o == null || Key(o) != key) return false;
            if (o.OrderChannel is "Paket Satış" or "Hızlı Satış" or "Barkodlu Satış" or "KIOSK") return false;
            if (!db.RestaurantTables.AsNoTracking().Any(x => x.Id == o.RestaurantTableId && x.IsActive && x.Area != "SERVİS"))
                return false;
            if (db.Sales.AsNoTracking().Any(x => x.RestaurantOrderId == id && x.IsPaid)) return false;
            var items = db.RestaurantOrderItems.AsNoTracking()
                .Where(x => x.RestaurantOrderId == id && x.Quantity > 0).ToList();
            // Orders with no positive-quantity lines are rejected before any payment is read.
            if (items.Count == 0) return false;
            var paid = db.RestaurantOrderPayments.AsNoTracking()
                .Where(x => x.RestaurantOrderId == id).ToList().Sum(x => x.Amount);
            var current = Math.Max(0, items.Sum(x => x.Total) - paid);
            return current > 0.001m && expectedRemaining > 0.001m &&
                   Math.Abs(current - expectedRemaining) <= 0.01m;
        }
        catch (Exception ex)
        {
            InposTsmService.Log("TSM LOCAL VERIFY FAILED CLOSED: " + key + " " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Stricter than IsOrderEligibleForTsm. After the same order, channel, table and sale checks,
    /// it rebuilds the unpaid cart the way RunOnceAsync does: only lines with positive price and
    /// total, only positive payments, and VAT looked up per product. It then requires the unpaid
    /// amount to be within 0.01 of expectedRemaining and InposTsmService.Fingerprint of the unpaid
    /// lines to match expectedFingerprint ordinally. An exception from the VAT lookup is caught and
    /// yields false.
    /// </summary>
    public static bool IsOrderSnapshotCurrentForTsm(string key, decimal expectedRemaining,
        string expectedFingerprint)
    {
        try
        {
            var split = key.IndexOf('|');
            if (split <= 0 || !int.TryParse(key[..split], out var id)) return false;
            using var db = new AppDbContext();
            var order = db.RestaurantOrders.AsNoTracking()
                .FirstOrDefault(x => x.Id == id && x.IsOpen && x.ClosedAt == null);
            if (order == null || Key(order) != key) return false;
            if (order.OrderChannel is "Paket Satış" or "Hızlı Satış" or "Barkodlu Satış" or "KIOSK")
                return false;
            if (!db.RestaurantTables.AsNoTracking()
                .Any(x => x.Id == order.RestaurantTableId && x.IsActive && x.Area != "SERVİS"))
                return false;
            if (db.Sales.AsNoTracking().Any(x => x.RestaurantOrderId == id && x.IsPaid)) return false;
            // Ordering by Id matches the order RunOnceAsync uses for its lines, so the same cart
            // gives the same line sequence for the fingerprint comparison.
            var items = db.RestaurantOrderItems.AsNoTracking()
                .Where(x => x.RestaurantOrderId == id && x.Quantity > 0)
                .OrderBy(x => x.Id)
                .ToList();
            // Only positive payment amounts count here, unlike the plain eligibility check, which
            // matches paidSoFar in RunOnceAsync.
            var payments = db.RestaurantOrderPayments.AsNoTracking()
                .Where(x => x.RestaurantOrderId == id && x.Amount > 0)
                .ToList().Sum(x => x.Amount);
            var collections = InposOkcService.SplitPaymentCollections(items
                .Where(x => x.Price > 0 && x.Total > 0)
                .Select(x => new InposSaleLine(x.ProductId, x.ProductName, x.Price, x.Quantity,
                    OkcSettingsService.GetRequiredProductVat(x.ProductId))).ToList(), payments);
            return collections.UnpaidAmount > 0.001m &&
                   Math.Abs(collections.UnpaidAmount - expectedRemaining) <= 0.01m &&
                   string.Equals(
                       InposTsmService.Fingerprint(collections.Unpaid.ToList()),
                       expectedFingerprint,
                       StringComparison.Ordinal);
        }
        catch (Exception ex)
        {
            InposTsmService.Log("TSM CART SNAPSHOT VERIFY ERROR: " + key + " " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Returns the item total minus all payment rows, floored at zero, for an open order. It
    /// returns null when the order is not open or the read fails. It does no key, channel or table
    /// checks; RunOnceAsync matches the key with HasMatchingLocalOrderForTsm before calling it.
    /// Example: items 80.00 and payments 100.00 give 0, not -20.
    /// </summary>
    private static decimal? CurrentLocalRemaining(int orderId)
    {
        try
        {
            using var db = new AppDbContext();
            if (db.RestaurantOrders.AsNoTracking()
                .FirstOrDefault(x => x.Id == orderId && x.IsOpen && x.ClosedAt == null) == null)
                return null;
            var totalItems = db.RestaurantOrderItems.AsNoTracking()
                .Where(x => x.RestaurantOrderId == orderId && x.Quantity > 0)
                .ToList().Sum(x => x.Total);
            var resolvedPayments = db.RestaurantOrderPayments.AsNoTracking()
                .Where(x => x.RestaurantOrderId == orderId)
                .ToList().Sum(x => x.Amount);
            return Math.Max(0, totalItems - resolvedPayments);
        }
        catch (Exception ex)
        {
            InposTsmService.Log($"TSM PAYMENT BALANCE CHECK FAILED #{orderId}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Applies the same gates as IsOrderEligibleForTsm but only asks whether more than 0.001 is
    /// still owed. Unlike the other checks, it returns true when the database read throws, so a
    /// failed check keeps the remote order instead of treating it as gone.
    /// </summary>
    public static bool IsOrderStillOpenForTsm(string key)
    {
        try
        {
            var split = key.IndexOf('|');
            if (split <= 0 || !int.TryParse(key[..split], out var id)) return false;

            using var db = new AppDbContext();
            var o = db.RestaurantOrders.AsNoTracking()
                .FirstOrDefault(x => x.Id == id && x.IsOpen && x.ClosedAt == null);
            if (o == null || Key(o) != key) return false;

            if (o.OrderChannel is "Paket Satış" or "Hızlı Satış" or "Barkodlu Satış" or "KIOSK")
                return false;
            if (!db.RestaurantTables.AsNoTracking().Any(x => x.Id == o.RestaurantTableId && x.IsActive && x.Area != "SERVİS"))
                return false;
            if (db.Sales.AsNoTracking().Any(x => x.RestaurantOrderId == id && x.IsPaid))
                return false;

            var totalItems = db.RestaurantOrderItems.AsNoTracking()
                .Where(x => x.RestaurantOrderId == id && x.Quantity > 0)
                .ToList().Sum(x => x.Total);
            var paidTotal = db.RestaurantOrderPayments.AsNoTracking()
                .Where(x => x.RestaurantOrderId == id)
                .ToList().Sum(x => x.Amount);
            // The difference is not floored, so an overpaid order gives a negative value and
            // therefore false.
            return totalItems - paidTotal > 0.001m;
        }
        catch (Exception ex)
        {
            InposTsmService.Log("TSM OPEN-STATE CHECK FAILED (preserve remote): " + key + " " + ex.Message);
            return true;
        }
    }

    /// <summary>
    /// True only when the order with this id exists, its current key matches exactly, IsOpen is
    /// false and ClosedAt is set. The lookup is by id alone, so it finds closed orders that the
    /// open-order checks skip. Errors give false, which RunOnceAsync treats as "do not delete the
    /// remote row".
    /// </summary>
    public static bool HasConfirmedLocalClosureForTsm(string key)
    {
        try
        {
            var split = key.IndexOf('|');
            if (split <= 0 || !int.TryParse(key[..split], out var id)) return false;

            using var db = new AppDbContext();
            var order = db.RestaurantOrders.AsNoTracking()
                .FirstOrDefault(x => x.Id == id);
            return order != null &&
                   string.Equals(Key(order), key, StringComparison.Ordinal) &&
                   !order.IsOpen && order.ClosedAt.HasValue;
        }
        catch (Exception ex)
        {
            InposTsmService.Log("TSM CLOSURE PROOF UNAVAILABLE - remote preserved: " +
                                key + " " + ex.GetBaseException().Message);
            return false;
        }
    }

    /// <summary>
    /// Checks key identity only: true when an order with this id exists and its key matches,
    /// whether the order is open or closed. Errors give false, and RunOnceAsync then skips the row.
    /// </summary>
    public static bool HasMatchingLocalOrderForTsm(string key)
    {
        try
        {
            var split = key.IndexOf('|');
            if (split <= 0 || !int.TryParse(key[..split], out var id)) return false;

            using var db = new AppDbContext();
            var order = db.RestaurantOrders.AsNoTracking()
                .FirstOrDefault(x => x.Id == id);
            return order != null && string.Equals(Key(order), key, StringComparison.Ordinal);
        }
        catch (Exception ex)
        {
            InposTsmService.Log("TSM ORDER IDENTITY UNAVAILABLE (remote preserved): " +
                                key + " " + ex.GetBaseException().Message);
            return false;
        }
    }

    /// <summary>
    /// Closes a still-open tracked order as an empty (zero total) adisyon when an
    /// identical snapshot is already queued for remote cleanup.
    /// </summary>
    public static bool PreserveEmptyTrackedOrderClosure(RestaurantOrder? order)
    {
        // Only the tracked entity is changed and nothing is saved here; the caller's context must
        // persist it. The snapshot match uses the full key with ordinal comparison, so a cleanup
        // entry from an earlier opening of the same id does not qualify, and an existing ClosedAt
        // is kept.
        if (order == null || !order.IsOpen) return false;
        var key = Key(order);
        var hasConfirmedIdenticalEmptySnapshot = InposTsmService.CleanupSnapshot().Any(p =>
            string.Equals(p.Key, key, StringComparison.Ordinal));
        if (!hasConfirmedIdenticalEmptySnapshot) return false;

        order.IsOpen = false;
        order.ClosedAt ??= DateTime.Now;
        order.TotalAmount = 0;
        return true;
    }

    /// <summary>
    /// Looks up the receipt key in TsmAppliedReceipts with a parameterized raw query. A blank key
    /// or any query error reads as "not applied", so callers go on to the booking path, where
    /// ReserveReceipt inserts the row inside the payment transaction.
    /// </summary>
    private static bool WasPaymentApplied(string? remoteReceiptKey)
    {
        if (string.IsNullOrWhiteSpace(remoteReceiptKey)) return false;
        try
        {
            using var db = new AppDbContext();
            return db.Database.SqlQueryRaw<int>(
                "SELECT 1 AS Value FROM TsmAppliedReceipts WHERE ReceiptId={0} LIMIT 1",
                remoteReceiptKey).Any();
        }
        catch (Exception ex)
        {
            InposTsmService.Log("TSM RECEIPT LOOKUP ERROR: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Runs inside the caller's open transaction on db, so the receipt row is rolled back with the
    /// payment rows if the caller disposes the transaction without committing. INSERT OR IGNORE
    /// reports one affected row only when a row is actually inserted; an ignored insert returns 0
    /// and the caller abandons the booking. A blank receipt id throws, and both callers catch that
    /// and return false.
    /// </summary>
    private static bool ReserveReceipt(AppDbContext db, string receiptId, int orderId,
        decimal amount, string kind)
    {
        if (string.IsNullOrWhiteSpace(receiptId))
            throw new InvalidOperationException("TSM ödeme kimliği yok; tekrar kaydı engellemek için işlem durduruldu.");

        // The amount is written in invariant culture so the decimal separator is always a dot;
        // AppliedUtc uses the round-trip "O" format.
        return db.Database.ExecuteSqlInterpolated(
            $"INSERT OR IGNORE INTO TsmAppliedReceipts (ReceiptId, RestaurantOrderId, Amount, Kind, AppliedUtc) VALUES ({receiptId}, {orderId}, {amount.ToString(System.Globalization.CultureInfo.InvariantCulture)}, {kind}, {DateTime.UtcNow.ToString("O")})") == 1;
    }

    /// <summary>
    /// Runs one sync pass, and the order of its phases matters. Remote rows for locally closed
    /// orders are deleted first, then each open order is sent, then closures the devices report
    /// become local payments. Last comes the throttled historical cleanup, which relies on the
    /// activeKeys collected while sending. The rate-limit flag is checked again before each phase
    /// and inside the loops, so a pass stops early once it is set.
    /// </summary>
    private static async Task RunOnceAsync()
    {
        // Checked before claiming running, so a pass skipped during cooldown leaves kickRequested
        // set for a later pass.
        if (InposTsmService.IsRateLimitCoolingDown) return;
        // Exchange returns the previous value: 1 means another pass owns the loop, so this call
        // exits without touching running.
        if (Interlocked.Exchange(ref running, 1) == 1) return;
        // Cleared only after claiming the loop, because this pass covers any request made so far;
        // a Kick after this point sets it again and causes a rerun in finally.
        Interlocked.Exchange(ref kickRequested, 0);
        try
        {
            if (InposTsmService.IsRateLimitCoolingDown) return;
            // Without OKC mode or a preferred TSM device the pass does nothing, but finally still
            // releases running.
            var settingsForVat = OkcSettingsService.Load();
            if (!settingsForVat.OkcMode) return;
            var device = OkcSettingsService.GetPreferredTsmDevice(settingsForVat);
            if (device == null) return;

            // Candidate orders read through one short-lived context: open orders on active
            // non-"SERVİS" tables outside the four excluded channels, each with its
            // positive-quantity items and its payments.
            List<(RestaurantOrder o, string tableRef, List<RestaurantOrderItem> items, List<RestaurantOrderPayment> payments)> eligibleOrders;
            using (var db = new AppDbContext())
            {
                var physicalTableIds = db.RestaurantTables.AsNoTracking()
                    .Where(x => x.IsActive && x.Area != "SERVİS")
                    .Select(x => new { x.Id, x.Name })
                    .ToList();
                var tableIds = physicalTableIds.Select(x => x.Id).ToList();
                var openOrders = db.RestaurantOrders.AsNoTracking()
                    .Where(x => x.IsOpen && tableIds.Contains(x.RestaurantTableId) &&
                                x.OrderChannel != "Paket Satış" && x.OrderChannel != "Hızlı Satış" &&
                                x.OrderChannel != "Barkodlu Satış" && x.OrderChannel != "KIOSK")
                    .OrderBy(x => x.Id).ToList();
                var orderIds = openOrders.Select(x => x.Id).ToList();
                // Items are sorted by Id so the lines, and with them the fingerprint, come out in
                // a stable order; payments are sorted by PaymentDate.
                var allItems = db.RestaurantOrderItems.AsNoTracking()
                    .Where(x => orderIds.Contains(x.RestaurantOrderId) && x.Quantity > 0)
                    .OrderBy(x => x.Id).ToList();
                var allPayments = db.RestaurantOrderPayments.AsNoTracking()
                    .Where(x => orderIds.Contains(x.RestaurantOrderId))
                    .OrderBy(x => x.PaymentDate).ToList();
                var tables = physicalTableIds.ToDictionary(x => x.Id, x => x.Name);
                // Orders with no positive-quantity items are dropped here and never sent.
                eligibleOrders = openOrders
                    .Select(o =>
                    {
                        var table = tables.TryGetValue(o.RestaurantTableId, out var name) ? name : "MASA " + o.RestaurantTableId;
                        return (o, tableRef: table,
                            items: allItems.Where(i => i.RestaurantOrderId == o.Id).ToList(),
                            payments: allPayments.Where(i => i.RestaurantOrderId == o.Id).ToList());
                    })
                    .Where(x => x.items.Count > 0).ToList();
            }

            // Collects the keys of orders that still had an unpaid amount in this pass; the
            // historical cleanup at the end skips them so a row being sent is not treated as
            // stale.
            var activeKeys = new HashSet<string>(StringComparer.Ordinal);
            var nowForClose = DateTime.UtcNow;
            // Remote rows to close must have a remote Id, must not be marked uncertain or already
            // applied locally, must not be paused, and must have been attempted within the last
            // six hours; the newest attempts come first.
            var cleanups = InposTsmService.CleanupSnapshot()
                .Where(p => !string.IsNullOrWhiteSpace(p.Id) &&
                            !p.ManualPartialUncertain &&
                            !p.LocalPaymentApplied &&
                            !InposTsmService.IsAutoSyncPaused(p.Key) &&
                            p.LastAttemptUtc >= nowForClose.AddHours(-6))
                .OrderByDescending(p => p.LastAttemptUtc).ToList();
            var closeAttempts = 0;
            // At most two deletes run per pass, and the same key is retried no sooner than 30
            // seconds later. The attempt is recorded before the delete, so a failing delete is
            // still throttled.
            foreach (var p in cleanups)
            {
                if (InposTsmService.IsRateLimitCoolingDown || closeAttempts >= 2) break;
                if (recentClosureAttempts.TryGetValue(p.Key, out var lastClose) &&
                    nowForClose - lastClose < TimeSpan.FromSeconds(30)) continue;
                // A delete needs proof that this exact opening is closed locally; when that is
                // unknown the remote row is left alone.
                if (!HasConfirmedLocalClosureForTsm(p.Key)) continue;
                recentClosureAttempts[p.Key] = nowForClose;
                closeAttempts++;
                await InposTsmService.DeleteRemoteIfPossibleAsync(p.Key).ConfigureAwait(false);
            }
            // Pruning runs only above 512 entries and drops entries older than three minutes,
            // which is longer than the 30-second retry window, so no throttle still in force is
            // lost.
            if (recentClosureAttempts.Count > 512)
                foreach (var old in recentClosureAttempts.Where(x => nowForClose - x.Value > TimeSpan.FromMinutes(3)).Select(x => x.Key).ToList())
                    recentClosureAttempts.Remove(old);

            foreach (var order in eligibleOrders)
            {
                var rowKey = Key(order.o);
                // A rate limit or unhealthy tracking ends the sending loop for the whole pass, not
                // just for this order.
                if (InposTsmService.IsRateLimitCoolingDown || !InposTsmService.TrackingHealthy) break;
                if (InposTsmService.IsAutoSyncPaused(rowKey)) continue;

                // Lines leave out items with zero or negative price or total. An exception from
                // the VAT lookup raises a warning and skips the order, which stays unsent.
                List<InposSaleLine> lines;
                try
                {
                    lines = order.items
                        .Where(x => x.Price > 0 && x.Total > 0)
                        .Select(x => new InposSaleLine(x.ProductId, x.ProductName, x.Price, x.Quantity,
                            OkcSettingsService.GetRequiredProductVat(x.ProductId))).ToList();
                }
                catch (Exception ex)
                {
                    InposTsmService.Log($"AUTO VAT ERROR {order.tableRef} #{order.o.Id}: {ex.Message}");
                    WarnOnce(rowKey + "|VAT", "TSM KDV UYARISI\n\n" + ex.Message + "\n\nSipariş TSM/INPOS'a gönderilmedi.");
                    continue;
                }

                // Stops a cart that leaves out charged items from being sent. orderTotal sums item
                // Total, while lineTotal recomputes price times quantity for the kept lines, so
                // both an excluded item with a nonzero total and a Total that differs from price
                // times quantity show up. Example: items of 100.00 and -10.00 give orderTotal
                // 90.00 but lineTotal 100.00, so the order is skipped with a warning.
                var orderTotal = order.items.Where(x => x.Quantity > 0).Sum(x => x.Total);
                var lineTotal = lines.Sum(x => x.UnitPrice * x.Quantity);
                if (Math.Abs(orderTotal - lineTotal) > 0.01m)
                {
                    InposTsmService.Log($"TSM LOCAL CART AMOUNT MISMATCH #{order.o.Id}: order={orderTotal:0.00}, eligibleLines={lineTotal:0.00}, totalItems={order.items.Count}, eligibleItems={lines.Count}");
                    WarnOnce(rowKey + "|CART", $"İNPOS TSM ÜRÜN/TUTAR UYUŞMAZLIĞI!\n\nAdisyon #{order.o.Id} / {order.tableRef}\nGALRELIX ürün toplamı: {orderTotal:N2} TL\nTSM'ye uygun kalem toplamı: {lineTotal:N2} TL\n\nEksik tutarlı sipariş gönderilmedi. Ürün fiyatlarını ve satırları kontrol edin.");
                    continue;
                }

                // Only positive payments reduce the amount sent. A fully paid order is skipped and
                // is not added to activeKeys.
                var paidSoFar = order.payments.Where(x => x.Amount > 0).Sum(x => x.Amount);
                var collections = InposOkcService.SplitPaymentCollections(lines, paidSoFar);
                if (collections.UnpaidAmount <= 0.001m || collections.Unpaid.Count == 0) continue;
                // Added before the uncertain and manual checks so those orders are also kept out
                // of the stale cleanup.
                activeKeys.Add(rowKey);

                // A pending row flagged ManualPartialUncertain blocks automatic sending for this
                // order on every pass while the flag stays set.
                if (InposTsmService.PendingSnapshot().FirstOrDefault(x => x.Key == rowKey && x.ManualPartialUncertain) != null)
                {
                    WarnOnce(rowKey + "|PARTIAL_UNCERTAIN", $"İNPOS KISMİ ÖDEME MUTABAKATI GEREKLİ!\n\nAdisyon #{order.o.Id}: gönderilen kısmi update sonucunun kimliği belirsiz.\nOtomatik yeni sipariş açılmayacak; İNPOS ekranında fişi kontrol edin.");
                    continue;
                }

                // Handles a pending manual partial request. If its receipt is already recorded,
                // the row is just marked and removed; otherwise the device result is read and
                // compared against two possible local states.
                var manual = InposTsmService.PendingSnapshot().FirstOrDefault(x => x.Key == rowKey && x.ManualPartial);
                if (manual != null)
                {
                    if (WasPaymentApplied(InposTsmService.ReceiptKey(manual)))
                    {
                        InposTsmService.MarkLocalPaymentApplied(rowKey);
                        if (await InposTsmService.MarkProcessedAsync(rowKey).ConfigureAwait(false))
                            InposTsmService.RemoveLocal(rowKey);
                        continue;
                    }

                    // Nothing happens until the device reports the manual receipt as paid.
                    var manualResult = await InposTsmService.ReadClosedPaymentAsync(rowKey).ConfigureAwait(false);
                    if (!manualResult.Paid) continue;

                    // baseRemaining is the balance before the partial payment. When
                    // ManualBaseRemaining is unset, it defaults to current plus requested; then
                    // the first test below fails and the second succeeds for any request above
                    // 0.01, so the payment is taken as already recorded locally.
                    var currentRemaining = collections.UnpaidAmount;
                    var requested = manual.ManualRequestedAmount > 0 ? manual.ManualRequestedAmount : manual.Total;
                    var baseRemaining = manual.ManualBaseRemaining > 0 ? manual.ManualBaseRemaining : currentRemaining + requested;
                    // The device must have collected the requested amount within 0.01; any other
                    // amount only logs and leaves the row pending.
                    if (Math.Abs(manualResult.Amount - requested) > 0.01m)
                    {
                        InposTsmService.Log($"MANUAL PARTIAL AMOUNT MISMATCH #{order.o.Id}: device={manualResult.Amount:0.00} requested={requested:0.00}");
                        continue;
                    }

                    // The balance has not changed since the request, so the payment still has to
                    // be booked. Example: base 200.00, requested 80.00, device 80.00, current
                    // 200.00: 80.00 is booked, after is recomputed from paidSoFar plus 80.00,
                    // leaving 120.00, and the remaining lines are sent again. The row is marked
                    // and removed only after the local booking succeeds.
                    if (Math.Abs(currentRemaining - baseRemaining) <= 0.01m)
                    {
                        if (!ApplyLockedPartialPayment(order.o.Id, manualResult, InposTsmService.ReceiptKey(manual))) continue;
                        InposTsmService.MarkLocalPaymentApplied(rowKey);
                        if (!await InposTsmService.MarkProcessedAsync(rowKey).ConfigureAwait(false)) continue;
                        InposTsmService.RemoveLocal(rowKey);
                        var after = InposOkcService.SplitPaymentCollections(lines, paidSoFar + manualResult.Amount);
                        InposTsmService.Log($"MANUAL PARTIAL APPLIED #{order.o.Id}: paid={manualResult.Amount:0.00} remaining={after.UnpaidAmount:0.00}");
                        if (after.UnpaidAmount > 0.001m && after.Unpaid.Count > 0)
                        {
                            var reopen = await InposTsmService.AutoSyncAsync(rowKey, BuildTsmOrderLabel(order.o, order.tableRef),
                                device, after.Unpaid.ToList(), after.UnpaidAmount, null).ConfigureAwait(false);
                            InposTsmService.Log($"MANUAL PARTIAL REOPEN #{order.o.Id}: success={reopen.Success} remaining={after.UnpaidAmount:0.00} msg={reopen.Message}");
                        }
                        continue;
                    }

                    // The partial payment is already part of the local balance.
                    if (Math.Abs(currentRemaining - Math.Max(0, baseRemaining - requested)) <= 0.01m)
                    {
                        // Example: base 200.00, requested 80.00 and current 120.00, which equals
                        // 200.00 minus 80.00, so nothing is booked again; the row is finished and
                        // the 120.00 still open is sent again.
                        InposTsmService.MarkLocalPaymentApplied(rowKey);
                        if (!await InposTsmService.MarkProcessedAsync(rowKey).ConfigureAwait(false)) continue;
                        InposTsmService.RemoveLocal(rowKey);
                        InposTsmService.Log($"MANUAL PARTIAL RECOVERED #{order.o.Id}: payment already local, remaining={currentRemaining:0.00}");
                        if (collections.UnpaidAmount > 0.001m && collections.Unpaid.Count > 0)
                        {
                            var reopen = await InposTsmService.AutoSyncAsync(rowKey, BuildTsmOrderLabel(order.o, order.tableRef),
                                device, collections.Unpaid.ToList(), collections.UnpaidAmount, null).ConfigureAwait(false);
                            InposTsmService.Log($"MANUAL PARTIAL RECOVERY REOPEN #{order.o.Id}: success={reopen.Success} remaining={collections.UnpaidAmount:0.00} msg={reopen.Message}");
                        }
                        continue;
                    }

                    // Neither state matches, so only a log line is written and the row stays
                    // pending for a later pass.
                    InposTsmService.Log($"MANUAL PARTIAL LOCAL STATE MISMATCH #{order.o.Id}: base={baseRemaining:0.00} requested={requested:0.00} currentRemaining={currentRemaining:0.00}");
                    continue;
                }

                // Normal path: send the unpaid lines and amount under the label built from the
                // table and order.
                var sync = await InposTsmService.AutoSyncAsync(rowKey, BuildTsmOrderLabel(order.o, order.tableRef),
                    device, collections.Unpaid.ToList(), collections.UnpaidAmount, null).ConfigureAwait(false);
                if (!sync.Success)
                {
                    InposTsmService.Log($"AUTO {order.tableRef} #{order.o.Id}: {sync.Message}");
                    // On failure, the cart is compared with the last acknowledged remote row. A
                    // different total or fingerprint means the device still shows an older cart,
                    // which raises a warning with the three-minute STALE cooldown.
                    var lastAck = InposTsmService.PendingSnapshot()
                        .FirstOrDefault(x => x.Key == rowKey && !string.IsNullOrWhiteSpace(x.Id));
                    var fingerprint = InposTsmService.Fingerprint(collections.Unpaid.ToList());
                    if (lastAck != null &&
                        (Math.Abs(lastAck.Total - collections.UnpaidAmount) > 0.01m || lastAck.Fingerprint != fingerprint))
                    {
                        InposTsmService.Log($"TSM UNDELIVERED CART #{order.o.Id}: LOCAL={collections.UnpaidAmount:0.00}({collections.Unpaid.Count}) TSM_LAST_ACK={lastAck.Total:0.00}; {sync.Message}");
                        WarnOnce(rowKey + "|STALE", $"İNPOS TSM SİPARİŞ UYUMSUZLUĞU!\n\n{order.tableRef} / Adisyon #{order.o.Id}\nGALRELIX kalan: {collections.UnpaidAmount:N2} TL\nTSM son onaylanan: {lastAck.Total:N2} TL\n\nGüncelleme henüz ulaşmadı. TUTARLARI DOĞRULAMADAN İNPOS'TAN ÖDEME ALMAYIN.\n{sync.Message}");
                    }
                    // Failure messages that mention "KDV" or "KISIM" get their own warning key,
                    // separate from the STALE warning.
                    if (sync.Message.Contains("KDV", StringComparison.OrdinalIgnoreCase) ||
                        sync.Message.Contains("KISIM", StringComparison.OrdinalIgnoreCase))
                        WarnOnce(rowKey + "|KDVKISIM", "TSM KDV UYARISI\n\n" + sync.Message + "\n\nSipariş TSM/INPOS'a gönderilmedi.");
                }
                // An unreachable device stops further sending in this pass; a failure on a
                // reachable device moves on to the next order.
                if (!sync.Reachable) break;
            }

            // Returning here skips both closure verification and the historical cleanup for this
            // pass.
            if (InposTsmService.IsRateLimitCoolingDown) return;

            // Closed remote order ids per device serial, keyed case-insensitively to match the
            // device grouping below.
            var closedBySerial = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            // Each enabled TSM device is queried once per serial, with the first entry of each
            // serial kept, plus the preferred device if its serial is not among them.
            var verificationDevices = settingsForVat.Devices
                .Where(x => x.Enabled && x.ConnectionType.Equals("TSM", StringComparison.OrdinalIgnoreCase))
                .GroupBy(x => x.SerialNo, StringComparer.OrdinalIgnoreCase)
                .Select(x => x.First()).ToList();
            if (!verificationDevices.Any(x => x.SerialNo.Equals(device.SerialNo, StringComparison.OrdinalIgnoreCase)))
                verificationDevices.Add(device);

            foreach (var verifyDevice in verificationDevices)
            {
                if (InposTsmService.IsRateLimitCoolingDown) return;
                closedBySerial[verifyDevice.SerialNo] = await InposTsmService.GetClosedOrderIdsAsync(verifyDevice).ConfigureAwait(false);
            }

            // If no TSM device reported a closed order, closure proof is unknown, not
            // known-open; closed payments are not processed in this pass.
            if (closedBySerial.Values.Any(x => x.Count > 0))
            {
                // Pending rows whose device serial reported their remote Id as closed; rows whose
                // serial was not queried are never selected.
                var closedPending = InposTsmService.PendingSnapshot()
                    .Where(p => closedBySerial.TryGetValue(p.SerialNo, out var ids) && ids.Contains(p.Id))
                    .ToList();
                foreach (var p in closedPending)
                {
                    // A closed row with an uncertain partial result never becomes a payment; it
                    // only raises a warning.
                    if (p.ManualPartialUncertain)
                    {
                        WarnOnce(p.Key + "|PARTIAL_UNCERTAIN",
                            "İNPOS TSM kısmi güncelleme sonucu belirsiz; eski fiş kimliğiyle otomatik ödeme uygulanmadı. İNPOS'taki fişi kontrol edin.");
                        continue;
                    }

                    // A row must be closed by TSM and currently linked to the local order
                    // before a close verdict may become a local payment record.
                    if (!HasMatchingLocalOrderForTsm(p.Key) ||
                        !int.TryParse(p.Key.Split('|')[0], out var localId)) continue;
                    // The receipt is already on record, so the row is finished without booking it
                    // again.
                    if (WasPaymentApplied(InposTsmService.ReceiptKey(p)))
                    {
                        InposTsmService.MarkLocalPaymentApplied(p.Key);
                        if (await InposTsmService.MarkProcessedAsync(p.Key).ConfigureAwait(false))
                            InposTsmService.RemoveLocal(p.Key);
                        continue;
                    }
                    // The device result must confirm payment; otherwise the row is left for
                    // another pass.
                    var closedPayment = await InposTsmService.ReadClosedPaymentAsync(p.Key).ConfigureAwait(false);
                    if (!closedPayment.Paid) continue;

                    // Null means the order is no longer open or the read failed; either way
                    // nothing is booked.
                    var localRemaining = CurrentLocalRemaining(localId);
                    if (localRemaining == null) continue;
                    // For a non-manual row, the local balance should equal the last total sent. A
                    // difference only raises a warning; the received amount below still decides
                    // between partial and full booking.
                    if (!p.ManualPartial && Math.Abs(localRemaining.Value - p.Total) > 0.01m)
                    {
                        InposTsmService.Log($"TSM FISCAL AMOUNT MISMATCH #{localId}: local={localRemaining.Value:0.00} lastAck={p.Total:0.00} received={closedPayment.Amount:0.00} id={p.Id}");
                        WarnOnce(p.Key + "|MISMATCH",
                            $"İNPOS TSM TUTAR FARKI!\n\nAdisyon #{localId}\nGALRELIX kalan: {localRemaining.Value:N2} TL\nTSM son sipariş: {p.Total:N2} TL\nTSM fiş tahsilatı: {closedPayment.Amount:N2} TL\n\nAdisyonun tamamı kapanmayacak; kalan tutarı kontrol edin.");
                    }
                    // The amount chooses the path. Example: local 100.00 and received 60.00 takes
                    // the partial path and leaves 40.00 open; received 100.00 goes to
                    // ApplyTsmPayment; received 105.00 also goes there but is rejected because it
                    // is not within 0.01 of the open amount.
                    if (closedPayment.Amount < localRemaining.Value - 0.001m)
                    {
                        if (ApplyLockedPartialPayment(localId, closedPayment, InposTsmService.ReceiptKey(p)))
                        {
                            InposTsmService.MarkLocalPaymentApplied(p.Key);
                            if (await InposTsmService.MarkProcessedAsync(p.Key).ConfigureAwait(false))
                                InposTsmService.RemoveLocal(p.Key);
                            InposTsmService.Log($"CLOSED PARTIAL #{localId}: paid={closedPayment.Amount:0.00} oldTotal={p.Total:0.00}");
                        }
                        else if (!WasPaymentApplied(InposTsmService.ReceiptKey(p)))
                        {
                            InposTsmService.Log($"TSM PARTIAL PAYMENT NOT APPLIED #{localId}: device={closedPayment.Amount:0.00} local={localRemaining.Value:0.00} id={p.Id}");
                            WarnOnce(p.Key + "|MISMATCH", $"İNPOS KISMİ ÖDEME KAYDEDİLEMEDİ!\n\nAdisyon #{localId}\nTSM fiş: {closedPayment.Amount:N2} TL\nGALRELIX kalan: {localRemaining.Value:N2} TL\n\nİkinci ödeme almayın; fişi kontrol edin.");
                        }
                        continue;
                    }

                    if (ApplyTsmPayment(localId, closedPayment, InposTsmService.ReceiptKey(p)))
                    {
                        InposTsmService.MarkLocalPaymentApplied(p.Key);
                        if (await InposTsmService.MarkProcessedAsync(p.Key).ConfigureAwait(false))
                            InposTsmService.RemoveLocal(p.Key);
                        // Raised only when the full booking succeeded, even if MarkProcessedAsync
                        // returned false and the row stays in the snapshot.
                        OrderClosed?.Invoke(localId);
                    }
                    else if (!WasPaymentApplied(InposTsmService.ReceiptKey(p)))
                    {
                        // If the same receipt is already recorded, the payment is legitimate.
                        InposTsmService.Log($"TSM FISCAL PAYMENT NOT APPLIED #{localId}: device={closedPayment.Amount:0.00} local={localRemaining.Value:0.00} id={p.Id}");
                        WarnOnce(p.Key + "|MISMATCH", $"İNPOS ÖDEMESİ YEREL KAYDA İŞLENEMEDİ!\n\nAdisyon #{localId}\nTSM fiş tutarı: {closedPayment.Amount:N2} TL\nGALRELIX kalan: {localRemaining.Value:N2} TL\n\nTEKRAR ÖDEME ALMAYIN. Fişi ve adisyonu kontrol edin.");
                    }
                }
            }

            // Throttles the sweep below. The timestamp is stored before the sweep starts, so a
            // sweep cut short by an exception still waits a minute.
            var nowTicks = DateTime.UtcNow.Ticks;
            var last = Interlocked.Read(ref lastHistoricalCleanupTicks);
            if (nowTicks - last < TimeSpan.FromMinutes(1).Ticks) return;
            Interlocked.Exchange(ref lastHistoricalCleanupTicks, nowTicks);

            // Each row is finished because its receipt is recorded, or finished because it was
            // applied and the order now has a paid Sale, or deleted remotely when this exact
            // opening is confirmed closed; any other row is kept.
            foreach (var p in InposTsmService.CleanupSnapshot().ToList())
            {
                if (InposTsmService.IsRateLimitCoolingDown) break;
                if (InposTsmService.IsAutoSyncPaused(p.Key)) continue;
                if (HasMatchingLocalOrderForTsm(p.Key) &&
                    WasPaymentApplied(InposTsmService.ReceiptKey(p)))
                {
                    InposTsmService.MarkLocalPaymentApplied(p.Key);
                    if (await InposTsmService.MarkProcessedAsync(p.Key).ConfigureAwait(false))
                        InposTsmService.RemoveLocal(p.Key);
                    continue;
                }

                // Orders still being sent in this pass are not stale.
                if (activeKeys.Contains(p.Key)) continue;

                // An Applied row is finished only when the local order is confirmed closed under
                // the same key and has a paid Sale.
                if (p.Applied)
                {
                    using var confirmDb = new AppDbContext();
                    if (int.TryParse(p.Key.Split('|')[0], out var localId) &&
                        HasConfirmedLocalClosureForTsm(p.Key) &&
                        confirmDb.Sales.Any(x => x.RestaurantOrderId == localId && x.IsPaid))
                    {
                        InposTsmService.MarkLocalPaymentApplied(p.Key);
                        if (await InposTsmService.MarkProcessedAsync(p.Key).ConfigureAwait(false))
                            InposTsmService.RemoveLocal(p.Key);
                        continue;
                    }
                }

                // Only an exact, confirmed local closure allows the remote row to be removed.
                if (!HasConfirmedLocalClosureForTsm(p.Key)) continue;
                await InposTsmService.DeleteRemoteIfPossibleAsync(p.Key).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            InposTsmService.Log("AUTO LOOP ERROR: " + ex.Message);
        }
        finally
        {
            // Released in finally so an exception or early return never leaves the loop locked. A
            // kick raised during the pass starts a new pass unless the rate limit is active, in
            // which case the timer's next tick carries on.
            Interlocked.Exchange(ref running, 0);
            if (Interlocked.Exchange(ref kickRequested, 0) == 1 &&
                !InposTsmService.IsRateLimitCoolingDown) _ = Task.Run(RunOnceAsync);
        }
    }

    /// <summary>
    /// Books a receipt that another caller has already read from the device for key. The pending
    /// row must exist with a remote Id so its receipt key can be derived. If the receipt is already
    /// recorded, it returns true without booking. Otherwise the amount must be positive and at most
    /// 0.01 above the open balance: below the balance it books a partial payment, and otherwise it
    /// closes the order. Each success marks the row and calls Kick so the next pass finishes it.
    /// </summary>
    public static bool ApplyVerifiedClosedPayment(string key, int orderId, TsmResult result)
    {
        if (!result.Paid || result.Amount <= 0.001m) return false;
        var pending = InposTsmService.PendingSnapshot().FirstOrDefault(x => x.Key == key);
        if (pending == null || string.IsNullOrWhiteSpace(pending.Id)) return false;
        var receiptKey = InposTsmService.ReceiptKey(pending);

        if (WasPaymentApplied(receiptKey))
        {
            InposTsmService.MarkLocalPaymentApplied(key);
            Kick();
            return true;
        }

        // Reject only when the fiscal receipt is impossible for the current balance.
        var originalRemaining = CurrentLocalRemaining(orderId);
        // Example: a balance of 100.00 accepts 100.01, which goes to ApplyTsmPayment with its 0.01
        // tolerance, and 60.00, which is partial; it holds 100.02, and holds any amount when the
        // balance is unknown or zero.
        if (originalRemaining == null || originalRemaining.Value <= 0.001m ||
            result.Amount > originalRemaining.Value + 0.01m)
        {
            InposTsmService.Log($"TSM MANUAL RECEIPT AMOUNT HELD #{orderId}: fiscal={result.Amount:0.00} localRemaining={originalRemaining?.ToString("0.00") ?? "unknown"}");
            return false;
        }

        // Amounts within 0.001 of the balance go to full closure.
        var applied = result.Amount < originalRemaining.Value - 0.001m
            ? ApplyLockedPartialPayment(orderId, result, receiptKey)
            : ApplyTsmPayment(orderId, result, receiptKey);
        // A failed booking still counts as success when the receipt row exists anyway.
        if (!applied) applied = WasPaymentApplied(receiptKey);
        if (applied)
        {
            InposTsmService.MarkLocalPaymentApplied(key);
            Kick();
        }
        return applied;
    }

    /// <summary>
    /// Books a strictly partial payment in one transaction without closing the order. The order
    /// must be open, with no paid Sale and at least one positive-quantity item, and the amount must
    /// be positive and more than 0.001 below the balance. Payment lines come from result.Payments,
    /// or if that is null, one line of result.PaymentType; their positive total must match the
    /// amount within 0.01. Every early return disposes the transaction uncommitted, which rolls
    /// back any receipt reservation. Example: balance 200.00, cash 50.00 plus card 30.00, amount
    /// 80.00: two rows are added and 120.00 remains.
    /// </summary>
    private static bool ApplyLockedPartialPayment(int orderId, TsmResult result,
        string receiptId)
    {
        try
        {
            using var db = new AppDbContext();
            using var tx = db.Database.BeginTransaction();
            var o = db.RestaurantOrders.FirstOrDefault(x => x.Id == orderId && x.IsOpen);
            if (o == null || db.Sales.Any(x => x.RestaurantOrderId == orderId && x.IsPaid))
                return false;
            var items = db.RestaurantOrderItems
                .Where(x => x.RestaurantOrderId == orderId && x.Quantity > 0).ToList();
            if (items.Count == 0) return false;
            var itemTotal = items.Sum(x => x.Total);
            var paymentTotal = db.RestaurantOrderPayments
                .Where(x => x.RestaurantOrderId == orderId)
                .AsEnumerable().Sum(x => x.Amount);
            var remaining = Math.Max(0, itemTotal - paymentTotal);
            // A payment equal to the balance is refused here, which leaves full payments to
            // ApplyTsmPayment, the method that creates the Sale.
            if (result.Amount <= 0.001m || result.Amount >= remaining - 0.001m) return false;
            var tsmPayments = result.Payments ?? new List<TsmPayment>
            {
                new(result.PaymentType, result.Amount)
            };
            var lines = tsmPayments.Where(x => x.Amount > 0)
                .Select(x => new TsmPayment(x.Type, x.Amount)).ToList();
            var tsmLineTotal = lines.Sum(x => x.Amount);
            if (Math.Abs(tsmLineTotal - result.Amount) > 0.01m ||
                tsmLineTotal >= remaining - 0.001m) return false;
            // The receipt is reserved before any payment row is added; a 0 from the insert aborts
            // the booking.
            if (!ReserveReceipt(db, receiptId, orderId, tsmLineTotal, "PARTIAL")) return false;
            var now = DateTime.Now;
            foreach (var payment in lines.Where(x => x.Amount > 0))
                db.RestaurantOrderPayments.Add(new RestaurantOrderPayment
                {
                    RestaurantOrderId = orderId, PaymentDate = now,
                    PaymentType = payment.Type, Amount = payment.Amount
                });
            db.SaveChanges();
            tx.Commit();
            InposTsmService.Log($"LOCKED PARTIAL LOCAL #{orderId}: +{tsmLineTotal:0.00} paid={paymentTotal + tsmLineTotal:0.00} remaining={Math.Max(0, remaining - tsmLineTotal):0.00}");
            return true;
        }
        catch (Exception ex)
        {
            InposTsmService.Log("LOCKED PARTIAL LOCAL ERROR: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Books a payment that settles the whole balance and turns the order into a paid Sale in one
    /// transaction. After the amount and line checks, it reserves the receipt, adds the device's
    /// payment rows, re-reads all payment rows and requires them to equal the item total within
    /// 0.01. It then creates the Sale, SaleItems with stock consumption and cost snapshot,
    /// SalePayments and income cash rows, removes the order's payment rows, and closes the order at
    /// its item total. A failed check or exception returns false before commit, so nothing is kept.
    /// </summary>
    private static bool ApplyTsmPayment(int orderId, TsmResult result, string receiptId)
    {
        try
        {
            using var db = new AppDbContext();
            using var tx = db.Database.BeginTransaction();
            var o = db.RestaurantOrders.FirstOrDefault(x => x.Id == orderId && x.IsOpen);
            if (o == null) return false;
            if (db.Sales.Any(x => x.RestaurantOrderId == orderId && x.IsPaid)) return false;

            var items = db.RestaurantOrderItems
                .Where(x => x.RestaurantOrderId == orderId && x.Quantity > 0).ToList();
            if (items.Count == 0) return false;

            var itemTotal = items.Sum(x => x.Total);
            var paidSoFar = db.RestaurantOrderPayments
                .Where(x => x.RestaurantOrderId == orderId)
                .OrderBy(x => x.PaymentDate)
                .AsEnumerable().Sum(x => x.Amount);

            // Pay by AMOUNTS (not quantities): adisyon items may have fractional quantities
            // (e.g. 1.25 KG kasap item). Compute the unpaid amount from the locked balance.
            var openAmount = Math.Max(0, itemTotal - paidSoFar);
            // Rejects an order already overpaid by more than 0.01, and any device amount not
            // within 0.01 of the open amount. Example: items 150.00 and paid 50.00 leave 100.00
            // open; 99.995 passes and 99.98 fails.
            if (paidSoFar - itemTotal > 0.01m ||
                Math.Abs(result.Amount - openAmount) > 0.01m) return false;

            var tsmPayments = result.Payments ?? new List<TsmPayment>
            {
                new(result.PaymentType, result.Amount)
            };
            var multipleLines = tsmPayments.Where(x => x.Amount > 0)
                .Select(x => new TsmPayment(x.Type, x.Amount)).ToList();
            // The split lines must also add up to the open amount, not just the overall
            // result.Amount.
            if (Math.Abs(multipleLines.Sum(x => x.Amount) - openAmount) > 0.01m)
                return false;

            // The reservation records result.Amount with kind "FULL".
            if (!ReserveReceipt(db, receiptId, orderId, result.Amount, "FULL")) return false;

            var now = DateTime.Now;
            foreach (var payment in multipleLines.Where(x => x.Amount > 0))
            {
                db.RestaurantOrderPayments.Add(new RestaurantOrderPayment
                {
                    RestaurantOrderId = orderId,
                    PaymentDate = now,
                    PaymentType = payment.Type,
                    Amount = payment.Amount
                });
            }
            // Saved before the re-read so the query below sees the rows just added in this
            // transaction.
            db.SaveChanges();

            // Re-read inside the same transaction so every recorded payment is counted once.
            var totalPayments = db.RestaurantOrderPayments
                .Where(x => x.RestaurantOrderId == orderId)
                .OrderBy(x => x.PaymentDate)
                .AsEnumerable().ToList();
            // Example: items 150.00, an earlier 50.00 plus the new 100.00 give 150.00, so the sale
            // goes ahead; any gap over 0.01 abandons everything.
            if (Math.Abs(totalPayments.Sum(x => x.Amount) - itemTotal) > 0.01m) return false;

            // The payment type is the single distinct type across all payment rows, "TSM" when
            // there are none, or a split label when the types differ. The user name falls back to
            // "TSM" when the order has no opener name.
            var sale = new Sale
            {
                SaleDate = now,
                PaymentType = totalPayments.Select(x => x.PaymentType).Distinct().Count() <= 1
                    ? totalPayments.FirstOrDefault()?.PaymentType ?? "TSM"
                    : "TSM Parçalı Ödeme",
                TotalAmount = itemTotal,
                RestaurantOrderId = o.Id,
                UserName = string.IsNullOrWhiteSpace(o.OpenedByUserName) ? "TSM" : o.OpenedByUserName,
                IsPaid = true,
                PaidAt = now
            };
            db.Sales.Add(sale);
            // Saved here so sale.Id has its value before the sale items and payments reference it.
            db.SaveChanges();

            foreach (var i in items)
            {
                // A missing product still gets a SaleItem, with an empty barcode and no stock
                // consumption.
                var product = db.Products.Find(i.ProductId);
                if (product != null)
                    RecipeStockService.ConsumeForSale(db, product, i.Quantity, now);
                db.SaleItems.Add(new SaleItem
                {
                    SaleId = sale.Id,
                    ProductId = i.ProductId,
                    ProductName = i.ProductName,
                    Barcode = product?.Barcode ?? "",
                    Price = i.Price,
                    Quantity = i.Quantity,
                    Total = i.Total,
                    PurchaseCostAtSale = SaleCostSnapshotService.Capture(db, product)
                });
            }

            // Each order payment becomes a SalePayment and a "Gelir" CashTransaction with its
            // original date. The order's payment rows are then deleted, so afterwards the payments
            // exist only on the Sale.
            foreach (var payment in totalPayments)
            {
                db.SalePayments.Add(new SalePayment
                {
                    SaleId = sale.Id,
                    PaymentDate = payment.PaymentDate,
                    PaymentType = payment.PaymentType,
                    Amount = payment.Amount
                });
                db.CashTransactions.Add(new CashTransaction
                {
                    Type = "Gelir",
                    Amount = payment.Amount,
                    Description = $"Restoran Adisyon #{o.Id} - TSM {payment.PaymentType}",
                    Date = payment.PaymentDate
                });
            }
            db.RestaurantOrderPayments.RemoveRange(totalPayments);

            // The total, open flag and close time are saved together with the sale rows and
            // committed in the same transaction.
            o.TotalAmount = itemTotal;
            o.IsOpen = false;
            o.ClosedAt = now;
            db.SaveChanges();
            tx.Commit();
            return true;
        }
        catch (Exception ex)
        {
            InposTsmService.Log("TSM PAYMENT TRANSACTION FAILED #" + orderId + ": " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Example: table "T1", order 42 and merged names " T2, T3 " give "T1 - ADISYON 42 - BIRLESEN:
    /// T2, T3"; without merged names the suffix is left off.
    /// </summary>
    internal static string BuildTsmOrderLabel(RestaurantOrder order, string tableName)
    {
        var label = $"{tableName} - ADISYON {order.Id}";
        if (!string.IsNullOrWhiteSpace(order.MergedTableNames))
            label += " - BIRLESEN: " + order.MergedTableNames.Trim();
        return label;
    }
}
