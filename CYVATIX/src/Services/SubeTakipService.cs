/*
 * Pairs this restaurant installation with a remote panel by a six-digit branch code, then pushes
 * per-day payment summaries built from the local database. PairAsync sends the code and
 * installation id, and on success stores the returned branch key in a JSON file that Read loads
 * back. SendTodayAsync and SendHistoryIfNeededAsync reload that file, build DailySummary values
 * with BuildDailySummary and post each one through SendSummaryAsync with the key as a header. All
 * three public operations hold Gate, so only one of them uses the file and the server at a time.
 * Pairing must succeed before either send does anything.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using CYVATIX.Data;

namespace CYVATIX.Services;

/// <summary>
/// Restoran şubesi; merkezden verilen 6 haneli kodla web paneline bağlanır.
/// </summary>
public static class SubeTakipService
{
    /// <summary>
    /// One client is shared by every request, and the five-second timeout applies to each one; a
    /// timeout or network failure surfaces as an exception from the awaiting method, not as a
    /// returned message.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        BaseAddress = new Uri("https://panel.example"),
        Timeout = TimeSpan.FromSeconds(5)
    };

    /// <summary>
    /// Single-slot lock around pairing and both sends. SendTodayAsync gives up at once if it is
    /// taken, while the other two wait for it.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    /// <summary>
    /// Process-wide and never persisted, so the first today-send after a restart is never skipped.
    /// </summary>
    private static string _lastTodayFingerprint = "";
    /// <summary>
    /// The history loop covers the 61 days before today; today itself is left to SendTodayAsync.
    /// </summary>
    private const int HistoryDays = 62;
    /// <summary>
    /// A stored SummaryVersion that differs from this value forces the full history resend on the
    /// next run.
    /// </summary>
    private const int CurrentSummaryVersion = 2;

    private static string FilePath => Path.Combine(
        TestModeService.MainAppFolder,
        "sube-takip-connection.json");

    /// <summary>
    /// A missing file, unreadable file or bad JSON all yield null, which every caller treats as not
    /// paired.
    /// </summary>
    public static SubeTakipConnection? Read()
    {
        try
        {
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<SubeTakipConnection>(File.ReadAllText(FilePath))
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Writing to a temporary file and moving it over the target keeps a failed write from leaving
    /// a half-written connection file behind.
    /// </summary>
    private static void Save(SubeTakipConnection p)
    {
        Directory.CreateDirectory(TestModeService.MainAppFolder);
        var tmp = FilePath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(p));
        File.Move(tmp, FilePath, true);
    }

    /// <summary>
    /// Sadece sunucu şubeyi tanırsa bağlanır. Yanlış/404 yanıt mevcut bağlantıyı ezmez.
    /// </summary>
    public static async Task<string> PairAsync(string code)
    {
        // Checked before taking Gate, so malformed input returns without waiting for a running
        // sync.
        if (!System.Text.RegularExpressions.Regex.IsMatch(code, "^[0-9]{6}$"))
            return "6 haneli şube kodunu girin.";

        await Gate.WaitAsync();
        try
        {
            // Read first so sync state can carry over when the same branch code is paired again.
            var old = Read();
            var d = new CentralLicenseService().GetInstallationId();
            using var response = await Http.PostAsJsonAsync("/subetakip/api/device/pair",
                new { code, deviceId = d, appType = "RESTORAN" });
            // None of these early returns call Save, so an existing connection file stays
            // untouched.
            if (response.StatusCode == HttpStatusCode.NotFound)
                return "Sunucuda kodla eşleştirme servisi henüz kurulu değil (HTTP 404). Mevcut bağlantı korunuyor.";
            if (response.StatusCode == HttpStatusCode.Conflict)
                return "Bu şube başka bilgisayara bağlı. Merkezden eşleştirmeyi sıfırlayın.";
            if (response.StatusCode == HttpStatusCode.Unauthorized)
                return "Şube kodu bulunamadı, pasif veya Restoran şubesi değil.";
            if (!response.IsSuccessStatusCode)
                return "Eşleştirme başarısız: HTTP " + (int)response.StatusCode;

            using var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            var root = body.RootElement;
            if (!root.TryGetProperty("branchKey", out var key) || string.IsNullOrWhiteSpace(key.GetString()))
                return "Sunucu bağlantı anahtarı döndürmedi; kayıt yapılmadı.";

            // Sync times and version are kept only for the same code; a different code starts at
            // version 0, which forces a history resend.
            var next = new SubeTakipConnection
            {
                BranchId = code,
                BranchName = root.TryGetProperty("branchName", out var n) ? n.GetString() ?? code : code,
                BranchKey = key.GetString(),
                DeviceId = d,
                LastSync = old?.BranchId == code ? old.LastSync : null,
                LastHistorySync = old?.BranchId == code ? old.LastHistorySync : null,
                SummaryVersion = old?.BranchId == code ? old.SummaryVersion : 0
            };
            Save(next);
            return "Eşleştirme başarılı: " + next.BranchName;
        }
        finally
        {
            Gate.Release();
        }
    }

    public static async Task<string> SendTodayAsync()
    {
        // Cheap exit outside the lock; the connection is read again inside it in case a pairing
        // replaced it meanwhile.
        if (Read() == null)
            return "Önce 6 haneli kodla bağlanın.";
        if (!await Gate.WaitAsync(0))
            return "Şube senkronu zaten çalışıyor.";
        try
        {
            var p = Read();
            if (p == null) return "Bağlantı bulunamadı.";
            var today = BuildDailySummary(DateTime.Today);
            // NetSales and TotalSales derive from these fields, so matching fingerprints mean an
            // identical payload.
            var fp = $"{today.Date:yyyyMMdd}|{today.Cash:0.####}|{today.Card:0.####}|{today.MealVoucher:0.####}|{today.Refund:0.####}|{today.SalesCount}";
            if (fp == _lastTodayFingerprint)
                return "Bugünkü satış özeti değişmedi.";
            var sendError = await SendSummaryAsync(p, today);
            if (sendError != null)
                return sendError;
            // Updated only after the server accepted the summary, so a failed send is retried on
            // the next call.
            _lastTodayFingerprint = fp;
            p.LastSync = DateTimeOffset.UtcNow;
            Save(p);
            return "Bugünkü satış özeti web paneline gönderildi.";
        }
        finally
        {
            Gate.Release();
        }
    }

    public static async Task<string> SendHistoryIfNeededAsync()
    {
        if (Read() == null)
            return "Önce 6 haneli kodla bağlanın.";
        await Gate.WaitAsync();
        try
        {
            var p = Read();
            if (p == null) return "Bağlantı bulunamadı.";
            var today = DateTime.Today;
            // LastHistorySync is stored in UTC and compared by local date, so history runs at most
            // once per local day per version.
            if (p.SummaryVersion == CurrentSummaryVersion && p.LastHistorySync?.ToLocalTime().Date == today)
                return "Dönem verileri güncel.";
            for (var day = today.AddDays(-(HistoryDays - 1)); day < today; day = day.AddDays(1))
            {
                var item = BuildDailySummary(day);
                if (!item.HasActivity) continue;
                var sendError = await SendSummaryAsync(p, item);
                // Stops at the first failed day without updating LastHistorySync, so the next call
                // resends the whole range.
                if (sendError != null)
                    return sendError;
            }
            p.LastHistorySync = DateTimeOffset.UtcNow;
            p.SummaryVersion = CurrentSummaryVersion;
            Save(p);
            return "Haftalık/aylık dönem verileri güncellendi.";
        }
        finally
        {
            Gate.Release();
        }
    }

    private static DailySummary BuildDailySummary(DateTime start)
    {
        start = start.Date;
        var end = start.AddDays(1);
        using var db = new AppDbContext();
        // All paid sales are loaded and then filtered in memory, using PaidAt and falling back to
        // SaleDate.
        var sales = db.Sales.Where(x => x.IsPaid).ToList()
            .Where(x => (x.PaidAt ?? x.SaleDate) >= start && (x.PaidAt ?? x.SaleDate) < end)
            .ToList();
        var payments = db.SalePayments.Where(x => x.PaymentDate >= start && x.PaymentDate < end).ToList();
        var orderPayments = db.RestaurantOrderPayments.Where(x => x.PaymentDate >= start && x.PaymentDate < end).ToList();
        var saleIds = sales.Select(x => x.Id).ToHashSet();
        // Sales that have payment rows on any date are left out of the fallback below; their money
        // is counted only through payment rows dated inside this day. A 100 sale paid as 60 cash
        // plus 40 card adds 60 and 40, not another 100.
        var paidIds = saleIds.Count == 0 ? new HashSet<int>() : db.SalePayments
            .Where(x => saleIds.Contains(x.SaleId))
            .Select(x => x.SaleId).Distinct().ToList().ToHashSet();
        var cash = 0m;
        var card = 0m;
        var mealVoucher = 0m;
        foreach (var payment in payments)
            Add(payment.PaymentType, payment.Amount);
        foreach (var payment in orderPayments)
            Add(payment.PaymentType, payment.Amount);
        foreach (var sale in sales.Where(x => !paidIds.Contains(x.Id)))
            Add(sale.PaymentType, sale.TotalAmount);
        // Refunds are summed by their own date, unrelated to which sales fall in the window.
        var refund = db.RestaurantReturnRecords
            .Where(x => x.Date >= start && x.Date < end)
            .Select(x => x.Amount).ToList().Sum();
        return new DailySummary(start, cash, card, mealVoucher, refund, sales.Count);

        // A payment type matching none of the three checks adds nothing to any total, though its
        // sale still counts in SalesCount.
        void Add(string type, decimal amount)
        {
            if (PaymentSummaryService.IsCash(type)) cash += amount;
            else if (PaymentSummaryService.IsCard(type)) card += amount;
            else if (PaymentSummaryService.IsMealVoucher(type)) mealVoucher += amount;
        }
    }

    private sealed record DailySummary(
        DateTime Date,
        decimal Cash,
        decimal Card,
        decimal MealVoucher,
        decimal Refund,
        int SalesCount)
    {
        /// <summary>
        /// With cash 300, card 200, meal voucher 50 and refund 30, TotalSales is 550 and NetSales
        /// is 520.
        /// </summary>
        public decimal TotalSales => Cash + Card + MealVoucher;
        public decimal NetSales => TotalSales - Refund;
        public bool HasActivity => TotalSales != 0 || Refund != 0 || SalesCount != 0;
    }

    private static async Task<string?> SendSummaryAsync(SubeTakipConnection p, DailySummary s)
    {
        // The same meal-voucher total and the same sales totals are sent under several field
        // names.
        using var req = new HttpRequestMessage(HttpMethod.Post, "/subetakip/api/summary") { Content = JsonContent.Create(new { branchId = p.BranchId, date = s.Date.ToString("yyyy-MM-dd"), cash = s.Cash, card = s.Card, mealVoucher = s.MealVoucher, cardMealVoucher = s.MealVoucher, canMealVoucher = s.MealVoucher, rotaMealVoucher = s.MealVoucher, refunds = s.Refund, count = s.SalesCount, totalSales = s.TotalSales, totalServices = s.TotalSales, dailyTurnover = s.TotalSales, kasaSales = s.TotalSales, netSales = s.NetSales, serviceTowerNetSales = s.NetSales }) };
        req.Headers.TryAddWithoutValidation("X-Branch-Key", p.BranchKey);
        using var r = await Http.SendAsync(req);
        // Null means accepted; otherwise the message names the failed day and HTTP status.
        return r.IsSuccessStatusCode ? null : $"Web aktarımı başarısız ({s.Date:dd.MM.yyyy}): HTTP {(int)r.StatusCode}";
    }
}
