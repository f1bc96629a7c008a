/*
 * A sales screen for one table and one sales channel. The constructor sets the channel, loads the
 * order, then runs a series of channel-specific mode methods that show or hide panels and buttons.
 * After that it wires the timers and the load and unload events. Column widths are recalculated
 * from width breakpoints on every size change. orderId links the TSM order-closed notification,
 * the name button and the customer display. The static TsmAutoSyncService.OrderClosed handler is
 * detached on Unloaded so the static event stops referencing the view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CYVATIX.Data;
using CYVATIX.Models;
using CYVATIX.Services;
using System.Windows.Input;

namespace CYVATIX.Views;

public partial class SalesView : UserControl
{
    private readonly int tableId;
    public string TableSummary { get; private set; } = "";
    /// <summary>
    /// When this is set and a payment window is tracked, TsmOrderClosed sets that window's
    /// remaining amount to 0 instead of leaving the screen.
    /// </summary>
    private bool keepPaymentWindowOpen;
    private SplitPaymentWindow? activePaymentWindow;
    /// <summary>
    /// The current order's id. TsmOrderClosed ignores notifications carrying any other id, and
    /// RefreshQuickNameButton and the customer display read it.
    /// </summary>
    private int orderId;
    private string selectedCategory = "";
    private int categoryPage;
    private const int CategoriesPerPage = 10;
    private int lastProductPageSize;
    private bool updatingProductTiles;
    private decimal quickQuantity = 1;
    private string quickQuantityInput = "";
    private DataTemplate? compactActionContentTemplate;
    private int productPage;
    private string currentProductSearch = "";
    private Point dragOrigin;
    /// <summary>
    /// A set, so selecting the same order item twice keeps a single entry.
    /// </summary>
    private readonly HashSet<int> selectedOrderItemIds = new();
    private readonly string initialChannel;
    private readonly string initialPhone;
    private string claimedWeighTicketCode = "";
    /// <summary>
    /// Disposed in the Unloaded handler together with stopping the display timer.
    /// </summary>
    private readonly ScaleService scaleService = new();
    private DateTime lastScaleReadingUtc = DateTime.MinValue;
    /// <summary>
    /// Runs on the UI dispatcher, so its Tick handler (RefreshQuickScaleTexts) can touch controls
    /// directly. It starts on Loaded and stops on Unloaded.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer scaleDisplayTimer = new()
    {
        Interval = TimeSpan.FromSeconds(2)
    };

    /// <summary>
    /// Drives RefreshWaiterOrderNote on the UI thread on the same start and stop cycle as the scale
    /// timer.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer waiterNoteTimer = new()
    {
        Interval = TimeSpan.FromSeconds(2)
    };

    private Button? selectedProductButton;
    private Product? selectedScaleProduct;
    private int selectedExtrasItemId;
    private decimal grossWeightKg;
    private decimal tareWeightKg;
    private bool scaleInitialized;
    private bool tsmWorking;
    private bool tsmApplying;
    private bool tsmOnlyPaymentRequestInProgress;

    /// <summary>
    /// Uses GetFirstTableId and passes no back callback, so a TSM close on this view only reloads
    /// the order and never navigates.
    /// </summary>
    public SalesView() : this(GetFirstTableId(), null, "Masa") { }

    public SalesView(int tableId, Action backToTables) : this(tableId, backToTables, "Masa") { }

    /// <param name="phone">
    /// Boş değilse açılışta bu telefonla müşteri seçilir.
    /// </param>
    public SalesView(int tableId, Action backToTables, string channel, string phone = "")
    {
        InitializeComponent();
        this.tableId = tableId;
        this.backToTables = backToTables;
        // Every mode method compares initialChannel to exact strings, so a blank channel falls
        // back to "Masa" and gets its behaviour.
        initialChannel = string.IsNullOrWhiteSpace(channel) ? "Masa" : channel;
        // A null phone becomes empty, so the later whitespace check skips customer selection.
        initialPhone = phone ?? "";

        // The mode methods after loading each return early for channels they don't handle.
        // ApplyCompactPackageMode acts only for "Paket Satış" and ApplyQuickSalePaymentMode only
        // for the two quick channels, so at most one of them rearranges the payment buttons.
        EnsureOrder();
        LoadHeader();
        LoadOrder();
        if (!string.IsNullOrWhiteSpace(initialPhone))
        {
            SelectCustomer(initialPhone);
        }
        RefreshCourierPanel();
        ApplyCompactPackageMode();
        ApplyQuickSalePaymentMode();
        RefreshQuickAutoPrintButton();
        RefreshQuickNameButton();
        ApplyTablePaymentMode();
        ApplyCounterSaleMode();
        // These two visibilities are opposite: "Masa" gets the kitchen send button, and every
        // other channel gets the remaining-amount panel.
        SendKitchenButton.Visibility = initialChannel == "Masa"
            ? Visibility.Visible : Visibility.Collapsed;
        OtherChannelRemainingPanel.Visibility = initialChannel == "Masa"
            ? Visibility.Collapsed : Visibility.Visible;
        ApplyBarcodeSaleMode();
        ApplyQuickSaleScaleMode();
        // Handlers are attached here, but both timers start only once the control is loaded.
        scaleDisplayTimer.Tick += (_, _) => RefreshQuickScaleTexts();
        SizeChanged += (_, _) => ApplyResponsiveSalesLayout();
        waiterNoteTimer.Tick += (_, _) => RefreshWaiterOrderNote();
        Loaded += (_, _) =>
        {
            ApplyResponsiveSalesLayout();
            // LoadCategories is queued at Loaded priority so it runs after the current layout
            // pass. The IsLoaded check skips it if the control was unloaded before the queued call
            // ran.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (IsLoaded) LoadCategories();
            }), System.Windows.Threading.DispatcherPriority.Loaded);

            // Garson sipariş notunu periyodik tazele.
            waiterNoteTimer.Start();
            // Elektronik terazi: ağırlık 2 sn'de bir tazele
            scaleDisplayTimer.Start();
            if (initialChannel == "Hızlı Satış")
            {
                // Only "Hızlı Satış" drives the customer display: it is restored against the
                // hosting window and then fed the current order.
                CustomerDisplayService.RestoreIfEnabled(Window.GetWindow(this));
                CustomerDisplayService.UpdateFromOrder(orderId);
            }
        };

        TsmAutoSyncService.OrderClosed += TsmOrderClosed;
        Unloaded += (_, _) =>
        {
            waiterNoteTimer.Stop();
            scaleDisplayTimer.Stop();
            scaleService.Dispose();
            TsmAutoSyncService.OrderClosed -= TsmOrderClosed;
            // Leaving a "Hızlı Satış" screen returns the customer display to its welcome view.
            if (initialChannel == "Hızlı Satış") CustomerDisplayService.ShowWelcome();
        };
    }

    /// <summary>
    /// Queues its work on the control's dispatcher, so LoadOrder and window calls run on the UI
    /// thread whichever thread raises the event.
    /// </summary>
    private void TsmOrderClosed(int closedOrderId)
    {
        if (closedOrderId != orderId) return;
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // Ödeme penceresi açık kalırsa kalanı 0'a çek
            LoadOrder();
            // With a payment window kept open, the view stays and the window shows nothing left to
            // pay. Otherwise the back callback runs, which does nothing when it is null.
            if (keepPaymentWindowOpen && activePaymentWindow != null)
            {
                activePaymentWindow.UpdateRemaining(0);
                return;
            }

            backToTables?.Invoke();
        }));
    }

    /// <summary>
    /// Uses the same breakpoints as the action column in ApplyResponsiveSalesLayout but serves only
    /// font sizing. For example, width 900 gives 86, and 86 / 9.2 ≈ 9.35 falls inside the 9–13
    /// clamp.
    /// </summary>
    private static double actionWidthForButtons(double width)
    {
        return width < 640 ? 68 :
               width < 800 ? 76 :
               width < 950 ? 86 :
               width < 1120 ? 94 :
               width < 1450 ? 125 : 150;
    }

    /// <summary>
    /// Derives every column width, button size and keypad shape from ActualWidth alone, then
    /// resizes the product cards. It runs on Loaded and on each SizeChanged, so it must be
    /// idempotent.
    /// </summary>
    private void ApplyResponsiveSalesLayout()
    {
        if (OrderColumn is null || CategoryColumn is null || ProductScrollViewer is null) return;

        var actualWidth = ActualWidth;
        // A zero width means no layout has happened yet, and sizing from it would collapse
        // everything.
        if (actualWidth <= 0) return;

        if (SalesActionButtonsPanel is not null)
        {
            var congested = actualWidth < 1120;
            // The wrapping template is built once and reused. Its path-less binding shows the
            // button's content as wrapped text, so long labels fit narrow buttons.
            if (congested && compactActionContentTemplate is null)
            {
                var contentFactory = new FrameworkElementFactory(typeof(TextBlock));
                contentFactory.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding());
                contentFactory.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
                contentFactory.SetValue(TextBlock.VerticalAlignmentProperty, VerticalAlignment.Center);
                compactActionContentTemplate = new DataTemplate { VisualTree = contentFactory };
            }

            var sideStyle = TryFindResource("SideButton") as Style;
            foreach (var actionButton in SalesActionButtonsPanel.Children.OfType<Button>())
            {
                if (!ReferenceEquals(actionButton.Style, sideStyle)) continue;
                actionButton.ContentTemplate = congested ? compactActionContentTemplate : null;
                // Sütunu boydan boya doldursun.
                var fillHeight = LeftActionBorder?.ActualHeight ?? 0;
                // Ten buttons share the border height. For example, 436 px gives (436 − 36) / 10 −
                // 3 = 37. An unmeasured border (0) gives 38, and 300 px gives 23.4, which clamps
                // up to 28.
                var actionHeight = fillHeight > 0
                    ? Math.Clamp((fillHeight - 36) / 10 - 3, 28, 38)
                    : 38;
                actionButton.Height = actionHeight;
                actionButton.MinHeight = actionHeight;
                actionButton.FontSize = Math.Clamp(actionWidthForButtons(actualWidth) / 9.2, 9, 13);
                actionButton.Padding = congested
                    ? new Thickness(3, 1, 2, 1)
                    : new Thickness(10, 0, 6, 0);
            }
        }

        if (BottomRow is not null) BottomRow.Height = new GridLength(0);
        if (CategoryBorder is not null) CategoryBorder.Width = double.NaN;

        double actionWidth;
        double preferredOrderWidth;
        double preferredCategoryWidth;
        if (actualWidth < 640)
        {
            actionWidth = 68;
            preferredOrderWidth = 196;
            preferredCategoryWidth = 95;
        }
        else if (actualWidth < 800)
        {
            actionWidth = 76;
            preferredOrderWidth = 214;
            preferredCategoryWidth = 106;
        }
        else if (actualWidth < 950)
        {
            actionWidth = 86;
            preferredOrderWidth = 238;
            preferredCategoryWidth = 118;
        }
        else if (actualWidth < 1120)
        {
            actionWidth = 94;
            preferredOrderWidth = 265;
            preferredCategoryWidth = 126;
        }
        else if (actualWidth < 1450)
        {
            actionWidth = 125;
            preferredOrderWidth = 330;
            preferredCategoryWidth = 166;
        }
        else
        {
            actionWidth = 150;
            preferredOrderWidth = 410;
            preferredCategoryWidth = 182;
        }

        // "Paket Satış" has no action column and sizes the order column as a share of the width.
        // For example, width 1000 gives order 320 and category 120.
        if (initialChannel == "Paket Satış")
        {
            actionWidth = 0;
            preferredOrderWidth = actualWidth < 840
                ? Math.Max(220, actualWidth * 0.34)
                : actualWidth * 0.32;
            preferredCategoryWidth = actualWidth < 840 ? 118 : actualWidth * 0.12;
        }

        var categoryPanelMargins = actualWidth < 740 ? 175 : 305;
        // Overflow is how far the preferred widths plus the fixed margin allowance exceed the
        // control width. For example, "Paket Satış" at width 500 gives 0 + 220 + 118 + 175 − 500 =
        // 13.
        var overflow = Math.Max(0,
            actionWidth + preferredOrderWidth + preferredCategoryWidth + categoryPanelMargins - actualWidth);
        if (overflow > 0)
        {
            // The order column absorbs up to 70% of the overflow but never drops below 195, and
            // the rest comes from the category column, which has a floor of 88. At 500 px:
            // reduction min(25, 9.1) = 9.1, so order 210.9 and category 118 − 3.9 = 114.1.
            var orderReduction = Math.Min(Math.Max(0, preferredOrderWidth - 195), overflow * 0.7);
            preferredOrderWidth -= orderReduction;
            preferredCategoryWidth = Math.Max(88, preferredCategoryWidth - (overflow - orderReduction));
        }

        if (ActionColumn is not null) ActionColumn.Width = new GridLength(actionWidth);
        OrderColumn.MinWidth = 0;
        OrderColumn.Width = new GridLength(preferredOrderWidth);
        CategoryColumn.Width = new GridLength(preferredCategoryWidth);
        ProductColumn.Width = new GridLength(1, GridUnitType.Star);

        if (OrderGrid is not null)
        {
            OrderGrid.FontSize = actualWidth < 1120 ? 12 : 15;
            OrderGrid.RowHeight = double.NaN;
            // Needs at least four columns; columns 0, 2 and 3 get fixed widths and column 1 keeps
            // its own sizing.
            if (OrderGrid.Columns.Count >= 4)
            {
                OrderGrid.Columns[0].Width = new DataGridLength(actualWidth < 1120 ? 37 : 43);
                OrderGrid.Columns[2].Width = new DataGridLength(actualWidth < 1120 ? 63 : 76);
                OrderGrid.Columns[3].Width = new DataGridLength(actualWidth < 1120 ? 69 : 85);
            }
        }

        if (OrderBorder is not null) OrderBorder.Padding = new Thickness(0);

        if (CategoryPanel is not null)
        {
            var categoryButtonWidth = Math.Max(65, preferredCategoryWidth - 35);
            var availableCategoryHeight = CategoryBorder?.ActualHeight ?? 0;
            // Ten category buttons share the border height. For example, 505 px gives (505 − 105)
            // / 10 − 4 = 36, and an unmeasured border gives 42.
            var categoryButtonHeight = availableCategoryHeight > 0
                ? Math.Clamp((availableCategoryHeight - 105) / 10 - 4, 25, 46)
                : 42.0;
            foreach (var button in CategoryPanel.Children.OfType<Button>())
            {
                button.Width = categoryButtonWidth;
                button.Height = categoryButtonHeight;
                button.Margin = new Thickness(2);
                if (button.Content is TextBlock text)
                {
                    // Math.Min means a pass never raises a label's font above its current size, so
                    // it can only shrink.
                    text.FontSize = Math.Min(text.FontSize,
                        Math.Clamp(categoryButtonHeight / 3, 9, 14));
                }
            }
        }

        if (ProductPaginationBorder is not null)
        {
            ProductPaginationBorder.MaxWidth = double.PositiveInfinity;
        }

        if (QuickQuantityKeypad is not null)
        {
            // Both shapes hold twelve keys: two rows of six below 710 px, otherwise a single row
            // of twelve.
            QuickQuantityKeypad.Rows = actualWidth < 710 ? 2 : 1;
            QuickQuantityKeypad.Columns = actualWidth < 710 ? 6 : 12;
            QuickQuantityKeypad.Height = actualWidth < 710 ? 76 : 58;
        }

        // Runs last because card sizes depend on the column widths set above.
        ResizeProductCards();
    }

    /// <summary>
    /// Paket Satış'ta yan ve alt işlem alanlarını ve ödeme butonlarını gizler;
    /// paket gönderme ve fiyat değiştirme butonlarını gösterir.
    /// </summary>
    private void ApplyCompactPackageMode()
    {
        if (initialChannel != "Paket Satış") return;
        if (LeftActionBorder is not null) LeftActionBorder.Visibility = Visibility.Collapsed;
        // The responsive pass also forces this column to zero for "Paket Satış", so the hiding
        // survives resizing.
        if (ActionColumn is not null) ActionColumn.Width = new GridLength(0);
        if (BottomActionBorder is not null) BottomActionBorder.Visibility = Visibility.Collapsed;
        StandardPaymentActions.Visibility = Visibility.Collapsed;
        QuickPaymentActions.Visibility = Visibility.Collapsed;
        PackageOrderSendButton.Visibility = Visibility.Visible;
        PackageChangePriceButton.Visibility = Visibility.Visible;
        BottomRow.Height = new GridLength(0);
    }

    private void ApplyQuickSalePaymentMode()
    {
        // Only the two quick channels swap the standard payment actions for the quick ones.
        if (initialChannel != "Hızlı Satış" && initialChannel != "Barkodlu Satış")
        {
            return;
        }

        StandardPaymentActions.Visibility = Visibility.Collapsed;
        QuickPaymentActions.Visibility = Visibility.Visible;
        // A missing button profile falls back to a default instance. The profile's flags only
        // matter for "Barkodlu Satış", because "Hızlı Satış" always shows cash, card and split.
        var paymentButtons = OkcSettingsService.Load().QuickPaymentButtons ?? new PaymentButtonProfile();
        var isQuickSale = initialChannel == "Hızlı Satış";
        QuickSidePaymentButtons.Visibility = Visibility.Collapsed;
        QuickCashMainButton.Visibility = isQuickSale || paymentButtons.ShowCash ? Visibility.Visible : Visibility.Collapsed;
        QuickCardMainButton.Visibility = isQuickSale || paymentButtons.ShowCard ? Visibility.Visible : Visibility.Collapsed;
        QuickSplitMainButton.Visibility = isQuickSale || paymentButtons.ShowSplit ? Visibility.Visible : Visibility.Collapsed;
        if (BottomActionBorder is not null) BottomActionBorder.Visibility = Visibility.Collapsed;
        if (BottomRow is not null) BottomRow.Height = new GridLength(0);

        if (isQuickSale)
        {
            // Removing and reinserting at index 0 moves split to the front. The margins then leave
            // the outer edges of the three buttons flush.
            QuickPaymentActions.Children.Remove(QuickSplitMainButton);
            QuickPaymentActions.Children.Insert(0, QuickSplitMainButton);
            QuickSplitMainButton.Margin = new Thickness(0, 0, 3, 0);
            QuickCashMainButton.Margin = new Thickness(3, 0, 3, 0);
            QuickCardMainButton.Margin = new Thickness(3, 0, 0, 0);
            QuickCashMainButton.Content = "NAKİT";
            QuickCardMainButton.Content = "KART";
            BackToTablesButton.Visibility = Visibility.Collapsed;
            ChangeTableButton.Visibility = Visibility.Collapsed;
            MergeTableButton.Visibility = Visibility.Collapsed;
            MoveProductButton.Visibility = Visibility.Collapsed;
            ReserveKitchenButton.Visibility = Visibility.Collapsed;
            QuickNameButton.Visibility = Visibility.Visible;
            QuickTicketPanel.Visibility = Visibility.Collapsed;
        }
    }

    private void RefreshQuickAutoPrintButton()
    {
        if (QuickAutoPrintButton is null) return;
        // Reads the saved setting on each call, so after QuickAutoPrint_Click saves a change the
        // label and colour follow it: green when on, slate when off.
        QuickAutoPrintButton.Visibility = initialChannel == "Hızlı Satış"
            ? Visibility.Visible : Visibility.Collapsed;
        var enabled = SalesScreenSettingsService.Load().QuickSalePrintReceipt;
        QuickAutoPrintButton.Content = enabled ? "🖨 OTOMATİK YAZ: AÇIK" : "🖨 OTOMATİK YAZ: KAPALI";
        QuickAutoPrintButton.Background = new SolidColorBrush(
            (Color)ColorConverter.ConvertFromString(enabled ? "#15803D" : "#64748B"));
    }

    private void QuickAutoPrint_Click(object sender, RoutedEventArgs e)
    {
        if (initialChannel != "Hızlı Satış") return;
        var settings = SalesScreenSettingsService.Load();
        // Toggles the persisted flag and saves it before refreshing, so the button reflects what
        // was stored.
        settings.QuickSalePrintReceipt = !settings.QuickSalePrintReceipt;
        SalesScreenSettingsService.Save(settings);
        RefreshQuickAutoPrintButton();
    }

    /// <summary>
    /// Hızlı Satış siparişinin müşteri adını İSİM butonunda gösterir.
    /// </summary>
    private void RefreshQuickNameButton()
    {
        if (QuickNameButton is null || initialChannel != "Hızlı Satış") return;
        using var db = new AppDbContext();
        // A short-lived context per call, queried for the name alone. A missing order or a null
        // name leaves the plain "İSİM" label.
        var name = db.RestaurantOrders.Where(x => x.Id == orderId)
            .Select(x => x.CustomerName).FirstOrDefault() ?? "";
        QuickNameButton.Content = string.IsNullOrWhiteSpace(name)
            ? "👤 İSİM" : $"👤 İSİM: {name}";
    }

    private void QuickTicketBarcode_KeyDown(object sender, KeyEventArgs e)
    {
        // Only Enter triggers a ticket load and is marked handled; other keys pass through to the
        // box unchanged.
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        QuickTicketLoad_Click(sender, e);
    }
}
