/*
 * Two WPF views for orders from online delivery platforms. OnlineIntegrationView asks
 * OnlineIntegrationService for a test order, shows its details, and on approval transfers it to a
 * restaurant bill; the order waiting for approval is kept in one field between Create and
 * Approve_Click. OnlineSalesDashboardView reloads from the database every three seconds while it
 * is visible. Each reload rebuilds the per-platform order cards, the open QR-menu bills and the
 * out-for-delivery list, and shows the Yemeksepeti bridge connection state. Card buttons move an
 * order forward by its status, but Yemeksepeti orders open the bridge window instead of calling
 * the service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CYVATIX.Services;

namespace CYVATIX.Views
{
    public partial class OnlineIntegrationView : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// The order currently on screen. It is replaced on each Create and set to null after a
        /// successful transfer; null means there is nothing to approve.
        /// </summary>
        private OnlineIntegrationService.TestOrder current;

        public OnlineIntegrationView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Opens a non-modal bridge window owned by the hosting window. Each click creates another
        /// window.
        /// </summary>
        private void YemeksepetiBridge_Click(object sender, RoutedEventArgs e)
        {
            new CYVATIX.Views.YemeksepetiBridgeWindow
            {
                Owner = Window.GetWindow(this)
            }.Show();
        }

        private void TrendyolConnect_Click(object sender, RoutedEventArgs e) => Open("Trendyol");
        /// <summary>
        /// The Yemeksepeti connect button goes to the bridge window, not to Open like the other two
        /// platforms.
        /// </summary>
        private void YemeksepetiConnect_Click(object sender, RoutedEventArgs e) => YemeksepetiBridge_Click(sender, e);
        private void GetirConnect_Click(object sender, RoutedEventArgs e) => Open("Getir");

        /// <summary>
        /// A failure to open the platform is shown in a message box that names the platform, so the
        /// exception does not escape the click handler.
        /// </summary>
        private void Open(string platform)
        {
            try { OnlineIntegrationService.OpenPlatform(platform); }
            catch (Exception ex) { MessageBox.Show(platform + " paneli açılamadı: " + ex.Message, "ONLINE ENTEGRASYON"); }
        }

        private void TrendyolTest_Click(object sender, RoutedEventArgs e) => Create("Trendyol");
        private void YemeksepetiTest_Click(object sender, RoutedEventArgs e) => Create("Yemeksepeti");
        private void GetirTest_Click(object sender, RoutedEventArgs e) => Create("Getir");

        /// <summary>
        /// Any earlier order that was not approved is dropped from the view. Exceptions from
        /// CreateTestOrder are not caught here.
        /// </summary>
        private void Create(string platform)
        {
            current = OnlineIntegrationService.CreateTestOrder(platform);
            ItemsGrid.ItemsSource = current.Items;
            OrderStatusText.Text = current.Platform + " • #" + current.OrderNo;
            // The total is formatted with N2 in the current culture, so 125.5 shows as "125.50" or
            // "125,50".
            OrderInfoText.Text = $"Müşteri: {current.Customer}\nTelefon: {current.Phone}\nAdres: {current.Address}\nNot: {current.Note}\nToplam: {current.Total:N2} TL";
            ApproveButton.IsEnabled = true;
        }

        private void Approve_Click(object sender, RoutedEventArgs e)
        {
            // Approve_Click does nothing until Create has run, and again after a successful
            // transfer.
            if (current == null) return;
            try
            {
                // The returned bill id is shown in both the message box and the status line.
                int id = OnlineIntegrationService.TransferToRestaurant(current);
                MessageBox.Show($"Sipariş onaylandı ve GALRELIX adisyonuna aktarıldı.\nAdisyon #{id}", "ONLINE SİPARİŞ", MessageBoxButton.OK, MessageBoxImage.Information);
                OrderStatusText.Text = $"ONAYLANDI • Adisyon #{id}";
                // Disabling the button and clearing current stop the same order from being
                // transferred twice. On failure both are left as they were, so the user can retry.
                ApproveButton.IsEnabled = false;
                current = null;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Sipariş aktarılamadı: " + ex.Message);
            }
        }
    }
    public partial class OnlineSalesDashboardView : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Polling interval for LoadOnline.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        public OnlineSalesDashboardView()
        {
            InitializeComponent();
            // Errors starting the monitor are swallowed so the dashboard still loads its orders.
            try { CYVATIX.Services.YemeksepetiBackgroundMonitor.Instance.Start(); } catch { }
            LoadOnline();
            // Ticks while the control is hidden skip the database reload.
            timer.Tick += (_, _) => { if (IsVisible) LoadOnline(); };
            timer.Start();
            // The timer is stopped when the control leaves the visual tree and started again if it
            // is loaded later.
            Loaded += (_, _) => timer.Start();
            Unloaded += (_, _) => timer.Stop();
        }
        private void LoadOnline()
        {
            var monitor = CYVATIX.Services.YemeksepetiBackgroundMonitor.Instance;
            var bridge = CYVATIX.Services.YemeksepetiPanelBridge.Instance;

            // Connected shows green. Started but not connected shows red. Not yet started shows
            // orange as "connecting".
            if (bridge.Connected)
            {
                YemeksepetiConnectionText.Text = "● BAĞLI";
                YemeksepetiConnectionText.Foreground = System.Windows.Media.Brushes.Green;
            }
            else if (bridge.Started)
            {
                YemeksepetiConnectionText.Text = "● BAĞLI DEĞİL";
                YemeksepetiConnectionText.Foreground = System.Windows.Media.Brushes.Red;
            }
            else
            {
                YemeksepetiConnectionText.Text = "● BAĞLANIYOR";
                YemeksepetiConnectionText.Foreground = System.Windows.Media.Brushes.DarkOrange;
            }
            YemeksepetiConnectionText.ToolTip = monitor.Status;

            // A new context per reload, disposed when LoadOnline returns.
            using var db = new CYVATIX.Data.AppDbContext();
            // All online orders are read once, oldest first, and then filtered in memory for the
            // three platform panels and the tracking list.
            var all = db.OnlineOrders.OrderBy(x => x.CreatedAt).ToList();
            // Delivered orders leave the platform panels. Orders whose platform is not one of the
            // three names appear in none of these panels.
            Fill(TrendyolPanel, all.Where(x => x.Platform == "Trendyol" && x.Status != "Teslim Edildi"));
            Fill(GetirPanel, all.Where(x => x.Platform == "Getir" && x.Status != "Teslim Edildi"));
            Fill(YemeksepetiPanel, all.Where(x => x.Platform == "Yemeksepeti" && x.Status != "Teslim Edildi"));

            // Open bills from either QR channel name, newest first, limited to 20.
            var qrOrders = db.RestaurantOrders
                .Where(x => x.IsOpen && (x.OrderChannel == "QR Menü" || x.OrderChannel == "Online QR Menü"))
                .OrderByDescending(x => x.OpenedAt)
                .Take(20)
                .ToList();
            QrMenuPanel.Children.Clear();
            foreach (var q in qrOrders) QrMenuPanel.Children.Add(QrCard(q));
            // A gray placeholder line is shown when there are no QR bills.
            if (qrOrders.Count == 0)
                QrMenuPanel.Children.Add(new TextBlock { Text = "Henüz QR siparişi yok.", Foreground = System.Windows.Media.Brushes.Gray, Margin = new Thickness(2,7,0,0) });
            QrStatusText.Text = $"{qrOrders.Count} aktif QR siparişi";

            // Orders with status "Yola Çıktı" stay in their platform panel and are listed here a
            // second time on dark cards.
            var tracking = all.Where(x => x.Status == "Yola Çıktı").OrderBy(x => x.CreatedAt).ToList();
            TrackingPanel.Children.Clear();
            foreach (var o in tracking) TrackingPanel.Children.Add(Card(o, true));
            TrackingCountText.Text = $"{tracking.Count} aktif";
        }
        /// <summary>
        /// Fill clears the panel and adds one light card per order, oldest first.
        /// </summary>
        private void Fill(StackPanel p, IEnumerable<CYVATIX.Models.OnlineOrder> rows)
        {
            p.Children.Clear();
            foreach (var o in rows.OrderBy(x => x.CreatedAt)) p.Children.Add(Card(o, false));
        }
        /// <summary>
        /// Builds a four-column row: badge sized to content, summary text filling the rest, time in
        /// 115 px, action button in 135 px. dark switches the background and text colors for the
        /// tracking list.
        /// </summary>
        private System.Windows.Controls.Border Card(CYVATIX.Models.OnlineOrder o, bool dark)
        {
            var g = new System.Windows.Controls.Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(115) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(135) });
            // Badge color: orange for Trendyol, purple for Getir, and the red-pink color for every
            // other platform.
            var brush = new System.Windows.Media.SolidColorBrush(o.Platform == "Trendyol" ? System.Windows.Media.Color.FromRgb(242, 122, 26) : o.Platform == "Getir" ? System.Windows.Media.Color.FromRgb(108, 46, 166) : System.Windows.Media.Color.FromRgb(234, 0, 75));
            var badge = new System.Windows.Controls.Border { Background = brush, CornerRadius = new CornerRadius(5), Padding = new Thickness(7, 4, 7, 4), Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
            badge.Child = new System.Windows.Controls.TextBlock { Text = o.Platform, Foreground = System.Windows.Media.Brushes.White, FontWeight = FontWeights.Bold, FontSize = 11 };
            Grid.SetColumn(badge, 0); g.Children.Add(badge);
            var t = new System.Windows.Controls.TextBlock { Text = $"#{o.ExternalOrderNo}  •  {o.CustomerName}  •  {o.TotalAmount:N2} ₺  •  {o.Status}", Foreground = dark ? System.Windows.Media.Brushes.White : System.Windows.Media.Brushes.Black, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            Grid.SetColumn(t, 1); g.Children.Add(t);
            var time = new System.Windows.Controls.TextBlock { Text = o.CreatedAt.ToString("HH:mm"), Foreground = dark ? System.Windows.Media.Brushes.LightGray : System.Windows.Media.Brushes.DimGray, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
            Grid.SetColumn(time, 2); g.Children.Add(time);
            // The order id travels in Tag and is read back by the click handlers. For a status
            // other than the three below, the button has no text and no handler.
            var b = new System.Windows.Controls.Button { Tag = o.Id, Height = 32, Margin = new Thickness(6,0,0,0), FontWeight = FontWeights.Bold };
            // Yemeksepeti labels mention the panel because the handlers send those orders to the
            // bridge window.
            if (o.Status == "Yeni") { b.Content = (o.Platform == "Yemeksepeti" ? "PANELDEN ONAYLA" : "ONAYLA / MUTFAK"); b.Click += Approve_Click; }
            else if (o.Status == "Onaylandı") { b.Content = (o.Platform == "Yemeksepeti" ? "PANELDEN YOLA ÇIKAR" : "YOLA ÇIKAR"); b.Click += OutForDelivery_Click; }
            else if (o.Status == "Yola Çıktı") { b.Content = "TESLİM EDİLDİ"; b.Click += Delivered_Click; }
            Grid.SetColumn(b, 3); g.Children.Add(b);
            return new System.Windows.Controls.Border { Child = g, Background = dark ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(51, 58, 69)) : System.Windows.Media.Brushes.White, BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(225,229,235)), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(9), Margin = new Thickness(0,0,0,6) };
        }

        /// <summary>
        /// Each QR card opens its own context to look up the table name, which means up to 20 extra
        /// queries per reload. If no table row is found, the name falls back to "Masa" plus the id.
        /// </summary>
        private System.Windows.Controls.Border QrCard(CYVATIX.Models.RestaurantOrder o)
        {
            using var db = new CYVATIX.Data.AppDbContext();
            var table = db.RestaurantTables.Where(x => x.Id == o.RestaurantTableId).Select(x => x.Name).FirstOrDefault() ?? $"Masa {o.RestaurantTableId}";
            var panel = new StackPanel();
            panel.Children.Add(new TextBlock { Text = $"{table} • Adisyon #{o.Id}", FontWeight = FontWeights.Bold, Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(23, 32, 51)) });
            panel.Children.Add(new TextBlock { Text = $"{o.TotalAmount:N2} ₺ • {o.OpenedAt:HH:mm}", Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(100, 116, 139)), Margin=new Thickness(0,4,0,0) });
            // An empty or whitespace note is replaced by a default kitchen message.
            panel.Children.Add(new TextBlock { Text = string.IsNullOrWhiteSpace(o.Note)?"QR Menü siparişi mutfağa iletildi.":o.Note, Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(154,52,18)), FontSize=11, Margin=new Thickness(0,4,0,0), TextWrapping=TextWrapping.Wrap });
            return new System.Windows.Controls.Border{ Child=panel, Background=new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255,247,237)), BorderBrush=new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(253,186,116)), BorderThickness=new Thickness(1), CornerRadius=new CornerRadius(10), Padding=new Thickness(10), Margin=new Thickness(0,0,0,6)};
        }
        /// <summary>
        /// Returns true and opens the bridge window only when the order exists and its platform is
        /// Yemeksepeti. If the id is not found, o is null, the comparison returns false, and the
        /// caller goes on to the service call.
        /// </summary>
        private bool OpenPanelForYemeksepeti(int id)
        {
            using var db = new CYVATIX.Data.AppDbContext();
            var o = db.OnlineOrders.Find(id);
            if (o?.Platform != "Yemeksepeti") return false;
            new CYVATIX.Views.YemeksepetiBridgeWindow { Owner = Window.GetWindow(this) }.Show();
            return true;
        }
        /// <summary>
        /// Each handler ignores a sender that is not a Button with an int Tag. It diverts
        /// Yemeksepeti orders, otherwise calls the service, then reloads so the card shows its new
        /// status.
        /// </summary>
        private void Approve_Click(object s, RoutedEventArgs e) { if (!(s is Button b && b.Tag is int id)) return; if (OpenPanelForYemeksepeti(id)) return; CYVATIX.Services.OnlineIntegrationService.Approve(id); LoadOnline(); }
        private void OutForDelivery_Click(object s, RoutedEventArgs e) { if (!(s is Button b && b.Tag is int id)) return; if (OpenPanelForYemeksepeti(id)) return; CYVATIX.Services.OnlineIntegrationService.MarkOutForDelivery(id); LoadOnline(); }
        /// <summary>
        /// For Yemeksepeti, Deliver is never called. The bridge window opens and a message explains
        /// that automatic delivery closing is off.
        /// </summary>
        private void Delivered_Click(object s, RoutedEventArgs e) { if (!(s is Button b && b.Tag is int id)) return; if (OpenPanelForYemeksepeti(id)) { MessageBox.Show("Yemeksepeti siparişinde teslimat ve gelir kaydı ancak panel/ödeme doğrulaması sonrası yapılmalı. Bu pilotta otomatik teslim kapanışı kapalıdır.","YEMEKSEPETİ"); return; } CYVATIX.Services.OnlineIntegrationService.Deliver(id); LoadOnline(); }
        /// <summary>
        /// The returned test order is not used here. The reload shows whatever the database holds
        /// afterwards.
        /// </summary>
        private void TrendyolTest_Click(object s, RoutedEventArgs e) { CYVATIX.Services.OnlineIntegrationService.CreateTestOrder("Trendyol"); LoadOnline(); }
        private void GetirTest_Click(object s, RoutedEventArgs e) { CYVATIX.Services.OnlineIntegrationService.CreateTestOrder("Getir"); LoadOnline(); }
        private void YemeksepetiTest_Click(object s, RoutedEventArgs e) { CYVATIX.Services.OnlineIntegrationService.CreateTestOrder("Yemeksepeti"); LoadOnline(); }
    }
}
