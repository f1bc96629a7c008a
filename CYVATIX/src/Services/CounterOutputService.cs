/*
 * Drives an order-number counter display, either as a window on an extra monitor or as text pushed
 * to a serial port every two seconds. Settings live as JSON under local app data; Apply reloads
 * them, tears down any previous output and closes the customer display, since both compete for the
 * second screen. Test checks a configuration and builds a status message without starting any
 * output. WriteSerialSnapshot rereads settings and orders on every timer tick and writes pending
 * and ready numbers to the port.
 */
using System.IO.Ports;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using CYVATIX.Data;
using CYVATIX.Models;
using CYVATIX.Views;
using Microsoft.EntityFrameworkCore;

namespace CYVATIX.Services;

public sealed class CounterSettings
{
    public bool Enabled { get; set; }
    public string ConnectionType { get; set; } = "HDMI";
    public int DisplayIndex { get; set; } = 1;
    public string ComPort { get; set; } = "";
    public int BaudRate { get; set; } = 9600;
}

public static class CounterSettingsService
{
    /// <summary>
    /// The same per-user folder also holds the customer display's files.
    /// </summary>
    private static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GALRELIX");
    private static readonly string FilePath = Path.Combine(Folder, "counter_settings.json");

    /// <summary>
    /// A missing file, unreadable file, invalid JSON or a JSON null all yield defaults (disabled,
    /// HDMI, index 1, 9600 baud), so Load never throws.
    /// </summary>
    public static CounterSettings Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return new CounterSettings();
            return JsonSerializer.Deserialize<CounterSettings>(File.ReadAllText(FilePath)) ?? new CounterSettings();
        }
        catch { return new CounterSettings(); }
    }

    /// <summary>
    /// Unlike Load, this lets file system errors reach the caller.
    /// </summary>
    public static void Save(CounterSettings settings)
    {
        Directory.CreateDirectory(Folder);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
    }
}

public static class CounterOutputService
{
    private static CounterDisplayWindow? displayWindow;
    private static readonly DispatcherTimer SerialTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    private static Window? owner;

    /// <summary>
    /// Wires the tick handler once, so repeated Apply calls never stack duplicate handlers.
    /// </summary>
    static CounterOutputService()
    {
        SerialTimer.Tick += (_, _) => WriteSerialSnapshot();
    }

    public static void Apply(Window? ownerWindow = null)
    {
        // A null argument keeps the previously remembered owner.
        owner = ownerWindow ?? owner;
        // Stopping first means a changed or disabled configuration never leaves an old window or
        // timer running; a disabled configuration returns with everything off.
        Stop();
        var cfg = CounterSettingsService.Load();
        if (!cfg.Enabled) return;
        // Only one of the two displays may hold the extra screen; CustomerDisplayService.Show
        // stops this service in turn.
        CustomerDisplayService.Close();
        if (cfg.ConnectionType == "COM")
        {
            SerialTimer.Start();
            // Writes at once so the board is current without waiting for the first tick.
            WriteSerialSnapshot();
            return;
        }
        var monitors = DisplayMonitorService.GetMonitors();
        // Only these video types try to switch Windows to an extended desktop; the result is
        // ignored and the monitor list is simply read again.
        if (monitors.Count < 2 && (cfg.ConnectionType == "VGA" || cfg.ConnectionType == "HDMI" || cfg.ConnectionType == "USB EKRAN"))
        {
            DisplayMonitorService.TryEnableExtendMode(out _);
            monitors = DisplayMonitorService.GetMonitors();
        }
        if (monitors.Count == 0) return;
        // Out-of-range indexes are clamped rather than rejected: index 1 with a single monitor
        // becomes 0, and a negative index becomes 0.
        displayWindow = new CounterDisplayWindow(Math.Clamp(cfg.DisplayIndex, 0, monitors.Count - 1));
        if (owner != null && owner.IsLoaded) displayWindow.Owner = owner;
        displayWindow.Show();
    }

    public static void Stop()
    {
        SerialTimer.Stop();
        if (displayWindow != null)
        {
            // Close errors are swallowed, and the field is cleared either way.
            try { displayWindow.Close(); } catch { }
            displayWindow = null;
        }
    }

    public static bool Test(CounterSettings cfg, out string message)
    {
        if (cfg.ConnectionType == "COM")
        {
            // The port must appear in the system's port list, compared case-insensitively, before
            // an open is attempted.
            if (string.IsNullOrWhiteSpace(cfg.ComPort) || !SerialPort.GetPortNames().Contains(cfg.ComPort, StringComparer.OrdinalIgnoreCase))
            {
                message = "BAĞLI DEĞİL • COM port bulunamadı";
                return false;
            }
            try
            {
                // Opening and disposing immediately only proves the port can be opened; nothing is
                // written.
                using var port = new SerialPort(cfg.ComPort, cfg.BaudRate) { ReadTimeout = 400, WriteTimeout = 400 };
                port.Open();
                message = "BAĞLI • " + cfg.ComPort;
                return true;
            }
            catch (Exception ex)
            {
                message = "BAĞLI DEĞİL • " + ex.GetBaseException().Message;
                return false;
            }
        }
        var monitors = DisplayMonitorService.GetMonitors();
        string? recoveryMessage = null;
        if (monitors.Count < 2 && (cfg.ConnectionType == "VGA" || cfg.ConnectionType == "HDMI" || cfg.ConnectionType == "USB EKRAN"))
        {
            DisplayMonitorService.TryEnableExtendMode(out recoveryMessage);
            monitors = DisplayMonitorService.GetMonitors();
        }
        // Unlike Apply, an out-of-range index fails here instead of being clamped.
        if (monitors.Count == 0 || cfg.DisplayIndex < 0 || cfg.DisplayIndex >= monitors.Count)
        {
            message = "BAĞLI DEĞİL • Harici ekran bulunamadı";
            return false;
        }
        var m = monitors[cfg.DisplayIndex];
        // A lone primary monitor would put the counter on the operator's own screen, so it counts
        // as not connected; the extend attempt's message is shown when there is one.
        if (monitors.Count == 1 && m.Primary)
        {
            message = "BAĞLI DEĞİL • " + (string.IsNullOrWhiteSpace(recoveryMessage)
                ? "Windows ikinci ekranı ayrı ekran olarak görmüyor."
                : recoveryMessage);
            return false;
        }
        var type = string.IsNullOrWhiteSpace(cfg.ConnectionType) ? "HARİCİ EKRAN" : cfg.ConnectionType;
        // The index is shown one-based: DisplayIndex 1 reads "EKRAN 2".
        message = $"BAĞLI • {type} • EKRAN {cfg.DisplayIndex + 1} • {m.DeviceName}";
        return true;
    }

    private static void WriteSerialSnapshot()
    {
        var cfg = CounterSettingsService.Load();
        // Settings are reread on every tick, so disabling output or switching type turns ticks
        // into no-ops.
        if (!cfg.Enabled || cfg.ConnectionType != "COM" || string.IsNullOrWhiteSpace(cfg.ComPort)) return;
        try
        {
            var now = DateTime.Now;
            using var db = new AppDbContext();
            // The first filter runs in the database; the two-minute window is applied in memory
            // against the captured time, so an order marked ready at 12:00 stays listed until
            // 12:02.
            var rows = db.RestaurantOrders
                .Where(x => x.DisplayOrderNo > 0 && x.OrderChannel == "Hızlı Satış" && x.DeliveryStatus != "Teslim Alındı")
                .ToList()
                .Where(x => x.KitchenReadyAt == null || x.KitchenReadyAt >= now.AddMinutes(-2))
                .OrderBy(x => x.DisplayOrderNo)
                .ToList();
            // Numbers are padded to three digits (7 becomes "007", 1234 stays "1234"), giving for
            // example "BEKLEYEN:007,009\r\nHAZIR:005\r\n".
            var pending = string.Join(",", rows.Where(x => x.KitchenReadyAt == null).Select(x => x.DisplayOrderNo.ToString("000")));
            var ready = string.Join(",", rows.Where(x => x.KitchenReadyAt != null).Select(x => x.DisplayOrderNo.ToString("000")));
            var payload = $"BEKLEYEN:{pending}\r\nHAZIR:{ready}\r\n";
            // A fresh connection is opened and disposed on every tick rather than held open.
            using var port = new SerialPort(cfg.ComPort, cfg.BaudRate)
            {
                Encoding = System.Text.Encoding.UTF8,
                WriteTimeout = 500
            };
            port.Open();
            port.Write(payload);
        }
        catch
        {
            // POS ve KDS işlemi seri ekran hatasından etkilenmez.
        }
    }
}
