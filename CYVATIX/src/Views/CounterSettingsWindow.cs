/*
 * A WPF window built entirely in code lets the user choose how the counter output is driven:
 * through a serial port with a baud rate, or on one of the displays Windows reports. On open it
 * loads stored settings from CounterSettingsService and fills the target list, and each change of
 * connection type rebuilds that list. When a display type sees fewer than two monitors, a
 * background task asks DisplayMonitorService to enable extend mode, then re-queries the monitors
 * and refills the list on the UI thread. Test, save and preview all read the controls into a
 * CounterSettings; save and preview also persist it and pass the owner window to
 * CounterOutputService before showing the test result.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CYVATIX.Services;

namespace CYVATIX.Views;

public sealed class CounterSettingsWindow : Window
{
    readonly CheckBox enabled = new() { Content = "NUMARATÖRÜ AKTİF ET", FontSize = 18, FontWeight = FontWeights.Bold }; readonly ComboBox type = new() { Height = 38, FontSize = 16 }, target = new() { Height = 38, FontSize = 16 }, baud = new() { Height = 38, FontSize = 16 }; readonly TextBlock status = new() { FontSize = 16, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 12, 0, 0) };
    /// <summary>
    /// Stops a second discovery task from starting while one is pending. It is set and cleared only
    /// on the UI thread, the clear happening inside the dispatcher callback.
    /// </summary>
    bool displayDiscoveryRunning;
    public CounterSettingsWindow()
    {
        Title = "GALRELIX • NUMARATÖR AYARLARI"; Width = 650; Height = 520; WindowStartupLocation = WindowStartupLocation.CenterOwner; ResizeMode = ResizeMode.NoResize; Background = new SolidColorBrush(Color.FromRgb(246,247,249));
        // The handler is attached before LoadSettings runs, so setting the stored type there
        // already triggers RefreshTargets once.
        type.Items.Add("VGA"); type.Items.Add("HDMI"); type.Items.Add("USB EKRAN"); type.Items.Add("COM"); baud.ItemsSource = new[] { 9600, 19200, 38400, 57600, 115200 }; baud.SelectedIndex = 0; type.SelectionChanged += (_, _) => RefreshTargets();
        var p = new StackPanel { Margin = new Thickness(26) }; p.Children.Add(new TextBlock { Text = "NUMARATÖR AYARLARI", FontSize = 28, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Color.FromRgb(23, 32, 51)) });
        p.Children.Add(new TextBlock { Text = "VGA / HDMI / USB ile Windows’un gördüğü harici ekranı seçin. Ana kasa ekranı ve dokunmatik kullanım değişmez.", Margin = new Thickness(0, 5, 0, 20), Foreground = Brushes.SlateGray, TextWrapping = TextWrapping.Wrap });
        p.Children.Add(enabled); p.Children.Add(Label("BAĞLANTI TİPİ")); p.Children.Add(type); p.Children.Add(Label("BAĞLANTI / EKRAN")); p.Children.Add(target); p.Children.Add(Label("COM HIZI")); p.Children.Add(baud); p.Children.Add(status);
        var buttons = new WrapPanel { Margin = new Thickness(0, 22, 0, 0) }; buttons.Children.Add(Btn("BAĞLANTIYI TEST ET", "#2563EB", Test_Click)); buttons.Children.Add(Btn("KAYDET / UYGULA", "#16A34A", Save_Click)); buttons.Children.Add(Btn("NUMARATÖRÜ GÖSTER", "#7C3AED", Preview_Click)); buttons.Children.Add(Btn("KAPAT", "#475569", (_,_) => Close())); p.Children.Add(buttons); Content = p; LoadSettings();
    }
    static TextBlock Label(string t) => new() { Text = t, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 16, 0, 6) };
    static Button Btn(string text, string bg, RoutedEventHandler handler)
    {
        // The colour argument is a hex string such as "#2563EB", parsed by BrushConverter.
        var b = new Button { Content = text, Height = 42, Padding = new Thickness(16, 0, 16, 0), Margin = new Thickness(0, 0, 8, 8), Background = (Brush)new BrushConverter().ConvertFromString(bg)!, Foreground = Brushes.White, BorderThickness = new Thickness(0), FontWeight = FontWeights.Bold };
        b.Click += handler; return b;
    }

    void LoadSettings()
    {
        // A stored type that matches none of the four items leaves the index at -1, so the window
        // falls back to the first item, VGA.
        var s = CounterSettingsService.Load(); enabled.IsChecked = s.Enabled; type.SelectedItem = s.ConnectionType; if (type.SelectedIndex < 0) type.SelectedIndex = 0; RefreshTargets();
        if (s.ConnectionType == "COM") target.SelectedItem = s.ComPort;
        else if (s.DisplayIndex >= 0 && s.DisplayIndex < target.Items.Count) target.SelectedIndex = s.DisplayIndex;
        // A stored baud rate outside the list falls back to 9600.
        baud.SelectedItem = s.BaudRate; if (baud.SelectedIndex < 0) baud.SelectedItem = 9600;
        if (s.ConnectionType == "COM") { status.Text = target.Items.Count > 0 ? "COM bağlantısı hazır • test için BAĞLANTIYI TEST ET" : "BAĞLI DEĞİL • COM port bulunamadı"; status.Foreground = target.Items.Count > 0 ? Brushes.SeaGreen : Brushes.Firebrick; }
        else if (DisplayMonitorService.GetMonitors().Count >= 2) { status.Text = "Harici ekran hazır"; status.Foreground = Brushes.SeaGreen; }
    }
    void RefreshTargets()
    {
        // Kept before Clear because clearing resets the selection. It may be an index from the
        // previous list kind, so a position carries over when switching between COM and display
        // types.
        int oldSelected = target.SelectedIndex;
        target.Items.Clear();
        var kind = type.SelectedItem?.ToString();
        if (kind == "COM")
        {
            foreach (var port in SerialPort.GetPortNames().OrderBy(x => x)) target.Items.Add(port);
        }
        else
        {
            // With nothing selected, a generic label is used in the item text.
            kind ??= "EKRAN";
            var screens = DisplayMonitorService.GetMonitors();

            if (screens.Count < 2)
            {
                // Direkt kablo takıldı, ama Windows Masaüstü Genişlet henüz uygulanmamış olabilir.
                // Kullanıcıya "REDDEDİLDİ" demek yerine otomatik yansıt/genişlet dener ve ekranı yeniden sorgular.
                if (kind == "VGA" || kind == "HDMI" || kind == "USB EKRAN")
                {
                    status.Text = "2. ekran aranıyor...";
                    status.Foreground = Brushes.DarkOrange;
                    // Discovery refills the list later; the items added below reflect only the
                    // monitors visible right now.
                    BeginExternalDisplayDiscovery(kind);
                }
            }

            for (int i = 0; i < screens.Count; i++)
                target.Items.Add($"EKRAN {i + 1} • {kind} • {screens[i].DeviceName}{(screens[i].Primary ? " • ANA EKRAN" : " • HARİCİ EKRAN")}");
            // Example: two screens with the primary at index 0 and a previous selection of 0.
            // FindIndex returns 1, so the external screen gets selected.
            if (screens.Count > 1)
            {
                // Primary ekranı numaratör olarak seçmeyi engelle.
                if (oldSelected < 0 || oldSelected >= screens.Count || screens[oldSelected].Primary)
                {
                    int idx = screens.ToList().FindIndex(x => !x.Primary);
                    // If every screen is primary, the old index is kept and clamped below.
                    oldSelected = idx >= 0 ? idx : oldSelected;
                }
            }
        }
        if (target.Items.Count > 0)
            target.SelectedIndex = Math.Clamp(oldSelected < 0 ? 0 : oldSelected, 0, target.Items.Count - 1);
        // The baud rate matters only for serial output, so the picker is disabled for display
        // types.
        baud.IsEnabled = (type.SelectedItem?.ToString() ?? "") == "COM";
    }
    void BeginExternalDisplayDiscovery(string connectionLabel)
    {
        if (displayDiscoveryRunning) return;
        displayDiscoveryRunning = true;
        // Runs off the UI thread so the window stays responsive. The results are handed back
        // through Dispatcher.BeginInvoke because the controls belong to the UI thread.
        _ = System.Threading.Tasks.Task.Run(() =>
        {
            DisplayMonitorService.TryEnableExtendMode(out var discoveryMessageText);
            var latestScreens = DisplayMonitorService.GetMonitors();
            Dispatcher.BeginInvoke(new Action(() =>
            {
                displayDiscoveryRunning = false;
                var kindNow = type.SelectedItem?.ToString() ?? "";
                // If the user switched to COM while the task ran, the port list is left untouched.
                if (kindNow == "COM")
                    return;

                var keepIndex = target.SelectedIndex;
                target.Items.Clear();
                for (int i = 0; i < latestScreens.Count; i++)
                    target.Items.Add($"EKRAN {i + 1} • {kindNow} • {latestScreens[i].DeviceName}{(latestScreens[i].Primary ? " • ANA EKRAN" : " • HARİCİ EKRAN")}");

                if (latestScreens.Count > 1)
                {
                    int secondIndex = latestScreens.ToList().FindIndex(x => !x.Primary);
                    // The first non-primary screen wins. The kept index is only a fallback.
                    target.SelectedIndex = secondIndex >= 0 ? secondIndex : Math.Clamp(keepIndex, 0, latestScreens.Count - 1);
                    status.Text = $"BAĞLI • {kindNow} • harici ekran algılandı";
                    status.Foreground = Brushes.SeaGreen;
                    return;
                }
                if (target.Items.Count > 0)
                    target.SelectedIndex = 0;
                // The text comes from TryEnableExtendMode and explains why no second screen
                // appeared.
                status.Text = "BAĞLI DEĞİL • " + discoveryMessageText;
                status.Foreground = Brushes.Firebrick;
            }));
        });
    }
    /// <summary>
    /// Fallbacks: HDMI if no type is chosen, display 0, 9600 baud. ComPort is filled only for COM,
    /// while DisplayIndex is always written and holds the port's list position when COM is chosen.
    /// </summary>
    CounterSettings ReadUi() => new() { Enabled = enabled.IsChecked == true, ConnectionType = type.SelectedItem?.ToString() ?? "HDMI", DisplayIndex = target.SelectedIndex < 0 ? 0 : target.SelectedIndex, ComPort = type.SelectedItem?.ToString() == "COM" ? (target.SelectedItem?.ToString() ?? "") : "", BaudRate = baud.SelectedItem is int b ? b : 9600 };
    void ShowStatus(CounterSettings cfg) { var ok = CounterOutputService.Test(cfg, out var msg); status.Text = msg; status.Foreground = ok ? Brushes.SeaGreen : Brushes.Firebrick; }
    void Test_Click(object s, RoutedEventArgs e) => ShowStatus(ReadUi());
    /// <summary>
    /// Saving comes before Apply so the output service sees the new settings.
    /// </summary>
    void Save_Click(object s, RoutedEventArgs e) { var cfg = ReadUi(); CounterSettingsService.Save(cfg); CounterOutputService.Apply(Owner); ShowStatus(cfg); }
    /// <summary>
    /// Forces Enabled on and saves it even if the checkbox is unticked; the checkbox itself is not
    /// updated.
    /// </summary>
    void Preview_Click(object s, RoutedEventArgs e) { var cfg = ReadUi(); cfg.Enabled = true; CounterSettingsService.Save(cfg); CounterOutputService.Apply(Owner); ShowStatus(cfg); }
}
