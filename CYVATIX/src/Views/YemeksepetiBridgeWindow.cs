/*
 * Builds a code-only WPF window that links Yemeksepeti panel orders to local GALRELIX records
 * through two shared singletons. The background monitor supplies the status text and the order
 * list, and raises Changed. The panel bridge opens the browser, scans, reports compatibility and
 * performs remote actions. Import, remote actions and reconciliation all act on the grid's
 * selected order and change local status only after the panel side confirms it. Each of them then
 * polls the monitor again and redraws. Errors are shown as warning message boxes instead of
 * propagating.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CYVATIX.Models;
using CYVATIX.Services;

namespace CYVATIX.Views;

public sealed class YemeksepetiBridgeWindow : Window
{
    private readonly YemeksepetiBackgroundMonitor _monitor;
    private readonly YemeksepetiPanelBridge _panel;
    private readonly TextBlock _status;
    private readonly DataGrid _grid;
    private readonly TextBlock _detail;
    public YemeksepetiBridgeWindow()
    {
        // Both fields are process-wide instances, so anything this window starts, such as
        // monitoring, outlives the window.
        _monitor = YemeksepetiBackgroundMonitor.Instance; _panel = YemeksepetiPanelBridge.Instance;
        _status = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DarkSlateGray };
        _grid = new DataGrid { IsReadOnly = true, AutoGenerateColumns = false, SelectionMode = DataGridSelectionMode.Single, RowHeaderWidth = 0, MinHeight = 240 };
        _detail = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DimGray };
        Title = "GALRELIX | Yemeksepeti Panel Bağlantısı (Pilot)"; Width = 1000; Height = 665; MinWidth = 850; MinHeight = 550; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(246, 248, 251));
        var root = new DockPanel { Margin = new Thickness(20) }; Content = root;
        var head = new StackPanel(); DockPanel.SetDock(head, Dock.Top); root.Children.Add(head);
        head.Children.Add(new TextBlock { Text = "YEMEKSEPETİ — SİPARİŞ BAĞLANTISI", FontSize = 23, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Color.FromRgb(38, 47, 61)) });
        head.Children.Add(new TextBlock { Text = "Chrome'da açık Yemeksepeti paneli ve GALRELIX Chrome eklentisi kullanılır. Edge açılmaz. Panel tasarımı değişirse aktarım durabilir.", Foreground = Brushes.DimGray, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 12) });
        var buttons = new WrapPanel { Margin = new Thickness(0, 0, 0, 12) }; head.Children.Add(buttons);
        // The monitor is started before the browser opens and polled once right away, so the grid
        // fills as soon as the panel is reachable.
        buttons.Children.Add(MakeButton("YEMEKSEPETİ PANELİNİ AÇ", async (_, _) => { try { _monitor.Start(); _panel.OpenBrowser(); await _monitor.PollOnceAsync(); Refresh(); } catch (Exception ex) { Fail(ex.Message); } }, "#EA004B"));
        buttons.Children.Add(MakeButton("ŞİMDİ KONTROL ET", async (_, _) => { try { await _monitor.PollOnceAsync(); Refresh(); } catch (Exception ex) { Fail(ex.Message); } }, "#2563EB"));
        buttons.Children.Add(MakeButton("OTOMATİK İZLEMEYİ DURDUR", (_, _) => { _monitor.Stop(); Refresh(); }, "#475569"));
        buttons.Children.Add(MakeButton("PANEL UYUM RAPORU", async (_, _) => { try { MessageBox.Show(await _panel.GetCompatibilityReportAsync(), "YEMEKSEPETİ PANEL KONTROLÜ"); } catch (Exception ex) { Fail(ex.Message); } }, "#64748B"));
        head.Children.Add(_status);
        head.Children.Add(new TextBlock { Text = "Önemli: Yalnız ekranda doğrulanan ürün/tutarlar aktarılır. Sipariş Geçmişi, eksik ayrıntılar veya platformdaki belirsiz işlemler otomatik kaydedilmez.", TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DarkOrange, Margin = new Thickness(0, 6, 0, 10) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Sipariş no", Binding = new System.Windows.Data.Binding(nameof(YemeksepetiPanelOrder.OrderNo)), Width = new DataGridLength(2, DataGridLengthUnitType.Star) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Panel durumu", Binding = new System.Windows.Data.Binding(nameof(YemeksepetiPanelOrder.Status)), Width = new DataGridLength(1.2, DataGridLengthUnitType.Star) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Tutar", Binding = new System.Windows.Data.Binding(nameof(YemeksepetiPanelOrder.TotalText)), Width = new DataGridLength(1.2, DataGridLengthUnitType.Star) });
        // This is a path string rather than nameof because it reaches into the Items collection's
        // Count.
        _grid.Columns.Add(new DataGridTextColumn { Header = "Ürün sayısı", Binding = new System.Windows.Data.Binding("Items.Count"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        // Shown as a checkbox but never editable, because the whole grid is read-only.
        _grid.Columns.Add(new DataGridCheckBoxColumn { Header = "Aktarılabilir", Binding = new System.Windows.Data.Binding("DetailsComplete"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        _grid.SelectionChanged += (_, _) => ShowDetail();
        root.Children.Add(_grid);
        // DockPanel fills its remaining space with the last child. Inserting the bottom panel
        // before the grid keeps the grid last, so it takes the middle and the bottom panel docks
        // below it.
        var bottom = new StackPanel { Margin = new Thickness(0, 12, 0, 0) }; DockPanel.SetDock(bottom, Dock.Bottom); root.Children.Insert(root.Children.IndexOf(_grid), bottom);
        bottom.Children.Add(_detail);
        var actions = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) }; bottom.Children.Add(actions);
        actions.Children.Add(MakeButton("SEÇİLİ SİPARİŞİ AKTAR", (_, _) => ImportSelected(), "#0E7490"));
        actions.Children.Add(MakeButton("ONAYLA", async (_, _) => await RemoteAction("approve"), "#16A34A"));
        actions.Children.Add(MakeButton("İPTAL ET", async (_, _) => await RemoteAction("cancel"), "#B91C1C"));
        actions.Children.Add(MakeButton("YOLA ÇIKAR", async (_, _) => await RemoteAction("road"), "#F97316"));
        actions.Children.Add(MakeButton("PANEL DURUMUNU EŞİTLE", async (_, _) => await ReconcileSelected(), "#64748B"));
        // The subscription is removed on Closed so the long-lived monitor stops calling Refresh on
        // a closed window and does not keep it reachable.
        _monitor.Changed += MonitorChanged; Closed += (_, _) => _monitor.Changed -= MonitorChanged;
        Refresh();
    }
    /// <summary>
    /// The hex colour is parsed by BrushConverter, and each call passes a literal colour such as
    /// "#2563EB".
    /// </summary>
    private static Button MakeButton(string caption, RoutedEventHandler click, string hex)
    {
        var button = new Button { Content = caption, Background = (Brush)new BrushConverter().ConvertFromString(hex)!, Foreground = Brushes.White, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 8, 6), Padding = new Thickness(12, 9, 12, 9), BorderThickness = new Thickness(0), MinHeight = 34 };
        button.Click += click;
        return button;
    }
    private void MonitorChanged()
    {
        // Changed may arrive on any thread, so Refresh is queued on this window's dispatcher.
        // Nothing is queued once that dispatcher has begun shutting down.
        if (Dispatcher.HasShutdownStarted) return;
        Dispatcher.BeginInvoke(new Action(Refresh));
    }
    private void Refresh()
    {
        _status.Text = "Bağlantı: " + _monitor.Status;
        // The order number is captured before ItemsSource is replaced, because the new source
        // drops the current selection.
        var selectedNo = (_grid.SelectedItem as YemeksepetiPanelOrder)?.OrderNo;
        // Binding a ToArray snapshot keeps the grid's rows fixed until the next Refresh, even if
        // the monitor's list changes meanwhile.
        _grid.ItemsSource = _monitor.LastOrders.ToArray();
        // The previous row is re-selected by order number. For example, if order 123 was selected
        // and is still listed, it stays selected; if it has gone, nothing is selected.
        if (!string.IsNullOrEmpty(selectedNo)) _grid.SelectedItem = _monitor.LastOrders.FirstOrDefault(x => x.OrderNo == selectedNo);
        ShowDetail();
    }
    private void ShowDetail()
    {
        if (_grid.SelectedItem is not YemeksepetiPanelOrder p)
        {
            _detail.Text = "Sipariş seçin. İşlemler yalnızca panel tarafından doğrulanırsa GALRELIX'a işlenir.";
            return;
        }
        _detail.Text = $"#{p.OrderNo} • {p.Status} • {p.TotalText} • {p.Items.Count} ürün\n" + (p.DetailsComplete ? "Ürün ayrıntıları aktarım için hazır." : "Ürün/fiyat ayrıntısı eksik. Yemeksepeti'nde sipariş ayrıntısını açın; eksik veya geçmiş sipariş aktarılmaz.");
    }
    private void ImportSelected()
    {
        if (_grid.SelectedItem is not YemeksepetiPanelOrder p) { Fail("Önce bir sipariş seçin."); return; }
        // ImportVerifiedOrder returns the local id and whether a new record was created. Importing
        // an order twice just reports the existing id.
        try { var (id, created) = YemeksepetiOrderImportService.ImportVerifiedOrder(p); MessageBox.Show(created ? $"Sipariş GALRELIX'a alındı: #{id}" : $"Sipariş zaten kayıtlı: #{id}", "YEMEKSEPETİ"); }
        catch (Exception ex) { Fail(ex.Message); }
    }
    /// <summary>
    /// Runs a remote panel action ("approve", "cancel" or "road") on the selected order. The guards
    /// run in order: a selection exists, it is not a history order, and it has a local record. A
    /// cancel is refused once the local record has a RestaurantOrderId above zero. The user must
    /// also confirm.
    /// </summary>
    private async System.Threading.Tasks.Task RemoteAction(string action)
    {
        if (_grid.SelectedItem is not YemeksepetiPanelOrder selected) { Fail("Önce bir sipariş seçin."); return; }
        if (selected.History) { Fail("Geçmiş siparişler üzerinde işlem yapılmaz."); return; }
        try
        {
            var local = YemeksepetiOrderImportService.FindOrder(selected.OrderNo);
            if (local == null) { Fail("Siparişi önce tam ürün bilgisiyle GALRELIX'a aktarın."); return; }
            if (action == "cancel" && local.RestaurantOrderId > 0) { Fail("Açık adisyon oluşmuş. İptal stok/ödeme kontrolü gerektiriyor; otomatik işlem başlatılmadı."); return; }
            // Any action other than approve or cancel gets the "YOLA ÇIKAR" label.
            var confirm = action == "approve" ? "ONAYLA" : action == "cancel" ? "İPTAL ET" : "YOLA ÇIKAR";
            if (MessageBox.Show($"Yemeksepeti #{selected.OrderNo} siparişinde '{confirm}' işlemini başlatmak istiyor musunuz?", "YEMEKSEPETİ", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            // The local record changes only when the panel reports success. On failure, the
            // bridge's LastStatus is appended to the warning.
            var ok = await _panel.TryPanelActionAsync(selected.OrderNo, action);
            if (!ok) { Fail("Yemeksepeti paneli işlemi doğrulamadı. GALRELIX kaydı değiştirilmedi. " + _panel.LastStatus); return; }
            // Each action maps to one local update: approve to Approve, road to
            // MarkOutForDelivery, cancel to MarkCancelledAfterRemoteConfirmation.
            if (action == "approve") OnlineIntegrationService.Approve(local.Id);
            else if (action == "road") OnlineIntegrationService.MarkOutForDelivery(local.Id);
            else if (action == "cancel") YemeksepetiOrderImportService.MarkCancelledAfterRemoteConfirmation(local.Id);
            MessageBox.Show("Panel durumu doğrulandı; GALRELIX'a işlendi.", "YEMEKSEPETİ");
            // Polling again pulls the panel's new status into the grid.
            await _monitor.PollOnceAsync(); Refresh();
        }
        catch (Exception ex) { Fail("Durum eşitlemesi tamamlanamadı. Paneli ve GALRELIX kaydını ayrı kontrol edin: " + ex.Message); }
    }
    /// <summary>
    /// Reads the order's current status from a fresh panel scan and applies it to the local record,
    /// with no remote action. It refuses when the order is missing from the scan, the scan is a
    /// history view, or the order has no local record.
    /// </summary>
    private async System.Threading.Tasks.Task ReconcileSelected()
    {
        if (_grid.SelectedItem is not YemeksepetiPanelOrder selected)
        {
            Fail("Önce bir sipariş seçin.");
            return;
        }
        try
        {
            var result = await _panel.ScanAsync();
            var p = result.Orders.FirstOrDefault(x => x.OrderNo == selected.OrderNo);
            if (p == null || result.History) { Fail("Aktif panelde sipariş durumu doğrulanamadı."); return; }
            var local = YemeksepetiOrderImportService.FindOrder(p.OrderNo);
            if (local == null) { Fail("Önce siparişin ürünlerini GALRELIX'a aktarın."); return; }
            var situation = p.Status.ToLower(System.Globalization.CultureInfo.GetCultureInfo("tr-TR"));
            // Cancel is tested first, then road, then approve. Any status matching none of the
            // phrases yields an empty action and nothing is changed.
            var action = situation.Contains("iptal edildi") ? "cancel" : situation.Contains("yola çıktı") || situation.Contains("kurye yolda") ? "road" : situation.Contains("onaylandı") || situation.Contains("hazırlanıyor") ? "approve" : "";
            if (action.Length == 0) { Fail("Panelin bildirdiği durum kesin değil; hiçbir kayıt değiştirilmedi."); return; }
            if (MessageBox.Show($"Panelde #{p.OrderNo} durumu '{p.Status}'. GALRELIX ile eşitlensin mi?", "YEMEKSEPETİ", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            // Approve is applied only while the local status is "Yeni". The road case first
            // approves a "Yeni" record and then marks it out for delivery. An approve on a record
            // already past "Yeni" changes nothing, yet still reports success.
            if (action == "cancel") YemeksepetiOrderImportService.MarkCancelledAfterRemoteConfirmation(local.Id);
            else if (action == "approve" && local.Status == "Yeni") OnlineIntegrationService.Approve(local.Id);
            else if (action == "road") { if (local.Status == "Yeni") OnlineIntegrationService.Approve(local.Id); OnlineIntegrationService.MarkOutForDelivery(local.Id); }
            MessageBox.Show("Panel durumu GALRELIX ile eşitlendi.", "YEMEKSEPETİ");
            await _monitor.PollOnceAsync(); Refresh();
        }
        catch (Exception ex) { Fail(ex.Message); }
    }
    /// <summary>
    /// Every validation message and caught exception message goes through this warning box.
    /// </summary>
    private static void Fail(string text) => MessageBox.Show(text, "YEMEKSEPETİ", MessageBoxButton.OK, MessageBoxImage.Warning);
}
