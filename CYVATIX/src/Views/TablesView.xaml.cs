/*
 * Shows the restaurant tables of the selected section as a grid of colored card buttons under a
 * row of section tabs, and also builds panels of incoming and in-delivery online orders.
 * LoadTables opens a database context, sometimes clears empty open orders, refreshes the section
 * tabs, then queries open orders, their items and payments. It turns everything it would display
 * into a text signature and rebuilds the cards only when that signature changes; a three-second
 * timer repeats this while the view is visible. Clicking a card passes its table id to the
 * openTable callback. Each online-order action calls OnlineIntegrationService and then redraws
 * through LoadOnline, except that Yemeksepeti orders open a bridge window instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using CYVATIX.Data;
using CYVATIX.Models;
using CYVATIX.Services;

namespace CYVATIX.Views;

public partial class TablesView : UserControl
{
    /// <summary>
    /// Gets the table id read from a clicked card's Tag; this view never opens orders itself.
    /// </summary>
    private readonly Action<int> openTable;
    /// <summary>
    /// Optional tab callbacks; when one is null, clicking its tab does nothing.
    /// </summary>
    private readonly Action? openPackageService;
    private readonly Action? openQuickSale;
    private readonly Action? openOnlineSale;
    /// <summary>
    /// Repeats LoadTables every three seconds; Loaded starts it and Unloaded stops it.
    /// </summary>
    private readonly DispatcherTimer refreshTimer;
    /// <summary>
    /// Section whose tables are shown; 0 is the SALON tab that LoadSections adds when the salon is
    /// visible, and tables with a null SectionId also match 0 through GetValueOrDefault.
    /// </summary>
    private int selectedSectionId;
    /// <summary>
    /// Mouse-down point on a section tab, compared on mouse move with the system drag distances.
    /// </summary>
    private Point sectionDragStart;
    /// <summary>
    /// Key of the tab row last drawn; setting it to "" forces the next LoadSections to rebuild the
    /// tabs.
    /// </summary>
    private string sectionSignature = "";
    /// <summary>
    /// Key of the card grid last drawn; it includes selectedSectionId, so switching sections always
    /// changes it.
    /// </summary>
    private string tableVisualSignature = "";
    /// <summary>
    /// MinValue makes the first LoadTables run the empty-order cleanup at once.
    /// </summary>
    private DateTime lastEmptyOrderCleanupUtc = DateTime.MinValue;
    /// <summary>
    /// Cards are built once in the constructor, so they exist before the timer's first tick; both
    /// SizeChanged hooks re-fit the grid when the panel or its host is resized.
    /// </summary>
    public TablesView(Action<int> openTable, Action? openPackageService = null, Action? openQuickSale = null, Action? openOnlineSale = null)
    {
        InitializeComponent();
        this.openTable = openTable;
        this.openPackageService = openPackageService;
        this.openQuickSale = openQuickSale;
        this.openOnlineSale = openOnlineSale;
        TablesPanel.SizeChanged += (_, _) => FitTableGrid();
        TableGridHost.SizeChanged += (_, _) => FitTableGrid();
        LoadTables();
        refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        // Ticks while the view is hidden are skipped, so no database work runs for an invisible
        // view.
        refreshTimer.Tick += (_, _) => { if (IsVisible) LoadTables(); };
        Loaded += (_, _) => refreshTimer.Start();
        Unloaded += (_, _) => refreshTimer.Stop();
    }
    /// <summary>
    /// Reloads, but the grid is rebuilt only if the data behind the signature has changed.
    /// </summary>
    private void MasaTab_Click(object sender, RoutedEventArgs e)
    {
        LoadTables();
    }

    private void PaketServisTab_Click(object sender, RoutedEventArgs e)
    {
        openPackageService?.Invoke();
    }

    private void HizliSatisTab_Click(object sender, RoutedEventArgs e)
    {
        openQuickSale?.Invoke();
    }

    private void OnlineSatisTab_Click(object sender, RoutedEventArgs e)
    {
        openOnlineSale?.Invoke();
    }

    /// <summary>
    /// Builds or keeps the card grid for selectedSectionId. The order of steps matters:
    /// LoadSections can change selectedSectionId, and the table filter and the signature both read
    /// it afterward.
    /// </summary>
    private void LoadTables()
    {
        using (var db = new AppDbContext())
        {
            // Runs the cleanup at most once every 30 seconds; with the three-second timer that is
            // about one call in ten.
            if (DateTime.UtcNow - lastEmptyOrderCleanupUtc >= TimeSpan.FromSeconds(30))
            {
                RestaurantOrderService.CleanupEmptyOpenOrders(db);
                lastEmptyOrderCleanupUtc = DateTime.UtcNow;
            }
            // Ids of tables with any open order, even an empty one, passed with the active tables
            // to VisibleTables.
            var ids = db.RestaurantOrders.Where(x => x.IsOpen).Select(x => x.RestaurantTableId).Distinct().ToList();
            // Must run before the filter below, since it may move the selection to another
            // section.
            LoadSections(db);
            // Tables in the SERVİS area are left out. Sorting by SortOrder, then Name, then Id
            // keeps the order stable between ticks, so the signature does not change without
            // cause.
            var tables = RestaurantTableListService.VisibleTables(db.RestaurantTables.Where(x => x.IsActive && x.Area != "SERVİS").OrderBy(x => x.SortOrder).ThenBy(x => x.Name).ThenBy(x => x.Id).ToList(), ids).Where(x => x.SectionId.GetValueOrDefault() == selectedSectionId).ToList();
            // Names are trimmed and compared without case; for example, "Masa 1" and "masa 1 "
            // both get an "(#id)" suffix so the cards can be told apart.
            var repeatedNameIds = tables.GroupBy(t => t.Name.Trim(), StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1).SelectMany(g => g.Select(t => t.Id)).ToHashSet();
            // An order counts as really open only if at least one of its items has a positive
            // quantity.
            var realOpenOrderIds = db.RestaurantOrderItems.Where(x => x.Quantity > 0).Select(x => x.RestaurantOrderId).Distinct().ToList();
            // An open order is shown if it has real items or a guest count above zero. When a
            // table has several such orders, the first one the query returns is used.
            var openOrders = db.RestaurantOrders.Where(x => x.IsOpen && (realOpenOrderIds.Contains(x.Id) || x.GuestCount > 0)).ToList().GroupBy(x => x.RestaurantTableId).ToDictionary(g => g.Key, g => g.First());
            // Orders with at least one item already sent to the kitchen; this marks a card as sent
            // even when KitchenSentAt is null.
            var sentOrderIds = db.RestaurantOrderItems.Where(x => realOpenOrderIds.Contains(x.RestaurantOrderId) && x.SentToKitchenQuantity > 0).Select(x => x.RestaurantOrderId).Distinct().ToHashSet();
            var openIds = openOrders.Values.Select(x => x.Id).ToList();
            // Payments are summed per order in memory, for the displayed orders only.
            var paidByOrder = db.RestaurantOrderPayments.Where(x => openIds.Contains(x.RestaurantOrderId)).Select(x => new { x.RestaurantOrderId, x.Amount }).ToList().GroupBy(x => x.RestaurantOrderId).ToDictionary(g => g.Key, g => g.Sum(x => x.Amount));
            // Returns 0 for a null order or for an order with no payments.
            decimal PaidAmount(RestaurantOrder? order) => order != null && paidByOrder.TryGetValue(order.Id, out var paid) ? paid : 0;
            // Holds every value the cards show, plus the whole minutes since opening, so the cards
            // redraw at least once a minute while an order is open. Any new field shown on a card
            // must be added here, or the card will not update when that field changes.
            var signature = $"{selectedSectionId}|{string.Join("|", tables.Select(t => { openOrders.TryGetValue(t.Id, out var order); return $"{t.Id};{t.Name};{t.SortOrder};{t.SectionId};{order?.Id};{order?.OpenedAt};{order?.TotalAmount};{order?.GuestCount};{order?.LastWaiterName};{order?.MergedTableNames};{order?.ReservationName};{order?.BillRequestedAt};{order?.KitchenSentAt};{order?.KitchenReadyAt};{order?.ScheduledKitchenAt};{(order==null?0:(int)(DateTime.Now-order.OpenedAt).TotalMinutes)};{PaidAmount(order)};{(order!=null&&sentOrderIds.Contains(order.Id))}"; }))}";
            // When nothing has changed, the existing buttons are kept and no rebuild happens.
            if (tableVisualSignature == signature) return;
            tableVisualSignature = signature;
            TablesPanel.Children.Clear();

            foreach (var t in tables)
            {
                bool open = openOrders.TryGetValue(t.Id, out var activeOrder);
                // Closed tables get a zero age and zero amounts, so the text below never reads
                // activeOrder when it is null.
                var age = open ? DateTime.Now - activeOrder!.OpenedAt : TimeSpan.Zero;
                var paid = open ? PaidAmount(activeOrder) : 0m;
                // Clamped at zero: a total of 100 with 120 paid shows 0 remaining, not -20.
                var remaining = open ? Math.Max(0, activeOrder!.TotalAmount - paid) : 0m;

                bool billRequested = open && activeOrder!.BillRequestedAt != null;
                bool sent = open && (activeOrder!.KitchenSentAt != null || sentOrderIds.Contains(activeOrder.Id));
                bool ready = open && activeOrder!.KitchenReadyAt != null;
                bool scheduled = open && activeOrder!.ScheduledKitchenAt != null;
                // Uses a 0.001 tolerance. A total of 100 with 40 paid is partial, with 60
                // remaining; with 100 paid the remaining is 0, so the card falls back to the
                // kitchen or bill states.
                bool partialPayment = open && paid > 0.001m && remaining > 0.001m;
                // Priority order: partial payment, then scheduled, bill requested, ready, sent,
                // and finally the default open color. The background and status text below use the
                // same order.
                var cardColor = partialPayment
                    ? Color.FromRgb(161, 98, 7)
                    : scheduled
                        ? Color.FromRgb(212, 175, 55)
                        : billRequested
                            ? Color.FromRgb(245, 158, 11)
                            : ready
                                ? Color.FromRgb(59, 130, 246)
                                : sent
                                    ? Color.FromRgb(22, 163, 74)
                                    : Color.FromRgb(236, 31, 102);
                // Status text uses the same priority as cardColor, so text and color always match.
                var status = partialPayment ? "Kısmi Ödeme Alındı" : scheduled ? "Rezerve" : billRequested ? "Hesap İstendi" : ready ? "HAZIR" : sent ? "Sipariş Gönderildi" : "Sipariş Alınıyor";

                var content = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                // The waiter line appears only when a waiter name is stored.
                if (open && !string.IsNullOrWhiteSpace(activeOrder!.LastWaiterName))
                {
                    content.Children.Add(new TextBlock { Text = "GARSON: " + activeOrder.LastWaiterName.ToUpperInvariant(), FontSize = 11, FontWeight = System.Windows.FontWeights.Bold, Foreground = new SolidColorBrush(Color.FromRgb(37, 99, 235)), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, TextAlignment = System.Windows.TextAlignment.Center, TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new Thickness(0,0,0,2) });
                }
                // Scheduled tables use the card color for the name, which stands against the dark
                // background chosen for them below.
                content.Children.Add(new TextBlock { Text = repeatedNameIds.Contains(t.Id) ? $"{t.Name} (#{t.Id})" : t.Name, FontSize = 16, FontWeight = System.Windows.FontWeights.Bold, Foreground = partialPayment ? new SolidColorBrush(Color.FromRgb(113, 63, 18)) : scheduled ? new SolidColorBrush(cardColor) : new SolidColorBrush(Color.FromRgb(70,76,87)), HorizontalAlignment = System.Windows.HorizontalAlignment.Center });
                if (open && activeOrder!.GuestCount > 0)
                    content.Children.Add(new TextBlock { Text = $"👤 {activeOrder.GuestCount} KİŞİ", FontSize = 12, FontWeight = System.Windows.FontWeights.Bold, Foreground = new SolidColorBrush(Color.FromRgb(14,116,144)), HorizontalAlignment=System.Windows.HorizontalAlignment.Center, Margin=new Thickness(0,2,0,0) });
                if (open && !string.IsNullOrWhiteSpace(activeOrder!.MergedTableNames))
                    content.Children.Add(new TextBlock { Text = "BİRLEŞİK: " + activeOrder.MergedTableNames, FontSize = 10, FontWeight = System.Windows.FontWeights.Bold, Foreground = new SolidColorBrush(Color.FromRgb(124,58,237)), HorizontalAlignment=System.Windows.HorizontalAlignment.Center, TextAlignment=System.Windows.TextAlignment.Center, TextWrapping=System.Windows.TextWrapping.Wrap, Margin=new Thickness(0,2,0,0) });
                // A dot marks an open table and a larger plus marks an empty one.
                content.Children.Add(new TextBlock { Text = open ? "●" : "+", FontSize = open ? 34 : 42, Foreground = partialPayment ? new SolidColorBrush(Color.FromRgb(161,98,7)) : open ? new SolidColorBrush(cardColor) : new SolidColorBrush(Color.FromRgb(134,139,148)), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0,4,0,2) });
                // The paid amount is added only when something has been paid; otherwise just the
                // remainder is shown.
                var amountText = open && paid > 0.001m ? $"Ödenen {paid:N2} ₺ • Kalan {remaining:N2} ₺" : $"Kalan {remaining:N2} ₺";
                // A partial payment gets its own four-line block. Other open orders show the
                // status, the reservation name if scheduled, the amounts and the minutes; closed
                // tables show "Boş".
                var action = partialPayment ? $"KISMİ ÖDEME ALINDI\nÖdenen: {paid:N2} ₺\nKalan: {remaining:N2} ₺\n{(int)age.TotalMinutes} dk"
                             : open ? $"{status}{(scheduled && !string.IsNullOrWhiteSpace(activeOrder!.ReservationName) ? "\n" + activeOrder.ReservationName : "")}\n{amountText}\n{(int)age.TotalMinutes} dk" : "Boş";
                content.Children.Add(new TextBlock { Text = action, TextAlignment = System.Windows.TextAlignment.Center, Foreground = partialPayment ? new SolidColorBrush(Color.FromRgb(113,63,18)) : open ? new SolidColorBrush(cardColor) : new SolidColorBrush(Color.FromRgb(134,139,148)), FontSize = partialPayment ? 14 : 12, FontWeight = open ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal, TextWrapping = System.Windows.TextWrapping.Wrap, LineHeight = partialPayment ? 19 : double.NaN });

                // The Viewbox scales the card text uniformly to fit, up to 180 by 150. Tag carries
                // the table id that Table_Click reads.
                var btn = new Button
                {
                    Tag = t.Id,
                    Content = new Viewbox { Child = content, Stretch = Stretch.Uniform, StretchDirection = StretchDirection.Both, MaxWidth = 180, MaxHeight = 150 },
                    HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
                    VerticalContentAlignment = System.Windows.VerticalAlignment.Stretch,
                    Margin = new Thickness(3),
                    Padding = new Thickness(5),
                    Background = partialPayment
                        ? new SolidColorBrush(Color.FromRgb(254, 249, 195))
                        : scheduled
                            ? new SolidColorBrush(Color.FromRgb(17, 17, 17))
                        : billRequested
                            ? new SolidColorBrush(Color.FromRgb(255, 247, 237))
                            : ready
                                ? new SolidColorBrush(Color.FromRgb(219, 234, 254))
                                : sent
                                    ? new SolidColorBrush(Color.FromRgb(240, 253, 244))
                                    : open
                                        ? new SolidColorBrush(Color.FromRgb(255, 242, 247))
                                        : Brushes.White,
                    BorderBrush = partialPayment ? new SolidColorBrush(Color.FromRgb(234, 179, 8)) : open ? new SolidColorBrush(cardColor) : new SolidColorBrush(Color.FromRgb(221,225,230)),
                    BorderThickness = new Thickness(partialPayment ? 2 : 1),
                    Cursor = Cursors.Hand,
                    Style = (Style)FindResource("TableCardButton")
                };
                btn.Click += Table_Click;
                TablesPanel.Children.Add(btn);
            }
            // The number of cards has just changed, so the grid dimensions are recomputed.
            FitTableGrid();
        }
    }

    /// <summary>
    /// Rebuilds the section tabs when their key changes. If the salon is hidden while 0 is
    /// selected, or the selected section is no longer visible, the selection falls back to 0 when
    /// the salon is visible, otherwise to the first section, or to 0 when there are no sections.
    /// For example, with the salon hidden and sections 5 and 7, selecting 0 moves to 5.
    /// </summary>
    private void LoadSections(AppDbContext db)
    {
        var sections = RestaurantSectionService.VisibleSections(db).OrderBy(x => x.SortOrder).ThenBy(x => x.Id).ToList();
        bool salonVisible = RestaurantSectionService.IsSalonVisible(db);
        if ((!salonVisible && selectedSectionId == 0) || (selectedSectionId != 0 && sections.All(x => x.Id != selectedSectionId)))
            selectedSectionId = salonVisible ? 0 : sections.FirstOrDefault()?.Id ?? 0;
        var names = new Dictionary<int, string>();
        // Key 0 stands for the salon tab, which has no section row.
        if (salonVisible) names[0] = "SALON";
        foreach (var s in sections) names[s.Id] = s.Name;
        // The service decides the tab order from the ids, including 0.
        var order = RestaurantSectionService.DisplayOrder(names.Keys);
        // Includes the selected id, so a change of selection redraws the highlighted tab.
        var signature = selectedSectionId + "|" + string.Join(";", order.Select(x => x + ":" + names[x]));
        if (sectionSignature == signature) return;
        sectionSignature = signature;
        SectionTabs.Children.Clear();
        foreach (var id in order) AddSectionButton(names[id], id);
    }

    /// <summary>
    /// Creates one tab that selects its section on click and also serves as both drag source and
    /// drop target for reordering.
    /// </summary>
    private void AddSectionButton(string name, int id)
    {
        bool selected = id == selectedSectionId;
        var btn = new Button
        {
            Content = name.ToUpperInvariant(),
            Tag = id,
            Padding = new Thickness(17,8,17,8),
            Margin = new Thickness(0,0,8,0),
            FontWeight = FontWeights.Bold,
            Background = selected ? new SolidColorBrush(Color.FromRgb(220,38,38)) : Brushes.White,
            Foreground = selected ? Brushes.White : new SolidColorBrush(Color.FromRgb(74,33,15)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(234,180,138)),
            AllowDrop = true,
            Style = (Style)FindResource("GalrelixSectionTabButton")
        };
        // Clearing the tab key forces the highlight to be redrawn; the new id also changes the
        // card grid's signature.
        btn.Click += (_,_) => { selectedSectionId = id; sectionSignature = ""; LoadTables(); };
        btn.PreviewMouseLeftButtonDown += (_,e) => sectionDragStart = e.GetPosition(btn);
        btn.PreviewMouseMove += (_,e) =>
        {
            if (e.LeftButton != MouseButtonState.Pressed) return;
            var p = e.GetPosition(btn);
            // A drag starts only after the pointer moves past the system threshold on either axis,
            // so an ordinary click still selects the tab.
            if (Math.Abs(p.X - sectionDragStart.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(p.Y - sectionDragStart.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            // The payload is the section id under the GALRELIX_SECTION format; DoDragDrop returns
            // only when the drag ends.
            DragDrop.DoDragDrop(btn, new DataObject("GALRELIX_SECTION", id), DragDropEffects.Move);
        };
        // Only a section payload is accepted; any other data shows the no-drop cursor.
        btn.DragOver += (_,e) => { e.Effects = e.Data.GetDataPresent("GALRELIX_SECTION") ? DragDropEffects.Move : DragDropEffects.None; e.Handled = true; };
        btn.Drop += (_,e) =>
        {
            if (!e.Data.GetDataPresent("GALRELIX_SECTION")) return;
            int dragged = (int)e.Data.GetData("GALRELIX_SECTION");
            try
            {
                // Ids are read from the tabs in their current display order, which includes 0 when
                // the salon tab is present.
                var ids = SectionTabs.Children.OfType<Button>().Select(x => (int)x.Tag).ToList();
                RestaurantSectionService.MoveDisplaySection(ids, dragged, id);
                // The tabs are rebuilt from the order stored by the service.
                sectionSignature = "";
                LoadTables();
            }
            catch (Exception ex) { System.Windows.MessageBox.Show("Bölüm sırası kaydedilemedi: " + ex.Message); }
            // The drop is marked handled even when saving the new order failed.
            e.Handled = true;
        };
        SectionTabs.Children.Add(btn);
    }

    /// <summary>
    /// Lays the cards out with at most 9 columns. For example, 20 cards give 9 columns and 3 rows,
    /// 4 cards give 4 columns and 1 row, and 0 cards give 1 by 1. MinWidth and MinHeight keep each
    /// cell at least 112 by 98.
    /// </summary>
    private void FitTableGrid()
    {
        // Returns when the panel is not yet available.
        if (TablesPanel == null) return;
        var count = TablesPanel.Children.Count;
        var columns = Math.Min(9, Math.Max(1, count));
        var rows = Math.Max(1, (int)Math.Ceiling(count / (double)columns));
        // Values are assigned only when they differ, which avoids extra layout passes on every
        // resize.
        if (TablesPanel.Columns != columns) TablesPanel.Columns = columns;
        if (TablesPanel.Rows != rows) TablesPanel.Rows = rows;
        TablesPanel.MinWidth = columns * 112;
        TablesPanel.MinHeight = rows * 98;
    }

    private void Table_Click(object sender, RoutedEventArgs e)
    {
        // Ignores senders that are not buttons or whose Tag is not a table id.
        if (sender is Button b && b.Tag is int id) openTable(id);
    }

    /// <summary>
    /// Redraws all three platform columns and the delivery tracking list, each from a fresh service
    /// call.
    /// </summary>
    private void LoadOnline()
    {
        RenderPlatform(TrendyolPanel, "Trendyol");
        RenderPlatform(GetirPanel, "Getir");
        RenderPlatform(YemeksepetiPanel, "Yemeksepeti");

        TrackingPanel.Children.Clear();
        var tracking = OnlineIntegrationService.GetTracking();
        TrackingCountText.Text = $"{tracking.Count} sipariş";
        foreach (var o in tracking)
        {
            TrackingPanel.Children.Add(BuildTrackingCard(o));
        }

        // A placeholder line keeps the tracking panel from looking blank when no order is out for
        // delivery.
        if (tracking.Count == 0)
        {
            TrackingPanel.Children.Add(new TextBlock
            {
                Text = "Yola çıkan sipariş yok.",
                Foreground = new SolidColorBrush(Color.FromRgb(190, 196, 207)),
                Margin = new Thickness(4, 8, 0, 0)
            });
        }
    }

    /// <summary>
    /// Fills one platform column with cards for its incoming orders, or with a placeholder when the
    /// service returns none.
    /// </summary>
    private void RenderPlatform(StackPanel panel, string platform)
    {
        panel.Children.Clear();
        var orders = OnlineIntegrationService.GetIncoming(platform);
        foreach (var order in orders)
        {
            panel.Children.Add(BuildIncomingCard(order));
        }

        if (orders.Count == 0)
        {
            panel.Children.Add(new TextBlock
            {
                Text = "Yeni sipariş yok",
                Foreground = Brushes.Gray,
                FontSize = 11,
                Margin = new Thickness(2, 7, 0, 0)
            });
        }
    }

    /// <summary>
    /// An order with status "Yeni" gets an approve button; any other status gets an
    /// out-for-delivery button. For Yemeksepeti orders only the button labels differ; the click
    /// handlers divert them.
    /// </summary>
    private Border BuildIncomingCard(OnlineOrder o)
    {
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = "#" + o.ExternalOrderNo, FontWeight = System.Windows.FontWeights.Bold, FontSize = 12 });
        panel.Children.Add(new TextBlock { Text = o.CustomerName, FontSize = 11, TextTrimming = System.Windows.TextTrimming.CharacterEllipsis });
        panel.Children.Add(new TextBlock { Text = $"{o.TotalAmount:N2} ₺", FontWeight = System.Windows.FontWeights.Bold, Foreground = new SolidColorBrush(Color.FromRgb(22,101,52)), Margin = new Thickness(0,2,0,0) });

        if (o.Status == "Yeni")
        {
            var approve = new Button
            {
                Content = o.Platform == "Yemeksepeti" ? "PANELDEN ONAYLA" : "ONAYLA → MUTFAK",
                Tag = o.Id,
                Style = (Style)FindResource("OnlineAction"),
                Background = new SolidColorBrush(Color.FromRgb(22,163,74)),
                Foreground = Brushes.White,
                BorderThickness = new Thickness(0)
            };
            approve.Click += ApproveOnline_Click;
            panel.Children.Add(approve);
        }
        else
        {
            var outForDelivery = new Button
            {
                Content = o.Platform == "Yemeksepeti" ? "PANELDEN YOLA ÇIKAR" : "YOLA ÇIKAR",
                Tag = o.Id,
                Style = (Style)FindResource("OnlineAction"),
                Background = new SolidColorBrush(Color.FromRgb(37,99,235)),
                Foreground = Brushes.White,
                BorderThickness = new Thickness(0)
            };
            outForDelivery.Click += OutForDelivery_Click;
            panel.Children.Add(outForDelivery);
        }

        return new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(249,250,251)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(229,231,235)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(7),
            Padding = new Thickness(7),
            Margin = new Thickness(0, 0, 0, 6),
            Child = panel
        };
    }

    /// <summary>
    /// The order text takes the star column and the delivered button the auto column on its right.
    /// </summary>
    private Border BuildTrackingCard(OnlineOrder o)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var info = new TextBlock
        {
            Text = $"{o.Platform}  •  #{o.ExternalOrderNo}\n{o.CustomerName}  •  {o.TotalAmount:N2} ₺",
            Foreground = Brushes.White,
            FontWeight = System.Windows.FontWeights.SemiBold,
            FontSize = 12,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        grid.Children.Add(info);

        var delivered = new Button
        {
            Content = "TESLİM EDİLDİ",
            Tag = o.Id,
            Padding = new Thickness(10,5,10,5),
            Margin = new Thickness(8,0,0,0),
            Background = new SolidColorBrush(Color.FromRgb(22,163,74)),
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0),
            FontWeight = System.Windows.FontWeights.Bold
        };
        delivered.Click += Delivered_Click;
        // Puts the button in the auto-width column so long customer names cannot push it off the
        // card.
        Grid.SetColumn(delivered, 1);
        grid.Children.Add(delivered);

        return new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(48,55,69)),
            CornerRadius = new CornerRadius(7),
            Padding = new Thickness(8),
            Margin = new Thickness(0,0,0,6),
            Child = grid
        };
    }

    private void TrendyolTest_Click(object sender, RoutedEventArgs e)
    {
        CreateTest("Trendyol");
    }

    private void GetirTest_Click(object sender, RoutedEventArgs e)
    {
        CreateTest("Getir");
    }


    private void YemeksepetiTest_Click(object sender, RoutedEventArgs e)
    {
        CreateTest("Yemeksepeti");
    }

    /// <summary>
    /// Asks the service for a test order on the platform, then redraws the online panels.
    /// </summary>
    private void CreateTest(string platform)
    {
        OnlineIntegrationService.CreateTestOrder(platform);
        LoadOnline();
    }

    /// <summary>
    /// Returns true and shows a new non-modal bridge window, owned by this view's window, when the
    /// order belongs to Yemeksepeti. A missing order yields a null Platform and so returns false,
    /// and the caller's service call then runs.
    /// </summary>
    private bool OpenYemeksepetiPanelIfNeeded(int id)
    {
        using var db = new AppDbContext();
        var order = db.OnlineOrders.Find(id);
        if (order?.Platform != "Yemeksepeti") return false;
        var panel = new YemeksepetiBridgeWindow { Owner = Window.GetWindow(this) };
        panel.Show();
        return true;
    }

    /// <summary>
    /// The service returns the created order number, which the message shows; any exception appears
    /// as an error box.
    /// </summary>
    private void ApproveOnline_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (sender is Button b && b.Tag is int id)
            {
                // Yemeksepeti orders are handed to the bridge window and are not approved here.
                if (OpenYemeksepetiPanelIfNeeded(id)) return;
                int orderId = OnlineIntegrationService.Approve(id);
                System.Windows.MessageBox.Show($"Sipariş onaylandı ve mutfağa gönderildi.\nAdisyon #{orderId}", "ONLINE SİPARİŞ");
                LoadOnline();
            }
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(ex.Message, "ONLINE SİPARİŞ", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void OutForDelivery_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (sender is Button b && b.Tag is int id)
            {
                if (OpenYemeksepetiPanelIfNeeded(id)) return;
                // Non-Yemeksepeti orders move to tracking, and LoadOnline then redraws both lists.
                OnlineIntegrationService.MarkOutForDelivery(id);
                LoadOnline();
            }
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(ex.Message, "ONLINE SİPARİŞ", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }


    /// <summary>
    /// For Yemeksepeti orders, delivery is not recorded; a notice is shown and the bridge window
    /// opens instead.
    /// </summary>
    private void Delivered_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (sender is Button b && b.Tag is int id)
            {
                if (OpenYemeksepetiPanelIfNeeded(id))
                {
                    System.Windows.MessageBox.Show("Yemeksepeti teslimat/ödeme doğrulaması yapılmadan teslim kapanışı ve gelir kaydı gerçekleştirilmeyecek.", "YEMEKSEPETİ");
                    return;
                }
                // Calls Deliver for non-Yemeksepeti orders, then confirms and redraws.
                OnlineIntegrationService.Deliver(id);
                System.Windows.MessageBox.Show("Sipariş teslim edildi. Takipten çıkarıldı ve geliri raporlara işlendi.", "ONLINE SİPARİŞ");
                LoadOnline();
            }
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(ex.Message, "ONLINE SİPARİŞ", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

}
