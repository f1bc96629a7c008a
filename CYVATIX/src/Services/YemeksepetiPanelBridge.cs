/*
 * Runs a loopback HTTP endpoint that a Chrome extension posts Yemeksepeti panel snapshots to, and
 * hands the latest snapshot to the rest of the app. EnsureStarted opens the listener once.
 * ServeAsync accepts requests and passes each to HandleAsync, which checks origin, method, path,
 * size and page host before replacing the stored snapshot and heartbeat under _sync. Connected
 * treats the extension as live for 15 seconds after the last accepted post, and ScanAsync returns
 * a copy only while connected. OpenBrowser brings an existing Chrome window forward or launches
 * Chrome on the partner panel.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Win32;

namespace CYVATIX.Services;

public sealed class YemeksepetiPanelBridge
{
    /// <summary>
    /// Single shared instance; the private constructor keeps a second listener from being created
    /// on the same port.
    /// </summary>
    public static YemeksepetiPanelBridge Instance { get; } = new();
    /// <summary>
    /// Fixed loopback port; if it is already taken, Start throws and EnsureStarted reports the
    /// error.
    /// </summary>
    private const int Port = 49348;
    /// <summary>
    /// Guards _listener, _latest and _lastHeartbeatUtc, which request handlers write from
    /// thread-pool threads while other callers read them.
    /// </summary>
    private readonly object _sync = new();
    private HttpListener? _listener;
    private YemeksepetiScanResult _latest = new();
    /// <summary>
    /// MinValue keeps Connected false until the first accepted post.
    /// </summary>
    private DateTime _lastHeartbeatUtc = DateTime.MinValue;
    public string LastStatus { get; private set; } = "Chrome eklentisi bekleniyor.";
    public bool Started { get { lock (_sync) return _listener?.IsListening == true; } }
    /// <summary>
    /// Monitor locks are reentrant, so reading Started inside this lock does not deadlock. Example:
    /// a post accepted at 12:00:00 UTC keeps this true until 12:00:15.
    /// </summary>
    public bool Connected { get { lock (_sync) return Started && DateTime.UtcNow - _lastHeartbeatUtc < TimeSpan.FromSeconds(15); } }

    private YemeksepetiPanelBridge() { }

    public void EnsureStarted()
    {
        HttpListener listener;
        lock (_sync)
        {
            // Returns early when already listening, so repeated calls never open a second
            // listener.
            if (_listener?.IsListening == true) return;
            listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
            try { listener.Start(); }
            catch (Exception ex)
            {
                // Closes the failed listener and records the reason in LastStatus before throwing,
                // so status readers can see why starting failed.
                listener.Close();
                LastStatus = "Yerel bağlantı başlatılamadı: " + ex.Message;
                throw new InvalidOperationException(LastStatus, ex);
            }
            _listener = listener;
            // The accept loop runs on the thread pool and receives this listener as an argument,
            // so it keeps serving this instance rather than whatever _listener later holds.
            _ = Task.Run(() => ServeAsync(listener));   // yerel listener'ı ServeAsync parametresine geçir
            LastStatus = "Chrome'da GALRELIX eklentisi ve Yemeksepeti paneli bekleniyor.";
        }
    }

    private async Task ServeAsync(HttpListener listener)
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            // Listener kapatılınca veya süreç kapanınca GetContextAsync iptal edilir; sessizce çık.
            catch (HttpListenerException) { break; }
            catch (ObjectDisposedException) { break; }
            // Each request runs on its own task, so a slow body read does not hold up accepting
            // the next request.
            _ = Task.Run(() => HandleAsync(context));   // context'i closure ile yakala
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        try
        {
            var req = context.Request; var res = context.Response;
            res.Headers["Cache-Control"] = "no-store";
            var origin = req.Headers["Origin"];
            // Requests without an Origin header pass this check, while a rejected origin gets 403
            // with no CORS headers.
            if (!IsAllowedOrigin(origin)) { res.StatusCode = 403; return; }
            // Echoing the caller's origin instead of * limits the CORS grant to that caller, and
            // Vary stops caches from reusing the response for another origin.
            if (!string.IsNullOrEmpty(origin))
            {
                res.Headers["Access-Control-Allow-Origin"] = origin;
                res.Headers["Vary"] = "Origin";
            }
            res.Headers["Access-Control-Allow-Methods"] = "POST, OPTIONS";
            res.Headers["Access-Control-Allow-Headers"] = "Content-Type";
            // Preflight requests end here with 204 and the CORS headers set above.
            if (req.HttpMethod == "OPTIONS") { res.StatusCode = 204; return; }
            if (req.HttpMethod != "POST" || req.Url?.AbsolutePath != "/galrelix/yemeksepeti") { res.StatusCode = 404; return; }
            // ContentLength64 is -1 when the length is unknown, so the body is measured again
            // after reading.
            if (req.ContentLength64 > 256 * 1024) { res.StatusCode = 413; return; }
            using var reader = new StreamReader(req.InputStream, System.Text.Encoding.UTF8);
            var json = await reader.ReadToEndAsync();
            if (json.Length > 256 * 1024) { res.StatusCode = 413; return; }
            var value = JsonSerializer.Deserialize<YemeksepetiScanResult>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // The snapshot must name an absolute https page on a Yemeksepeti host; otherwise it
            // gets 400 and the stored snapshot stays as it was.
            if (value == null || !Uri.TryCreate(value.Url, UriKind.Absolute, out var pageUri) || pageUri.Scheme != "https" ||
                !IsPanelHost(pageUri.Host)) { res.StatusCode = 400; return; }
            // A missing list becomes empty, and a list over 100 is cut to its first 100 orders
            // before storing.
            value.Orders ??= new();
            if (value.Orders.Count > 100) value.Orders = value.Orders.GetRange(0, 100);
            // Snapshot, heartbeat and status change together under the lock, so readers never see
            // a new heartbeat without its data.
            lock (_sync) { _latest = value; _lastHeartbeatUtc = DateTime.UtcNow; LastStatus = value.History ? "Chrome bağlı; Sipariş Geçmişi açık (satışa aktarılmaz)." : $"Chrome bağlı; panelde {value.Orders.Count} görünür sipariş kaydı."; }
            res.StatusCode = 204;
        }
        catch (Exception ex)
        {
            // Any failure, such as malformed JSON, is recorded in LastStatus and answered with 500
            // if the response can still be changed.
            LastStatus = "Chrome verisi alınamadı: " + ex.Message;
            try { context.Response.StatusCode = 500; } catch { }
        }
        finally { try { context.Response.Close(); } catch { } }
    }

    /// <summary>
    /// partner.yemeksepeti.com passes, but notyemeksepeti.com fails, because the suffix check needs
    /// a leading dot.
    /// </summary>
    private static bool IsPanelHost(string host) =>
        host == "yemeksepeti.com" || host.EndsWith(".yemeksepeti.com", StringComparison.OrdinalIgnoreCase) ||
        host == "yemeksepeti.com.tr" || host.EndsWith(".yemeksepeti.com.tr", StringComparison.OrdinalIgnoreCase);

    // Tarayıcıdan gelen istekler yalnız eklentiden veya Yemeksepeti panel sayfasından kabul edilir.
    private static bool IsAllowedOrigin(string? origin)
    {
        // Clients that send no Origin header are allowed here; the page host in the body is still
        // checked afterwards.
        if (string.IsNullOrEmpty(origin)) return true;
        if (!Uri.TryCreate(origin, UriKind.Absolute, out var uri)) return false;
        if (uri.Scheme == "chrome-extension") return true;
        return uri.Scheme == "https" && IsPanelHost(uri.Host);
    }

    public void OpenBrowser()
    {
        EnsureStarted();
        // Reading MainWindowHandle can throw for processes that exit or cannot be accessed, so
        // those count as windowless, as do background chrome processes with a zero handle.
        var existingChrome = Process.GetProcessesByName("chrome").FirstOrDefault(p => { try { return p.MainWindowHandle != IntPtr.Zero; } catch { return false; } });
        if (existingChrome != null)
        {
            var handle = existingChrome.MainWindowHandle;
            // Command 9 restores a minimized window before it is brought to the foreground.
            ShowWindow(handle, 9);
            SetForegroundWindow(handle);
            LastStatus = "Mevcut Chrome penceresi acildi. Yemeksepeti sekmesini secin.";
            // Returns without opening the panel address; the user picks the tab in the existing
            // window.
            return;
        }

        // The App Paths default value is read machine-wide first, then per user; a null from both
        // falls through to the folder list.
        var chrome = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\chrome.exe", "", null) as string ??
                     Registry.GetValue(@"HKEY_CURRENT_USER\SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\chrome.exe", "", null) as string;
        // The registry result leads the candidate list, and the first non-blank path that exists
        // wins; if none exists, chrome stays null.
        chrome = new[] {chrome,
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Google", "Chrome", "Application", "chrome.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Google", "Chrome", "Application", "chrome.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Google", "Chrome", "Application", "chrome.exe")}
            .FirstOrDefault(x => !string.IsNullOrWhiteSpace(x) && File.Exists(x));
        if (chrome == null) throw new InvalidOperationException("Google Chrome bulunamadi. Chrome'u acip Yemeksepeti paneline girin.");
        Process.Start(new ProcessStartInfo(chrome, "https://partner.yemeksepeti.com/") { UseShellExecute = false });
    }

    // Chrome eklentisinin son gönderdiği panel listesinin bir kopyasını döndürür.
    public Task<YemeksepetiScanResult> ScanAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        // Starting here lets the first scan begin listening, but with no heartbeat yet it still
        // throws "not connected".
        if (!Started) EnsureStarted();
        lock (_sync)
        {
            if (!Connected) throw new InvalidOperationException("Chrome eklentisi bağlı değil. Chrome'da Yemeksepeti paneli ve GALRELIX eklentisini açın.");
            // A serialize and deserialize round trip hands the caller an independent copy, so the
            // caller's changes cannot alter the stored snapshot.
            return Task.FromResult(JsonSerializer.Deserialize<YemeksepetiScanResult>(JsonSerializer.Serialize(_latest)) ?? new());
        }
    }

    public Task<string> GetCompatibilityReportAsync(CancellationToken ct = default)
    {
        // Reads Connected, the heartbeat and the order count under one lock, so the report
        // describes a single snapshot.
        lock (_sync) return Task.FromResult($"Chrome eklentisi: {(Connected ? "BAĞLI" : "BAĞLI DEĞİL")}\nSon iletişim (UTC): {_lastHeartbeatUtc:O}\n{LastStatus}\nGörünen sipariş: {_latest.Orders.Count}");
    }

    // Onay/iptal/yola çıkış işlemleri bu bağlantıda otomatik gönderilmez; işlem panelde yapılmalıdır.
    public Task<bool> TryPanelActionAsync(string orderNo, string action, CancellationToken ct = default)
    {
        // Sends nothing to the panel; whatever order or action is passed, it only sets LastStatus
        // and reports false.
        LastStatus = "Bu bağlantıda panel onay/iptal/yola çıkar işlemi otomatik doğrulanamıyor. İşlemi Yemeksepeti panelinde yapın.";
        return Task.FromResult(false);
    }

    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hWnd, int command);
}

/// <summary>
/// Url is the page the snapshot came from; History marks a snapshot taken on the order-history
/// page.
/// </summary>
public sealed class YemeksepetiScanResult { public string Url { get; set; } = ""; public bool History { get; set; } public List<YemeksepetiPanelOrder> Orders { get; set; } = new(); }
public sealed class YemeksepetiPanelOrder
{
    public string OrderNo { get; set; } = "";
    public string Status { get; set; } = "";
    public string TotalText { get; set; } = "";
    public string Customer { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Address { get; set; } = "";
    public bool History { get; set; }
    public List<YemeksepetiPanelItem> Items { get; set; } = new();
    /// <summary>
    /// True only for a non-history order with a number, total text and at least one item, where
    /// each item has a name, a positive quantity and price text; ImportVerifiedOrder refuses
    /// anything else.
    /// </summary>
    public bool DetailsComplete => !History && !string.IsNullOrWhiteSpace(OrderNo) && !string.IsNullOrWhiteSpace(TotalText) && Items.Count > 0 &&
        Items.All(x => !string.IsNullOrWhiteSpace(x.Name) && x.Quantity > 0 && !string.IsNullOrWhiteSpace(x.PriceText));
}
public sealed class YemeksepetiPanelItem { public string Name { get; set; } = ""; public decimal Quantity { get; set; } public string PriceText { get; set; } = ""; public string Note { get; set; } = ""; }
