/*
 * Shows a single customer-facing window on a non-primary monitor, displaying either a welcome
 * screen or the lines of a given order. Whether it is enabled and which monitor it uses are kept
 * in two small text files, so RestoreIfEnabled can reopen it on the same device at startup. The
 * static window field is shared by all members, and the window's Closed handler clears it. It
 * excludes CounterOutputService, and calls from other threads are marshalled onto the window's
 * dispatcher.
 */
using System.IO;
using System.Windows;
using CYVATIX.Data;
using CYVATIX.Models;
using CYVATIX.Views;
using Microsoft.EntityFrameworkCore;

namespace CYVATIX.Services;

public sealed record CustomerDisplayLine(string ProductName, decimal Quantity, decimal UnitPrice, decimal LineTotal);

public static class CustomerDisplayService
{
    private static readonly string PreferenceFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GALRELIX", "customer_display_enabled.txt");
    private static readonly string MonitorFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GALRELIX", "customer_display_monitor.txt");
    private static CustomerDisplayWindow? window;
    private static int displayIndex = -1;

    /// <summary>
    /// Reads the preference file on every access rather than caching it.
    /// </summary>
    public static bool IsEnabled => LoadPreference();
    public static bool IsOpen => window != null;

    public static bool Show(Window owner, out string message)
    {
        var monitors = DisplayMonitorService.GetMonitors();
        if (monitors.Count < 2)
        {
            message = "İkinci ekran bulunamadı. Windows Ekran ayarlarında 'Bu ekranları genişlet' seçili olmalıdır.";
            return false;
        }

        var preferred = LoadMonitorName();
        // Prefers the saved device name among non-primary monitors, then falls back to the first
        // non-primary one; a primary monitor is never used even if its name was saved.
        var index = monitors.ToList().FindIndex(x => !x.Primary && string.Equals(x.DeviceName, preferred, StringComparison.OrdinalIgnoreCase));
        if (index < 0) index = monitors.ToList().FindIndex(x => !x.Primary);
        if (index < 0)
        {
            message = "Harici ekran bulunamadı.";
            return false;
        }

        // Any existing window and the counter output are torn down before the new window is
        // created.
        Close();
        CounterOutputService.Stop();
        displayIndex = index;
        window = new CustomerDisplayWindow(index);
        if (owner != null && owner.IsLoaded) window.Owner = owner;
        // Clears state when the window closes by any route, so IsOpen turns false and a later
        // restore can reopen it.
        window.Closed += (_, _) => { window = null; displayIndex = -1; };
        window.Show();
        window.ShowWelcome();
        // The preference and monitor name are stored only after the window has been shown.
        SavePreference(true);
        SaveMonitorName(monitors[index].DeviceName);
        message = $"ARKA EKRAN AÇIK • EKRAN {index + 1}";
        return true;
    }

    public static void RestoreIfEnabled(Window owner)
    {
        // Does nothing if already open or disabled; any failure is swallowed so startup continues.
        if (window != null || !LoadPreference()) return;
        try { Show(owner, out _); } catch { }
    }

    /// <summary>
    /// By default the enabled preference is kept, so the next launch reopens the window; pass true
    /// to remember that it was turned off.
    /// </summary>
    public static void Close(bool rememberDisabled = false)
    {
        if (window != null)
        {
            try { window.Close(); } catch { }
            window = null;
        }
        displayIndex = -1;
        if (rememberDisabled) SavePreference(false);
    }

    private static string LoadMonitorName()
    {
        // A missing or unreadable file means no saved monitor, so Show uses its non-primary
        // fallback.
        try { return File.Exists(MonitorFile) ? File.ReadAllText(MonitorFile).Trim() : ""; }
        catch { return ""; }
    }

    private static void SaveMonitorName(string name)
    {
        try
        {
            var folder = Path.GetDirectoryName(MonitorFile);
            if (!string.IsNullOrWhiteSpace(folder)) Directory.CreateDirectory(folder);
            File.WriteAllText(MonitorFile, name);
        }
        catch { }
    }
    public static void RefreshMedia()
    {
        var opened = window;
        if (opened == null) return;
        // Calls from other threads are re-posted asynchronously; the re-run reads the field again,
        // so it does nothing if the window has closed in the meantime.
        if (!opened.Dispatcher.CheckAccess())
        {
            opened.Dispatcher.BeginInvoke(new Action(RefreshMedia));
            return;
        }
        opened.RefreshMedia();
    }

    public static void RefreshBrand()
    {
        var opened = window;
        if (opened == null) return;
        if (!opened.Dispatcher.CheckAccess())
        {
            opened.Dispatcher.BeginInvoke(new Action(RefreshBrand));
            return;
        }
        opened.RefreshBrand();
    }

    private static bool LoadPreference()
    {
        // Only the exact text "1", after trimming, counts as enabled.
        try { return File.Exists(PreferenceFile) && File.ReadAllText(PreferenceFile).Trim() == "1"; }
        catch { return false; }
    }

    private static void SavePreference(bool enabled)
    {
        try
        {
            var folder = Path.GetDirectoryName(PreferenceFile);
            if (!string.IsNullOrWhiteSpace(folder)) Directory.CreateDirectory(folder);
            File.WriteAllText(PreferenceFile, enabled ? "1" : "0");
        }
        catch { }
    }

    public static void ShowWelcome()
    {
        var opened = window;
        if (opened == null) return;
        // Unlike the refresh methods, this waits for the UI thread through a synchronous Invoke.
        if (!opened.Dispatcher.CheckAccess()) { opened.Dispatcher.Invoke(ShowWelcome); return; }
        opened.ShowWelcome();
    }

    public static void UpdateFromOrder(int orderId)
    {
        var opened = window;
        if (opened == null) return;
        try
        {
            RefreshBrand();
            // An order id of zero or less shows the welcome screen instead of querying.
            if (orderId <= 0) { ShowWelcome(); return; }
            using var db = new AppDbContext();
            // Lines with zero or negative quantity are skipped and the rest keep insertion order
            // by Id; the total adds up the stored Total values rather than recomputing quantity ×
            // price.
            var lines = db.RestaurantOrderItems
                .Where(x => x.RestaurantOrderId == orderId && x.Quantity > 0)
                .OrderBy(x => x.Id)
                .Select(x => new CustomerDisplayLine(x.ProductName, x.Quantity, x.Price, x.Total))
                .ToList();
            // An order with no visible lines falls back to the welcome screen.
            if (lines.Count == 0) { ShowWelcome(); return; }
            var total = lines.Sum(x => x.LineTotal);
            if (!opened.Dispatcher.CheckAccess()) opened.Dispatcher.Invoke(() => opened.ShowSale(lines, total));
            else opened.ShowSale(lines, total);
        }
        catch { }
    }
}
