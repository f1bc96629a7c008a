namespace CYVATIX.Services;

/// <summary>
/// Reads the Chrome panel snapshot from <see cref="YemeksepetiPanelBridge"/> every few seconds,
/// keeps the orders it saw and imports the fully verified new ones into OnlineOrders.
/// </summary>
public sealed class YemeksepetiBackgroundMonitor
{
    public static YemeksepetiBackgroundMonitor Instance { get; } = new();
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(5);
    private readonly object _sync = new();
    private readonly SemaphoreSlim _pollGate = new(1, 1);
    private Timer? _timer;
    private List<YemeksepetiPanelOrder> _lastOrders = new();

    public string Status { get; private set; } = "Otomatik izleme başlatılmadı.";
    public IEnumerable<YemeksepetiPanelOrder> LastOrders { get { lock (_sync) return _lastOrders.ToList(); } }
    public event Action? Changed;

    private YemeksepetiBackgroundMonitor() { }

    /// <summary>Starts the local bridge (throws when it cannot listen) and the polling timer.</summary>
    public void Start()
    {
        YemeksepetiPanelBridge.Instance.EnsureStarted();
        lock (_sync) _timer ??= new Timer(_ => _ = PollOnceAsync(), null, TimeSpan.Zero, Interval);
    }

    public void Stop()
    {
        lock (_sync) { _timer?.Dispose(); _timer = null; }
        Status = "Otomatik izleme durduruldu.";
        Changed?.Invoke();
    }

    public async Task PollOnceAsync()
    {
        // A poll that finds the previous one still running is skipped.
        if (!await _pollGate.WaitAsync(0)) return;
        try
        {
            var result = await YemeksepetiPanelBridge.Instance.ScanAsync();
            lock (_sync) _lastOrders = result.Orders;
            var imported = 0;
            if (!result.History)
            {
                foreach (var order in result.Orders.Where(x => x.DetailsComplete))
                {
                    // Orders the import refuses (not new, totals not matching) stay for manual review.
                    try { if (YemeksepetiOrderImportService.ImportVerifiedOrder(order).created) imported++; }
                    catch { }
                }
            }
            Status = YemeksepetiPanelBridge.Instance.LastStatus + (imported > 0 ? $" {imported} yeni sipariş aktarıldı." : "");
        }
        catch (Exception ex)
        {
            Status = ex.Message;
        }
        finally
        {
            _pollGate.Release();
        }
        Changed?.Invoke();
    }
}
