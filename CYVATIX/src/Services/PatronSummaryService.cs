/*
 * Builds a per-day payment summary from local paid sales, restaurant order payments, returns and a
 * low-stock count, then posts it with the registered key to a remote endpoint under the
 * installation id. SyncIfDueAsync is the only entry point. It skips installs whose role is Client
 * and allows one attempt per 1.5 seconds unless forced. A one-slot semaphore makes overlapping
 * calls return at once instead of queueing. A serialized fingerprint of the last accepted payload
 * stops unchanged data from being posted again. Callers read the outcome through LastError and
 * LastSuccessfulSyncUtc.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using CYVATIX.Data;

namespace CYVATIX.Services;

public static class PatronSummaryService
{
    /// <summary>
    /// A single client is shared by every sync, and its 4-second timeout limits how long one
    /// attempt can hold the gate.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        BaseAddress = new Uri("https://license.example"),
        Timeout = TimeSpan.FromSeconds(4)
    };
    private static readonly SemaphoreSlim Gate = new(1, 1);
    /// <summary>
    /// These fields are written only while the gate is held, and they persist for the life of the
    /// process.
    /// </summary>
    private static DateTime _lastAttemptUtc = DateTime.MinValue;
    private static DateTime _lastSuccessfulBackfillUtc = DateTime.MinValue;
    private static string _lastSuccessfulFingerprint = "";
    private static bool _backfillDone;

    public static string LastError { get; private set; } = "";
    public static DateTime? LastSuccessfulSyncUtc { get; private set; }

    public static async Task SyncIfDueAsync(bool force = false)
    {
        // The outer try turns any database, registration or network exception into LastError, so
        // callers never see this method throw.
        try
        {
            if (string.Equals(DatabaseSettingsService.Current.Role, "Client", StringComparison.OrdinalIgnoreCase)) return;
            if (!force && DateTime.UtcNow - _lastAttemptUtc < TimeSpan.FromSeconds(1.5)) return;
            // WaitAsync(0) does not wait, so a call that arrives during a running sync simply
            // returns, even when force is true.
            if (!await Gate.WaitAsync(0)) return;
            try
            {
                // The check is repeated under the gate because another caller may have stamped the
                // time between the first check and acquiring the gate.
                if (!force && DateTime.UtcNow - _lastAttemptUtc < TimeSpan.FromSeconds(1.5)) return;
                // The stamp is set before any work, so a failed or skipped attempt still throttles
                // the next call.
                _lastAttemptUtc = DateTime.UtcNow;
                var reg = new LicenseService().GetRegistration();
                if (reg == null || string.IsNullOrWhiteSpace(reg.LicenseKey))
                {
                    LastError = "Patron Takip için kayıtlı lisans anahtarı bulunamadı.";
                    return;
                }

                var central = new CentralLicenseService();
                var installId = central.GetInstallationId();
                // On the first run, on force, or 12 hours after the last successful backfill,
                // backfillDays is 59, giving from = today−59 and until = tomorrow, which produces
                // 60 day rows. Otherwise it is 0 and only today's row is sent.
                var backfillDays = force || !_backfillDone || DateTime.UtcNow - _lastSuccessfulBackfillUtc >= TimeSpan.FromHours(12) ? 59 : 0;
                var range = new
                {
                    from = DateTime.Today.AddDays(-backfillDays),
                    until = DateTime.Today.AddDays(1)
                };
                using var db = new AppDbContext();
                // A sale falls in the window by PaidAt when that is set and by SaleDate otherwise;
                // the per-day split below follows the same rule.
                var sales = await db.Sales.AsNoTracking()
                    .Where(x => x.IsPaid && ((x.PaidAt.HasValue && x.PaidAt.Value >= range.from && x.PaidAt.Value < range.until) ||
                        (!x.PaidAt.HasValue && x.SaleDate >= range.from && x.SaleDate < range.until)))
                    .Select(x => new { x.Id, x.SaleDate, x.PaidAt, x.PaymentType, x.TotalAmount })
                    .ToListAsync();
                var saleIds = sales.Select(x => x.Id).ToList();
                // The payment query is skipped when no sales matched, and an empty list stands in
                // for its result.
                var salePayments = saleIds.Count == 0
                    ? new List<CYVATIX.Models.SalePayment>()
                    : await db.SalePayments.AsNoTracking()
                        .Where(x => saleIds.Contains(x.SaleId))
                        .ToListAsync();
                var orderPayments = await db.RestaurantOrderPayments.AsNoTracking()
                    .Where(x => x.PaymentDate >= range.from && x.PaymentDate < range.until)
                    .ToListAsync();
                var returns = await db.RestaurantReturnRecords.AsNoTracking()
                    .Where(x => x.Date >= range.from && x.Date < range.until)
                    .Select(x => new { x.Date, x.Amount })
                    .ToListAsync();
                var criticalStockCount = await db.Products.AsNoTracking()
                    .CountAsync(x => x.Stock >= 0 && x.Stock <= x.MinStock);
                // Sales that have SalePayment rows are summed from those rows by each row's
                // PaymentDate. The remaining sales use their own PaymentType and TotalAmount, so
                // no sale is counted twice.
                var paidSaleIds = salePayments.Select(x => x.SaleId).ToHashSet();
                var sales60 = new List<object>();
                for (var day = range.from.Date; day <= DateTime.Today; day = day.AddDays(1))
                {
                    var next = day.AddDays(1);
                    var closed = sales.Where(x => ((x.PaidAt ?? x.SaleDate) is { } t && t >= day && t < next)).ToList();
                    var docs = salePayments.Where(x => x.PaymentDate >= day && x.PaymentDate < next).ToList();
                    var dayOrderPayments = orderPayments.Where(x => x.PaymentDate >= day && x.PaymentDate < next).ToList();
                    var salesWithoutPaymentRows = closed.Where(x => !paidSaleIds.Contains(x.Id)).ToList();
                    var cash = docs.Where(x => PaymentSummaryService.IsCash(x.PaymentType)).Sum(x => x.Amount) +
                        dayOrderPayments.Where(x => PaymentSummaryService.IsCash(x.PaymentType)).Sum(x => x.Amount) +
                        salesWithoutPaymentRows.Where(x => PaymentSummaryService.IsCash(x.PaymentType)).Sum(x => x.TotalAmount);
                    var card = docs.Where(x => PaymentSummaryService.IsCard(x.PaymentType)).Sum(x => x.Amount) +
                        dayOrderPayments.Where(x => PaymentSummaryService.IsCard(x.PaymentType)).Sum(x => x.Amount) +
                        salesWithoutPaymentRows.Where(x => PaymentSummaryService.IsCard(x.PaymentType)).Sum(x => x.TotalAmount);
                    var meal = docs.Where(x => PaymentSummaryService.IsMealVoucher(x.PaymentType)).Sum(x => x.Amount) +
                        dayOrderPayments.Where(x => PaymentSummaryService.IsMealVoucher(x.PaymentType)).Sum(x => x.Amount) +
                        salesWithoutPaymentRows.Where(x => PaymentSummaryService.IsMealVoucher(x.PaymentType)).Sum(x => x.TotalAmount);
                    // Amounts whose payment type matches none of the three checks are excluded
                    // from the turnover figure.
                    var total = cash + card + meal;
                    var dayReturns = returns.Where(x => x.Date >= day && x.Date < next).ToList();
                    sales60.Add(new
                    {
                        gunTarihi = day.ToString("yyyy-MM-dd"),
                        satisCiro = total,
                        satisNakit = cash,
                        satisKart = card,
                        satisYemekKarti = meal,
                        satisAdet = closed.Count,
                        iadeTutar = dayReturns.Sum(x => x.Amount),
                        iadeAdet = dayReturns.Count,
                        iptalTutar = 0m,
                        iptalAdet = 0,
                        stokKritikAdet = day == DateTime.Today ? criticalStockCount : 0
                    });
                }

                // The payload itself serves as the fingerprint, so any change in any day's figures
                // makes a post happen.
                var fingerprint = JsonSerializer.Serialize(sales60);
                if (!force && string.Equals(fingerprint, _lastSuccessfulFingerprint, StringComparison.Ordinal))
                    return;

                using HttpResponseMessage response = await Http.PostAsJsonAsync(
                    $"/lisans/api/client/{Uri.EscapeDataString(installId)}/patron-summary",
                    new { key = reg.LicenseKey, sales60 });
                // The fingerprint is stored only after success, so a rejected payload is sent
                // again on the next due call.
                if (response.IsSuccessStatusCode)
                {
                    LastSuccessfulSyncUtc = DateTime.UtcNow;
                    LastError = "";
                    _lastSuccessfulFingerprint = fingerprint;
                    // An incremental success leaves the backfill clock alone, so the 12-hour cycle
                    // counts from the last full 60-day post.
                    if (backfillDays > 0)
                    {
                        _backfillDone = true;
                        _lastSuccessfulBackfillUtc = DateTime.UtcNow;
                    }
                }
                else LastError = $"Patron Takip veri senkronu HTTP {(int)response.StatusCode}. Yönetim panelinde modül ve sunucu erişimini kontrol edin.";
            }
            finally { Gate.Release(); }
        }
        catch (Exception ex) { LastError = "Patron Takip bağlantı hatası: " + ex.GetBaseException().Message; }
    }
}
