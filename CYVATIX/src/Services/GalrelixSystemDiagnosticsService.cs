/*
 * Runs a read-only health check of licensing, web pages, local listeners, Caller ID and
 * fiscal-device settings, and returns the findings as (module, status, detail) rows. RunAsync
 * first fetches a live license status and compares it with a baseline taken from the caller or
 * from cache. It then calls the private checkers in a fixed order, and each one reports through
 * the same add callback, so rows reach onResult as they happen and also collect in the returned
 * list. All HTTP probes share one client that does not follow redirects and has a six-second
 * timeout. Most probes catch their own exceptions and turn them into rows through SafeError.
 */
using System.Net.Sockets;
using System.Text.Json;
using CYVATIX.Data;
using Microsoft.EntityFrameworkCore;

namespace CYVATIX.Services;

/// <summary>
/// GALRELIX PLUS yazılım/kasa çekirdeğinde canlı ağ teşhisi yapar.
/// Ödeme, sipariş yazma, cihaz imzalama veya yeni lisans/cihaz tescili yapmaz.
/// Yerel paketle gelmiş altyapıyı (lisans, QR, Caller ID, INPOS, TSM) teşhis eder.
/// </summary>
public static class GalrelixSystemDiagnosticsService
{
    /// <summary>
    /// Redirects are turned off so that CheckPage sees a 3xx response itself and can report it as a
    /// login redirect rather than following it to a final page.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler
    {
        AllowAutoRedirect = false
    })
    {
        // The six-second cap applies to each request. When it expires, GetAsync throws, and the
        // caller's catch records a connection-error row.
        Timeout = TimeSpan.FromSeconds(6)
    };

    /// <summary>
    /// One diagnostic row: a module label, a short Turkish status word and a detail sentence.
    /// </summary>
    public sealed record Result(string Module, string Status, string Detail);

    /// <summary>
    /// onResult is invoked synchronously for each row as soon as it is produced, before the method
    /// completes. A non-null runningStatus takes priority over the cached status as the "before
    /// test" baseline.
    /// </summary>
    public static async Task<List<Result>> RunAsync(Action<Result> onResult, CentralLicenseStatus? runningStatus)
    {
        var rows = new List<Result>();
        // Every row is appended to rows and then passed to onResult, so the streamed results and
        // the returned list hold the same rows in the same order.
        void add(string module, string state, string description)
        {
            var row = new Result(module, state, description);
            rows.Add(row);
            onResult(row);
        }

        var central = new CentralLicenseService();
        var cached = central.GetCachedStatus();
        // local is the baseline that is compared with the live answer. localSource names which
        // baseline was used, for the detail texts.
        var local = runningStatus ?? cached;
        var localSource = runningStatus == null ? "yerel kayıt" : "program ekranı";
        CentralLicenseStatus? live = null;
        var liveError = "";
        // A failed live query is not rethrown. Its shortened message is appended to the
        // server-error row, and live stays null, so the permission modules are marked untested
        // instead of being judged from cache.
        try { live = await central.GetStatusAsync(true).ConfigureAwait(false); } catch (Exception ex) { liveError = SafeError(ex); }

        if (live == null)
        {
            add("Merkez Lisans Sunucusu", "BAĞLANTI / DOĞRULAMA HATASI", "Canlı lisans doğrulanamadı. Önbellekteki durum sunucu sonucu sayılmaz. " + liveError);
            foreach (var module in new[] { "GALRELIX PLUS yetkileri", "Patron Takip", "Garson Uygulaması", "QR Menü", "Online QR Menü" })
                add(module, "TEST EDİLEMEDİ", "Canlı lisans yanıtı yok; AKTİF/PASİF konusunda tahmin yapılmadı.");
        }
        else
        {
            var reg = new LicenseService().GetRegistration();
            // The check passes when no local registration number exists. Only a stored number that
            // differs after trimming and case-insensitive comparison yields UYUMSUZ.
            var numberOk = string.IsNullOrWhiteSpace(reg?.LicenseNumber) || string.Equals(reg!.LicenseNumber.Trim(), live.LicenseNumber.Trim(), StringComparison.OrdinalIgnoreCase);
            add("Merkez Lisans Sunucusu", numberOk ? "BAŞARILI" : "UYUMSUZ", $"Canlı yanıt alındı. Lisans: {live.LicenseStatus}; Kullanım: {(live.CanUse ? "AKTİF" : "KAPALI")}." + (numberOk ? "" : " Yerel lisans numarası eşleşmiyor."));

            if (local == null)
            {
                add("GALRELIX PLUS yetkileri", "BİLGİ", "Önceden yüklenmiş yerel yetkiler bulunamadı; canlı yetkiler görüldü.");
            }
            else
            {
                // Compares the usable flag, the four feature flags, the waiter limit and the
                // license number. A difference in any of them reports FARK VAR.
                var same = local.CanUse == live.CanUse &&
                           local.PatronPwaEnabled == live.PatronPwaEnabled &&
                           local.MobileWaiterEnabled == live.MobileWaiterEnabled &&
                           local.MaxMobileWaiters == live.MaxMobileWaiters &&
                           local.QrMenuEnabled == live.QrMenuEnabled &&
                           local.OnlineQrMenuEnabled == live.OnlineQrMenuEnabled &&
                           string.Equals(local.LicenseNumber, live.LicenseNumber, StringComparison.OrdinalIgnoreCase);
                add("GALRELIX PLUS yetkileri", same ? "EŞLEŞTİ" : "FARK VAR", same ? $"Test öncesi {localSource} yetkileri canlı sunucuyla aynı." : $"Test öncesi {localSource} ile canlı sunucu yetkileri farklı. Programa yansıma henüz tamamlanmamış olabilir.");
            }

            AddPermission("Patron Takip", live.PatronPwaEnabled, local?.PatronPwaEnabled, live.CanUse, local?.CanUse, localSource, add);
            // The waiter app counts as enabled only when its flag is on and the limit is above
            // zero, so enabled with MaxMobileWaiters 0 reports as off. A null baseline stays null
            // and shows as unknown.
            AddPermission("Garson Uygulaması", live.MobileWaiterEnabled && live.MaxMobileWaiters > 0, local == null ? null : local.MobileWaiterEnabled && local.MaxMobileWaiters > 0, live.CanUse, local?.CanUse, localSource, add);
            AddPermission("QR Menü", live.QrMenuEnabled, local?.QrMenuEnabled, live.CanUse, local?.CanUse, localSource, add);
            AddPermission("Online QR Menü", live.OnlineQrMenuEnabled, local?.OnlineQrMenuEnabled, live.CanUse, local?.CanUse, localSource, add);
        }

        // The account query runs only with a usable live license that has a key. Otherwise a
        // skipped row is written.
        if (live?.CanUse == true && !string.IsNullOrWhiteSpace(live.LicenseKey))
        {
            try
            {
                var accounts = await central.GetMobileWaiterAccountsAsync().ConfigureAwait(false);
                // A hint is appended when the account API reports a positive limit while the
                // license's waiter flag is off.
                add("Garson / hesap verisi", accounts.Success ? "VERİ DOĞRULANDI" : "HATA", accounts.Success
                    ? $"Canlı API yanıtı. Tanımlı hesap: {accounts.Accounts?.Count ?? 0}; limit: {accounts.MaxMobileWaiters}.{(accounts.MaxMobileWaiters > 0 && !live.MobileWaiterEnabled ? " Lisans durumundaki Garson bayrağı kapalı, ancak hesap API'sinde hak açık: eski sunucu şeması/izin eşleşmesini kontrol edin." : "")}"
                    : $"Canlı hesap listesi alınamadı: {accounts.Message}");
            }
            catch (Exception ex) { add("Garson / hesap verisi", "HATA", SafeError(ex)); }
        }
        else add("Garson / hesap verisi", "ATLANDI", "Canlı lisans veya lisans anahtarı yok; hesaplar sorgulanmadı.");

        // The page probes run one after another, each bounded by the client timeout.
        await CheckPage("Patron Takip / Web", "/patron", add).ConfigureAwait(false);
        await CheckPage("QR Menü / Web", "/restoranqrmenu", add).ConfigureAwait(false);
        await CheckPage("Online QR Menü / Web", "/onlineqrmenu", add).ConfigureAwait(false);

        // QR motoru, önceden çalışan bir güncelleme işini gösterir; bu test gerçek bir "son gönderim" iddiası yapmaz.
        var qr = CloudQrMenuService.LastResult;
        // Reads static results left by an earlier QR sync and sends no request. A stored error
        // message is cut to 130 characters.
        if (qr?.Ok == true) add("QR / Son aktarım yanıtı", "ÖNCEKİ YANIT BAŞARILI", "Programın bu oturumda daha önce aldığı QR senkron yanıtı başarılıydı. Bu test sırasında yeni veri gönderilmedi; sunucuya şimdi ulaştığı kanıtlanmaz.");
        else if (!string.IsNullOrWhiteSpace(CloudQrMenuService.LastError)) add("QR / Son aktarım yanıtı", "SON HATA KAYDI VAR", "QR motorunun son kayıtlı bağlantı hatası: " + (CloudQrMenuService.LastError.Length > 130 ? CloudQrMenuService.LastError[..130] : CloudQrMenuService.LastError));
        else add("QR / Son aktarım yanıtı", "BİLGİ YOK", "Bu oturum için önceden kaydedilmiş QR senkron sonucu bulunamadı.");

        try
        {
            // Reports only whether a branch pairing is stored locally. LastSync is converted to
            // local time and formatted as dd.MM.yyyy HH:mm.
            var sube = SubeTakipService.Read();
            if (sube == null || string.IsNullOrWhiteSpace(sube.BranchId)) add("Şube Takip / Eşleşme", "YAPILANDIRILMADI", "Bu bilgisayarda şube bağlantı kaydı bulunamadı.");
            else add("Şube Takip / Eşleşme", "YEREL KAYIT VAR", "Şube eşleştirmesi kayıtlı. Son özet aktarımı: " + (sube.LastSync?.ToLocalTime().ToString("dd.MM.yyyy HH:mm") ?? "Henüz yok") + ". Güncel verinin sunucuya ulaştığı bu testle doğrulanmaz.");
        }
        catch (Exception ex) { add("Şube Takip / Eşleşme", "HATA", SafeError(ex)); }
        await CheckPage("Şube Takip / Web", "/subetakip", add).ConfigureAwait(false);

        // The kiosk API is called only when a usable live license with a license number is
        // available.
        if (live?.CanUse == true && !string.IsNullOrWhiteSpace(live.LicenseNumber))
            await CheckKioskReadOnly(live.LicenseNumber, central.GetInstallationId(), add).ConfigureAwait(false);
        else add("Kiosk / Sunucu", "TEST EDİLEMEDİ", "Canlı lisans bilgisi alınamadı veya lisans kapalı.");
        await CheckPage("Kiosk / Web", "/kiosk", add).ConfigureAwait(false);

        await CheckWaiterLocal(add).ConfigureAwait(false);
        await CheckCallerId(add).ConfigureAwait(false);
        await CheckOkc(add).ConfigureAwait(false);
        return rows;
    }

    /// <summary>
    /// The effective state on each side is the allowed flag AND the feature flag. The local value
    /// is null unless both local inputs are known. A known local value that differs from the server
    /// gives FARK VAR; otherwise the server value decides between AKTİF and KAPALI. Example: server
    /// allowed and flag true gives AKTİF; a local CanUse of false makes the local side KAPALI, so
    /// the row is FARK VAR.
    /// </summary>
    private static void AddPermission(string module, bool serverFlag, bool? localFlag, bool serverAllowed, bool? localAllowed, string localSource, Action<string, string, string> add)
    {
        var server = serverAllowed && serverFlag;
        bool? local = localFlag.HasValue && localAllowed.HasValue ? localFlag.Value && localAllowed.Value : null;
        var status = local.HasValue && local.Value != server ? "FARK VAR" : server ? "AKTİF" : "KAPALI";
        add(module, status, $"Sunucu: {(server ? "AKTİF" : "KAPALI")}; test öncesi {localSource}: {(local.HasValue ? (local.Value ? "AKTİF" : "KAPALI") : "BİLİNMİYOR")}" + (local.HasValue && local.Value != server ? ". Yeniden sorgulama sonrası durum kontrol edilmeli." : "."));
    }

    /// <summary>
    /// ResponseHeadersRead returns as soon as the headers arrive, so only the status code is
    /// judged. A 2xx code means the page is reachable, a 3xx code is reported as a login redirect
    /// (visible because redirects are off), and anything else is reported as an HTTP error.
    /// </summary>
    private static async Task CheckPage(string module, string path, Action<string, string, string> add)
    {
        try
        {
            using var response = await Http.GetAsync("https://galrelix.com" + path, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
            // Example: a 302 response gives redirect true, and the row becomes GİRİŞE
            // YÖNLENDİRİLDİ.
            var redirect = (int)response.StatusCode is >= 300 and < 400;
            add(module,
                response.IsSuccessStatusCode ? "WEB ERİŞİMİ VAR" : redirect ? "GİRİŞE YÖNLENDİRİLDİ" : "HTTP HATASI",
                "HTTP " + (int)response.StatusCode + (response.IsSuccessStatusCode ? ". Sayfa erişilebilir; oturum açma ve müşteri verisi aktarımı doğrulanmadı." : redirect ? ". Sayfa giriş/yönlendirme yanıtı verdi; veri alışverişi doğrulanmadı." : ". Sayfa beklenen yanıtı vermedi."));
        }
        catch (Exception ex) { add(module, "BAĞLANTI HATASI", SafeError(ex)); }
    }

    private static async Task CheckKioskReadOnly(string license, string installation, Action<string, string, string> add)
    {
        try
        {
            // The license number and installation id are escaped before they are placed in the
            // query string.
            var url = "https://galrelix.com/kiosk/api/client/notice?licenseNumber=" + Uri.EscapeDataString(license) + "&installationId=" + Uri.EscapeDataString(installation);
            using var response = await Http.GetAsync(url).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                add("Kiosk / Sunucu", "HTTP HATASI", "Kiosk bildirim API: HTTP " + (int)response.StatusCode);
                return;
            }
            // Parsing only proves that the body is valid JSON; its content is not inspected.
            // Invalid JSON throws, which produces a HATA row.
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            add("Kiosk / Sunucu", "VERİ YANITI ALINDI", "Lisansla sorgulanan Kiosk bildirim API geçerli JSON döndürdü. Sipariş ve ödeme denenmedi.");
        }
        catch (Exception ex) { add("Kiosk / Sunucu", "HATA", SafeError(ex)); }
    }

    private static async Task CheckWaiterLocal(Action<string, string, string> add)
    {
        try
        {
            // The local waiter interface is probed on a fixed loopback port, 8787.
            using var response = await Http.GetAsync("http://127.0.0.1:8787/garson", HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
            add("Garson / Yerel Sunucu", response.IsSuccessStatusCode ? "ERİŞİLEBİLİR" : "HATA", "Yerel garson arayüzü HTTP " + (int)response.StatusCode + ". Masa/sipariş yazma işlemi denenmedi.");
        }
        catch (Exception ex) { add("Garson / Yerel Sunucu", "BAĞLANTI HATASI", SafeError(ex)); }
    }

    private static async Task CheckCallerId(Action<string, string, string> add)
    {
        try
        {
            await using var db = new AppDbContext();
            var settings = await db.CallerIdSettings.AsNoTracking().FirstOrDefaultAsync().ConfigureAwait(false);
            if (settings?.Enabled != true) { add("Caller ID", "KAPALI", "Yerel Caller ID ayarı kapalı; dinleyici testi yapılmadı."); return; }
            // The port range is checked before the URL is built, so an out-of-range stored value
            // gives HATA without a request being sent.
            if (settings.Port is < 1 or > 65535) { add("Caller ID", "HATA", "Geçersiz dinleme portu."); return; }
            using var response = await Http.GetAsync($"http://127.0.0.1:{settings.Port}/discover").ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            // Success needs both a 2xx status and the marker text in the body, matched with an
            // ordinal comparison.
            var ok = response.IsSuccessStatusCode && body.Contains("GALRELIX_CALLER_ID", StringComparison.Ordinal);
            add("Caller ID", ok ? "DİNLEYİCİ ÇALIŞIYOR" : "HATA", ok ? $"Yerel dinleyici cevap verdi (port {settings.Port}). Telefon cihazından gerçek arama denenmedi." : "Yerel Caller ID dinleyicisinden beklenen GALRELIX yanıtı gelmedi.");
        }
        catch (Exception ex) { add("Caller ID", "BAĞLANTI HATASI", SafeError(ex)); }
    }

    private static async Task CheckOkc(Action<string, string, string> add)
    {
        try
        {
            var settings = OkcSettingsService.Load();
            // When the fiscal mode is off, two KAPALI rows are written, one for GMP3 and one for
            // TSM. The catch below likewise reports an error for both modules.
            if (!settings.OkcMode) { add("INPOS / GMP3", "KAPALI", "ÖKC modu kapalı."); add("INPOS / TSM", "KAPALI", "ÖKC modu kapalı."); return; }
            await CheckDeviceGroup("INPOS / GMP3", OkcSettingsService.GetLocalGmp3Devices(settings), add).ConfigureAwait(false);
            AddTsm(OkcSettingsService.GetActiveTsmDevices(settings), add);
        }
        catch (Exception ex) { add("INPOS / GMP3", "HATA", SafeError(ex)); add("INPOS / TSM", "HATA", SafeError(ex)); }
    }

    /// <summary>
    /// Only counts the active TSM pairings; no device is contacted.
    /// </summary>
    private static void AddTsm(List<OkcDevice> devices, Action<string, string, string> add)
    {
        add("INPOS / TSM", devices.Count == 0 ? "YAPILANDIRILMADI" : "EŞLEŞME KAYDI VAR",
            devices.Count == 0 ? "Aktif TSM cihaz eşleşmesi bulunamadı." : $"{devices.Count} TSM eşleşmesi kayıtlı. TSM servisi ve cihaz üstünden gerçek ödeme/doğrulama API'si test edilmedi.");
    }

    /// <summary>
    /// Tries a TCP connection to each of the first four devices, with a three-second limit per
    /// device. Entries without an IP or with an invalid port are skipped, and failed connections
    /// are swallowed and simply not counted. Example: five devices, where one of the first four has
    /// no IP, gives tested 3; if two connect, the row reads 2/3 with BAĞLANTI HATASI. If every
    /// entry is skipped, the result is YAPILANDIRILMADI even though devices are registered.
    /// </summary>
    private static async Task CheckDeviceGroup(string module, List<OkcDevice> devices, Action<string, string, string> add)
    {
        if (devices.Count == 0) { add(module, "YAPILANDIRILMADI", "Bu kasada aktif GMP3 cihazı bulunamadı."); return; }
        var good = 0;
        var tested = 0;
        foreach (var d in devices.Take(4))
        {
            if (string.IsNullOrWhiteSpace(d.ListenIp) || d.Port is < 1 or > 65535) continue;
            tested++;
            try
            {
                using var tcp = new TcpClient();
                using var timeout = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(3));
                await tcp.ConnectAsync(d.ListenIp, d.Port, timeout.Token).ConfigureAwait(false);
                if (tcp.Connected) good++;
            }
            catch { }
        }
        add(module, tested == 0 ? "YAPILANDIRILMADI" : good == tested ? "TCP ERİŞİMİ VAR" : "BAĞLANTI HATASI", $"{devices.Count} kayıtlı cihaz; {good}/{tested} TCP port bağlantısı başarılı. GMP3 protokolü ve mali işlem denenmedi.");
    }

    /// <summary>
    /// Takes the innermost exception's message, replaces line breaks with spaces so the text stays
    /// on one line of a row, and cuts it to 180 characters.
    /// </summary>
    private static string SafeError(Exception ex)
    {
        var text = ex.GetBaseException().Message.Replace('\r', ' ').Replace('\n', ' ');
        return text.Length <= 180 ? text : text[..180];
    }
}
