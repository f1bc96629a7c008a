/*
 * Keeps a local JSON tracking file of orders pushed to a remote TSM order server, and carries each
 * order over HTTPS through creation, content updates, remote checks, partial payments, payment
 * read-back, processed marking and deletion. Records are keyed by the local order key. Load and
 * Store read and rewrite the whole file under FileGate, and the flags on each record (Applied,
 * LocalPaymentApplied, SuppressAutoSync, ManualPartial, ManualPartialUncertain) decide which paths
 * may still touch it. Methods that send requests hold the Gate semaphore, get a bearer token from
 * EnsureAutomaticSessionCoreAsync and send each call through RawRequest, which shares one 429
 * cooldown across all of them. Before every addOrder a reservation with a random order number is
 * written, so an unclear outcome is later matched by lookup instead of sending a second order.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CYVATIX.Services;

public static class InposTsmService
{
    /// <summary>
    /// One client serves every request. When the 7-second timeout runs out, the call fails with
    /// TaskCanceledException, and the sync methods treat that as a transient failure: they keep any
    /// local reservation, because the server may still have acted on the request.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(7) };
    /// <summary>
    /// Binary semaphore held by each public method that sends requests, so token refresh,
    /// reservation writes and the add-or-update decision for a key never interleave. It is not
    /// reentrant: a gated method never awaits another method that waits on Gate, and
    /// SendOrCheckAsync calls gated methods one after another instead.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    /// <summary>
    /// The token and tokenScope pair holds the bearer token and the server|email scope it was
    /// issued for. The sessionPassword and sessionPasswordScope pair caches the password for silent
    /// re-login, so a change of server or email in settings makes the cached password stale.
    /// </summary>
    private static string token = "", tokenScope = "", sessionPassword = "", sessionPasswordScope = "";
    /// <summary>
    /// Set 90 seconds before the server-reported expiry (see LoginCoreAsync), so a token is
    /// replaced before the server can reject it mid-sync.
    /// </summary>
    private static DateTime expires = DateTime.MinValue;
    /// <summary>
    /// Backoff deadline after a failed automatic login. Until it passes,
    /// EnsureAutomaticSessionCoreAsync returns false without contacting the server.
    /// </summary>
    private static DateTime nextLoginAttemptUtc = DateTime.MinValue;
    /// <summary>
    /// UTC ticks until which RawRequest refuses to send. It is a long so that Interlocked can read
    /// and update it atomically, because IsRateLimitCoolingDown is read from callers that do not
    /// hold Gate.
    /// </summary>
    private static long rateLimitUntilTicks;
    /// <summary>
    /// Number of consecutive HTTP 429 answers. It drives the backoff length in SetRateLimitCooldown
    /// and is reset by the first successful response in RawRequest.
    /// </summary>
    private static int rateLimitStrikeCount;

    public static bool IsRateLimitCoolingDown => DateTime.UtcNow.Ticks < Interlocked.Read(ref rateLimitUntilTicks);

    /// <summary>
    /// Starts or extends the shared cooldown after a 429. The base delay doubles per strike and is
    /// capped at 300 seconds: strikes 1 to 4 give 30, 60, 120 and 240 seconds, and strikes 5 and 6
    /// give 300. The strike is capped at 6, so the shift never grows further. A longer Retry-After
    /// from the server wins, and the result is clamped to 15–900 seconds. Example: on the third 429
    /// with Retry-After of 600 seconds, max(120, 600) = 600.
    /// </summary>
    private static void SetRateLimitCooldown(HttpResponseMessage response)
    {
        var strike = Math.Min(6, Interlocked.Increment(ref rateLimitStrikeCount));
        var seconds = Math.Min(300, 30 * (1 << (strike - 1)));
        var retry = response.Headers.RetryAfter;
        // A zero or negative delta is ignored. A Retry-After date in the past gives a negative
        // second count, which Math.Max discards.
        if (retry?.Delta is { } delta && delta > TimeSpan.Zero)
            seconds = Math.Max(seconds, (int)Math.Ceiling(delta.TotalSeconds));
        else if (retry?.Date is { } date)
            seconds = Math.Max(seconds, (int)Math.Ceiling((date - DateTimeOffset.UtcNow).TotalSeconds));
        seconds = Math.Clamp(seconds, 15, 900);
        var until = DateTime.UtcNow.AddSeconds(seconds).Ticks;
        long observed;
        // Compare-and-swap loop that only ever moves the deadline later. If another thread already
        // stored a later deadline, observed >= until ends the loop without overwriting it. If the
        // value changed between the read and the compare, the loop reads it again.
        do { observed = Interlocked.Read(ref rateLimitUntilTicks); }
        while (observed < until && Interlocked.CompareExchange(ref rateLimitUntilTicks, until, observed) != observed);
        Log($"TSM RATE LIMITED HTTP 429: all automatic requests paused for {seconds}s; orders preserved locally.");
    }


    /// <summary>
    /// Throttle for lookups of orders whose server id is unknown: at most one attempt per minute
    /// across all keys, and one per 15 minutes per key. Timestamps are recorded when it returns
    /// true, before the lookup runs, so a failed lookup still uses up the slot. Example: key A at
    /// t=0 passes; key B at t=30s is refused by the global minute; key A at t=5min is refused by
    /// its own 15 minutes.
    /// </summary>
    private static bool ShouldAttemptMissingIdCleanup(string key)
    {
        lock (MissingIdAuditGate)
        {
            var now = DateTime.UtcNow;
            if (now - LastAnyMissingIdCleanupUtc < TimeSpan.FromMinutes(1)) return false;
            if (LastMissingIdCleanup.TryGetValue(key, out var last) && now - last < TimeSpan.FromMinutes(15)) return false;
            LastAnyMissingIdCleanupUtc = now;
            LastMissingIdCleanup[key] = now;
            return true;
        }
    }
    /// <summary>
    /// FileGate guards the tracking file and TrackingFileHealthy. PauseGate guards
    /// PausedAutoSyncKeys. MissingIdAuditGate guards the two missing-id throttle fields.
    /// </summary>
    private static readonly object FileGate = new(), PauseGate = new(), MissingIdAuditGate = new();
    /// <summary>
    /// Set to false by Load when the file exists but cannot be read or parsed. Nothing in this
    /// class sets it back to true, so for the rest of the process SaveAll and Store throw, and
    /// AutoSyncAsync and PrepareManualPartialAsync refuse to create orders.
    /// </summary>
    private static bool TrackingFileHealthy = true;
    /// <summary>
    /// VerifiedThisProcess holds keys whose remote order was confirmed or written during this run,
    /// letting AutoSyncAsync skip the getOrderById check for unchanged orders. It lives only in
    /// memory, so each start re-checks every order once. PausedAutoSyncKeys is only stored and
    /// queried here.
    /// </summary>
    private static readonly HashSet<string> VerifiedThisProcess = new(StringComparer.Ordinal), PausedAutoSyncKeys = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, DateTime> LastMissingIdCleanup = new(StringComparer.Ordinal);
    private static DateTime LastAnyMissingIdCleanupUtc = DateTime.MinValue;
    /// <summary>
    /// The tracking file and the log share one folder under the user's local application data.
    /// </summary>
    private static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRATEDOR", "tsm_orders.json");
    private static string LogPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRATEDOR", "tsm_sync.log");

    private static string CredentialScope(TsmOptions o) => Base(o) + "|" + (o.Email ?? "").Trim();

    /// <summary>
    /// The timestamp uses local time, and every failure is swallowed so that logging can never
    /// break a sync. After each append, a file larger than 512 KiB is rewritten with only its last
    /// 1200 lines.
    /// </summary>
    public static void Log(string message) { try { Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!); File.AppendAllText(LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {message}{Environment.NewLine}"); var fi = new FileInfo(LogPath); if (fi.Exists && fi.Length > 512 * 1024) { var lines = File.ReadAllLines(LogPath); File.WriteAllLines(LogPath, lines.Skip(Math.Max(0, lines.Length - 1200))); } } catch { } }
    /// <summary>
    /// A missing file yields an empty list and leaves the health flag alone, which covers first
    /// use. An unreadable file, bad JSON or a literal null marks the file unhealthy, logs it and
    /// yields an empty list. Writers check the flag after loading, so an empty list from a broken
    /// file never overwrites that file.
    /// </summary>
    private static List<TsmPending> Load() { lock (FileGate) try { return File.Exists(FilePath) ? JsonSerializer.Deserialize<List<TsmPending>>(File.ReadAllText(FilePath)) ?? throw new InvalidDataException("TSM takip dosyası boş/bozuk.") : []; } catch (Exception ex) { TrackingFileHealthy = false; Log("CRITICAL TSM TRACKING FILE ERROR: " + ex.Message); return []; } }
    /// <summary>
    /// Writes the whole list to a .tmp file, then moves it over the real file with overwrite. A
    /// crash mid-write therefore leaves the previous file intact instead of a truncated one.
    /// </summary>
    private static void SaveAll(List<TsmPending> all) { lock (FileGate) { if (!TrackingFileHealthy) throw new IOException("TSM takip dosyası bozuk; yeni sipariş/temizlik engellendi."); Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!); var tmp = FilePath + ".tmp"; File.WriteAllText(tmp, JsonSerializer.Serialize(all)); File.Move(tmp, FilePath, true); } }
    /// <summary>
    /// There is one record per key, and a new record replaces the old one. Health is checked again
    /// after Load because Load may have just cleared it. The FileGate lock is reentrant, so calling
    /// Store from inside another FileGate lock is allowed.
    /// </summary>
    private static void Store(TsmPending p) { lock (FileGate) { var all = Load(); if (!TrackingFileHealthy) throw new IOException("TSM takip dosyası okunamadı."); all.RemoveAll(x => x.Key == p.Key); all.Add(p); SaveAll(all); } }
    /// <summary>
    /// Orders still waiting for work: neither Applied nor suppressed. CleanupSnapshot below also
    /// keeps Applied records, for example those marked by MarkProcessedAsync, and drops only
    /// suppressed ones.
    /// </summary>
    public static IReadOnlyList<TsmPending> PendingSnapshot() => Load().Where(x => !x.Applied && !x.SuppressAutoSync).ToList();
    public static IReadOnlyList<TsmPending> CleanupSnapshot() => Load().Where(x => !x.SuppressAutoSync).ToList();
    /// <summary>
    /// Calls Load for its side effect, so reading this property re-reads the file and flips the
    /// flag to false if the file has become unreadable.
    /// </summary>
    public static bool TrackingHealthy { get { lock (FileGate) { Load(); return TrackingFileHealthy; } } }
    public static string ReceiptKey(TsmPending p) => p.Server + "|" + p.SerialNo + "|" + p.Id;
    /// <summary>
    /// Records that the payment has been booked locally, while keeping Applied false. The record
    /// stays in PendingSnapshot; AutoSyncAsync stops updating it; DeleteRemoteIfPossibleAsync
    /// declines to delete it; and MarkProcessedAsync later sets Applied. An unknown key does
    /// nothing. Holding FileGate around Load and Store keeps this read-modify-write whole against
    /// other code that holds FileGate.
    /// </summary>
    public static void MarkLocalPaymentApplied(string key)
    {
        lock (FileGate)
        {
            var item = Load().FirstOrDefault(x => x.Key == key);
            if (item == null) return;
            item.LocalPaymentApplied = true;
            item.Applied = false;
            Store(item);
        }
    }
    /// <summary>
    /// Setting both flags removes the record from both snapshots and from HasPending. AutoSyncAsync
    /// and PrepareManualPartialAsync then refuse to create a new order for the key, so an order
    /// deleted remotely is not silently recreated.
    /// </summary>
    private static void SuppressDeletedOrder(TsmPending p, string reason) { p.SuppressAutoSync = true; p.Applied = true; Store(p); VerifiedThisProcess.Remove(p.Key); Log($"TSM SUPPRESSED {p.Key} id={p.Id} reason={reason}"); }
    /// <summary>
    /// Suppressed records carry Applied = true, so they do not count as pending here.
    /// </summary>
    public static bool HasPending(string key) => Load().Any(x => x.Key == key && !x.Applied);
    public static void PauseAutoSync(string key) { lock (PauseGate) PausedAutoSyncKeys.Add(key); }
    public static void ResumeAutoSync(string key) { lock (PauseGate) PausedAutoSyncKeys.Remove(key); }
    public static bool IsAutoSyncPaused(string key) { lock (PauseGate) return PausedAutoSyncKeys.Contains(key); }
    /// <summary>
    /// True when a password is cached in memory, or when the credential store holds one for the
    /// scope of the current settings. Any failure, for example an invalid server address, gives
    /// false. The token itself is not checked.
    /// </summary>
    public static bool HasAutomaticSession { get { if (!string.IsNullOrWhiteSpace(sessionPassword)) return true; try { return TsmCredentialStore.TryLoad(CredentialScope(OkcSettingsService.Load().Tsm), out _); } catch { return false; } } }
    /// <summary>
    /// Same effect as MarkLocalPaymentApplied: Applied stays false.
    /// </summary>
    public static void MarkApplied(string key) => MarkLocalPaymentApplied(key);
    /// <summary>
    /// Throws instead of saving when the file is unreadable, because saving the empty list Load
    /// returns would wipe every other record.
    /// </summary>
    public static void RemoveLocal(string key) { lock (FileGate) { var all = Load(); if (!TrackingFileHealthy) throw new IOException("TSM takip dosyası okunamadı."); all.RemoveAll(x => x.Key == key); SaveAll(all); VerifiedThisProcess.Remove(key); } }
    private static string Base(TsmOptions o) { if (!Uri.TryCreate(o.Server.Trim(), UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(uri.UserInfo)) throw new Exception("TSM sunucusu geçerli HTTPS adresi olmalıdır."); return uri.AbsoluteUri.TrimEnd('/'); }
    /// <summary>
    /// Sends one request and returns the parsed body. It attaches the bearer token when auth is
    /// true, turns a 429 into a cooldown and a 401 into at most one re-login and retry, and throws
    /// TsmHttpException with the status and up to 700 characters of the body for every non-success.
    /// </summary>
    private static async Task<JsonElement> RawRequest(TsmOptions o, HttpMethod method, string path, object? payload = null, bool auth = true, bool allow401Retry = true)
    {
        // Checked before anything is built, so nothing reaches the server during a cooldown. The
        // status thrown is 429, so a caller's 429 handling covers a local refusal exactly like a
        // server one, including the release of unsent reservations.
        if (IsRateLimitCoolingDown) throw new TsmHttpException(429, "TSM HTTP 429: bekleme süresi devam ediyor; sipariş yerelde korunuyor.");
        using var req = new HttpRequestMessage(method, Base(o) + path);
        if (auth) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (payload != null) req.Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
        using var res = await Http.SendAsync(req).ConfigureAwait(false);
        string text = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
        if (!res.IsSuccessStatusCode)
        {
            if (res.StatusCode == System.Net.HttpStatusCode.TooManyRequests) SetRateLimitCooldown(res);
            // Login itself calls with auth false, so a 401 from the login endpoint is thrown
            // directly and cannot recurse. Clearing token and expires forces
            // EnsureAutomaticSessionCoreAsync to log in again instead of reusing the token. The
            // retry passes allow401Retry false, so a second 401 throws.
            if (res.StatusCode == System.Net.HttpStatusCode.Unauthorized && auth) { Log("TSM AUTH 401 path=" + path.Split('?')[0] + "; refreshing session"); token = ""; expires = DateTime.MinValue; if (allow401Retry && await EnsureAutomaticSessionCoreAsync(o).ConfigureAwait(false)) return await RawRequest(o, method, path, payload, auth, false).ConfigureAwait(false); }
            throw new TsmHttpException((int)res.StatusCode, $"TSM HTTP {(int)res.StatusCode}: {(text.Length > 700 ? text[..700] : text)}");
        }
        // Any success ends the backoff: strikes and deadline return to zero, so the next 429
        // starts again at 30 seconds. The volatile read skips both writes in the usual case where
        // no strike is recorded.
        if (Volatile.Read(ref rateLimitStrikeCount) > 0) { Interlocked.Exchange(ref rateLimitStrikeCount, 0); Interlocked.Exchange(ref rateLimitUntilTicks, 0); }
        // An empty success body returns a default JsonElement whose ValueKind is Undefined.
        if (string.IsNullOrWhiteSpace(text)) return default;
        using var doc = JsonDocument.Parse(text);
        // Clone copies the root out of the document, which is disposed when the method returns.
        return doc.RootElement.Clone();
    }
    /// <summary>
    /// Looks for accessToken first, then token. If neither is present, it throws a plain Exception
    /// rather than TsmHttpException, so EnsureAutomaticSessionCoreAsync passes it on to its caller.
    /// </summary>
    private static async Task LoginCoreAsync(TsmOptions o, string password)
    {
        var data = await RawRequest(o, HttpMethod.Post, "/api/login", new { username = o.Email.Trim(), password }, false).ConfigureAwait(false);
        token = data.TryGetProperty("accessToken", out var a) ? a.GetString() ?? "" : data.TryGetProperty("token", out var b) ? b.GetString() ?? "" : "";
        if (string.IsNullOrWhiteSpace(token)) throw new Exception("TSM giriş yanıtında token bulunamadı.");
        tokenScope = Base(o) + "|" + o.Email.Trim();
        var ttl = data.TryGetProperty("expiresIn", out var e) && e.TryGetInt32(out var seconds) ? seconds : 600;
        // The lifetime is the server's expiresIn minus 90 seconds, with a floor of 30. For
        // example, expiresIn 600 gives renewal after 510 seconds; 100 gives 10, raised to 30; and
        // a missing or non-integer value falls back to 600, which gives 510.
        expires = DateTime.UtcNow.AddSeconds(Math.Max(30, ttl - 90));
        nextLoginAttemptUtc = DateTime.MinValue;
        Log($"TSM SESSION OK: renewal in ~{Math.Max(30, ttl - 90)} seconds");
    }
    /// <summary>
    /// Returns true once a usable token exists for the current server and email. It reuses the
    /// token only when its scope matches, it has not expired and it is not blank. Otherwise it logs
    /// in with the cached or stored password. Login failures with 401, 429, network errors or
    /// timeouts set a backoff and return false, and any other exception propagates. Callers hold
    /// Gate.
    /// </summary>
    private static async Task<bool> EnsureAutomaticSessionCoreAsync(TsmOptions o)
    {
        var scope = CredentialScope(o);
        if (tokenScope == scope && DateTime.UtcNow < expires && !string.IsNullOrWhiteSpace(token)) return true;
        // A change of server or email drops the cached password and the backoff, so a password
        // saved for one account is never sent to another.
        if (sessionPasswordScope != scope) { sessionPassword = ""; sessionPasswordScope = scope; nextLoginAttemptUtc = DateTime.MinValue; }
        if (string.IsNullOrWhiteSpace(sessionPassword)) TsmCredentialStore.TryLoad(scope, out sessionPassword);
        if (string.IsNullOrWhiteSpace(sessionPassword)) { Log("TSM SESSION WAIT: no saved credential; sign in from TSM settings."); return false; }
        // While the backoff runs, the method returns false quietly, without logging, so polling
        // loops do not flood the log.
        if (DateTime.UtcNow < nextLoginAttemptUtc) return false;
        try { await LoginCoreAsync(o, sessionPassword).ConfigureAwait(false); return true; }
        catch (TsmHttpException ex) when (ex.Status is 401 or 429) { nextLoginAttemptUtc = DateTime.UtcNow.AddSeconds(ex.Status == 429 ? 60 : 30); Log($"TSM SESSION RETRY: login HTTP {ex.Status}; credentials preserved, retry after cooldown."); return false; }
        catch (HttpRequestException ex) { nextLoginAttemptUtc = DateTime.UtcNow.AddSeconds(10); Log("TSM SESSION NETWORK RETRY: " + ex.Message); return false; }
        catch (TaskCanceledException ex) { nextLoginAttemptUtc = DateTime.UtcNow.AddSeconds(10); Log("TSM SESSION TIMEOUT RETRY: " + ex.Message); return false; }
    }
    /// <summary>
    /// Interactive login. The password is cached and written to the credential store only after the
    /// server accepted it, and the backoff is cleared. On failure the exception reaches the caller,
    /// and Save is not called.
    /// </summary>
    public static async Task LoginAsync(TsmOptions o, string password) { await Gate.WaitAsync().ConfigureAwait(false); try { await LoginCoreAsync(o, password).ConfigureAwait(false); sessionPassword = password; sessionPasswordScope = CredentialScope(o); nextLoginAttemptUtc = DateTime.MinValue; TsmCredentialStore.Save(CredentialScope(o), password); Log("TSM giriş başarılı; otomatik oturum güvenli olarak kaydedildi."); } finally { Gate.Release(); } }

    /// <summary>
    /// Lists the serial numbers a customer's VKN maps to. Each csn entry of each match becomes one
    /// choice, carrying that match's id and name. For example, {id: "m1", name: "X", csn: ["A",
    /// "B"]} gives two choices, A and B, both with MatchId "m1".
    /// </summary>
    public static async Task<List<TsmDeviceChoice>> GetDevicesAsync(TsmOptions o)
    {
        await Gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // The VKN is checked for exactly 10 digits before any session or network work starts.
            if (o.Vkn.Trim().Length != 10 || !o.Vkn.Trim().All(char.IsDigit)) throw new Exception("TSM eşleşmesi için müşterinin 10 haneli VKN bilgisini girin.");
            if (!await EnsureAutomaticSessionCoreAsync(o).ConfigureAwait(false)) throw new Exception("TSM oturumu yok. Önce giriş yapın.");
            var data = await RawRequest(o, HttpMethod.Get, "/api/getMatches?vkn=" + Uri.EscapeDataString(o.Vkn.Trim())).ConfigureAwait(false);
            // The server may answer with an array or with a single match object, and a single
            // object is wrapped so both shapes go through one loop. Matches without a csn array
            // are skipped.
            var matches = data.ValueKind == JsonValueKind.Array ? data.EnumerateArray().ToList() : [data];
            var devices = new List<TsmDeviceChoice>();
            foreach (var m in matches)
            {
                if (!m.TryGetProperty("csn", out var list) || list.ValueKind != JsonValueKind.Array) continue;
                foreach (var c in list.EnumerateArray()) devices.Add(new TsmDeviceChoice { MatchId = m.TryGetProperty("id", out var i) ? i.GetString() ?? "" : "", SerialNo = c.GetString() ?? "", Branch = m.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "" });
            }
            return devices;
        }
        finally { Gate.Release(); }
    }

    /// <summary>
    /// Uppercase hex SHA-256, 64 characters, of the JSON-serialized lines. A change to any
    /// serialized property, or to the order of the lines, changes it. It is compared against stored
    /// fingerprints to detect cart changes, and the logs show its first 12 characters.
    /// </summary>
    public static string Fingerprint(IReadOnlyList<InposSaleLine> lines) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(lines))));
    /// <summary>
    /// Throws on the first broken rule. The match id must parse as a GUID, the total must be
    /// positive with at least one line, every line must be valid, every VAT rate used must map to a
    /// section from 1 to 8 on the device, and the line sum must be within 0.01 of the total.
    /// </summary>
    private static void Validate(OkcDevice d, IReadOnlyList<InposSaleLine> lines, decimal total)
    {
        if (!Guid.TryParse(d.TsmMatchId, out _)) throw new Exception("TSM eşleşmesi bulunamadı.");
        if (total <= 0 || lines.Count == 0) throw new Exception("TSM için adisyon boş.");
        // A line fails when its quantity is not positive, its price is negative, or its VAT rate
        // is not a whole number from {0, 1, 10, 20}. So 10.0 passes, while 10.5 and 8 fail. A zero
        // price is allowed.
        if (lines.Any(x => x.Quantity <= 0 || x.UnitPrice < 0 || x.VatRate != decimal.Truncate(x.VatRate) || new[] { 0m, 1m, 10m, 20m }.All(v => v != x.VatRate))) throw new Exception("TSM ürün KDV oranları yalnız 0, 1, 10 veya 20 olabilir.");
        foreach (var vat in lines.Select(x => x.VatRate).Distinct())
        {
            var section = OkcSettingsService.GetVatSectionForDevice(d, vat);
            if (section is < 1 or > 8) throw new Exception($"TSM cihazında KDV %{vat:0.##} tanımlı/eşleşmiş değil. ÖKC > KDV YÖNETİMİ ekranında bu TSM cihazını seçip aynı KDV oranına ait KISIM'ı kaydedin. Sipariş gönderilmedi.");
        }
        if (Math.Abs(lines.Sum(x => x.UnitPrice * x.Quantity) - total) > .01m) throw new Exception("Adisyon toplamı ürün satırlarıyla uyuşmuyor.");
    }
    /// <summary>
    /// Builds the addOrder or updateOrder payload. Each line's section is looked up again against a
    /// device built from the record's serial, not the caller's device, and an unmapped rate throws
    /// before anything is sent. totalAmount and subtotalAmount both carry total, and all discounts
    /// are zero.
    /// </summary>
    private static object BuildBody(TsmPending p, IReadOnlyList<InposSaleLine> lines, decimal total, IReadOnlyList<TsmPayment>? prepaid, bool update)
    {
        var items = lines.Select(x => {
            var section = OkcSettingsService.GetVatSectionForDevice(new OkcDevice { SerialNo = p.SerialNo, ConnectionType = "TSM" }, x.VatRate);
            if (section is < 1 or > 8) throw new Exception($"TSM cihazında KDV %{x.VatRate:0.##} tanımlı/eşleşmiş değil. Sipariş gönderilmedi.");
            return new Dictionary<string, object?> { ["name"] = string.IsNullOrWhiteSpace(x.Name) ? "URUN " + x.ProductId : x.Name, ["unitPrice"] = x.UnitPrice, ["vat"] = (int)x.VatRate, ["quantity"] = x.Quantity, ["unit"] = "adet", ["discountRate"] = 0m, ["discountAmount"] = 0m, ["section"] = section };
        }).ToList();
        // Payments are null when nothing was prepaid. Otherwise only positive amounts are kept; a
        // type containing "Nakit" (ignoring case) maps to CashPayment and every other type to
        // MoneyTransfer. For example, [Nakit 50, X 0, Y 20] gives CashPayment 50 and MoneyTransfer
        // 20, while an all-zero list gives an empty array, not null.
        var body = new Dictionary<string, object?> { ["matchId"] = p.MatchId, ["csn"] = new[] { p.SerialNo }, ["name"] = p.Name, ["no"] = p.Number, ["items"] = items, ["totalAmount"] = total, ["subtotalAmount"] = total, ["discountRate"] = 0m, ["discountAmount"] = 0m, ["payments"] = prepaid == null || prepaid.Count == 0 ? null : prepaid.Where(x => x.Amount > 0).Select(x => new Dictionary<string, object?> { ["type"] = x.Type.Contains("Nakit", StringComparison.OrdinalIgnoreCase) ? "CashPayment" : "MoneyTransfer", ["amount"] = x.Amount, ["details"] = null }).ToList() };
        // Only updates carry the remote id; an add lets the server assign it.
        if (update) body["id"] = p.Id;
        return body;
    }

    /// <summary>
    /// Finds the server order behind a reservation whose addOrder answer gave no id. It searches
    /// statuses in the order OPEN, LOCKED, CLOSED, ERROR, reading the first page of up to 64 orders
    /// each. The first entry whose name matches exactly and whose number equals the reservation's
    /// number supplies the id, which is stored. Network and HTTP errors propagate.
    /// </summary>
    private static async Task<bool> ResolveMissingIdCoreAsync(TsmOptions o, TsmPending p)
    {
        foreach (var status in new[] { "OPEN", "LOCKED", "CLOSED", "ERROR" })
        {
            var path = "/api/getOrders?matchId=" + Uri.EscapeDataString(p.MatchId) + "&csn=" + Uri.EscapeDataString(p.SerialNo) + "&no=" + p.Number + "&status=" + status + "&pageSize=64";
            var data = await RawRequest(o, HttpMethod.Get, path).ConfigureAwait(false);
            // Accepts either a bare array or an object with an items array. Any other shape leaves
            // an Undefined element, and that status is skipped.
            var items = data.ValueKind == JsonValueKind.Array ? data : data.ValueKind == JsonValueKind.Object && data.TryGetProperty("items", out var arr) ? arr : default;
            if (items.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in items.EnumerateArray())
                {
                    // The no field may come back as a number or a string; ToString then
                    // int.TryParse handles both.
                    if (item.TryGetProperty("name", out var name) && name.GetString() == p.Name &&
                        item.TryGetProperty("no", out var no) && int.TryParse(no.ToString(), out var orderNo) && orderNo == p.Number &&
                        item.TryGetProperty("id", out var id) && !string.IsNullOrWhiteSpace(id.ToString()))
                    {
                        p.Id = id.ToString();
                        Store(p);
                        Log($"TSM MISSING ID RECONCILED: {p.Key} no={p.Number} id={p.Id}");
                        return true;
                    }
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Brings one local order in line with the server. Depending on the tracking record, it
    /// refuses, re-checks an unchanged order, adds a new order, resolves a missing id or sends an
    /// update. In the result, the first flag is success, and the second is false only for network
    /// and timeout failures.
    /// </summary>
    public static async Task<TsmSyncResult> AutoSyncAsync(string key, string title, OkcDevice d, IReadOnlyList<InposSaleLine> lines, decimal total, IReadOnlyList<TsmPayment>? prepaid = null)
    {
        await Gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // A Validate failure lands in the general catch at the end and returns (false, true,
            // message), with no request sent.
            var settings = OkcSettingsService.Load(); var o = settings.Tsm; Validate(d, lines, total);
            if (!TrackingHealthy) return new TsmSyncResult(false, true, "TSM takip dosyası hasarlı: otomatik sipariş oluşturma durduruldu.");
            var existing = Load().FirstOrDefault(x => x.Key == key); if (existing?.SuppressAutoSync == true) return new TsmSyncResult(false, true, "Bu adisyonun eski TSM siparişi silinmiş; otomatik yeniden oluşturma engellendi.");
            // A record already marked Applied without a local payment flag is held, rather than
            // used as a reason to open a second order.
            if (existing?.Applied == true && !existing.LocalPaymentApplied) { Log("TSM LEGACY APPLIED HELD: " + key + " id=" + existing.Id); return new TsmSyncResult(false, true, "Eski sürümden kalan TSM siparişi doğrulanmalı; otomatik ikinci sipariş açılmadı."); }
            if (!TsmAutoSyncService.IsOrderEligibleForTsm(key, total)) return new TsmSyncResult(false, true, "Adisyon kapanmış, silinmiş veya bakiye değişmiş; TSM'ye gönderilmedi.");
            // Eligibility is checked both before and after the session step, because a login waits
            // on the network and the order can be closed or changed meanwhile.
            if (!await EnsureAutomaticSessionCoreAsync(o).ConfigureAwait(false)) return new TsmSyncResult(false, true, "TSM giriş bekliyor.");
            if (!TsmAutoSyncService.IsOrderEligibleForTsm(key, total)) return new TsmSyncResult(false, true, "TSM oturum açılırken adisyon durumu değişti; gönderim engellendi.");
            // Compares the caller's lines with the current local cart through the fingerprint. If
            // they are stale, Kick asks for a fresh read, and nothing is sent with the old
            // content.
            if (!TsmAutoSyncService.IsOrderSnapshotCurrentForTsm(key, total, Fingerprint(lines))) { Log($"TSM STALE LOCAL SNAPSHOT BEFORE SEND: {key} expected={total:0.00}; reload queued"); TsmAutoSyncService.Kick(); return new TsmSyncResult(false, true, "Sipariş kalemleri gönderim öncesinde değişti; güncel ürünler yeniden okunacak."); }
            string hash = Fingerprint(lines);
            // Hashes the prepaid list, or an empty array when none is given, so a change in
            // prepayments alone also triggers an update.
            string paymentHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(prepaid ?? Array.Empty<TsmPayment>()))));
            // Only an unapplied record counts. When the existing record is Applied, p is null here
            // and the add path runs.
            var p = Load().FirstOrDefault(x => x.Key == key && !x.Applied);
            // If the server, serial or match id differs from the stored record, the method
            // refuses, so no second order is opened on another device while the first is
            // unreconciled. These comparisons are ordinal.
            if (p != null && (p.Server != Base(o) || p.SerialNo != d.SerialNo || p.MatchId != d.TsmMatchId)) { Log($"TSM DEVICE MISMATCH {key}: old={p.SerialNo} selected={d.SerialNo}; manual reconciliation needed."); return new TsmSyncResult(false, true, "TSM cihazı değişmiş; eski cihazdaki sipariş doğrulanmadan kopyası açılmayacak."); }
            if (p?.LocalPaymentApplied == true) return new TsmSyncResult(false, true, "TSM ödeme yerelde işlendi; uzak temizleme bekleniyor.");
            if (p?.ManualPartialUncertain == true) return new TsmSyncResult(false, true, "TSM kısmi update sonucu belirsiz; eski tam sipariş otomatik güncellenemez. İNPOS ekranında mutabakat gerekli.");
            // A manual partial order is reported as in place (success true) but never updated, so
            // automatic sync cannot overwrite the partial amount with the full bill.
            if (p is { ManualPartial: true }) { Log($"AUTO HOLD MANUAL PARTIAL {p.Name} no={p.Number} id={p.Id} total={p.Total:0.00}"); return new TsmSyncResult(true, true, "TSM kısmi sipariş korunuyor; cihaz ödemesi bekleniyor."); }
            if (p == null)
            {
                // Checked before reserving, so a cooldown does not write a reservation and then
                // release it again.
                if (IsRateLimitCoolingDown) return new TsmSyncResult(false, true, "TSM 429 bekleme süresi devam ediyor; yeni sipariş sonraki turda denenecek.");
                // GetInt32 excludes its upper bound, so the number falls in 100000–999998. The
                // number and the name are what ResolveMissingIdCoreAsync later matches on.
                p = new TsmPending { Key = key, Server = Base(o), MatchId = d.TsmMatchId, SerialNo = d.SerialNo, Name = title, Number = RandomNumberGenerator.GetInt32(100000, 999999), Total = total, Fingerprint = hash, PaymentFingerprint = paymentHash, LastAttemptUtc = DateTime.UtcNow };
                if (!TsmAutoSyncService.IsOrderEligibleForTsm(key, total)) return new TsmSyncResult(false, true, "Adisyon artık ödenebilir değil; TSM oluşturma iptal edildi.");
                if (!TsmAutoSyncService.IsOrderSnapshotCurrentForTsm(key, total, hash)) { Log($"TSM STALE ADD BLOCKED: {key} total={total:0.00}"); TsmAutoSyncService.Kick(); return new TsmSyncResult(false, true, "Adisyon ürünleri değişti; önce güncel ürünler alınacak."); }
                // The reservation is persisted before the POST. If the process dies or the request
                // times out after the server accepted the order, the empty-Id record sends the
                // next round to ResolveMissingIdCoreAsync instead of a second addOrder.
                Store(p);
                // A 429, from the server or the local cooldown, means nothing was created. The
                // reservation is then removed, but only if the stored record still matches this
                // attempt (empty Id, same Number and LastAttemptUtc). Network failures and
                // timeouts keep the reservation, because the server may have created the order.
                try
                {
                    var res = await RawRequest(o, HttpMethod.Post, "/api/addOrder", BuildBody(p, lines, total, prepaid, false)).ConfigureAwait(false);
                    // If the answer has no id, the record is stored with an empty Id, the result
                    // reports failure, and the next round goes through the missing-id lookup.
                    p.Id = res.TryGetProperty("id", out var id) ? id.ToString() : "";
                    p.Total = total; p.Fingerprint = hash; p.PaymentFingerprint = paymentHash; p.LastAttemptUtc = DateTime.UtcNow; Store(p);
                    if (!string.IsNullOrWhiteSpace(p.Id)) VerifiedThisProcess.Add(key);
                    Log($"ADD OK  {p.Name}  no={p.Number} id={p.Id} csn={p.SerialNo} total={total:0.00} lines={lines.Count} fp={hash[..12]}");
                    // The cart changed while the request was in flight but the order is still
                    // open, so Kick queues an immediate resync. The order just sent is left as it
                    // is.
                    if (TsmAutoSyncService.IsOrderStillOpenForTsm(key) && !TsmAutoSyncService.IsOrderSnapshotCurrentForTsm(key, total, hash)) { Log("TSM CART MODIFIED DURING ADD: " + key + "; immediate resync queued"); TsmAutoSyncService.Kick(); }
                    // If the order closed locally during the send, the helper tries to remove the
                    // remote order. When it returns true, the round is reported as not successful.
                    if (await CleanupIfOrderClosedDuringSendAsync(o, p, total).ConfigureAwait(false)) return new TsmSyncResult(false, true, "Adisyon gönderim sırasında kapandı; TSM siparişi geri kaldırıldı.");
                    return new TsmSyncResult(!string.IsNullOrWhiteSpace(p.Id), true, "TSM açık masa oluşturuldu.");
                }
                catch (TsmHttpException ex) when (ex.Status == 429) { var cur = Load().FirstOrDefault(x => x.Key == key); if (cur != null && string.IsNullOrWhiteSpace(cur.Id) && cur.Number == p.Number && cur.LastAttemptUtc == p.LastAttemptUtc) { RemoveLocal(key); Log($"TSM ADD 429 REJECTED - safe local reservation release: {key} no={p.Number}; will retry after server cooldown."); } return new TsmSyncResult(false, true, "TSM çok sık istek (429); sipariş yerelde duruyor, bekleme bitince tekrar denenecek."); }
                catch (HttpRequestException ex) { return new TsmSyncResult(false, false, ex.Message); }
                catch (TaskCanceledException ex) { return new TsmSyncResult(false, false, ex.Message); }
            }
            // An unclear earlier add is resolved only by lookup, and addOrder is never repeated
            // automatically. Lookup errors propagate to the outer catches.
            if (string.IsNullOrWhiteSpace(p.Id))
            {
                if (!await ResolveMissingIdCoreAsync(o, p).ConfigureAwait(false))
                {
                    Log($"TSM AMBIGUOUS ADD HELD {key} no={p.Number}: no automatic retry; manual review required.");
                    return new TsmSyncResult(false, true, "TSM ilk gönderim sonucu belirsiz. Çift sipariş önlemek için yeni sipariş açılmadı; TSM ve log kontrol edilmeli.");
                }
            }
            // Nothing to send when the name, line fingerprint and payment fingerprint are
            // unchanged and the totals agree within 0.01.
            bool renamed = !string.Equals(p.Name, title, StringComparison.Ordinal);
            if (!renamed && p.Fingerprint == hash && p.PaymentFingerprint == paymentHash && Math.Abs(p.Total - total) <= .01m)
            {
                // An unchanged order is checked against the server once per process run; later
                // rounds trust VerifiedThisProcess.
                if (!VerifiedThisProcess.Contains(key) && !string.IsNullOrWhiteSpace(p.Id))
                {
                    // A remote ERROR status, or a 404 in the catch below, suppresses the record so
                    // it is not recreated. Any other status, including CLOSED, counts as verified,
                    // and other errors go to the outer catches.
                    try { var check = await RawRequest(o, HttpMethod.Get, "/api/getOrderById?id=" + Uri.EscapeDataString(p.Id) + "&csn=" + Uri.EscapeDataString(p.SerialNo)).ConfigureAwait(false); var st = check.TryGetProperty("status", out var s) ? s.ToString() : ""; if (st.Equals("ERROR", StringComparison.OrdinalIgnoreCase)) { SuppressDeletedOrder(p, "TSM ERROR status"); return new TsmSyncResult(false, true, "TSM hata durumundaki eski sipariş otomatik yeniden oluşturulmayacak."); } VerifiedThisProcess.Add(key); Log($"VERIFY OK  {p.Name} id={p.Id} status={st}"); }
                    catch (TsmHttpException ex) when (ex.Status == 404) { SuppressDeletedOrder(p, "TSM remote 404"); return new TsmSyncResult(false, true, "TSM'de silinmiş eski sipariş yeniden oluşturulmayacak."); }
                }
                return new TsmSyncResult(true, true, "TSM güncel.");
            }
            // Eligibility is checked again right before the update is built.
            if (!TsmAutoSyncService.IsOrderEligibleForTsm(key, total)) return new TsmSyncResult(false, true, "Adisyon gönderimden önce kapandı veya bakiye değişti.");
            // A 404 from the update suppresses the record. Other HTTP errors are logged and
            // returned with the record left unchanged, so the next round sends the update again.
            try
            {
                if (!TsmAutoSyncService.IsOrderSnapshotCurrentForTsm(key, total, hash)) { Log("TSM STALE UPDATE BLOCKED: " + key + "; latest cart requested"); TsmAutoSyncService.Kick(); return new TsmSyncResult(false, true, "Adisyon kalemleri değişti; güncel sepet tekrar gönderilecek."); }
                // For a rename, the body is built from a copy carrying the new title, so the
                // stored name stays old until the server accepts it, and a failed rename is
                // detected again on the next round. The copy holds every field BuildBody reads.
                object body = renamed ? BuildBody(new TsmPending { Key = p.Key, Server = p.Server, MatchId = p.MatchId, SerialNo = p.SerialNo, Id = p.Id, Number = p.Number, Name = title, Total = p.Total }, lines, total, prepaid, true) : BuildBody(p, lines, total, prepaid, true);
                var res = await RawRequest(o, HttpMethod.Post, "/api/updateOrder", body).ConfigureAwait(false);
                // The returned id is adopted if present; otherwise the old one is kept.
                // CapturedLockedAmount goes back to 0, so live partial-payment reads for the new
                // content start counting from zero.
                p.Name = title; p.Id = res.TryGetProperty("id", out var id) ? id.ToString() : p.Id; p.Total = total; p.Fingerprint = hash; p.PaymentFingerprint = paymentHash; p.CapturedLockedAmount = 0m; p.LastAttemptUtc = DateTime.UtcNow; Store(p); VerifiedThisProcess.Add(key);
                Log($"UPDATE OK  {p.Name}  no={p.Number} id={p.Id} csn={p.SerialNo} total={total:0.00} lines={lines.Count} fp={hash[..12]}");
                if (TsmAutoSyncService.IsOrderStillOpenForTsm(key) && !TsmAutoSyncService.IsOrderSnapshotCurrentForTsm(key, total, hash)) { Log("TSM CART MODIFIED DURING UPDATE: " + key + "; immediate resync queued"); TsmAutoSyncService.Kick(); }
                if (await CleanupIfOrderClosedDuringSendAsync(o, p, total).ConfigureAwait(false)) return new TsmSyncResult(false, true, "Adisyon gönderim sırasında kapandı; TSM siparişi geri kaldırıldı.");
                return new TsmSyncResult(true, true, "TSM açık masa güncellendi.");
            }
            catch (TsmHttpException ex) when (ex.Status == 404) { SuppressDeletedOrder(p, "TSM update 404"); return new TsmSyncResult(false, true, "TSM'de silinmiş sipariş tekrar oluşturulmayacak."); }
            catch (TsmHttpException ex) { Log($"TSM UPDATE REJECTED {p.Name} key={key} id={p.Id} status={ex.Status} total={total:0.00}: {ex.Message}"); return new TsmSyncResult(false, true, ex.Status == 429 ? "TSM 429: masa güncellemesi sunucu bekleme süresinden sonra tekrar denenecek." : $"TSM güncelleme reddedildi (HTTP {ex.Status}): {ex.Message}"); }
        }
        catch (HttpRequestException ex) { Log("SYNC NETWORK: " + ex.Message); return new TsmSyncResult(false, false, ex.Message); }
        catch (TaskCanceledException ex) { Log("SYNC TIMEOUT: " + ex.Message); return new TsmSyncResult(false, false, ex.Message); }
        catch (Exception ex) { Log("SYNC ERROR: " + ex.Message); return new TsmSyncResult(false, true, ex.Message); }
        finally { Gate.Release(); }
    }

    /// <summary>
    /// True when the server reports the order as DELETED or PROCESSED, or answers 404. OPEN, ERROR
    /// or any other status gives false, and other errors propagate.
    /// </summary>
    private static async Task<bool> VerifyRemoteAbsentCoreAsync(TsmOptions o, TsmPending p)
    {
        try { var check = await RawRequest(o, HttpMethod.Get, "/api/getOrderById?id=" + Uri.EscapeDataString(p.Id) + "&csn=" + Uri.EscapeDataString(p.SerialNo)).ConfigureAwait(false); var status = check.TryGetProperty("status", out var st) ? st.ToString() : ""; return status.Equals("DELETED", StringComparison.OrdinalIgnoreCase) || status.Equals("PROCESSED", StringComparison.OrdinalIgnoreCase); }
        catch (TsmHttpException ex) when (ex.Status == 404) { return true; }
    }
    /// <summary>
    /// Returns false only when the local order is still open. Every other outcome returns true and
    /// tells the caller to report failure. The remote order is deleted only after local closure is
    /// confirmed twice and the remote status is OPEN or ERROR, because a CLOSED or LOCKED order may
    /// already carry a device payment.
    /// </summary>
    private static async Task<bool> CleanupIfOrderClosedDuringSendAsync(TsmOptions o, TsmPending p, decimal sentTotal)
    {
        // The order is still open but no longer eligible at the total just sent, for example
        // because its balance changed. This is only logged: the remote id is kept so the next
        // update replaces the content.
        if (TsmAutoSyncService.IsOrderStillOpenForTsm(p.Key)) { if (!TsmAutoSyncService.IsOrderEligibleForTsm(p.Key, sentTotal)) Log("TSM ORDER CHANGED DURING SEND (keep remote ID): " + p.Key + " id=" + p.Id); return false; }
        // An order that is closed but lacks a confirmed local closure is never deleted remotely.
        if (!TsmAutoSyncService.HasConfirmedLocalClosureForTsm(p.Key)) { Log("TSM RACE DELETE BLOCKED (no durable local closure): " + p.Key + " id=" + p.Id); return true; }
        if (string.IsNullOrWhiteSpace(p.Id)) { Log($"TSM SENT UNKNOWN ID {p.Key}: reconciliation required"); return true; }
        try
        {
            var check = await RawRequest(o, HttpMethod.Get, "/api/getOrderById?id=" + Uri.EscapeDataString(p.Id) + "&csn=" + Uri.EscapeDataString(p.SerialNo)).ConfigureAwait(false);
            var status = check.TryGetProperty("status", out var st) ? st.ToString() : "";
            if (!status.Equals("OPEN", StringComparison.OrdinalIgnoreCase) && !status.Equals("ERROR", StringComparison.OrdinalIgnoreCase)) { Log($"TSM RACE CLEANUP HELD {p.Key} id={p.Id} status={status}; reconciliation required"); return true; }
            // Closure is checked a second time, right before the delete, because the status
            // request awaited the network.
            if (!TsmAutoSyncService.HasConfirmedLocalClosureForTsm(p.Key)) { Log("TSM RACE DELETE RECHECK HELD: " + p.Key + " id=" + p.Id); return true; }
            await RawRequest(o, HttpMethod.Post, "/api/deleteOrder", new { id = p.Id }).ConfigureAwait(false);
            // Once absence is verified, the record is suppressed so the order is not recreated. If
            // it is not verified, the record stays as it is, and a later cleanup can try again.
            if (await VerifyRemoteAbsentCoreAsync(o, p).ConfigureAwait(false)) { SuppressDeletedOrder(p, "closed during TSM send; remote cleanup verified"); Log("TSM RACE CLEANED " + p.Key + " id=" + p.Id); return true; }
            Log("TSM RACE DELETE NOT VERIFIED " + p.Key + " id=" + p.Id + "; retry pending");
        }
        catch (TsmHttpException ex) when (ex.Status == 404) { SuppressDeletedOrder(p, "closed during TSM send; remote already absent"); Log("TSM RACE ALREADY ABSENT " + p.Key); return true; }
        catch (Exception ex) { Log("TSM RACE CLEANUP RETRY " + p.Key + ": " + ex.Message); }
        return true;
    }

    /// <summary>
    /// Turns part of an unpaid bill into its own fiscal order for the device. An existing OPEN
    /// order is converted with updateOrder; when no unapplied record exists, a new order is added.
    /// It refuses whenever the earlier state is uncertain, because a second fiscal order could
    /// charge the customer twice.
    /// </summary>
    public static async Task<TsmSyncResult> PrepareManualPartialAsync(string key, string title, OkcDevice d, IReadOnlyList<InposSaleLine> unpaidLines, decimal amount, string paymentHint)
    {
        await Gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var settings = OkcSettingsService.Load(); var o = settings.Tsm;
            // Lines with a non-positive quantity or a negative price are left out of unpaidTotal,
            // and the amount is clamped into [0, unpaidTotal]. For example, with unpaid 100: 150
            // becomes 100 and is refused below as a full payment, −5 becomes 0 and is refused as
            // invalid, and 40 continues.
            decimal unpaidTotal = unpaidLines.Where(x => x.Quantity > 0 && x.UnitPrice >= 0).Sum(x => x.UnitPrice * x.Quantity);
            amount = Math.Min(unpaidTotal, Math.Max(0, amount));
            var existing = Load().FirstOrDefault(x => x.Key == key); if (existing?.SuppressAutoSync == true) return new TsmSyncResult(false, true, "TSM'de silinmiş sipariş bu adisyon için otomatik geri oluşturulmayacak.");
            if (existing?.LocalPaymentApplied == true) return new TsmSyncResult(false, true, "TSM ödeme zaten yerelde işlenmiş; sunucu temizleme onayı bekleniyor.");
            if (existing?.Applied == true && !existing.LocalPaymentApplied) return new TsmSyncResult(false, true, "Eski TSM siparişinin ödeme/işlendi durumu belirsiz; yeni kısmi sipariş açılmaz.");
            if (existing?.ManualPartialUncertain == true) return new TsmSyncResult(false, true, "TSM kısmi güncelleme sonucu belirsiz; yeniden sipariş açılmadı. İNPOS'ta mevcut kimlik/tutar mutabakatı gerekli.");
            // Unlike AutoSyncAsync, these server, serial and match id comparisons ignore case.
            if (existing != null && !existing.Applied && (!string.Equals(existing.Server, Base(o), StringComparison.OrdinalIgnoreCase) || !string.Equals(existing.SerialNo, d.SerialNo, StringComparison.OrdinalIgnoreCase) || !string.Equals(existing.MatchId, d.TsmMatchId, StringComparison.OrdinalIgnoreCase))) return new TsmSyncResult(false, true, "TSM cihaz/sunucu değişmiş; eski sipariş güvenle uzlaştırılmadan kısmi ödeme oluşturulamaz.");
            // A partial amount must be above 0.009 and below unpaidTotal − 0.009, so with unpaid
            // 100, 99.99 is still refused as full.
            if (amount <= .009m) return new TsmSyncResult(false, true, "TSM kısmi ödeme tutarı geçersiz.");
            if (amount >= unpaidTotal - .009m) return new TsmSyncResult(false, true, "Bu tutar kısmi değil; normal TSM ödeme akışını kullanın.");
            if (!TrackingHealthy || !TsmAutoSyncService.IsOrderEligibleForTsm(key, unpaidTotal)) return new TsmSyncResult(false, true, "Adisyon artık açık/ödenebilir değil; TSM kısmi sipariş oluşturulmadı.");
            // Here a missing session gives a second flag of false, while AutoSyncAsync returns
            // true in the same case.
            if (!await EnsureAutomaticSessionCoreAsync(o).ConfigureAwait(false)) return new TsmSyncResult(false, false, "TSM giriş bekliyor.");
            if (!TsmAutoSyncService.IsOrderEligibleForTsm(key, unpaidTotal)) return new TsmSyncResult(false, true, "Adisyon durumu değişti; kısmi sipariş gönderilmedi.");
            // Only a non-empty fiscal cart whose line sum is within 0.01 of the amount is
            // accepted. Validate then re-checks the match id and the VAT sections for those lines.
            var fiscalLines = InposOkcService.BuildFiscalLinesForAmount(unpaidLines, amount);
            if (fiscalLines.Count == 0 || Math.Abs(fiscalLines.Sum(x => x.UnitPrice * x.Quantity) - amount) > .01m)
                return new TsmSyncResult(false, true, "TSM kısmi mali sepet oluşturulamadı.");
            Validate(d, fiscalLines, amount);
            var current = Load().FirstOrDefault(x => x.Key == key && !x.Applied);
            // A partial for the same amount already exists on the server. OPEN, LOCKED or CLOSED
            // report success without sending anything, so repeating the request is harmless. Any
            // other status falls through to the update path, which refuses anything not OPEN.
            if (current is { ManualPartial: true } && Math.Abs(current.Total - amount) <= .01m && !string.IsNullOrWhiteSpace(current.Id))
            {
                try
                {
                    var remote = await RawRequest(o, HttpMethod.Get, "/api/getOrderById?id=" + Uri.EscapeDataString(current.Id) + "&csn=" + Uri.EscapeDataString(current.SerialNo)).ConfigureAwait(false);
                    var remoteStatus = remote.TryGetProperty("status", out var rs) ? rs.GetString() ?? "" : "";
                    if (remoteStatus.Equals("OPEN", StringComparison.OrdinalIgnoreCase) || remoteStatus.Equals("LOCKED", StringComparison.OrdinalIgnoreCase))
                        return new TsmSyncResult(true, true, $"TSM kısmi sipariş zaten hazır: {amount:N2} TL.");
                    if (remoteStatus.Equals("CLOSED", StringComparison.OrdinalIgnoreCase))
                        return new TsmSyncResult(true, true, $"TSM kısmi ödeme cihazda kapanmış; GALRELIX sonucu işliyor: {amount:N2} TL.");
                }
                catch (TsmHttpException ex) when (ex.Status == 404)
                {
                    Log("TSM MANUAL PARTIAL REMOTE 404 HELD: " + key + " id=" + current.Id);
                    return new TsmSyncResult(false, true, "TSM kısmi siparişi sunucuda bulunamadı; durum doğrulanmadan ikinci mali sipariş açılmayacak.");
                }
            }
            // A reservation without an id is resolved first. If the lookup still finds nothing,
            // the method stops, because a new add could duplicate an order the server already
            // created.
            if (current is not null && string.IsNullOrWhiteSpace(current.Id))
            {
                await ResolveMissingIdCoreAsync(o, current).ConfigureAwait(false);
                current = Load().FirstOrDefault(x => x.Key == key && !x.Applied);
                if (current is not null && string.IsNullOrWhiteSpace(current.Id))
                {
                    Log($"TSM MANUAL PARTIAL AMBIGUOUS ADD HELD: {key} no={current.Number}");
                    return new TsmSyncResult(false, true, "Önceki addOrder cevabı belirsiz; sunucudaki sipariş doğrulanmadan ikinci ADD yapılmadı.");
                }
            }
            // The base name stays the original title unless the record is already a partial, so
            // the partial suffix is not stacked. For example, title "T5" with amount 40 and no
            // hint gives "T5 - KISMI 40.00 TL", with the number formatted in the current culture.
            var originalName = current != null && !string.IsNullOrWhiteSpace(current.Name) && !current.ManualPartial ? current.Name : title;
            string partialName = originalName + $" - KISMI {amount:0.00} TL" + (string.IsNullOrWhiteSpace(paymentHint) ? "" : " - " + paymentHint);
            // An existing order is converted by update, never joined by a second add. Only a
            // remote OPEN status allows it; LOCKED, CLOSED and unknown states are refused.
            if (current != null && !string.IsNullOrWhiteSpace(current.Id))
            {
                try
                {
                    var remote = await RawRequest(o, HttpMethod.Get, "/api/getOrderById?id=" + Uri.EscapeDataString(current.Id) + "&csn=" + Uri.EscapeDataString(current.SerialNo)).ConfigureAwait(false);
                    var status = remote.TryGetProperty("status", out var st) ? st.GetString() ?? "" : "";
                    if (status.Equals("LOCKED", StringComparison.OrdinalIgnoreCase))
                        return new TsmSyncResult(false, true, "İNPOS cihazında mevcut tam adisyon açılmış (LOCKED). Cihazdaki işlemi İPTAL edip Siparişler ekranına dönün; ardından GALRELIX'tan kısmi tutarı tekrar gönderin.");
                    if (status.Equals("CLOSED", StringComparison.OrdinalIgnoreCase))
                        return new TsmSyncResult(false, true, "TSM siparişi cihazda kapanmış. Önce kapanan ödemenin GALRELIX'a işlenmesini bekleyin.");
                    if (!status.Equals("OPEN", StringComparison.OrdinalIgnoreCase))
                    {
                        Log($"TSM MANUAL PARTIAL UNSUPPORTED REMOTE STATE {key} id={current.Id} status={status}");
                        return new TsmSyncResult(false, true, "TSM sipariş durumu " + status + "; eski kayıt kontrol edilmeden yeni kısmi sipariş açılmaz.");
                    }
                    // The replacement keeps the remote Id and Number (or draws a random number if
                    // none was stored), carries the partial amount, and records the requested
                    // amount and the remaining balance. Its payment fingerprint is the hash of an
                    // empty list.
                    var replacement = new TsmPending { Key = key, Id = current.Id, Server = Base(o), MatchId = d.TsmMatchId, SerialNo = d.SerialNo, Name = partialName, Number = current.Number > 0 ? current.Number : RandomNumberGenerator.GetInt32(100000, 999999), Total = amount, Fingerprint = Fingerprint(fiscalLines), PaymentFingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(Array.Empty<TsmPayment>()))))
                        , CapturedLockedAmount = 0m, ManualPartial = true, ManualRequestedAmount = amount, ManualBaseRemaining = unpaidTotal, Applied = false, LastAttemptUtc = DateTime.UtcNow };
                    // Last eligibility check before the uncertain state is written.
                    if (!TsmAutoSyncService.IsOrderEligibleForTsm(key, unpaidTotal))
                        return new TsmSyncResult(false, true, "Masa kısmi işlem sırasında kapandı; güncelleme engellendi.");
                    // The uncertainty flag is persisted before the update. If the call times out
                    // or the process dies, the record then blocks AutoSyncAsync,
                    // MarkProcessedAsync, DeleteRemoteIfPossibleAsync and new partials until it is
                    // reconciled.
                    current.ManualPartialUncertain = true;
                    Store(current);
                    JsonElement res;
                    try
                    {
                        res = await RawRequest(o, HttpMethod.Post, "/api/updateOrder", BuildBody(replacement, fiscalLines, amount, null, true)).ConfigureAwait(false);
                    }
                    catch (TsmHttpException ex) when (ex.Status is 400 or 401 or 403 or 404 or 429)
                    {
                        // TSM rejected the update, so the partial fiscal order was not applied.
                        current.ManualPartialUncertain = false;
                        // After the flag is cleared, the exception is rethrown: a 404 reaches the
                        // 404 handler below, and the others reach the outer catches. Network
                        // errors and timeouts skip this catch and leave the flag set.
                        Store(current);
                        throw;
                    }
                    // When the answer carries no id, the stored record keeps its uncertainty flag
                    // and the call reports failure.
                    replacement.Id = res.TryGetProperty("id", out var newId) ? newId.ToString() : "";
                    if (string.IsNullOrWhiteSpace(replacement.Id))
                    {
                        Log("TSM PARTIAL UPDATE ACK WITHOUT ID: " + key + "; review flag retained");
                        return new TsmSyncResult(false, true, "TSM kısmi update onaylandı ama yeni ID bilinmiyor; çift ödeme önlemek için kayıt korundu. Mutabakat gerekli.");
                    }
                    // The replacement overwrites the current record under the same key; it does
                    // not copy the current record's uncertainty flag.
                    Store(replacement);
                    VerifiedThisProcess.Remove(key);
                    VerifiedThisProcess.Add(key);
                    Log($"MANUAL PARTIAL UPDATE {replacement.Name} no={replacement.Number} oldId={current.Id} newId={replacement.Id} amount={amount:0.00} base={unpaidTotal:0.00}");
                    return new TsmSyncResult(true, true, $"TSM siparişi {amount:N2} TL kısmi tutara çevrildi.");
                }
                catch (TsmHttpException ex) when (ex.Status == 404)
                {
                    Log("TSM MANUAL PARTIAL REMOTE 404 HELD: " + key + " id=" + current.Id);
                    return new TsmSyncResult(false, true, "Eski TSM sipariş kimliği bulunamadı; ödeme/silme mutabakatı olmadan ikinci kayıt oluşturulmayacak.");
                }
            }
            // Reached only when no unapplied record exists, since every path with an existing
            // record has already returned.
            var p = new TsmPending { Key = key, Server = Base(o), MatchId = d.TsmMatchId, SerialNo = d.SerialNo, Name = partialName, Number = RandomNumberGenerator.GetInt32(100000, 999999), Total = amount, Fingerprint = Fingerprint(fiscalLines), PaymentFingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(Array.Empty<TsmPayment>())))), CapturedLockedAmount = 0m, ManualPartial = true, ManualRequestedAmount = amount, ManualBaseRemaining = unpaidTotal, Applied = false, LastAttemptUtc = DateTime.UtcNow };
            if (!TsmAutoSyncService.IsOrderEligibleForTsm(key, unpaidTotal)) return new TsmSyncResult(false, true, "Masa kapandı/bakiye değişti; kısmi TSM siparişi oluşturulmadı.");
            // The body is built before the reservation, so an unmapped VAT section throws while
            // nothing has been written yet.
            var body = BuildBody(p, fiscalLines, amount, null, false);
            // As in AutoSyncAsync, the reservation is persisted before the POST, so an unclear
            // outcome is later resolved by lookup.
            Store(p);
            try
            {
                var res = await RawRequest(o, HttpMethod.Post, "/api/addOrder", body).ConfigureAwait(false);
                p.Id = res.TryGetProperty("id", out var id) ? id.ToString() : "";
                // When the answer carries no id, the reservation is kept with an empty Id, and
                // later calls refuse to add again until the lookup finds the order.
                if (string.IsNullOrWhiteSpace(p.Id))
                {
                    Log($"TSM MANUAL PARTIAL ADD ACK WITHOUT ID HELD: {key} no={p.Number}");
                    return new TsmSyncResult(false, true, "TSM kısmi sipariş cevabında ID yok; takip kaydı saklandı, çift sipariş önlemek için yeniden gönderilmedi.");
                }
                Store(p);
                VerifiedThisProcess.Remove(key);
                VerifiedThisProcess.Add(key);
                Log($"MANUAL PARTIAL ADD {p.Name} no={p.Number} id={p.Id} amount={amount:0.00} base={unpaidTotal:0.00}");
                return new TsmSyncResult(true, true, $"TSM kısmi sipariş hazırlandı: {amount:N2} TL.");
            }
            catch (TsmHttpException ex) when (ex.Status == 429)
            {
                // The reservation is released only if it still has an empty Id and the same
                // number. Unlike AutoSyncAsync, LastAttemptUtc is not compared here.
                var cur = Load().FirstOrDefault(x => x.Key == key);
                if (cur != null && string.IsNullOrWhiteSpace(cur.Id) && cur.Number == p.Number) RemoveLocal(key);
                Log("TSM MANUAL PARTIAL ADD 429 REJECTED: " + key);
                return new TsmSyncResult(false, true, "TSM 429: gönderim reddedildi; bekleme sonrası yeniden deneyebilirsiniz.");
            }
        }
        catch (HttpRequestException ex) { Log("MANUAL PARTIAL NETWORK: " + ex.Message); return new TsmSyncResult(false, false, ex.Message); }
        catch (TaskCanceledException ex) { Log("MANUAL PARTIAL TIMEOUT: " + ex.Message); return new TsmSyncResult(false, false, ex.Message); }
        catch (Exception ex) { Log("MANUAL PARTIAL ERROR: " + ex.Message); return new TsmSyncResult(false, true, ex.Message); }
        finally { Gate.Release(); }
    }

    /// <summary>
    /// Reads the ids of CLOSED orders for the device, from one page of up to 64. A missing session
    /// or any error gives an empty set, which looks the same as having no closed orders. Ids are
    /// compared without regard to case.
    /// </summary>
    public static async Task<HashSet<string>> GetClosedOrderIdsAsync(OkcDevice d)
    {
        await Gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var o = OkcSettingsService.Load().Tsm;
            if (!await EnsureAutomaticSessionCoreAsync(o).ConfigureAwait(false)) return [];
            var data = await RawRequest(o, HttpMethod.Get, "/api/getOrders?matchId=" + Uri.EscapeDataString(d.TsmMatchId) + "&csn=" + Uri.EscapeDataString(d.SerialNo) + "&status=CLOSED&pageSize=64").ConfigureAwait(false);
            var items = data.ValueKind == JsonValueKind.Array ? data : data.ValueKind == JsonValueKind.Object && data.TryGetProperty("items", out var arr) ? arr : default;
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (items.ValueKind == JsonValueKind.Array)
                foreach (var x in items.EnumerateArray()) if (x.TryGetProperty("id", out var id) && !string.IsNullOrWhiteSpace(id.ToString())) set.Add(id.ToString());
            return set;
        }
        catch (Exception ex) { Log("TSM CLOSED POLL ERROR: " + ex.Message); return []; }
        finally { Gate.Release(); }
    }

    /// <summary>
    /// Same as GetClosedOrderIdsAsync, but reads LOCKED orders.
    /// </summary>
    public static async Task<HashSet<string>> GetLockedOrderIdsAsync(OkcDevice d)
    {
        await Gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var o = OkcSettingsService.Load().Tsm;
            if (!await EnsureAutomaticSessionCoreAsync(o).ConfigureAwait(false)) return [];
            var data = await RawRequest(o, HttpMethod.Get, "/api/getOrders?matchId=" + Uri.EscapeDataString(d.TsmMatchId) + "&csn=" + Uri.EscapeDataString(d.SerialNo) + "&status=LOCKED&pageSize=64").ConfigureAwait(false);
            var items = data.ValueKind == JsonValueKind.Array ? data : data.ValueKind == JsonValueKind.Object && data.TryGetProperty("items", out var arr) ? arr : default;
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (items.ValueKind == JsonValueKind.Array)
                foreach (var x in items.EnumerateArray()) if (x.TryGetProperty("id", out var id) && !string.IsNullOrWhiteSpace(id.ToString())) set.Add(id.ToString());
            return set;
        }
        catch (Exception ex) { Log("TSM LOCKED POLL ERROR: " + ex.Message); return []; }
        finally { Gate.Release(); }
    }

    /// <summary>
    /// Reads the payments of a remote order that is closed and checks them against the stored
    /// total. The status must be exactly "CLOSED", case-sensitive. Payments are counted only when
    /// their amount is a positive number, and a total above the order by more than 0.02 is refused.
    /// For example, order 100 with payments of cash 60 and card 40 gives total 100, the mixed label
    /// and the full-payment message.
    /// </summary>
    public static async Task<TsmResult> ReadClosedPaymentAsync(string key)
    {
        await Gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var p = Load().FirstOrDefault(x => x.Key == key && !x.Applied);
            if (p == null || string.IsNullOrWhiteSpace(p.Id)) return new TsmResult(false, "TSM siparişi bulunamadı.", "", 0);
            var o = OkcSettingsService.Load().Tsm;
            if (!await EnsureAutomaticSessionCoreAsync(o).ConfigureAwait(false)) return new TsmResult(false, "TSM giriş bekliyor.", "", 0);
            var data = await RawRequest(o, HttpMethod.Get, "/api/getOrderById?id=" + Uri.EscapeDataString(p.Id) + "&csn=" + Uri.EscapeDataString(p.SerialNo)).ConfigureAwait(false);
            var status = data.TryGetProperty("status", out var st) ? st.GetString() ?? "" : "";
            if (status != "CLOSED") return new TsmResult(false, "TSM ödeme henüz kapanmadı.", "", 0);
            if (!data.TryGetProperty("payments", out var payments) || payments.ValueKind != JsonValueKind.Array) return new TsmResult(false, "TSM ödeme bilgisi yok.", "", 0);
            decimal total = 0; var parsed = new List<TsmPayment>(); var rawTypes = new HashSet<string>();
            foreach (var payment in payments.EnumerateArray())
            {
                if (!payment.TryGetProperty("amount", out var amount) || amount.ValueKind != JsonValueKind.Number) continue;
                decimal a = amount.GetDecimal(); if (a <= 0) continue;
                string raw = payment.TryGetProperty("type", out var t) ? t.ToString() : "";
                // Known remote payment types map to local labels, and everything else gets a
                // catch-all label.
                string type = raw switch { "CashPayment" => "Nakit", "CreditCardPayment" => "Kredi Kartı", "MealCardPayment" => "Yemek Kartı", "MoneyTransfer" => "Havale", "CreditPayment" => "Açık Hesap", _ => "TSM Diğer" };
                total += a; rawTypes.Add(raw); parsed.Add(new TsmPayment(type, a));
            }
            if (total <= .009m) return new TsmResult(false, "TSM ödeme bilgisi boş.", "", 0);
            // For an order total of 100, a payment sum of 100.02 is accepted and 100.03 is
            // refused.
            if (total > p.Total + .02m) return new TsmResult(false, $"TSM tahsilat {total:N2} TL, sipariş {p.Total:N2} TL'den büyük. Otomatik işlem yapılmadı.", "", 0);
            // The label is the single distinct type when there is only one, otherwise the mixed
            // label. A total below the order by more than 0.009 gives the partial-payment message.
            string label = parsed.Select(x => x.Type).Distinct().Count() == 1 ? parsed[0].Type : "TSM Karma/Diğer";
            string message = total < p.Total - .009m ? "TSM CLOSED kısmi ödeme doğrulandı." : "TSM cihaz ödemesi doğrulandı.";
            return new TsmResult(true, message, label, total, parsed);
        }
        catch (Exception ex) { return new TsmResult(false, ex.Message, "", 0); }
        finally { Gate.Release(); }
    }

    /// <summary>
    /// Reads payments already taken on a remote order in any status, and reports only the money
    /// added since the last capture. Zero payments or a full payment give no result.
    /// </summary>
    public static async Task<TsmResult> ReadLivePartialPaymentAsync(string key)
    {
        await Gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var p = Load().FirstOrDefault(x => x.Key == key && !x.Applied);
            if (p == null || string.IsNullOrWhiteSpace(p.Id)) return new TsmResult(false, "TSM siparişi bulunamadı.", "", 0);
            var o = OkcSettingsService.Load().Tsm;
            if (!await EnsureAutomaticSessionCoreAsync(o).ConfigureAwait(false)) return new TsmResult(false, "TSM giriş bekliyor.", "", 0);
            JsonElement data;
            // A 404 removes the key from the verified set, so the next AutoSyncAsync checks the
            // order again and suppresses the record if it is still missing.
            try { data = await RawRequest(o, HttpMethod.Get, "/api/getOrderById?id=" + Uri.EscapeDataString(p.Id) + "&csn=" + Uri.EscapeDataString(p.SerialNo)).ConfigureAwait(false); }
            catch (TsmHttpException ex) when (ex.Status == 404) { VerifiedThisProcess.Remove(key); return new TsmResult(false, "TSM aktif sipariş detayı bulunamadı.", "", 0); }
            var status = data.TryGetProperty("status", out var st) ? st.GetString() ?? "" : "";
            if (!data.TryGetProperty("payments", out var payments) || payments.ValueKind != JsonValueKind.Array) return new TsmResult(false, "TSM " + status + " siparişinde henüz ödeme bilgisi yok.", "", 0);
            decimal remotePaid = 0; var parsed = new List<TsmPayment>();
            foreach (var payment in payments.EnumerateArray())
            {
                if (!payment.TryGetProperty("amount", out var amount) || amount.ValueKind != JsonValueKind.Number) continue;
                decimal a = amount.GetDecimal(); if (a <= 0) continue;
                string raw = payment.TryGetProperty("type", out var t) ? t.ToString() : "";
                string type = raw switch { "CashPayment" => "Nakit", "CreditCardPayment" => "Kredi Kartı", "MealCardPayment" => "Yemek Kartı", "MoneyTransfer" => "Havale", "CreditPayment" => "Açık Hesap", "OpenAccount" => "Açık Hesap", _ => "TSM Diğer" };
                remotePaid += a; parsed.Add(new TsmPayment(type, a));
            }
            // A partial is reported only when more than 0.009 has been paid and the order is not
            // yet paid within 0.009 of its total.
            if (remotePaid <= .009m || remotePaid >= p.Total - .009m)
                return new TsmResult(false, $"TSM {status}: kısmi ödeme yok (ödeme={remotePaid:0.00}, toplam={p.Total:0.00}).", "", 0);
            // For example, with total 100: captured 0 and remote 30 gives delta 30 with the remote
            // breakdown; a later read with remote 50 and captured 30 gives delta 20 as a single
            // entry. A delta of 0.009 or less means the money was already counted.
            decimal delta = remotePaid - p.CapturedLockedAmount;
            if (delta <= .009m)
                return new TsmResult(false, "TSM " + status + ": kısmi ödeme daha önce işlendi.", "", 0);
            // The first capture keeps the remote payment breakdown; later captures credit only the difference.
            var credited = p.CapturedLockedAmount <= .009m ? parsed : new List<TsmPayment> { new("TSM Kısmi Ödeme", delta) };
            Log($"LIVE PARTIAL {p.Name} id={p.Id} status={status} remotePaid={remotePaid:0.00} captured={p.CapturedLockedAmount:0.00} delta={delta:0.00} total={p.Total:0.00}");
            return new TsmResult(true, "TSM " + status + " kısmi ödeme algılandı.", credited.Select(x => x.Type).Distinct().Count() == 1 ? credited[0].Type : "TSM Karma/Diğer", delta, credited);
        }
        catch (Exception ex) { Log("LIVE PARTIAL READ ERROR: " + ex.Message); return new TsmResult(false, ex.Message, "", 0); }
        finally { Gate.Release(); }
    }
    /// <summary>
    /// Alias that returns the same result as ReadLivePartialPaymentAsync.
    /// </summary>
    public static Task<TsmResult> ReadLockedPartialPaymentAsync(string key) => ReadLivePartialPaymentAsync(key);
    /// <summary>
    /// Adds the credited amount to CapturedLockedAmount, so the next live read reports only the
    /// increase. Non-positive amounts and a missing unapplied record are ignored. Gate is not
    /// taken; Load and Store each lock FileGate separately.
    /// </summary>
    public static void MarkLockedPartialCaptured(string key, decimal amount)
    {
        if (amount <= 0) return;
        var p = Load().FirstOrDefault(x => x.Key == key && !x.Applied);
        if (p == null) return;
        p.CapturedLockedAmount += amount;
        Store(p);
    }
    /// <summary>
    /// Takes a capture back, with a floor at zero: captured 30 and an undo of 50 leave 0.
    /// </summary>
    public static void UndoLockedPartialCaptured(string key, decimal amount)
    {
        if (amount <= 0) return;
        var p = Load().FirstOrDefault(x => x.Key == key && !x.Applied);
        if (p == null) return;
        p.CapturedLockedAmount = Math.Max(0, p.CapturedLockedAmount - amount);
        Store(p);
    }
    /// <summary>
    /// Returns 0 when no unapplied record exists for the key.
    /// </summary>
    public static decimal GetLockedPartialCaptured(string key) => Load().FirstOrDefault(x => x.Key == key && !x.Applied)?.CapturedLockedAmount ?? 0;

    /// <summary>
    /// After a partial payment on the device, puts the remaining balance back on the remote order.
    /// The device is found in settings by the record's serial (enabled, TSM connection,
    /// case-insensitive), and the remaining lines are validated before anything is sent.
    /// </summary>
    public static async Task<TsmSyncResult> ReopenRemainingAfterLockedPartialAsync(string key, IReadOnlyList<InposSaleLine> lines, decimal total)
    {
        await Gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var p = Load().FirstOrDefault(x => x.Key == key && !x.Applied);
            if (p == null || string.IsNullOrWhiteSpace(p.Id)) return new TsmSyncResult(false, true, "TSM siparişi bulunamadı.");
            if (total <= .009m || lines.Count == 0) return new TsmSyncResult(false, true, "TSM kalan bakiye geçersiz.");
            if (!TsmAutoSyncService.IsOrderEligibleForTsm(key, total)) return new TsmSyncResult(false, true, "Adisyon kapanmış/bakiye değişmiş; TSM yeniden açılmadı.");
            var settings = OkcSettingsService.Load();
            var o = settings.Tsm;
            var d = settings.Devices.FirstOrDefault(x => x.Enabled && x.ConnectionType.Equals("TSM", StringComparison.OrdinalIgnoreCase) && x.SerialNo.Equals(p.SerialNo, StringComparison.OrdinalIgnoreCase));
            if (d == null) return new TsmSyncResult(false, true, "TSM cihazı bulunamadı.");
            Validate(d, lines, total);
            if (!await EnsureAutomaticSessionCoreAsync(o).ConfigureAwait(false)) return new TsmSyncResult(false, false, "TSM oturumu açılamadı.");
            var remote = await RawRequest(o, HttpMethod.Get, "/api/getOrderById?id=" + Uri.EscapeDataString(p.Id) + "&csn=" + Uri.EscapeDataString(p.SerialNo)).ConfigureAwait(false);
            var status = remote.TryGetProperty("status", out var rs) ? rs.GetString() ?? "" : "";
            if (status.Equals("CLOSED", StringComparison.OrdinalIgnoreCase))
            {
                // A CLOSED partial receipt cannot be reopened. markOrderProcessed is attempted
                // with its errors ignored, and the local record is removed, so the next
                // AutoSyncAsync adds a fresh order for the remaining balance.
                try { await RawRequest(o, HttpMethod.Post, "/api/markOrderProcessed", new { id = p.Id, csn = p.SerialNo }).ConfigureAwait(false); } catch { }
                Log($"PARTIAL CLOSED RELEASE {p.Name} id={p.Id} captured={p.CapturedLockedAmount:0.00} remaining={total:0.00}");
                RemoveLocal(key);
                return new TsmSyncResult(true, true, "TSM kısmi fiş kapandı; kalan bakiye yeni OPEN sipariş olarak oluşturulacak.");
            }
            if (status.Equals("LOCKED", StringComparison.OrdinalIgnoreCase))
            {
                // A LOCKED order is first set back to OPEN. If that call fails, the exception
                // skips the update.
                await RawRequest(o, HttpMethod.Post, "/api/updateOrderStatus", new { csn = p.SerialNo, id = p.Id, orderStatus = "OPEN" }).ConfigureAwait(false);
                Log($"PARTIAL UNLOCK {p.Name} id={p.Id} captured={p.CapturedLockedAmount:0.00}");
            }
            else if (!status.Equals("OPEN", StringComparison.OrdinalIgnoreCase))
                return new TsmSyncResult(false, true, "TSM sipariş durumu kısmi ödeme dönüşüne uygun değil: " + status);
            // The body reuses the record's stored name. The payment fingerprint of an empty list
            // equals what AutoSyncAsync computes when nothing is prepaid, so with the same title
            // and lines the next round finds the order current.
            var update = await RawRequest(o, HttpMethod.Post, "/api/updateOrder", BuildBody(p, lines, total, null, true)).ConfigureAwait(false);
            p.Id = update.TryGetProperty("id", out var u) ? u.ToString() : p.Id;
            p.Total = total; p.Fingerprint = Fingerprint(lines); p.PaymentFingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(Array.Empty<TsmPayment>())))); p.CapturedLockedAmount = 0; p.LastAttemptUtc = DateTime.UtcNow; Store(p); VerifiedThisProcess.Add(key);
            Log($"PARTIAL REOPEN OK {p.Name} no={p.Number} id={p.Id} remaining={total:0.00}");
            return new TsmSyncResult(true, true, "TSM kısmi ödeme işlendi; kalan bakiye OPEN bırakıldı.");
        }
        catch (HttpRequestException ex) { Log("PARTIAL REOPEN NETWORK: " + ex.Message); return new TsmSyncResult(false, false, ex.Message); }
        catch (TaskCanceledException ex) { Log("PARTIAL REOPEN TIMEOUT: " + ex.Message); return new TsmSyncResult(false, false, ex.Message); }
        catch (Exception ex) { Log("PARTIAL REOPEN ERROR: " + ex.Message); return new TsmSyncResult(false, true, ex.Message); }
        finally { Gate.Release(); }
    }
    /// <summary>
    /// Returns true when nothing is left to do: there is no record, or the server confirmed the
    /// order as processed or answered 404. False means try again later, and a held state (uncertain
    /// partial, changed server, no session, missing id) is logged.
    /// </summary>
    public static async Task<bool> MarkProcessedAsync(string key)
    {
        await Gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var p = Load().FirstOrDefault(x => x.Key == key);
            if (p == null) return true;
            if (p.ManualPartialUncertain) { Log("TSM MARK HELD AMBIGUOUS PARTIAL: " + key); return false; }
            var o = OkcSettingsService.Load().Tsm;
            if (!string.Equals(p.Server, Base(o), StringComparison.OrdinalIgnoreCase)) { Log("TSM MARK SERVER CHANGED: " + key + " old=" + p.Server); return false; }
            if (!await EnsureAutomaticSessionCoreAsync(o).ConfigureAwait(false)) { Log("TSM MARK RETRY SESSION: " + key); return false; }
            if (string.IsNullOrWhiteSpace(p.Id)) { Log("TSM MARK RETRY MISSING ID: " + key); return false; }
            try { await RawRequest(o, HttpMethod.Post, "/api/markOrderProcessed", new { id = p.Id, csn = p.SerialNo }).ConfigureAwait(false); }
            catch (TsmHttpException ex) when (ex.Status == 404) { Log("TSM MARK ALREADY ABSENT: " + key); }
            catch (Exception ex) { Log("TSM MARK RETRY REQUIRED: " + key + " " + ex.Message); return false; }
            // Applied is set only after confirmation. The record is kept, and it stays visible in
            // CleanupSnapshot.
            p.Applied = true; Store(p);
            return true;
        }
        catch (Exception ex)
        {
            Log("TSM MARK FAILED: " + key + " " + ex.Message);
            return false;
        }
        finally { Gate.Release(); }
    }

    /// <summary>
    /// Always refuses without any request. It only logs and returns a failed result, and Gate is
    /// not taken.
    /// </summary>
    public static Task<TsmSyncResult> SuspendRemoteForPartialPaymentAsync(string key)
    {
        Log("TSM GMP3 PARTIAL SUSPEND BLOCKED (TSM-only mode): " + key);
        return Task.FromResult(new TsmSyncResult(false, true,
            "TSM açık masa, GMP3 parçalı ödeme için silinemez. Restoran TSM üzerinden ödeme yapmalıdır."));
    }

    /// <summary>
    /// Deletes the remote order of a locally closed bill. Local closure is checked before waiting
    /// on Gate, again after acquiring it, and once more right before the delete, because it can
    /// change during each wait. Every refusal just returns, so the caller can call again later.
    /// </summary>
    public static async Task DeleteRemoteIfPossibleAsync(string key)
    {
        if (!TsmAutoSyncService.HasConfirmedLocalClosureForTsm(key)) return;
        await Gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (!TsmAutoSyncService.HasConfirmedLocalClosureForTsm(key)) return;
            var p = Load().FirstOrDefault(x => x.Key == key && !x.SuppressAutoSync);
            if (p == null) return;
            if (p.ManualPartialUncertain) { Log("TSM DELETE HELD AMBIGUOUS PARTIAL: " + key); return; }
            var o = OkcSettingsService.Load().Tsm;
            // The stored server is compared with its trailing slash trimmed. An order from another
            // server is left alone without logging.
            if (!string.Equals(p.Server?.TrimEnd('/'), Base(o), StringComparison.OrdinalIgnoreCase)) return;
            if (string.IsNullOrWhiteSpace(p.Id))
            {
                // The missing-id lookup is throttled by ShouldAttemptMissingIdCleanup, so repeated
                // cleanup calls do not hit the server for each unresolved key.
                if (!ShouldAttemptMissingIdCleanup(key)) return;
                if (!await EnsureAutomaticSessionCoreAsync(o).ConfigureAwait(false)) return;
                try
                {
                    var resolved = await ResolveMissingIdCoreAsync(o, p).ConfigureAwait(false);
                    if (!resolved)
                    {
                        Log("TSM DELETE UNKNOWN ID HELD (15m audit): " + key);
                        return;
                    }
                }
                catch (Exception ex) { Log("TSM DELETE LOOKUP RETRY: " + key + " " + ex.Message); return; }
            }
            // The session check is repeated here because the first one runs only on the missing-id
            // path.
            if (!await EnsureAutomaticSessionCoreAsync(o).ConfigureAwait(false)) { Log("TSM DELETE PENDING (session): " + key); return; }
            // A payment already booked locally needs markOrderProcessed, not a delete.
            if (p.LocalPaymentApplied) { Log($"TSM DELETE HELD PAID RECORD: {key} (markOrderProcessed required)"); return; }
            try
            {
                var remote = await RawRequest(o, HttpMethod.Get, "/api/getOrderById?id=" + Uri.EscapeDataString(p.Id) + "&csn=" + Uri.EscapeDataString(p.SerialNo)).ConfigureAwait(false);
                var status = remote.TryGetProperty("status", out var sv) ? sv.ToString() : "";
                // CLOSED or LOCKED orders may carry device payments, so they are held, and unknown
                // statuses are held too; only OPEN or ERROR orders are deleted.
                if (status.Equals("CLOSED", StringComparison.OrdinalIgnoreCase) || status.Equals("LOCKED", StringComparison.OrdinalIgnoreCase))
                { Log($"TSM DELETE HELD {status}: {key} id={p.Id} - payment reconciliation required"); return; }
                if (!status.Equals("OPEN", StringComparison.OrdinalIgnoreCase) && !status.Equals("ERROR", StringComparison.OrdinalIgnoreCase))
                { Log($"TSM DELETE UNKNOWN STATUS: {key} id={p.Id} status={status}"); return; }
                if (!TsmAutoSyncService.HasConfirmedLocalClosureForTsm(key))
                { Log("TSM DELETE ABORTED - local closure no longer confirmed: " + key); return; }
                await RawRequest(o, HttpMethod.Post, "/api/deleteOrder", new { id = p.Id }).ConfigureAwait(false);
                // The record is suppressed only after the server confirms the order is gone.
                // Otherwise it is left as it is for a later call.
                if (await VerifyRemoteAbsentCoreAsync(o, p).ConfigureAwait(false))
                {
                    SuppressDeletedOrder(p, "TSM cleanup verified");
                    Log("TSM DELETE VERIFIED: " + key);
                }
                else { Log("TSM DELETE NOT YET VERIFIED: " + key + " (retry pending)"); }
            }
            catch (TsmHttpException ex) when (ex.Status == 404)
            {
                SuppressDeletedOrder(p, "TSM cleanup already absent");
                Log("TSM DELETE ALREADY ABSENT: " + key);
            }
            catch (Exception ex) { Log("TSM DELETE RETRY REQUIRED: " + key + " " + ex.GetBaseException().Message); }
        }
        finally { Gate.Release(); }
    }

    /// <summary>
    /// Not gated itself: it awaits three gated calls one after another, so other gated work can run
    /// between them. It returns payment data only when the sync succeeded, an id is stored, and
    /// that id is among the first 64 closed orders for the device.
    /// </summary>
    public static async Task<TsmResult> SendOrCheckAsync(string key, string title, OkcDevice d, IReadOnlyList<InposSaleLine> lines, decimal total)
    {
        var result = await AutoSyncAsync(key, title, d, lines, total).ConfigureAwait(false);
        if (!result.Success) return new TsmResult(false, result.Message, "", 0);
        var p = Load().FirstOrDefault(x => x.Key == key);
        if (p == null || string.IsNullOrWhiteSpace(p.Id)) return new TsmResult(false, "TSM sipariş kaydı bekleniyor.", "", 0);
        var closed = await GetClosedOrderIdsAsync(d).ConfigureAwait(false);
        return closed.Contains(p.Id) ? await ReadClosedPaymentAsync(key).ConfigureAwait(false) : new TsmResult(false, "TSM sipariş açık; cihazdan ödeme bekleniyor.", "", 0);
    }
}
