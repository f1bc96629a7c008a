/*
 * Supplies exchange rates for receipts and converts a lira total into USD, EUR and SAR amounts.
 * GetRates serves a snapshot from memory or the JSON cache file while it is valid and under six
 * hours old. Otherwise it downloads the TCMB daily XML, saves a valid result to the cache and
 * keeps it in memory, all under one lock. FormatForReceipt uses either those rates or manual rates
 * from the print settings, and divides the total by each rate.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Xml.Linq;

namespace CYVATIX.Services;

public static class ExchangeRateService
{
    private static readonly string CacheFile = Path.Combine(TestModeService.ProfileFolder, "exchange-rates.json");
    /// <summary>
    /// Serializes every access to _memory, _lastAttempt and the cache file, so concurrent callers
    /// never download at the same time.
    /// </summary>
    private static readonly object Sync = new();
    private static ExchangeRateSnapshot? _memory;
    /// <summary>
    /// MinValue lets the very first call try a download at once.
    /// </summary>
    private static DateTime _lastAttempt = DateTime.MinValue;

    public static ExchangeRateSnapshot? GetRates(bool forceRefresh = false)
    {
        lock (Sync)
        {
            var cached = _memory ?? LoadCache();
            // Example: a snapshot updated at 08:00 is reused until 13:59, but at 14:00 the age is
            // exactly six hours, not less, so a refetch is attempted.
            if (!forceRefresh && cached is { IsValid: true } && DateTime.Now - cached.UpdatedAt < TimeSpan.FromHours(6))
            {
                return _memory = cached;
            }

            // TCMB açık değilse her yenilemede uygulamayı bekletme.
            if (!forceRefresh && DateTime.Now - _lastAttempt < TimeSpan.FromMinutes(5)) return cached;
            // Set before the request, so a failed attempt also starts the five-minute wait.
            _lastAttempt = DateTime.Now;
            try
            {
                // The request is awaited synchronously inside the lock, so this timeout bounds how
                // long a caller such as receipt printing can be held up.
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
                http.DefaultRequestHeaders.UserAgent.ParseAdd("GALRELIX-RESTORAN/1.0");
                var xmlText = http.GetStringAsync("https://www.tcmb.gov.tr/kurlar/today.xml").GetAwaiter().GetResult();
                var doc = XDocument.Parse(xmlText);

                // Finds the Currency element by code, ignoring case, and prefers ForexSelling over
                // ForexBuying. It returns 0 when the element is missing or the value can't be
                // parsed, with the invariant culture reading a dot as the decimal separator.
                decimal Rate(string code)
                {
                    var el = doc.Descendants("Currency").FirstOrDefault(x => string.Equals((string?)x.Attribute("CurrencyCode"), code, StringComparison.OrdinalIgnoreCase));
                    if (el is null) return 0m;
                    var raw = (string?)el.Element("ForexSelling") ?? (string?)el.Element("ForexBuying") ?? "";
                    return decimal.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : 0m;
                }

                var snapshot = new ExchangeRateSnapshot
                {
                    UpdatedAt = DateTime.Now,
                    USD = Rate("USD"),
                    EUR = Rate("EUR"),
                    SAR = Rate("SAR")
                };
                // Only a valid snapshot replaces the cache; an invalid one falls through to the
                // older cached value, which may be stale or null.
                if (snapshot.IsValid)
                {
                    Directory.CreateDirectory(TestModeService.ProfileFolder);
                    File.WriteAllText(CacheFile, JsonSerializer.Serialize(snapshot));
                    return _memory = snapshot;
                }
            }
            catch
            {
                // TCMB erişilemezse son geçerli kur fişi basımını bloke etmez.
            }
            // Reached on failure or invalid data; keeping even an expired snapshot in memory
            // spares later calls from rereading the file.
            return _memory = cached;
        }
    }

    private static ExchangeRateSnapshot? LoadCache()
    {
        // Any read or parse error yields null, the same as having no cache.
        try { return File.Exists(CacheFile) ? JsonSerializer.Deserialize<ExchangeRateSnapshot>(File.ReadAllText(CacheFile)) : null; }
        catch { return null; }
    }

    public static string[] FormatForReceipt(decimal totalTry, PrintSettings settings)
    {
        if (!settings.ReceiptShowExchangeRates || totalTry <= 0) return Array.Empty<string>();
        // The manual snapshot is rebuilt from settings on each call and must still pass IsValid
        // before anything prints.
        var snapshot = settings.ReceiptExchangeRateAuto
            ? GetRates(false)
            : new ExchangeRateSnapshot
            {
                UpdatedAt = DateTime.Now,
                USD = settings.ReceiptManualUsdRate,
                EUR = settings.ReceiptManualEurRate,
                SAR = settings.ReceiptManualSarRate
            };
        if (snapshot is null || !snapshot.IsValid) return Array.Empty<string>();

        // Turkish formatting uses a comma for decimals: 1000 TRY at a rate of 32.5 gives "USD:
        // 30,77".
        var tr = CultureInfo.GetCultureInfo("tr-TR");
        var lines = new List<string>();
        // A currency is skipped when it is disabled or its rate isn't positive, so the result can
        // be empty.
        if (settings.ReceiptShowUsd && snapshot.USD > 0) lines.Add("USD: " + (totalTry / snapshot.USD).ToString("N2", tr));
        if (settings.ReceiptShowEur && snapshot.EUR > 0) lines.Add("EUR: " + (totalTry / snapshot.EUR).ToString("N2", tr));
        if (settings.ReceiptShowSar && snapshot.SAR > 0) lines.Add("SAR: " + (totalTry / snapshot.SAR).ToString("N2", tr));
        return lines.ToArray();
    }
}
