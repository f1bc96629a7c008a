/*
 * Runs the package-delivery screen, where an order moves from picking a customer through sales
 * entry, kitchen, courier dispatch and payment collection. The constructor sets up the screen, can
 * open an order editor at once for a caller's phone number, and starts a three-second timer that
 * calls Refresh while the view is visible. Refresh rebuilds the kitchen, ready and on-the-road
 * card columns from the open "Paket Satış" orders, and also draws the Yemeksepeti incoming list
 * and the courier quick panel. The card buttons move an order forward by writing DeliveryStatus
 * ("Hazır", then "Yolda"), and CollectPayment_Click closes it with sale, payment, cash and courier
 * records. The selected courier name is held in fields shared by the courier panel, the rename
 * dialog and dispatch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.EntityFrameworkCore;
using CYVATIX.Data;
using CYVATIX.Models;
using CYVATIX.Services;

namespace CYVATIX.Views;

/// <summary>
/// Paket Servis: Müşteri seçimi -> Satış -> Mutfak Hazırlık -> Kurye Yola Çıktı -> Tahsilat.
/// </summary>
public partial class PackageServiceView : UserControl
{
    /// <summary>
    /// Customer whose order is opened next; set by the caller lookup or the customer dialog, and
    /// null until one of them finds a customer.
    /// </summary>
    private RestaurantCustomer? customer;
    /// <summary>
    /// Phone number carried from the constructor or the last customer pick; NewOrder_Click and
    /// Caller_Click use it to decide whether a customer dialog is needed first.
    /// </summary>
    private string pendingPhone = "";
    private readonly System.Windows.Threading.DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(3) };
    /// <summary>
    /// Per-order courier names keyed by order id; in OutForDelivery_Click a non-blank entry here
    /// wins over selectedCourierName, and RenameCourier rewrites entries that hold the old name.
    /// </summary>
    private readonly Dictionary<int, string> selectedCouriers = new();
    /// <summary>
    /// Courier chosen in the green quick panel; matched by name, so RenameCourier must carry it
    /// over to the new name.
    /// </summary>
    private string selectedCourierName = "";

    /// <summary>
    /// Carried in a payment button's Tag so that CollectPayment_Click knows both the order and the
    /// payment type from the clicked button alone.
    /// </summary>
    private readonly record struct PaymentAction(int OrderId, string PaymentType);

    public PackageServiceView(string phone = "", bool callerAutoOpen = false)
    {
        InitializeComponent();
        // Runs after InitializeComponent so that the named button exists.
        RefreshPackagePriceButton();
        pendingPhone = phone ?? "";
        // ShowBlank already calls Refresh, so the board is drawn before any customer dialog opens.
        ShowBlank();
        if (pendingPhone.Length > 0)
        {
            if (callerAutoOpen)
            {
                using var c = new AppDbContext();
                var key = LastDigits(pendingPhone);
                // All customers are loaded into memory because LastDigits is a plain C# method and
                // cannot be run inside the database query. Matching on the last 10 digits lets a
                // caller number with a country code or leading zero match a stored number without
                // one.
                customer = c.RestaurantCustomers.ToList().FirstOrDefault(x => LastDigits(x.Phone) == key);
                if (customer != null)
                {
                    // The stored phone replaces the raw caller number, so later lookups use the
                    // saved format.
                    pendingPhone = customer.Phone;
                    OpenOrder(true);
                }
                else SelectCustomer(pendingPhone);
            }
            else SelectCustomer(pendingPhone);
        }
        Refresh();
        // The tick skips Refresh while the view is hidden, and Unloaded stops the timer so that a
        // removed view stops polling.
        timer.Tick += (_, _) => { if (IsVisible) Refresh(); };
        timer.Start();
        Unloaded += (_, _) => timer.Stop();
    }

    /// <summary>
    /// Each call inserts a new table row and returns its database id, which is the key that
    /// OpenOrder and SalesView work on.
    /// </summary>
    private int EnsureServiceTable()
    {
        using var db = new AppDbContext();
        // Her paket siparişi için SERVİS alanında ayrı bir masa kaydı açılır.
        var t = new RestaurantTable { Name = $"Paket {DateTime.Now:HHmmss}", Area = "SERVİS", SortOrder = 9995 + db.RestaurantTables.Count(), IsActive = true };
        // SaveChanges has to run before reading t.Id, because the id is generated by the database.
        db.RestaurantTables.Add(t); db.SaveChanges();
        return t.Id;
    }

    /// <summary>
    /// Returns to the board view; it is also passed to SalesView as a delegate.
    /// </summary>
    private void ShowBlank()
    {
        OrderEditor.Content = null;
        EditorHost.Visibility = Visibility.Collapsed;
        PackageSummary.Visibility = Visibility.Visible;
        StatusBoard.Visibility = Visibility.Visible;
        Refresh();
    }

    /// <summary>
    /// The order row is only created or updated when a customer is known; without one the editor
    /// still opens on the new table. The parameter is not read in this method.
    /// </summary>
    private void OpenOrder(bool directCallerCustomer = false)
    {
        int id = EnsureServiceTable();
        if (customer != null)
        {
            using var db = new AppDbContext();
            // Reuses an open order on this table if one exists; otherwise a new one is created
            // with the package channel, which is the channel that Refresh filters on.
            var order = db.RestaurantOrders.FirstOrDefault(x => x.RestaurantTableId == id && x.IsOpen);
            if (order == null)
            {
                order = new RestaurantOrder { RestaurantTableId = id, OpenedAt = DateTime.Now, IsOpen = true, OrderChannel = "Paket Satış", OpenedByUserName = UserSession.DisplayName };
                db.RestaurantOrders.Add(order);
            }
            // Customer name, phone and address are copied onto the order as text, so the cards and
            // the printout show them without a join; later edits to the customer do not reach this
            // order.
            order.CustomerName = customer.Name;
            order.CustomerPhone = customer.Phone;
            order.CustomerAddress = customer.Address;
            db.SaveChanges();
        }
        StatusBoard.Visibility = Visibility.Collapsed;
        PackageSummary.Visibility = Visibility.Collapsed;
        EditorHost.Visibility = Visibility.Visible;
        // Swaps the board for the sales editor on the same table id; the two empty or literal
        // arguments are passed as they stand.
        OrderEditor.Content = new SalesView(id, ShowBlank, "Paket Satış", "");
    }

    /// <summary>
    /// Opens the customer dialog with the phone prefilled. Only a true dialog result goes on to
    /// OpenOrder; cancelling leaves the customer and pendingPhone unchanged.
    /// </summary>
    private void SelectCustomer(string phone)
    {
        var d = new RestaurantCustomerWindow(phone) { Owner = Window.GetWindow(this) };
        if (d.ShowDialog() == true)
        {
            customer = d.SelectedCustomer;
            // Falls back to the typed phone if the dialog returns true with no customer selected.
            pendingPhone = customer?.Phone ?? phone;
            OpenOrder(true);
        }
    }

    /// <summary>
    /// Redraws the fee toggle from the saved settings: green with the global percent when enabled,
    /// white when disabled.
    /// </summary>
    private void RefreshPackagePriceButton()
    {
        if (PackagePriceButton == null) return;
        var ayar = PackagePriceSettingsService.Load();
        // The ":0.##" format drops trailing zeros, so 12.50 shows as "%12.5" and 10 shows as
        // "%10".
        PackagePriceButton.Content = ayar.Enabled ? $"₺ PAKET SERVİS ÜCRETİ: AÇIK (%{ayar.GlobalPercent:0.##})" : "₺ PAKET SERVİS ÜCRETİ: KAPALI";
        PackagePriceButton.Background = ayar.Enabled ? Brush("#DCFCE7") : Brushes.White;
        PackagePriceButton.Foreground = ayar.Enabled ? Brush("#166534") : Brush("#172033");
        PackagePriceButton.BorderBrush = ayar.Enabled ? Brush("#16A34A") : Brush("#CBD5E1");
    }

    private void PackagePrice_Click(object s, RoutedEventArgs e)
    {
        new PackagePriceSettingsWindow { Owner = Window.GetWindow(this) }.ShowDialog();
        // Reloads the settings after the modal window closes, so the button shows any change made
        // there.
        RefreshPackagePriceButton();
    }

    private void Caller_Click(object s, RoutedEventArgs e) => SelectCustomer(pendingPhone);
    private void Customer_Click(object s, RoutedEventArgs e) => SelectCustomer("");
    private void NewOrder_Click(object s, RoutedEventArgs e)
    {
        // A customer dialog is needed only when neither a customer nor a pending phone is known;
        // otherwise the order opens for the current customer.
        if (customer == null && string.IsNullOrWhiteSpace(pendingPhone)) SelectCustomer("");
        else OpenOrder(true);
    }

    private void YemeksepetiBridge_Click(object sender, RoutedEventArgs e)
    {
        new YemeksepetiBridgeWindow
        { Owner = Window.GetWindow(this) }.Show();
    }

    /// <summary>
    /// Rebuilds every panel from the database on each call, which is why the timer can call it
    /// every three seconds without keeping any card state.
    /// </summary>
    private void Refresh()
    {
        using (var db = new AppDbContext())
        {
            // Takes up to 8 newest Yemeksepeti orders whose status is "Yeni", "Onaylandı" or "Yola
            // Çıktı"; orders in any other status drop out of the list.
            var yemeksepetiIncoming = db.OnlineOrders
                .Where(x => x.Platform == "Yemeksepeti" && (x.Status == "Yeni" || x.Status == "Onaylandı" || x.Status == "Yola Çıktı"))
                .OrderByDescending(x => x.CreatedAt).Take(8).ToList();
            YemeksepetiIncomingPanel.Children.Clear();
            foreach (var incoming in yemeksepetiIncoming)
            {
                var incomingButton = new Button
                {
                    Content = $"#{incoming.ExternalOrderNo}  {incoming.TotalAmount:N2} ₺ • {incoming.Status}", Padding = new Thickness(7, 4, 7, 4),
                    Margin = new Thickness(0, 3, 5, 0), FontSize = 10, Background = Brush("#FFE4E6"), Foreground = Brush("#881337"),
                    BorderBrush = Brush("#FDA4AF"), BorderThickness = new Thickness(1)
                };
                // Each incoming button only opens the bridge window; the order number is not
                // passed to it.
                incomingButton.Click += YemeksepetiBridge_Click;
                YemeksepetiIncomingPanel.Children.Add(incomingButton);
            }
            YemeksepetiIncomingSummary.Text = $"{yemeksepetiIncoming.Count} kayıt • {YemeksepetiBackgroundMonitor.Instance.Status}";
            // Only open package-channel orders count; oldest first, so the longest-waiting order
            // is at the top of each column.
            var orders = db.RestaurantOrders.Where(x => x.IsOpen && x.OrderChannel == "Paket Satış").OrderBy(x => x.OpenedAt).ToList();
            KitchenPanel.Children.Clear(); ReadyPanel.Children.Clear(); RoadPanel.Children.Clear();
            int kitchen = 0, ready = 0, road = 0;
            foreach (var o in orders)
            {
                // An order is in the kitchen column once KitchenSentAt is set and no delivery
                // status exists yet. Open orders not yet sent to the kitchen, or with any other
                // status, appear in no column.
                if (o.KitchenSentAt != null && string.IsNullOrWhiteSpace(o.DeliveryStatus))
                {
                    kitchen++;
                    KitchenPanel.Children.Add(SimpleActionCard(o, "HAZIR", Ready_Click, "#60A5FA"));
                }
                else if (o.DeliveryStatus == "Hazır")
                {
                    ready++; ReadyPanel.Children.Add(ReadyCard(o));
                }
                else if (o.DeliveryStatus == "Yolda" || o.DeliveryStatus == "Teslim Edildi")
                {
                    road++; RoadPanel.Children.Add(RoadCollectionCard(o));
                }
            }
            // Placeholder text is added only after the loop, so an empty column shows a message
            // instead of blank space.
            if (KitchenPanel.Children.Count == 0) KitchenPanel.Children.Add(EmptyText("Mutfakta bekleyen paket siparişi yok."));
            if (ReadyPanel.Children.Count == 0) ReadyPanel.Children.Add(EmptyText("Kurye bekleyen hazır sipariş yok."));
            if (RoadPanel.Children.Count == 0) RoadPanel.Children.Add(EmptyText("Yolda tahsilat bekleyen sipariş yok."));
            KitchenCountText.Text = kitchen.ToString(); ReadyCountText.Text = ready.ToString(); RoadCountText.Text = road.ToString();
            RefreshCourierQuickPanel();
        }
    }

    private static TextBlock EmptyText(string text) => new()
    {
        Text = text, Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)), Margin = new Thickness(4, 8, 0, 0)
    };

    /// <summary>
    /// Builds a two-column card: order details on the left and, on the right, the given action
    /// button plus a print button. Both buttons carry the order id in Tag.
    /// </summary>
    private Border SimpleActionCard(RestaurantOrder o, string action, RoutedEventHandler handler, string color)
    {
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition());
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var info = new StackPanel { Margin = new Thickness(0, 0, 10, 0) };
        info.Children.Add(new TextBlock
        { Text = $"#{o.Id} • {o.CustomerName}", FontWeight = FontWeights.Bold, FontSize = 15, Foreground = Brush("#172033") });
        info.Children.Add(new TextBlock { Text = $"{o.CustomerPhone} • {o.TotalAmount:N2} ₺", Foreground = Brushes.DimGray, Margin = new Thickness(0, 4, 0, 0) });
        info.Children.Add(new TextBlock { Text = string.IsNullOrWhiteSpace(o.CustomerAddress) ? "Adres bilgisi yok" : o.CustomerAddress, Foreground = Brush("#475569"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0) });
        info.Children.Add(new TextBlock { Text = $"Açılış: {o.OpenedAt:HH:mm}", Foreground = Brush("#94A3B8"), FontSize = 11, Margin = new Thickness(0, 2, 0, 0) });
        g.Children.Add(info);

        var btns = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        var b = new Button
        {
            Content = action, Tag = o.Id, Width = 78, Height = 40, Margin = new Thickness(0, 0, 6, 0),
            Background = Brush(color), Foreground = Brushes.White, BorderThickness = new Thickness(0), FontWeight = FontWeights.Bold
        };
        b.Click += handler;
        btns.Children.Add(b);

        var print = new Button
        {
            Content = "YAZDIR", Tag = o.Id, Width = 78, Height = 40,
            Background = Brush("#334155"), Foreground = Brushes.White, BorderThickness = new Thickness(0), FontWeight = FontWeights.Bold
        };
        print.Click += PrintCourierInfo_Click;
        btns.Children.Add(print);

        Grid.SetColumn(btns, 1);
        g.Children.Add(btns);
        return CardContainer(g, "#E2E8F0");
    }

    /// <summary>
    /// Makes sure at least three active couriers exist, adding ones named "KURYE n". Example: with
    /// one active courier it adds "KURYE 2" and then "KURYE 3". Each insert is saved on its own so
    /// that slots.Count grows before the next name is built.
    /// </summary>
    private static List<Courier> GetCourierSlots(AppDbContext db)
    {
        // En az 3 kurye bulunur; isteğe bağlı olarak daha fazla kurye eklenebilir.
        var slots = db.Couriers.Where(x => x.IsActive).OrderBy(x => x.Id).ToList();
        while (slots.Count < 3)
        {
            var defaultName = $"KURYE {slots.Count + 1}";
            var courier = new Courier { Name = defaultName, IsActive = true };
            db.Couriers.Add(courier);
            db.SaveChanges();
            slots.Add(courier);
        }
        return slots;
    }

    /// <summary>
    /// Rebuilt on each Refresh; the button whose name equals selectedCourierName is drawn filled
    /// green.
    /// </summary>
    private void RefreshCourierQuickPanel()
    {
        if (CourierQuickPanel == null) return;
        CourierQuickPanel.Children.Clear();
        using var db = new AppDbContext();
        foreach (var courier in GetCourierSlots(db))
        {
            // Copied into a local so that each button's handler keeps its own courier name.
            var name = courier.Name;
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 6, 5) };
            var selectButton = new Button
            {
                Content = name, MinWidth = 86, Height = 32, Padding = new Thickness(10, 0, 10, 0), FontWeight = FontWeights.SemiBold,
                Background = name == selectedCourierName ? Brush("#16A34A") : Brushes.White,
                Foreground = name == selectedCourierName ? Brushes.White : Brush("#166534"),
                BorderBrush = Brush("#86EFAC"), BorderThickness = new Thickness(1)
            };
            // Selecting only changes the in-memory name; nothing is written to the database until
            // an order is dispatched.
            selectButton.Click += (_, _) => { selectedCourierName = name; RefreshCourierQuickPanel(); Refresh(); };

            var renameButton = new Button
            {
                Content = "✎", Width = 30, Height = 32, Margin = new Thickness(2, 0, 0, 0),
                Background = Brush("#DCFCE7"), Foreground = Brush("#166534"), BorderThickness = new Thickness(0),
                ToolTip = "Kurye adını değiştir"
            };
            renameButton.Click += (_, _) => RenameCourier(courier.Id, name);

            row.Children.Add(selectButton);
            row.Children.Add(renameButton);
            CourierQuickPanel.Children.Add(row);
        }
    }

    /// <summary>
    /// Builds a small modal dialog in code; EKLE closes it with a true result only when the text is
    /// not blank.
    /// </summary>
    private void AddCourierTop_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Window
        {
            Title = "YENİ KURYE", Width = 390, Height = 190, ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = Window.GetWindow(this)
        };
        var panel = new StackPanel { Margin = new Thickness(18) };
        panel.Children.Add(new TextBlock { Text = "Kurye adı", FontWeight = FontWeights.Bold });
        var input = new TextBox { Height = 38, FontSize = 17, Margin = new Thickness(0, 8, 0, 12) };
        panel.Children.Add(input);
        var save = new Button
        {
            Content = "EKLE", Height = 38, Background = Brush("#15803D"), Foreground = Brushes.White,
            BorderThickness = new Thickness(0), FontWeight = FontWeights.Bold
        };
        save.Click += (_, _) => { if (!string.IsNullOrWhiteSpace(input.Text)) dialog.DialogResult = true; };
        panel.Children.Add(save);
        dialog.Content = panel;
        dialog.Loaded += (_, _) => input.Focus();
        if (dialog.ShowDialog() != true) return;

        var name = input.Text.Trim();
        using var db = new AppDbContext();
        // The duplicate check compares the trimmed name exactly, as stored, against every courier
        // row, whether active or not.
        if (db.Couriers.Any(x => x.Name == name)) { MessageBox.Show("Bu kurye zaten kayıtlı.", "KURYE"); return; }
        db.Couriers.Add(new Courier { Name = name, IsActive = true });
        db.SaveChanges();
        // The new courier becomes the selection, so the next dispatch uses it without a further
        // click.
        selectedCourierName = name;
        Refresh();
    }

    /// <summary>
    /// Renames one courier row after the same non-blank check as adding, rejecting a name held by
    /// any other row.
    /// </summary>
    private void RenameCourier(int courierId, string currentName)
    {
        var dialog = new Window
        {
            Title = "KURYE İSMİNİ DEĞİŞTİR", Width = 390, Height = 190, ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = Window.GetWindow(this)
        };
        var panel = new StackPanel { Margin = new Thickness(18) };
        panel.Children.Add(new TextBlock { Text = "Kurye adı", FontWeight = FontWeights.Bold });
        var input = new TextBox { Text = currentName, Height = 38, FontSize = 17, Margin = new Thickness(0, 8, 0, 12) };
        panel.Children.Add(input);
        var save = new Button { Content = "KAYDET", Height = 38, Background = Brush("#EA580C"), Foreground = Brushes.White };
        save.Click += (_, _) => { if (!string.IsNullOrWhiteSpace(input.Text)) dialog.DialogResult = true; };
        panel.Children.Add(save);
        dialog.Content = panel;
        if (dialog.ShowDialog() != true) return;

        using var db = new AppDbContext();
        var courier = db.Couriers.Find(courierId);
        if (courier == null) return;
        var updatedName = input.Text.Trim();
        if (db.Couriers.Any(x => x.Id != courierId && x.Name == updatedName))
        {
            MessageBox.Show("Bu kurye adı zaten kullanılıyor.", "KURYE", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        courier.Name = updatedName;
        db.SaveChanges();
        // Selections that refer to couriers by name are moved to the new name. Orders already
        // dispatched keep the name stored on them, because only the Courier row and these
        // in-memory fields are updated.
        if (selectedCourierName == currentName) selectedCourierName = updatedName;
        foreach (var key in selectedCouriers.Where(x => x.Value == currentName).Select(x => x.Key).ToList())
            selectedCouriers[key] = updatedName;
        Refresh();
    }
    /// <summary>
    /// The card shows the globally selected courier as a hint; its single button dispatches with
    /// that selection. GetCourierSlots runs here too, so drawing a ready card can add default
    /// couriers.
    /// </summary>
    private Border ReadyCard(RestaurantOrder o)
    {
        using var db = new AppDbContext();
        var couriers = GetCourierSlots(db);

        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = $"#{o.Id} • {o.CustomerName} • {o.TotalAmount:N2} ₺", FontWeight = FontWeights.Bold, Foreground = Brush("#172033") });
        panel.Children.Add(new TextBlock { Text = string.IsNullOrWhiteSpace(o.CustomerPhone) ? "Telefon bilgisi yok" : o.CustomerPhone, Foreground = Brush("#64748B"), Margin = new Thickness(0, 4, 0, 0) });
        var selectedCourierHint = new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(selectedCourierName) ? "Üstteki yeşil alandan kurye seçin." : "Seçilen kurye: " + selectedCourierName,
            Foreground = string.IsNullOrWhiteSpace(selectedCourierName) ? Brush("#64748B") : Brush("#166534"),
            Margin = new Thickness(0, 8, 0, 0), FontSize = 12
        };
        panel.Children.Add(selectedCourierHint);
        var selectedOut = new Button
        {
            Content = "KURYE SEÇ / YOLA ÇIKAR", Height = 38, Margin = new Thickness(0, 8, 0, 0), Background = Brush("#16A34A"), Foreground = Brushes.White,
            BorderThickness = new Thickness(0), Tag = o.Id, FontWeight = FontWeights.Bold
        };
        selectedOut.Click += OutForDelivery_Click;
        panel.Children.Add(selectedOut);
        return CardContainer(panel, "#D1FAE5");
    }
    /// <summary>
    /// A road card shows the courier and departure time and has three payment buttons, one per
    /// payment type.
    /// </summary>
    private Border RoadCollectionCard(RestaurantOrder o)
    {
        // Üstte bilgi + kurye, altta durum ve tahsilat düğmeleri.
        var panel = new StackPanel();

        panel.Children.Add(new TextBlock
        {
            Text = $"#{o.Id} • {o.CustomerName}", FontWeight = FontWeights.Bold, FontSize = 14,
            Foreground = Brush("#172033"), TextTrimming = TextTrimming.CharacterEllipsis
        });

        panel.Children.Add(new TextBlock
        {
            Text = $"Kurye: {(string.IsNullOrWhiteSpace(o.CourierName) ? "-" : o.CourierName)}  •  {o.TotalAmount:N2} ₺" +
                   (string.IsNullOrWhiteSpace(o.CustomerPhone) ? "" : "  •  Tel: " + o.CustomerPhone) +
                   (o.CourierAssignedAt.HasValue ? $"  •  Çıkış: {o.CourierAssignedAt:HH:mm}" : ""),
            Margin = new Thickness(0, 2, 0, 0), Foreground = Brush("#1E40AF"), FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis
        });

        var actions = new Grid { Margin = new Thickness(0, 5, 0, 0) };
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var statusText = new TextBlock
        {
            Text = "Durum: " + (string.IsNullOrWhiteSpace(o.DeliveryStatus) ? "Yolda" : o.DeliveryStatus),
            FontSize = 11, Foreground = Brush("#64748B"), VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 7, 0), TextTrimming = TextTrimming.CharacterEllipsis
        };
        actions.Children.Add(statusText);

        var paymentPanel = new StackPanel { Orientation = Orientation.Horizontal };
        paymentPanel.Children.Add(PaymentButton("NAKİT ALINDI", "#16A34A", o.Id, "Nakit", 0));
        paymentPanel.Children.Add(PaymentButton("KART ALINDI", "#2563EB", o.Id, "Kart", 1));
        paymentPanel.Children.Add(PaymentButton("YEMEK ÇEKİ ALINDI", "#7C3AED", o.Id, "Yemek Kartı", 2));

        // DownOnly lets the three buttons shrink to fit a narrow card but never grow past their
        // natural size.
        var paymentViewbox = new Viewbox
        {
            Child = paymentPanel, Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly,
            HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(paymentViewbox, 1);
        actions.Children.Add(paymentViewbox);

        panel.Children.Add(actions);
        return CardContainer(panel, "#BFDBFE", "#F8FBFF");
    }

    /// <summary>
    /// The column index is used only for layout: the third button gets a wider minimum for its
    /// longer label, and the first has no left margin.
    /// </summary>
    private Button PaymentButton(string title, string color, int orderId, string paymentType, int column)
    {
        var b = new Button
        {
            Content = title, Tag = new PaymentAction(orderId, paymentType), MinWidth = column == 2 ? 103 : 83,
            Height = 30, Padding = new Thickness(5, 2, 5, 2), FontSize = 9.5, Margin = new Thickness(column == 0 ? 0 : 4, 0, 0, 0),
            Background = Brush(color), Foreground = Brushes.White, BorderThickness = new Thickness(0), FontWeight = FontWeights.SemiBold
        };
        b.Click += CollectPayment_Click;
        return b;
    }

    private static Border CardContainer(UIElement child, string borderColor, string? background = null) => new()
    {
        Child = child,
        Background = string.IsNullOrWhiteSpace(background) ? Brushes.White : Brush(background),
        BorderBrush = Brush(borderColor), BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(14), Padding = new Thickness(12), Margin = new Thickness(0, 0, 0, 10)
    };

    /// <summary>
    /// Parses a hex color string through WPF's BrushConverter; a new brush is built on each call.
    /// </summary>
    private static Brush Brush(string hex) => (Brush)new BrushConverter().ConvertFromString(hex)!;
    /// <summary>
    /// Keeps only the digits and then at most the last count of them. Example: "0 (555) 000 11 22"
    /// gives "05550001122", 11 digits, and returns "5550001122". Null gives an empty string.
    /// </summary>
    private static string LastDigits(string phone, int count = 10)
    {
        var s = new string((phone ?? "").Where(char.IsDigit).ToArray());
        return s.Length > count ? s[^count..] : s;
    }
    /// <summary>
    /// Prints name, phone, address and order number for the courier; nothing is printed if the
    /// print dialog is cancelled.
    /// </summary>
    private void PrintCourierInfo_Click(object s, RoutedEventArgs e)
    {
        if (s is not Button b || b.Tag is not int id) return;
        using var db = new AppDbContext();
        var o = db.RestaurantOrders.Find(id); if (o == null) return;
        var doc = new System.Windows.Documents.FlowDocument { PagePadding = new Thickness(28), FontFamily = new FontFamily("Segoe UI") };
        doc.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run("PAKET TESLİMAT BİLGİSİ")) { FontSize = 20, FontWeight = FontWeights.Bold });
        doc.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run($"Ad Soyad: {o.CustomerName}\nTelefon: {o.CustomerPhone}\nAdres: {o.CustomerAddress}\nSipariş: #{o.Id}")) { FontSize = 15 });
        var dialog = new PrintDialog();
        if (dialog.ShowDialog() == true) dialog.PrintDocument(((System.Windows.Documents.IDocumentPaginatorSource)doc).DocumentPaginator, "GALRELIX Paket Bilgisi");
    }
    /// <summary>
    /// Marks a kitchen order ready, which moves it to the ready column on the next Refresh.
    /// </summary>
    private void Ready_Click(object s, RoutedEventArgs e)
    {
        if (s is Button b && b.Tag is int id)
        {
            using var db = new AppDbContext();
            var o = db.RestaurantOrders.Find(id);
            if (o != null)
            {
                o.DeliveryStatus = "Hazır"; o.KitchenReadyAt = DateTime.Now;
                // The waiter call needs a table name; if the table row is gone, "Sipariş #id" is
                // used instead.
                var tableName = db.RestaurantTables.Where(x => x.Id == o.RestaurantTableId).Select(x => x.Name).FirstOrDefault() ?? $"Sipariş #{o.Id}";
                // Queues a "SİPARİŞ HAZIR" call with status "Bekliyor" on the package table, so
                // the ready order also shows up in the waiter-call records.
                db.QrWaiterCalls.Add(new QrWaiterCall
                {
                    RestaurantTableId = o.RestaurantTableId, TableName = tableName, CustomerNote = "SİPARİŞ HAZIR",
                    RequestedAt = DateTime.Now, Status = "Bekliyor"
                });
                db.SaveChanges();
                // A failure to play the sound is swallowed so that it cannot stop the refresh that
                // follows.
                try { System.Media.SystemSounds.Asterisk.Play(); } catch { }
            }
            Refresh();
        }
    }

    /// <summary>
    /// Seçili/verilen kurye kaydedilir, sipariş durumu "Yolda" olur ve kart Yolda tahsilatına düşer.
    /// Kasaya tahsilat yansıtılmaz; sadece durum ve seçilen kurye kaydedilir.
    /// </summary>
    private void OutForDelivery_Click(object s, RoutedEventArgs e)
    {
        if (s is Button b && b.Tag is int id)
        {
            // A per-order entry in selectedCouriers takes priority; otherwise the panel's selected
            // courier is used.
            var courier = selectedCouriers.TryGetValue(id, out var selected) && !string.IsNullOrWhiteSpace(selected) ? selected : selectedCourierName;
            if (string.IsNullOrWhiteSpace(courier))
            {
                MessageBox.Show("Önce üstteki yeşil alandan bir kurye seçin.", "PAKET SERVİS", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            using var db = new AppDbContext();
            var o = db.RestaurantOrders.Find(id);
            if (o != null)
            {
                o.CourierName = courier;
                o.DeliveryStatus = "Yolda";
                // The departure time recorded here is shown on the road card as "Çıkış".
                o.CourierAssignedAt = DateTime.Now;
                db.SaveChanges();
            }
            Refresh();
        }
        else if (s is Button)
        {
            MessageBox.Show("Önce kurye seçin.", "PAKET SERVİS", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// Yolda tahsilatı tamamlar.
    /// Nakit düğmesi nakit, Kart düğmesi kart, Yemek Çeki ise yemek çeki tahsilatı olarak işler.
    /// Sipariş kapanır; satış, ödeme, kasa hareketi ve kurye tahsilatı kaydedilir.
    /// </summary>
    private void CollectPayment_Click(object s, RoutedEventArgs e)
    {
        // Example: items 2×45 and 1×30 give a total of 120, which is written to the sale, the sale
        // payment, the cash entry and the courier entry. The total is summed from the item rows,
        // not taken from order.TotalAmount, and it overwrites that field at the end.
        if (s is not Button b || b.Tag is not PaymentAction action) return;
        using var db = new AppDbContext();
        var order = db.RestaurantOrders.Find(action.OrderId);
        if (order == null) return;

        var items = db.RestaurantOrderItems.Where(x => x.RestaurantOrderId == order.Id).ToList();
        // An order with no items is left open and unchanged.
        if (items.Count == 0)
        {
            MessageBox.Show("Bu siparişte tahsilat yapılacak ürün bulunamadı.", "PAKET SERVİS");
            return;
        }

        // Sipariş zaten satışa dönüştürüldüyse çift kayıt yapmadan sadece kapat.
        if (db.Sales.Any(x => x.RestaurantOrderId == order.Id))
        {
            // Existing timestamps are kept by ??=, and the status is forced to delivered so that
            // the card leaves the road column.
            order.IsOpen = false;
            order.ClosedAt ??= DateTime.Now;
            order.DeliveredAt ??= DateTime.Now;
            order.DeliveryStatus = "Teslim Edildi";
            db.SaveChanges();
            Refresh();
            return;
        }

        var now = DateTime.Now;
        // Customer matching uses the exact stored phone; with no match FirstOrDefault yields 0 as
        // the customer id.
        var customerId = db.RestaurantCustomers.Where(x => x.Phone == order.CustomerPhone).Select(x => x.Id).FirstOrDefault();
        decimal total = items.Sum(x => x.Total);
        var sale = new Sale
        {
            SaleDate = now, PaymentType = action.PaymentType, TotalAmount = total, RestaurantOrderId = order.Id,
            UserName = string.IsNullOrWhiteSpace(order.OpenedByUserName) ? UserSession.DisplayName : order.OpenedByUserName,
            IsPaid = true, PaidAt = now, RestaurantCustomerId = customerId, TerminalName = "Paket Servis"
        };
        db.Sales.Add(sale);
        // Saved first so that sale.Id is generated before the items, payment and courier rows
        // refer to it.
        db.SaveChanges();

        foreach (var item in items)
        {
            var product = db.Products.Find(item.ProductId);
            // Stock is consumed only for products that still exist; a missing product still gets a
            // sale item, with an empty barcode and a null product passed to the cost snapshot.
            if (product != null) RecipeStockService.ConsumeForSale(db, product, item.Quantity, now);
            db.SaleItems.Add(new SaleItem
            {
                SaleId = sale.Id, ProductId = item.ProductId, ProductName = item.ProductName, Barcode = product?.Barcode ?? "",
                Price = item.Price, Quantity = item.Quantity, Total = item.Total, PurchaseCostAtSale = SaleCostSnapshotService.Capture(db, product)
            });
        }

        // Paket servis tahsilatları raporlara normal satış ödeme tipi gibi girer.
        db.SalePayments.Add(new SalePayment { SaleId = sale.Id, PaymentDate = now, PaymentType = action.PaymentType, Amount = total });
        db.CashTransactions.Add(new CashTransaction
        {
            Type = "Gelir", Amount = total, Description = $"Paket Tahsilat #{order.Id} - {action.PaymentType} - Kurye: {order.CourierName}", Date = now,
            TerminalName = "Paket Servis"
        });
        db.CourierAccountTransactions.Add(new CourierAccountTransaction
        {
            CourierName = order.CourierName ?? "", Date = now, Type = "Tahsilat", PaymentType = action.PaymentType, Amount = total,
            Description = $"Paket sipariş tahsilatı #{order.Id}", RestaurantOrderId = order.Id, SaleId = sale.Id
        });

        // Any stored partial payments for the order are deleted, leaving this sale payment as the
        // only payment record.
        var oldPayments = db.RestaurantOrderPayments.Where(x => x.RestaurantOrderId == order.Id).ToList();
        if (oldPayments.Count > 0) db.RestaurantOrderPayments.RemoveRange(oldPayments);

        order.TotalAmount = total;
        order.DeliveryStatus = "Teslim Edildi";
        order.DeliveredAt ??= now;
        order.IsOpen = false;
        order.ClosedAt = now;
        // One SaveChanges writes the items, payment, cash and courier entries, the deleted order
        // payments and the closed order together.
        db.SaveChanges();

        MessageBox.Show($"Tahsilat kaydedildi.\n\nSipariş: #{order.Id}\nTahsilat Tipi: {action.PaymentType}\nTutar: {total:N2} TL\nKurye: {order.CourierName}\n\nRaporlara ve kurye tahsilat kayıtlarına işlendi.", "PAKET SERVİS", MessageBoxButton.OK, MessageBoxImage.Information);
        Refresh();
    }
}
