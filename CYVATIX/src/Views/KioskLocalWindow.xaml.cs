/*
 * Runs a self-service kiosk screen: it loads sellable products, shows category buttons and product
 * cards, collects picks into an in-memory cart, and takes payment by card on the local GMP3 /
 * İNPOS device. The fields products, cart, selectedCategory and portraitMode are shared state;
 * BuildCategories and BuildProducts rebuild the whole UI from them each time a category or layout
 * changes. The order is only written to the database (table, order, items, kitchen print, sale,
 * stock, payment and cash rows) after the device approves the sale. Closing the window in any way
 * requires the password of an active Patron or Yönetici user.
 */
using CYVATIX.Data;
using CYVATIX.Models;
using CYVATIX.Services;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CYVATIX.Views
{
    public partial class KioskLocalWindow : Window
    {
        private readonly string kioskName;
        private readonly string businessName;
        private readonly List<Product> products = new();
        private readonly List<KioskCartLine> cart = new();
        private bool allowClose;
        /// <summary>
        /// "TÜMÜ" is the all-categories value. It must stay identical to the first button built in
        /// BuildCategories and to the check in BuildProducts, because that check uses an exact,
        /// case-sensitive comparison.
        /// </summary>
        private string selectedCategory = "TÜMÜ";
        /// <summary>
        /// Set while a card sale is in progress, so that Cart_Click ignores further taps until
        /// PayByCardAsync has finished.
        /// </summary>
        private bool paymentBusy;
        private bool portraitMode;
        /// <summary>
        /// Written by SavePaidOrder and read by PayByCardAsync afterwards to choose the kitchen
        /// line in the success message.
        /// </summary>
        private bool kitchenPrintFailed;

        public KioskLocalWindow(string businessName, string kioskName)
        {
            InitializeComponent();
            // Blank names fall back to fixed defaults. Other names are trimmed, so the order and
            // sale records get the trimmed kiosk name.
            this.businessName = string.IsNullOrWhiteSpace(businessName) ? "GALRELIX RESTORAN" : businessName.Trim();
            this.kioskName = string.IsNullOrWhiteSpace(kioskName) ? "KIOSK-1" : kioskName.Trim();
            BusinessText.Text = this.businessName + " • SELF SERVİS KİOSK";
            KioskNameText.Text = this.kioskName;
            TerminalText.Text = OkcSettingsService.CurrentTerminalLabel + " • GMP3 YEREL";
            // Products are loaded once the window is loaded, not in the constructor. The category
            // and product panels are filled at that point.
            Loaded += (_, _) => LoadProducts();
            Closing += KioskLocalWindow_Closing;
            // Colours the mode buttons for the default landscape layout before the first render.
            UpdateModeButtons();
        }

        private void LandscapeMode_Click(object sender, RoutedEventArgs e)
        {
            portraitMode = false;
            UpdateModeButtons();
            // The cards are rebuilt because their width, height, image height and font size all
            // depend on portraitMode.
            BuildProducts();
        }

        private void PortraitMode_Click(object sender, RoutedEventArgs e)
        {
            portraitMode = true;
            UpdateModeButtons();
            BuildProducts();
        }

        private void UpdateModeButtons()
        {
            if (LandscapeModeButton == null || PortraitModeButton == null)
            {
                return;
            }

            // Orange marks the active mode and slate marks the inactive one. The same orange marks
            // the selected category button.
            LandscapeModeButton.Background = portraitMode
                ? new SolidColorBrush(Color.FromRgb(52, 64, 84))
                : new SolidColorBrush(Color.FromRgb(249, 115, 22));
            PortraitModeButton.Background = portraitMode
                ? new SolidColorBrush(Color.FromRgb(249, 115, 22))
                : new SolidColorBrush(Color.FromRgb(52, 64, 84));
        }

        private void LoadProducts()
        {
            using var db = new AppDbContext();
            products.Clear();
            // Ingredient products are left out, and the rest are sorted by category and then name.
            // That sort decides card order in the "TÜMÜ" view and in each filtered view.
            products.AddRange(db.Products.Where(x => !x.IsIngredient).OrderBy(x => x.Category).ThenBy(x => x.Name).ToList());
            BuildCategories();
            BuildProducts();
            RefreshCart();
        }

        private void BuildCategories()
        {
            CategoryPanel.Children.Clear();
            // Blank categories are shown as "DİĞER" and the others are trimmed. Duplicates are
            // removed ignoring case, so "Tatlı" and "tatlı " become one button, whichever spelling
            // comes first. "TÜMÜ" is always placed first, ahead of the sorted names.
            var cats = new[] { "TÜMÜ" }.Concat(products.Select(x => string.IsNullOrWhiteSpace(x.Category) ? "DİĞER" : x.Category.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x));
            foreach (var c in cats)
            {
                // The highlight is matched ignoring case, so the selected button stays orange
                // however the category name is cased.
                var selected = c.Equals(selectedCategory, StringComparison.OrdinalIgnoreCase);
                var b = new Button
                {
                    Content = c,
                    Tag = c,
                    Height = 54,
                    MinWidth = 125,
                    Margin = new Thickness(0, 0, 10, 0),
                    Padding = new Thickness(18, 0, 18, 0),
                    FontSize = 15,
                    FontWeight = FontWeights.Bold,
                    BorderThickness = new Thickness(selected ? 0 : 1),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(208, 213, 221)),
                    Background = selected ? new SolidColorBrush(Color.FromRgb(249, 115, 22)) : Brushes.White,
                    Foreground = selected ? Brushes.White : new SolidColorBrush(Color.FromRgb(52, 64, 84))
                };
                b.Click += Category_Click;
                CategoryPanel.Children.Add(b);
            }
        }

        private void Category_Click(object sender, RoutedEventArgs e)
        {
            // The category name is carried in the button's Tag. This field is then matched in
            // BuildProducts.
            if (sender is not Button { Tag: string c }) return;
            selectedCategory = c;
            // Both panels are rebuilt: the category bar so the highlight moves, and the products
            // so the filter applies.
            BuildCategories();
            BuildProducts();
        }

        private void BuildProducts()
        {
            ProductPanel.Children.Clear();
            // Each product's category is normalised the same way as in BuildCategories, so a
            // product with a blank category appears under "DİĞER".
            var list = selectedCategory == "TÜMÜ" ? products : products.Where(x => string.Equals(string.IsNullOrWhiteSpace(x.Category) ? "DİĞER" : x.Category.Trim(), selectedCategory, StringComparison.OrdinalIgnoreCase)).ToList();
            using var db = new AppDbContext();
            foreach (var p in list)
            {
                // Runs up to two database queries per card. A product counts as having extras if
                // it has its own extra group or its raw Category string has one. This is the same
                // test HasExtras repeats when the card is tapped.
                var hasExtras = db.ProductExtraGroups.Any(x => x.ProductId == p.Id) ||
                                db.CategoryExtraGroups.Any(x => x.Category == p.Category);

                // Portrait cards are narrower and taller with a larger image area: 205×405 with a
                // 240-high image, against 250×335 with a 178-high image.
                var cardWidth = portraitMode ? 205 : 250;
                var cardHeight = portraitMode ? 405 : 335;
                var imageHeight = portraitMode ? 240 : 178;
                var card = new Border
                {
                    Width = cardWidth,
                    MinHeight = cardHeight,
                    Margin = new Thickness(10),
                    Padding = new Thickness(12),
                    Background = Brushes.White,
                    BorderBrush = new SolidColorBrush(Color.FromRgb(234, 236, 240)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(20)
                };
                var stack = new StackPanel();
                var imageBorder = new Border
                {
                    Height = imageHeight,
                    Background = new SolidColorBrush(Color.FromRgb(242, 244, 247)),
                    CornerRadius = new CornerRadius(15),
                    ClipToBounds = true
                };
                var image = ProductImageStorage.Resolve(p.ImageUrl, p.Id, null);
                // If no file is found or the image fails to decode, the grey placeholder border is
                // left empty rather than stopping the build.
                if (!string.IsNullOrWhiteSpace(image) && File.Exists(image))
                {
                    try
                    {
                        var bmp = new BitmapImage();
                        bmp.BeginInit();
                        // OnLoad reads the whole image during EndInit, so the file is not kept
                        // open while the card is on screen.
                        bmp.CacheOption = BitmapCacheOption.OnLoad;
                        bmp.UriSource = new Uri(image, UriKind.Absolute);
                        bmp.EndInit();
                        imageBorder.Child = new Image { Source = bmp, Stretch = Stretch.UniformToFill };
                    }
                    catch { }
                }
                stack.Children.Add(imageBorder);

                stack.Children.Add(new TextBlock
                {
                    Text = p.Name,
                    FontSize = portraitMode ? 18 : 19,
                    FontWeight = FontWeights.ExtraBold,
                    Foreground = new SolidColorBrush(Color.FromRgb(16, 24, 40)),
                    TextWrapping = TextWrapping.Wrap,
                    TextAlignment = TextAlignment.Center,
                    Margin = new Thickness(3, 12, 3, 4),
                    MinHeight = portraitMode ? 70 : 48
                });

                // Fiyat + EXTRA satırı (sabit düzen)
                var priceRow = new Grid();
                priceRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                priceRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var price = new TextBlock
                {
                    Text = p.Price.ToString("N2") + " TL",
                    FontSize = 21,
                    FontWeight = FontWeights.ExtraBold,
                    Foreground = new SolidColorBrush(Color.FromRgb(234, 88, 12)),
                    VerticalAlignment = VerticalAlignment.Center
                };

                // The price sits in the star column and the EXTRA badge, if any, in the auto
                // column. The badge stays right-aligned whatever the price width.
                priceRow.Children.Add(price);

                if (hasExtras)
                {
                    var extra = new Border
                    {
                        Background = new SolidColorBrush(Color.FromRgb(255, 247, 237)),
                        CornerRadius = new CornerRadius(8),
                        Padding = new Thickness(8, 4, 8, 4),
                        Child = new TextBlock
                        {
                            Text = "EXTRA",
                            FontSize = 11,
                            FontWeight = FontWeights.ExtraBold,
                            Foreground = new SolidColorBrush(Color.FromRgb(194, 65, 12))
                        }
                    };
                    Grid.SetColumn(extra, 1);
                    priceRow.Children.Add(extra);
                }

                stack.Children.Add(priceRow);

                var add = new Button
                {
                    Content = hasExtras ? "SEÇENEKLER / SEPETE EKLE" : "SEPETE EKLE",
                    Tag = p.Id,
                    Height = portraitMode ? 56 : 50,
                    Margin = new Thickness(0, 10, 0, 0),
                    Background = new SolidColorBrush(Color.FromRgb(249, 115, 22)),
                    Foreground = Brushes.White,
                    FontSize = 14,
                    FontWeight = FontWeights.ExtraBold,
                    BorderThickness = new Thickness(0)
                };
                add.Click += Add_Click;
                stack.Children.Add(add);

                card.Child = stack;
                ProductPanel.Children.Add(card);
            }
        }

        private void Add_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button { Tag: int id }) return;
            // The product is found in the already loaded list, so the cart line refers to that
            // same Product instance.
            var p = products.FirstOrDefault(x => x.Id == id);
            if (p == null) return;

            if (HasExtras(p))
            {
                var win = new KioskProductOptionsWindow(p) { Owner = this };
                // If the options dialog is cancelled, nothing is added and the status text is left
                // as it was.
                if (win.ShowDialog() != true) return;
                AddCartLine(p, win.SelectedQuantity, win.SelectedExtras);
            }
            else
            {
                // Products without extras are added one at a time with no extras.
                AddCartLine(p, 1, new List<KioskExtraSelection>());
            }

            StatusText.Foreground = new SolidColorBrush(Color.FromRgb(21, 128, 61));
            StatusText.Text = p.Name + " sepete eklendi.";
            RefreshCart();
        }

        private bool HasExtras(Product p)
        {
            using var db = new AppDbContext();
            return db.ProductExtraGroups.Any(x => x.ProductId == p.Id) || db.CategoryExtraGroups.Any(x => x.Category == p.Category);
        }

        private void AddCartLine(Product product, decimal quantity, List<KioskExtraSelection> extras)
        {
            // The key is the product Id plus the sorted extra ids, so picking the same extras in
            // another order gives the same key. For product 7 with extras 5 and 2 the key is
            // "7:2,5". A line whose Signature equals this key has its quantity increased instead
            // of a new line being added.
            var signature = product.Id + ":" + string.Join(",", extras.Select(x => x.Id).OrderBy(x => x));
            var existingLine = cart.FirstOrDefault(x => x.Signature == signature);
            if (existingLine != null)
            {
                existingLine.Quantity += quantity;
                return;
            }
            cart.Add(new KioskCartLine { Product = product, Quantity = quantity, Extras = extras });
        }

        private void RefreshCart()
        {
            var qty = cart.Sum(x => x.Quantity);
            var total = cart.Sum(x => x.Total);
            // The "0.###" format drops trailing zeros, so a quantity of 3 shows as "3" and 2.5
            // shows as "2.5".
            CartSummaryText.Text = $"{qty:0.###} ürün • {total:N2} TL";
            // An empty cart only dims the button. It stays clickable, and Cart_Click then shows
            // the empty-cart message.
            CartButton.Opacity = qty > 0 ? 1 : .78;
        }

        private async void Cart_Click(object sender, RoutedEventArgs e)
        {
            if (paymentBusy) return;
            if (cart.Count == 0)
            {
                StatusText.Text = "Sepetiniz henüz boş.";
                return;
            }

            // The dialog receives the live cart list, not a copy. For that reason the summary is
            // refreshed and the cart is checked for emptiness again after the dialog closes.
            var cartWindow = new KioskCartWindow(cart) { Owner = this };
            var result = cartWindow.ShowDialog();
            RefreshCart();
            // Only a confirmed dialog with a non-blank PaymentChoice goes on to payment. The
            // payment is then always sent as card, whatever the choice was.
            if (result != true || string.IsNullOrWhiteSpace(cartWindow.PaymentChoice) || cart.Count == 0)
            {
                return;
            }

            await PayByCardAsync();
        }

        private async Task PayByCardAsync()
        {
            if (cart.Count == 0) return;

            var settings = OkcSettingsService.Load();
            if (!settings.OkcMode)
            {
                MessageBox.Show("ÖKC modu kapalı. Bu kasada Yönetim > Yazarkasa Entegrasyonu bölümünden ÖKC modunu açın.",
                    "KİOSK / İNPOS", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var device = OkcSettingsService.GetLocalGmp3Device(settings);
            if (device == null)
            {
                MessageBox.Show($"{OkcSettingsService.CurrentTerminalLabel} için yerel GMP3 / İNPOS cihazı bulunamadı. Bu bilgisayarda GMP3 eşleme yapıp cihazı kaydedin.",
                    "KİOSK / İNPOS", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The lines are copied, each with its own Extras list, so the amounts sent to the
            // device and saved are fixed at this moment. The Product objects are still shared with
            // the cart.
            var snapshot = cart.Select(x => new KioskCartLine
            {
                Product = x.Product,
                Quantity = x.Quantity,
                Extras = x.Extras.ToList()
            }).ToList();
            var total = snapshot.Sum(x => x.Total);
            var lines = snapshot.Select((x, i) => new InposSaleLine(
                x.Product.Id,
                x.Extras.Count == 0 ? x.Product.Name : x.Product.Name + " + EXTRA",
                x.UnitPrice,
                x.Quantity,
                x.Product.VatRate)).ToList();

            // The busy flag and the disabled button are set before the await, and the finally
            // block clears them on every path, including the early returns.
            paymentBusy = true;
            CartButton.IsEnabled = false;
            StatusText.Foreground = new SolidColorBrush(Color.FromRgb(180, 83, 9));
            StatusText.Text = $"{total:N2} TL ödeme İNPOS'a gönderiliyor...";

            try
            {
                // The device call runs on a thread-pool thread so the UI stays responsive. The
                // code after the await resumes on the UI thread.
                var result = await Task.Run(() => InposOkcService.SendSale(device, lines, "KART", total));
                if (!result.Success)
                {
                    StatusText.Foreground = Brushes.Firebrick;
                    StatusText.Text = "Ödeme başarısız. Sipariş oluşturulmadı.";
                    MessageBox.Show(result.Message + "\n\nÖdeme onaylanmadığı için sipariş mutfağa gönderilmedi.", "KİOSK / İNPOS", MessageBoxButton.OK, MessageBoxImage.Warning);
                    // A declined payment keeps the cart, so the customer can try again.
                    return;
                }

                int orderNumber;
                try
                {
                    orderNumber = SavePaidOrder(snapshot, total, "INPOS KART");
                }
                catch (Exception saveEx)
                {
                    // The payment is already approved here, so the cart is still cleared. This
                    // stops the customer from paying twice for an order that failed to save.
                    cart.Clear();
                    RefreshCart();
                    StatusText.Foreground = Brushes.Firebrick;
                    StatusText.Text = "Ödeme alındı, sipariş kaydedilemedi. Lütfen görevliye bildirin.";
                    MessageBox.Show("Ödeme onaylandı ancak sipariş kaydedilemedi. Lütfen tekrar ödeme yapmayın ve görevliye bildirin.\n\n" + saveEx.Message,
                        "GALRELIX KİOSK", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                cart.Clear();
                RefreshCart();
                // kitchenPrintFailed is only valid here because SavePaidOrder has just reset and
                // set it.
                var kitchenText = kitchenPrintFailed ? "Sipariş mutfağa iletilemedi. Lütfen görevliye bildirin." : "Sipariş mutfağa gönderildi.";
                StatusText.Foreground = new SolidColorBrush(Color.FromRgb(21, 128, 61));
                StatusText.Text = $"ÖDEME BAŞARILI • SİPARİŞ NO: {orderNumber}";
                MessageBox.Show($"ÖDEME BAŞARILI\n\nSİPARİŞ NO: {orderNumber}\nTOPLAM: {total:N2} TL\n\n{kitchenText}",
                    "GALRELIX KİOSK", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                StatusText.Foreground = Brushes.Firebrick;
                StatusText.Text = "Ödeme işlemi tamamlanamadı.";
                MessageBox.Show("KİOSK ödeme hatası: " + ex.Message, "GALRELIX KİOSK", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                paymentBusy = false;
                CartButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Writes the paid order in stages with one context; each SaveChanges commits on its own.
        /// The table is saved first so its Id exists, then the order for its Id, then the items,
        /// then the sale for its Id. Sale items, stock use, payment, the cash row and closing the
        /// order go in the last save. It returns the daily order number shown to the customer.
        /// </summary>
        private int SavePaidOrder(List<KioskCartLine> rows, decimal total, string paymentType)
        {
            using var db = new AppDbContext();
            var now = DateTime.Now;
            var tableName = "KİOSK " + OkcSettingsService.CurrentTerminalLabel;
            // Each terminal has one service table, named "KİOSK " plus the terminal label, in area
            // "SERVİS". It is created the first time it is needed.
            var table = db.RestaurantTables.FirstOrDefault(x => x.Area == "SERVİS" && x.Name == tableName);
            if (table == null)
            {
                table = new RestaurantTable { Name = tableName, Area = "SERVİS", SortOrder = 9998, IsActive = true };
                db.RestaurantTables.Add(table);
                db.SaveChanges();
            }

            // The same number is used in the order note, the kitchen header, the cash description
            // and the return value.
            var orderNumber = DailyOrderNumberService.NextConfirmedOrderNumber();
            var order = new RestaurantOrder
            {
                RestaurantTableId = table.Id,
                OpenedAt = now,
                IsOpen = true,
                OrderChannel = "KIOSK",
                OpenedByUserName = kioskName,
                DeliveryStatus = "Ödendi",
                TotalAmount = total,
                Note = $"KİOSK • SİPARİŞ NO: {orderNumber} • {OkcSettingsService.CurrentTerminalLabel} • GMP3 KART"
            };
            db.RestaurantOrders.Add(order);
            db.SaveChanges();

            var items = new List<RestaurantOrderItem>();
            foreach (var row in rows)
            {
                var extraText = row.Extras.Count == 0 ? "" : "Extra: " + row.ExtraText;
                var item = new RestaurantOrderItem
                {
                    RestaurantOrderId = order.Id,
                    ProductId = row.Product.Id,
                    ProductName = row.Product.Name,
                    Price = row.UnitPrice,
                    Quantity = row.Quantity,
                    Total = row.Total,
                    Note = extraText,
                    SentToKitchenQuantity = 0
                };
                db.RestaurantOrderItems.Add(item);
                items.Add(item);
            }
            db.SaveChanges();

            // Reset on each call so a failure from an earlier order does not carry over.
            kitchenPrintFailed = false;
            try
            {
                var printSettings = PrintSettingsService.Load();
                ProductPrinterRoutingService.PrintKitchenRouted(db, printSettings, $"SİPARİŞ NO: {orderNumber} / KİOSK", kioskName, order.Id, items, order.Note);
                // These changes to tracked entities are written by the next SaveChanges. If
                // printing throws, the items stay at 0 and KitchenSentAt stays unset.
                foreach (var item in items) item.SentToKitchenQuantity = item.Quantity;
                order.KitchenSentAt = now;
            }
            catch { kitchenPrintFailed = true; }

            var sale = new Sale
            {
                SaleDate = now,
                PaymentType = paymentType,
                TotalAmount = total,
                RestaurantOrderId = order.Id,
                UserName = kioskName,
                IsPaid = true,
                PaidAt = now,
                TerminalName = OkcSettingsService.CurrentTerminalLabel
            };
            db.Sales.Add(sale);
            db.SaveChanges();

            foreach (var row in rows)
            {
                // Stock is used up per cart line, using that line's product and quantity.
                RecipeStockService.ConsumeForSale(db, row.Product, row.Quantity, now);
                db.SaleItems.Add(new SaleItem
                {
                    SaleId = sale.Id,
                    ProductId = row.Product.Id,
                    ProductName = row.Extras.Count == 0 ? row.Product.Name : row.Product.Name + " • " + row.ExtraText,
                    Barcode = row.Product.Barcode ?? "",
                    Price = row.UnitPrice,
                    Quantity = row.Quantity,
                    Total = row.Total,
                    PurchaseCostAtSale = SaleCostSnapshotService.Capture(db, row.Product)
                });
            }

            // One payment row and one income row cover the whole total.
            db.SalePayments.Add(new SalePayment { SaleId = sale.Id, PaymentDate = now, PaymentType = paymentType, Amount = total });
            db.CashTransactions.Add(new CashTransaction
            {
                Type = "Gelir",
                Amount = total,
                Description = $"KİOSK Sipariş #{orderNumber} - {paymentType}",
                Date = now,
                TerminalName = OkcSettingsService.CurrentTerminalLabel
            });

            order.IsOpen = false;
            order.ClosedAt = now;
            db.SaveChanges();
            return orderNumber;
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Escape is the staff way out. The kiosk closes only after a correct password.
            if (e.Key == Key.Escape)
            {
                if (AskServicePassword())
                {
                    allowClose = true;
                    Close();
                }
            }
        }

        private void KioskLocalWindow_Closing(object? sender, CancelEventArgs e)
        {
            if (allowClose) return;
            // Every close that has not been cleared is cancelled first, for example Alt+F4.
            e.Cancel = true;
            if (AskServicePassword())
            {
                allowClose = true;
                // Close is posted to run later because WPF does not allow Close to be called while
                // the window is still closing. On that second pass allowClose lets it through.
                Dispatcher.BeginInvoke(new Action(Close));
            }
        }

        /// <summary>
        /// Returns true only if the ÇIKIŞ button checks the password successfully. Closing the
        /// dialog any other way returns false.
        /// </summary>
        private bool AskServicePassword()
        {
            var win = new Window
            {
                Title = "KİOSKTAN ÇIKIŞ",
                Width = 390,
                Height = 235,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize,
                Background = Brushes.White
            };
            var panel = new StackPanel { Margin = new Thickness(24) };
            panel.Children.Add(new TextBlock { Text = "KİOSK modundan çıkış", FontSize = 22, FontWeight = FontWeights.Bold });
            panel.Children.Add(new TextBlock { Text = "Yetkili şifresini girin.", Margin = new Thickness(0, 8, 0, 8) });
            var pass = new PasswordBox { Height = 42, FontSize = 20, Padding = new Thickness(8) };
            panel.Children.Add(pass);
            var ok = new Button { Content = "ÇIKIŞ", Height = 42, Margin = new Thickness(0, 12, 0, 0), Background = new SolidColorBrush(Color.FromRgb(185, 28, 28)), Foreground = Brushes.White, FontWeight = FontWeights.Bold, BorderThickness = new Thickness(0) };
            panel.Children.Add(ok);
            win.Content = panel;

            var passed = false;
            ok.Click += (_, _) =>
            {
                // The exit password is that of an active Patron or Yönetici user.
                using var db = new AppDbContext();
                // Every active user with either role is checked, and any match is enough. With no
                // such users, exit is impossible.
                var hashes = db.Users.Where(u => u.IsActive && (u.Role == "Patron" || u.Role == "Yönetici")).Select(u => u.PasswordHash).ToList();
                if (hashes.Any(h => PasswordHelper.VerifyPassword(pass.Password, h)))
                {
                    passed = true;
                    win.DialogResult = true;
                }
                else MessageBox.Show("Şifre hatalı.");
            };
            // Enter in the password box acts the same as clicking ÇIKIŞ.
            pass.KeyDown += (_, ev) => { if (ev.Key == Key.Enter) ok.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); };
            win.Loaded += (_, _) => pass.Focus();
            win.ShowDialog();
            return passed;
        }
    }
}
