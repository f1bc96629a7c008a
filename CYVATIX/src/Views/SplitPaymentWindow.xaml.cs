/*
 * A WPF dialog that collects a bill in several parts, by payment type. The caller passes the
 * amount still owed and, optionally, the order items. The user builds an amount in one of three
 * ways: tapping item rows, using fraction buttons, or typing with the keyboard or on-screen
 * numpad. Pressing a payment button then accepts that part. When PaymentHandler is set, every
 * accepted part, discount or complimentary action goes to a caller handler that returns the new
 * balance, and UpdateRemaining re-syncs the window from it. Without a PaymentHandler, the first
 * accepted part closes the dialog with Amount, ChangeAmount and PaymentType filled in.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CYVATIX.Models;
using CYVATIX.Services;

namespace CYVATIX.Views
{
    public partial class SplitPaymentWindow : Window
    {
        /// <summary>
        /// Balance still owed, kept non-negative by UpdateRemaining. It is the upper bound for
        /// SetAmount and for item selection.
        /// </summary>
        private decimal remaining;
        /// <summary>
        /// Receives the accepted amount and the payment type text and must return the new balance.
        /// When it is null, Accept closes the dialog instead of staying open for further parts.
        /// </summary>
        public Func<decimal, string, decimal>? PaymentHandler { get; set; }
        /// <summary>
        /// Gets the entered value and whether it is a percentage, and returns the new balance. It
        /// is set only by EnableOrderDiscount, and its presence is one of the conditions for
        /// sending numpad input to the discount box.
        /// </summary>
        private Func<decimal, bool, decimal>? discountHandler;
        /// <summary>
        /// Only a request flag. ActiveNumpadBox rechecks the handler, the panel visibility and the
        /// finished state before honouring it.
        /// </summary>
        private bool numpadTargetsDiscount;

        private void DiscountValueBox_GotFocus(object sender, RoutedEventArgs e) => SelectDiscountForNumpad();
        private void DiscountValueBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) => SelectDiscountForNumpad();
        private void DiscountTypeBox_SelectionChanged(object sender, SelectionChangedEventArgs e) => SelectDiscountForNumpad();

        /// <summary>
        /// Ignored unless discounts are enabled, the panel is visible and payment is still open. It
        /// marks the discount box with a thicker orange border.
        /// </summary>
        private void SelectDiscountForNumpad()
        {
            if (discountHandler == null || OrderDiscountPanel.Visibility != Visibility.Visible || IsPaymentFinished)
                return;

            numpadTargetsDiscount = true;
            DiscountValueBox.BorderBrush = new SolidColorBrush(Color.FromRgb(234, 88, 12));
            DiscountValueBox.BorderThickness = new Thickness(2);
            AmountBox.BorderBrush = new SolidColorBrush(Color.FromRgb(245, 158, 11));
        }

        private void AmountBox_GotFocus(object sender, RoutedEventArgs e) => SelectPaymentForNumpad();
        private void AmountBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) => SelectPaymentForNumpad();

        /// <summary>
        /// Returns the numpad to the amount box and restores the discount box's grey one-pixel
        /// border.
        /// </summary>
        private void SelectPaymentForNumpad()
        {
            numpadTargetsDiscount = false;
            DiscountValueBox.BorderBrush = new SolidColorBrush(Color.FromRgb(209, 213, 219));
            DiscountValueBox.BorderThickness = new Thickness(1);
            AmountBox.BorderBrush = new SolidColorBrush(Color.FromRgb(245, 158, 11));
        }

        /// <summary>
        /// Falls back to AmountBox whenever any condition fails. For example, after payment
        /// finishes, numpad keys go to AmountBox even if the flag is still true.
        /// </summary>
        private TextBox ActiveNumpadBox =>
            numpadTargetsDiscount && discountHandler != null && !IsPaymentFinished && OrderDiscountPanel.Visibility == Visibility.Visible
                ? DiscountValueBox
                : AmountBox;

        /// <summary>
        /// existingAmount is the discount already on the order, shown in the label straight away.
        /// </summary>
        public void EnableOrderDiscount(Func<decimal, bool, decimal> handler, decimal existingAmount)
        {
            discountHandler = handler;
            OrderDiscountPanel.Visibility = Visibility.Visible;
            SetDiscountLabel(existingAmount);
        }

        private void SetDiscountLabel(decimal amount)
        {
            // Amounts of 0.001 or less count as no discount and clear the label. Otherwise the
            // amount is shown with a minus sign in the current culture's N2 format.
            AppliedDiscountText.Text = amount > 0.001m ? $"−{amount:N2} TL" : "";
        }

        /// <summary>
        /// A value of 0 is accepted so the handler can remove the discount. Index 1 of
        /// DiscountTypeBox means percent, and any other index means a TL amount. On success the
        /// balance and label are refreshed, the box is cleared and the numpad returns to the
        /// payment amount. If the handler throws, only its base exception message is shown and no
        /// window state changes.
        /// </summary>
        private void ApplyDiscount_Click(object sender, RoutedEventArgs e)
        {
            if (discountHandler == null || IsPaymentFinished) return;
            if (!TryAmount(DiscountValueBox.Text, out var discountValue) || discountValue < 0m)
            {
                MessageBox.Show("Geçerli TL tutarı veya yüzde girin (kaldırmak için 0).", "İSKONTO");
                return;
            }
            try
            {
                var percent = DiscountTypeBox.SelectedIndex == 1;
                var rest = discountHandler(discountValue, percent);
                UpdateRemaining(rest);
                if (CurrentDiscountHandler != null)
                    SetDiscountLabel(CurrentDiscountHandler());
                DiscountValueBox.Text = "";
                SelectPaymentForNumpad();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.GetBaseException().Message, "İSKONTO UYGULANAMADI");
            }
        }

        /// <summary>
        /// Returns the total discount now applied; used only to refresh the discount label.
        /// </summary>
        public Func<decimal>? CurrentDiscountHandler { get; set; }

        /// <summary>
        /// Receives whether everything is complimentary plus the chosen (item id, quantity) pairs,
        /// and returns the new balance.
        /// </summary>
        public Func<bool, IReadOnlyList<(int OrderItemId, decimal Quantity)>, decimal>? ComplimentaryHandler { get; set; }
        /// <summary>
        /// Supplies the current order items so the list can be rebuilt after a complimentary
        /// action.
        /// </summary>
        public Func<List<RestaurantOrderItem>>? ReloadItemsHandler { get; set; }
        public bool IsPaymentFinished { get; private set; }

        /// <summary>
        /// Central refresh after every handler result. A negative balance is clamped to zero, and
        /// all selections, the typed amount and the change display are cleared. A balance of 0.001
        /// or less counts as finished and disables the action panel and the product list. The
        /// dialog closes only in handler mode and only while the window is visible, since setting
        /// DialogResult on a window not shown as a dialog throws.
        /// </summary>
        public void UpdateRemaining(decimal amount)
        {
            remaining = Math.Max(0, amount);
            RemainingText.Text = $"{remaining:N2} TL";
            foreach (var line in paymentLines)
                line.SelectedQuantity = 0;
            ProductList.Items.Refresh();
            SelectedTotalText.Text = "0,00 TL";
            AmountBox.Text = "";
            ChangeText.Text = "0,00 TL";
            IsPaymentFinished = remaining <= 0.001m;
            PaymentActionsPanel.IsEnabled = !IsPaymentFinished;
            ProductList.IsEnabled = !IsPaymentFinished;
            if (IsPaymentFinished)
            {
                RemainingText.Text = "0,00 TL - TAMAMLANDI";
                if (PaymentHandler != null && IsVisible)
                    DialogResult = true;
            }
        }

        public decimal Amount { get; private set; }
        public decimal ChangeAmount { get; private set; }
        /// <summary>
        /// Shortcut for a window with no item list, INPOS buttons governed by settings, and the
        /// "Masa" button profile.
        /// </summary>
        public SplitPaymentWindow(decimal remaining)
            : this(remaining, null, false, "Masa")
        {
        }

        public string PaymentType { get; private set; } = "";
        private readonly List<PaymentLine> paymentLines = new();

        /// <summary>
        /// Items with zero or negative quantity and discount rows never become payment lines, so
        /// they cannot be selected.
        /// </summary>
        public SplitPaymentWindow(decimal remaining, IEnumerable<RestaurantOrderItem>? items, bool hideInposButtons, string paymentContext = "Masa")
        {
            InitializeComponent();
            this.remaining = remaining;
            RemainingText.Text = $"{remaining:N2} TL";
            AmountBox.Text = "";
            paymentLines = (items ?? Enumerable.Empty<RestaurantOrderItem>())
                .Where(x => x.Quantity > 0 && !RestaurantDiscountService.IsDiscount(x))
                .Select(x => new PaymentLine { Source = x })
                .ToList();
            ProductList.ItemsSource = paymentLines;
            SelectedTotalText.Text = "0,00 TL";
            // Range(2, 19) yields the 19 divisors 2 through 20, with 5 preselected.
            NBox.ItemsSource = Enumerable.Range(2, 19).ToList();
            NBox.SelectedItem = 5;
            var settings = OkcSettingsService.Load();
            // A "Hızlı Satış" context, matched case-insensitively, uses the quick-sale profile;
            // any other context uses the table profile. A missing profile falls back to a default
            // one.
            var buttonProfile = paymentContext.Equals("Hızlı Satış", StringComparison.OrdinalIgnoreCase)
                ? settings.QuickPaymentButtons
                : settings.TablePaymentButtons;
            buttonProfile ??= new PaymentButtonProfile();
            CashButton.Visibility = Visibility.Visible;
            CardButton.Visibility = Visibility.Visible;
            VoucherButton.Visibility = buttonProfile.ShowVoucher ? Visibility.Visible : Visibility.Collapsed;
            AllCashButton.Visibility = Visibility.Collapsed;
            AllCardButton.Visibility = Visibility.Collapsed;
            OpenAccountButton.Visibility = buttonProfile.ShowOpenAccount ? Visibility.Visible : Visibility.Collapsed;
            InposCashButton.Visibility = buttonProfile.ShowInposCash ? Visibility.Visible : Visibility.Collapsed;
            InposCardButton.Visibility = buttonProfile.ShowInposCard ? Visibility.Visible : Visibility.Collapsed;
            InposPartialButton.Visibility = buttonProfile.ShowInposPartial ? Visibility.Visible : Visibility.Collapsed;
            // INPOS cash and card also need OKC mode with a local GMP3 setup. INPOS partial needs
            // OKC mode and an enabled TSM device that has a match id.
            var hasOkc = settings.OkcMode && OkcSettingsService.HasLocalGmp3(settings);
            var hasTsm = settings.OkcMode && settings.Devices.Any(x => x.Enabled && x.ConnectionType.Equals("TSM", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(x.TsmMatchId));
            // These assignments override the profile-only visibility set just above.
            // hideInposButtons hides all three buttons regardless of settings.
            if (hideInposButtons)
            {
                InposCashButton.Visibility = Visibility.Collapsed;
                InposCardButton.Visibility = Visibility.Collapsed;
                InposPartialButton.Visibility = Visibility.Collapsed;
            }
            else
            {
                InposCashButton.Visibility = hasOkc && buttonProfile.ShowInposCash ? Visibility.Visible : Visibility.Collapsed;
                InposCardButton.Visibility = hasOkc && buttonProfile.ShowInposCard ? Visibility.Visible : Visibility.Collapsed;
                InposPartialButton.Visibility = hasTsm && buttonProfile.ShowInposPartial ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Null input becomes empty, and NumberStyles.Number also accepts a sign and thousands
        /// separators. Under a comma-decimal culture, "1.250" has a dot but no comma, so it is
        /// parsed invariantly as 1.25, not 1250. The N2 text "1.250,00" produced by SetAmount
        /// contains the comma, takes the culture path and reads back as 1250.
        /// </summary>
        private static bool TryAmount(string text, out decimal value)
        {
            text = (text ?? "").Trim();
            // A dot without the culture's decimal separator is read as the decimal point.
            // Otherwise the current culture is tried first. The fallback replaces commas with dots
            // and parses as invariant. For example, "12,50" under tr-TR parses directly as 12.50.
            var dec = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
            if (text.Contains('.') && !text.Contains(dec))
                return decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out value);
            return decimal.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out value)
                || decimal.TryParse(text.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Clamps the value into the range 0 to remaining. Zero leaves the box empty rather than
        /// showing "0,00", so a later INPOS press still fills in the full balance.
        /// </summary>
        private void SetAmount(decimal value)
        {
            value = Math.Max(0, Math.Min(remaining, value));
            AmountBox.Text = value <= 0 ? "" : value.ToString("N2");
        }

        /// <summary>
        /// Rejects a missing, unparseable or non-positive amount. An amount above the balance is
        /// treated as cash tendered: with 80 owed and 100 typed, ChangeAmount is 20 and Amount is
        /// 80. The part recorded never exceeds the balance.
        /// </summary>
        private void Accept(string type)
        {
            if (IsPaymentFinished)
                return;
            if (!TryAmount(AmountBox.Text, out var a) || a <= 0)
            {
                MessageBox.Show("Geçerli bir tahsilat tutarı seçin veya girin.", "PARÇALI ÖDEME");
                return;
            }
            ChangeAmount = Math.Max(0, a - remaining);
            Amount = Math.Min(a, remaining);
            PaymentType = type;
            if (PaymentHandler != null)
            {
                UpdateRemaining(PaymentHandler(Amount, PaymentType));
                return;
            }
            DialogResult = true;
        }

        /// <summary>
        /// The null check covers calls made before ChangeText is assigned. Unparseable text shows
        /// zero change.
        /// </summary>
        private void AmountBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (ChangeText == null)
                return;
            var a = TryAmount(AmountBox.Text, out var v) ? v : 0;
            var ch = Math.Max(0, a - remaining);
            ChangeText.Text = $"{ch:N2} TL";
        }

        /// <summary>
        /// Walks up the visual tree from the clicked element to its row. If a Button is met first,
        /// such as the row's minus button, the click is left for that button. Marking the event
        /// handled stops the ListBox's own selection behaviour.
        /// </summary>
        private void ProductList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var dep = e.OriginalSource as DependencyObject;
            while (dep != null && dep is not ListBoxItem)
            {
                if (dep is Button)
                    return;
                dep = VisualTreeHelper.GetParent(dep);
            }
            if (dep is not ListBoxItem item || item.DataContext is not PaymentLine line)
                return;
            AddOneUnit(line);
            e.Handled = true;
        }

        /// <summary>
        /// Adds one unit, or only the fraction left on the line. For example, with 2.5 ordered and
        /// 2 selected it adds 0.5. The step is refused with a beep when all selected totals would
        /// exceed the balance by more than 0.01.
        /// </summary>
        private void AddOneUnit(PaymentLine line)
        {
            var lineRemaining = Math.Max(0, line.Quantity - line.SelectedQuantity);
            if (lineRemaining <= 0.0001m)
                return;

            var nextQuantity = line.SelectedQuantity + Math.Min(1m, lineRemaining);
            var nextTotal = Math.Round(line.UnitTotal * nextQuantity, 2, MidpointRounding.AwayFromZero);
            var otherSelected = paymentLines
                .Where(x => !ReferenceEquals(x, line))
                .Sum(x => x.SelectedTotal);
            if (otherSelected + nextTotal - remaining > 0.01m)
            {
                SystemSounds.Beep.Play();
                return;
            }

            line.SelectedQuantity = nextQuantity;
            RefreshProductSelection();
        }

        /// <summary>
        /// The button's Tag carries its row. A fractional selection first loses its fraction, then
        /// whole units follow: 2.5 becomes 2, then 1, then 0.
        /// </summary>
        private void ProductMinus_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button || button.Tag is not PaymentLine line)
                return;
            if (line.SelectedQuantity <= 0.0001m)
                return;

            var step = line.SelectedQuantity % 1m == 0m ? 1m : line.SelectedQuantity % 1m;
            line.SelectedQuantity = Math.Max(0, line.SelectedQuantity - step);
            RefreshProductSelection();
            e.Handled = true;
        }

        private void ProductList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        /// <summary>
        /// Items.Refresh is needed because PaymentLine raises no change notifications. The selected
        /// total becomes the amount, capped at the balance by SetAmount.
        /// </summary>
        private void RefreshProductSelection()
        {
            ProductList.Items.Refresh();
            var selected = paymentLines.Sum(x => x.SelectedTotal);
            SelectedTotalText.Text = $"{selected:N2} TL";
            if (selected > 0.001m)
                SetAmount(selected);
            else
                AmountBox.Text = "";
        }

        /// <summary>
        /// Greedy in list order. Whole lines are taken while the running total stays within the
        /// balance plus 0.01. The first line that does not fit gets as many whole units as fit, and
        /// then the loop stops. Example: with 100 owed and lines of 60 (2 × 30) and 50 (5 × 10),
        /// the first line is taken whole; 110 exceeds 100.01, 40 is left, floor(40 / 10) gives 4
        /// units, and the total is 100.
        /// </summary>
        private void SelectAllItems_Click(object sender, RoutedEventArgs e)
        {
            foreach (var line in paymentLines)
                line.SelectedQuantity = 0;

            var current = 0m;
            foreach (var line in paymentLines)
            {
                var roundedLineTotal = Math.Round(line.Total, 2, MidpointRounding.AwayFromZero);
                if (current + roundedLineTotal <= remaining + 0.01m)
                {
                    line.SelectedQuantity = line.Quantity;
                    current += roundedLineTotal;
                    continue;
                }

                var need = Math.Max(0, remaining - current);
                if (need <= 0.001m)
                    break;
                if (line.UnitTotal <= 0)
                    break;

                var partialQuantity = Math.Min(line.Quantity, Math.Floor(need / line.UnitTotal));
                // Floor gives 0 for a line of less than one unit, so such a line is taken whole
                // when its rounded total fits what is left.
                if (partialQuantity <= 0 && line.Quantity < 1 && roundedLineTotal <= need + 0.01m)
                    partialQuantity = line.Quantity;
                line.SelectedQuantity = partialQuantity;
                current += line.SelectedTotal;
                break;
            }
            RefreshProductSelection();
        }

        private void ClearSelectedItems_Click(object sender, RoutedEventArgs e)
        {
            foreach (var line in paymentLines)
                line.SelectedQuantity = 0;
            RefreshProductSelection();
        }

        private void AllAmount_Click(object sender, RoutedEventArgs e)
        {
            SelectPaymentForNumpad();
            SetAmount(remaining);
        }

        /// <summary>
        /// The button's Tag holds the divisor; a missing, non-numeric or non-positive Tag does
        /// nothing. With 100 owed and Tag 3 the amount becomes 33.33.
        /// </summary>
        private void Fraction_Click(object sender, RoutedEventArgs e)
        {
            SelectPaymentForNumpad();
            if (sender is Button b && int.TryParse(b.Tag?.ToString(), out var n) && n > 0)
                SetAmount(Math.Round(remaining / n, 2, MidpointRounding.AwayFromZero));
        }

        private void FractionN_Click(object sender, RoutedEventArgs e)
        {
            SelectPaymentForNumpad();
            // Falls back to 5 when nothing valid is selected in NBox.
            var n = NBox.SelectedItem is int v ? v : 5;
            SetAmount(Math.Round(remaining / n, 2, MidpointRounding.AwayFromZero));
        }

        /// <summary>
        /// Each key's Tag is a digit, "," or ".". Dots and spaces are stripped first, so N2 text
        /// such as "1.250,00" continues as "1250,00". Both separator keys append a comma, and a
        /// second separator is ignored.
        /// </summary>
        private void Numpad_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.Tag is not string digit)
                return;
            var box = ActiveNumpadBox;
            var cur = box.Text.Replace(".", "").Replace(" ", "");
            if ((digit == "," || digit == ".") && cur.Contains(','))
                return;
            if (digit == "," || digit == ".")
                cur += ",";
            else
                cur += digit;
            box.Text = cur;
            box.CaretIndex = box.Text.Length;
        }

        /// <summary>
        /// Removes the last character of whichever box the numpad currently targets.
        /// </summary>
        private void NumpadBack_Click(object sender, RoutedEventArgs e)
        {
            var box = ActiveNumpadBox;
            if (box.Text.Length > 0)
                box.Text = box.Text[..^1];
            box.CaretIndex = box.Text.Length;
        }

        /// <summary>
        /// An empty amount means the whole remaining balance is sent to the INPOS cash payment.
        /// </summary>
        private void InposCash_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(AmountBox.Text))
                SetAmount(remaining);
            Accept("INPOS NAKİT");
        }

        /// <summary>
        /// Same empty-amount default as INPOS cash, recorded as a partial INPOS payment.
        /// </summary>
        private void InposPartial_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(AmountBox.Text))
                SetAmount(remaining);
            Accept("INPOS KISMİ");
        }

        /// <summary>
        /// Same empty-amount default, recorded as an INPOS card payment.
        /// </summary>
        private void InposCard_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(AmountBox.Text))
                SetAmount(remaining);
            Accept("INPOS KART");
        }

        /// <summary>
        /// Always sets the full balance first, so any typed or selected amount is replaced.
        /// </summary>
        private void AllCash_Click(object sender, RoutedEventArgs e)
        {
            SetAmount(remaining);
            Accept("Nakit");
        }

        private void AllCard_Click(object sender, RoutedEventArgs e)
        {
            SetAmount(remaining);
            Accept("Kredi Kartı");
        }

        /// <summary>
        /// Bypasses Accept and PaymentHandler: the whole balance is recorded as an open account and
        /// the dialog closes even in handler mode.
        /// </summary>
        private void OpenAccount_Click(object sender, RoutedEventArgs e)
        {
            Amount = remaining;
            PaymentType = "Açık Hesap";
            DialogResult = true;
        }

        private void Cash_Click(object sender, RoutedEventArgs e) => Accept("Nakit");
        private void Card_Click(object sender, RoutedEventArgs e) => Accept("Kredi Kartı");
        private void Voucher_Click(object sender, RoutedEventArgs e) => Accept("Yemek Çeki");

        private void ComplimentaryItems_Click(object sender, RoutedEventArgs e) => ApplyComplimentary(false);
        private void ComplimentaryAll_Click(object sender, RoutedEventArgs e) => ApplyComplimentary(true);

        /// <summary>
        /// Passes item ids with their selected quantities; the "all" mode needs no selection.
        /// Nothing happens unless the user confirms. If a balance remains and a reload handler
        /// exists, the lines are rebuilt with the constructor's filter so that complimentary items
        /// disappear. UpdateRemaining then clears selections and may close the window.
        /// </summary>
        private void ApplyComplimentary(bool all)
        {
            if (ComplimentaryHandler == null || IsPaymentFinished) return;
            var selected = paymentLines
                .Where(x => x.SelectedQuantity > 0.0001m)
                .Select(x => (x.Source.Id, x.SelectedQuantity))
                .ToList();
            if (!all && selected.Count == 0)
            {
                MessageBox.Show("İkram yapılacak ürüne dokunarak adet seçin.", "İKRAM");
                return;
            }
            if (MessageBox.Show(all
                    ? "Masadaki ödenmemiş ürünlerin tamamı ikram edilsin mi?"
                    : "Seçtiğiniz ürün adetleri ikram olarak kaydedilsin mi?",
                    "İKRAM ONAYI", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
            try
            {
                var rest = ComplimentaryHandler(all, selected);
                if (ReloadItemsHandler != null && rest > 0.001m)
                {
                    paymentLines.Clear();
                    paymentLines.AddRange(ReloadItemsHandler()
                        .Where(x => x.Quantity > 0 && !RestaurantDiscountService.IsDiscount(x))
                        .Select(x => new PaymentLine { Source = x }));
                    ProductList.Items.Refresh();
                }
                UpdateRemaining(rest);
            }
            catch (Exception ex)
            {
                MessageBox.Show("İkram kaydedilemedi: " + ex.GetBaseException().Message, "İKRAM");
            }
        }

        /// <summary>
        /// Closes with a false result; parts already sent to PaymentHandler are not undone here.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

        /// <summary>
        /// Row wrapper that adds a selected quantity to an order item. Its display properties are
        /// read by the list's item template.
        /// </summary>
        private sealed class PaymentLine
        {
            public RestaurantOrderItem Source { get; init; } = null!;
            public string ProductName => Source.ProductName;
            public string Note => Source.Note;
            public decimal Quantity => Source.Quantity;
            public decimal Total => Source.Total;
            public decimal SelectedQuantity { get; set; }
            /// <summary>
            /// Per-unit share of the line total. For 3 items totalling 100 it is 33.333…, so
            /// selecting 2 gives a SelectedTotal of 66.67. Price is used only when quantity is not
            /// positive, and the constructor filters out such lines.
            /// </summary>
            public decimal UnitTotal => Quantity > 0 ? Total / Quantity : Source.Price;
            public decimal SelectedTotal => Math.Round(UnitTotal * SelectedQuantity, 2, MidpointRounding.AwayFromZero);
            public string QuantityText => $"{Quantity:0.###} x";
            /// <summary>
            /// Quantities show up to three decimals without trailing zeros, for example "SEÇİLEN
            /// 1.5 / 3" in an invariant-style culture.
            /// </summary>
            public string SelectionText => SelectedQuantity > 0 ? $"SEÇİLEN {SelectedQuantity:0.###} / {Quantity:0.###}" : $"0 / {Quantity:0.###}";
            /// <summary>
            /// Selected rows get a pale amber background, and unselected rows stay transparent.
            /// </summary>
            public Brush SelectionBrush => SelectedQuantity > 0
                ? new SolidColorBrush(Color.FromRgb(254, 243, 199))
                : Brushes.Transparent;
            public Brush SelectionForeground => SelectedQuantity > 0
                ? new SolidColorBrush(Color.FromRgb(146, 64, 14))
                : new SolidColorBrush(Color.FromRgb(100, 116, 139));
        }
    }
}
