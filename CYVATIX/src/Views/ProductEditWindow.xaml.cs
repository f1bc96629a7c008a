/*
 * Edits a single product in a WPF dialog. The constructor fills the category and VAT lists and,
 * for a positive id, copies the stored product into the fields, while AdaptProductEditor
 * rearranges the layout whenever the window loads or resizes. Picking or clearing an image only
 * changes the in-memory path and a removal flag, and portion variations are edited in a separate
 * window and kept in a list. Save_Click validates the inputs and opens a transaction on one
 * context. It then saves the product and runs the category, portion and image steps on that
 * context before committing and closing with DialogResult true.
 */
using System;
using CYVATIX.Services;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using Microsoft.Win32;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using ProductModel = CYVATIX.Models.Product;

namespace CYVATIX.Views
{
    public partial class ProductEditWindow : Window
    {
        /// <summary>
        /// Zero makes Save_Click add a new product and any other value makes it look the record up,
        /// but only a positive value is loaded at construction.
        /// </summary>
        private readonly int productId;
        /// <summary>
        /// Holds either the resolved stored image path or a file picked in the dialog. It is empty
        /// after a clear.
        /// </summary>
        private string imageUrl = "";
        /// <summary>
        /// Set by ClearImage_Click and reset by SelectImage_Click. Save_Click checks it before
        /// looking at imageUrl.
        /// </summary>
        private bool removeImageRequested;
        /// <summary>
        /// Filled from ProductPortionService on load, replaced by the portion editor's result and
        /// passed back to the service on save.
        /// </summary>
        private List<ProductPortionPrice> portionVariations = new();

        public ProductEditWindow(int id, string defaultCategory = "")
        {
            InitializeComponent();
            // The VAT list must be bound before LoadProduct so that selecting the stored rate can
            // match an item.
            VatRateBox.ItemsSource = OkcSettingsService.Load().VatRates;
            productId = id;
            LoadCategories(defaultCategory);
            if (id > 0) LoadProduct(); else if (VatRateBox.Items.Count > 0) VatRateBox.SelectedIndex = 0;
            // Layout is recomputed both once loaded and on every resize.
            Loaded += (_, _) => AdaptProductEditor();
            SizeChanged += (_, _) => AdaptProductEditor();
        }

        private void AdaptProductEditor()
        {
            var workArea = SystemParameters.WorkArea;
            // Shrinks the window to the work area minus 20 but never below 455 by 350. A window
            // 1100 wide on a 1000-wide area becomes 980, while a 400-wide area still gives 455.
            if (Width > workArea.Width - 20) Width = Math.Max(455, workArea.Width - 20);
            if (Height > workArea.Height - 20) Height = Math.Max(350, workArea.Height - 20);
            if (ProductEditorGrid is null) return;
            // Below 600 pixels the layout is compact. An ActualWidth of 0 before layout counts as
            // wide.
            bool compact = ActualWidth > 0 && ActualWidth < 600;
            // In compact mode the picture column collapses and the fields move to row 1 across
            // both columns, so the picture sits above the fields.
            PictureColumn.Width = compact ? new GridLength(0) : new GridLength(195);
            ProductFieldsPanel.SetValue(Grid.ColumnProperty, compact ? 0 : 1);
            ProductFieldsPanel.SetValue(Grid.ColumnSpanProperty, compact ? 2 : 1);
            ProductFieldsPanel.SetValue(Grid.RowProperty, compact ? 1 : 0);
            ProductPicturePanel.SetValue(Grid.RowProperty, 0);
            ProductPicturePanel.SetValue(Grid.ColumnSpanProperty, compact ? 2 : 1);
            ProductPicturePanel.Visibility = Visibility.Visible;
            ProductPicturePanel.Margin = compact ? new Thickness(0, 0, 0, 10) : new Thickness(0, 0, 16, 0);
        }

        void LoadCategories(string def)
        {
            using var db = new CYVATIX.Data.AppDbContext();

            // Offers the union of existing product categories and menu category names, with blanks
            // dropped, duplicates removed and the result sorted.
            var list = db.Products.Select(x=>x.Category)
                .Concat(db.RestaurantMenuCategories.Select(x=>x.Name))
                .Where(x=>!string.IsNullOrWhiteSpace(x))
                .Distinct()
                .OrderBy(x=>x)
                .ToList();

            CategoryBox.ItemsSource = list;

            // The default is the given category, else the first list entry, else "Diğer" when the
            // list is empty.
            CategoryBox.Text =
                string.IsNullOrWhiteSpace(def)
                    ? list.FirstOrDefault() ?? "Diğer"
                    : def;
        }

        void LoadProduct()
        {
            using var db = new CYVATIX.Data.AppDbContext();
            var p = db.Products.Find(productId);

            // For a missing record the form stays in its new-product state, but Save_Click will
            // still look up this id.
            if(p==null) return;

            TitleText.Text="ÜRÜN DÜZENLE";
            NameBox.Text=p.Name;
            CategoryBox.Text=p.Category;
            PriceBox.Text=p.Price.ToString("0.##");
            // A purchase price of zero is shown as empty, which Save_Click reads back as 0.
            PurchasePriceBox.Text=p.PurchasePrice>0?p.PurchasePrice.ToString("0.##"):"";
            StockBox.Text=p.Stock.ToString("0.##");
            portionVariations = CYVATIX.Services.ProductPortionService.Load(db, p);
            DescriptionBox.Text=p.Description;
            // Allergens are stored as checkbox Tags joined by ';'. They are matched here
            // case-insensitively, and Save_Click writes them back in the same format.
            var selected = (p.Allergens ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var item in AllergenPanel.Children.OfType<CheckBox>()) item.IsChecked = selected.Contains(item.Tag?.ToString() ?? "");
            imageUrl=ProductImageStorage.Resolve(p.ImageUrl, p.Id);

            // Picks the unit item whose text matches the stored unit, ignoring case. With no match
            // the XAML default selection stays.
            foreach(ComboBoxItem x in UnitBox.Items)
            {
                if(string.Equals(x.Content?.ToString(),p.Unit,StringComparison.OrdinalIgnoreCase))
                {
                    UnitBox.SelectedItem=x;
                    break;
                }
            }

            VatRateBox.SelectedItem=p.VatRate;

            // A stored rate that is not in the settings list falls back to the first rate.
            if(VatRateBox.SelectedItem==null && VatRateBox.Items.Count > 0)
                VatRateBox.SelectedIndex=0;

            ShowImage();
        }

        private void SelectImage_Click(object s, RoutedEventArgs e)
        {
            var d = new OpenFileDialog
            {
                Filter = "Resimler|*.jpg;*.jpeg;*.png;*.webp;*.bmp"
            };

            if (d.ShowDialog() == true)
            {
                // Only the chosen path is kept here. The file is copied into storage during
                // Save_Click.
                imageUrl = d.FileName;
                removeImageRequested = false;
                ShowImage();
            }
        }

        private void ClearImage_Click(object s, RoutedEventArgs e)
        {
            // Removal is only flagged here and carried out during Save_Click.
            imageUrl = "";
            removeImageRequested = true;
            PreviewImage.Source = null;
        }

        void ShowImage()
            => PreviewImage.Source =
                ProductImageStorage.Load(imageUrl, 300);

        static string NewUniqueBarcode(CYVATIX.Data.AppDbContext db)
        {
            string code;

            // Builds "RST" plus a 15-digit timestamp running from year to milliseconds, and
            // retries with a later time while any product already has that barcode.
            do
            {
                code =
                    "RST" +
                    DateTime.Now.ToString(
                        "yyMMddHHmmssfff");
            }
            while(db.Products.Any(x=>x.Barcode==code));

            return code;
        }

        private void EditPortions_Click(object sender, RoutedEventArgs e)
        {
            // The portion editor needs a valid non-negative normal price as its base.
            if (!TryDecimalValue(PriceBox.Text, out decimal normalPrice) || normalPrice < 0)
            {
                MessageBox.Show("Önce geçerli normal satış fiyatı giriniz.", "PORSİYON");
                return;
            }
            var win = new ProductPortionEditorWindow(normalPrice, portionVariations) { Owner = this };
            // Cancelling or a null result keeps the previous variations.
            if (win.ShowDialog() == true && win.Result != null) portionVariations = win.Result;
        }

        internal static bool TryDecimalValue(string? text, out decimal value)
        {
            string raw = (text ?? "").Trim();
            // The current culture is tried first. Only if that fails are commas read as decimal
            // points under the invariant culture. On failure the value is 0.
            // Group separators are only accepted when the culture's decimal separator is present too.
            var currentStyles = raw.Contains(System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator)
                ? System.Globalization.NumberStyles.Number
                : System.Globalization.NumberStyles.Number & ~System.Globalization.NumberStyles.AllowThousands;
            // With "." as the decimal separator, "12,5" has no "." so thousands are not allowed
            // and the first parse fails. The fallback then reads "12.5" as 12.5, and "1,234"
            // likewise becomes 1.234.
            if (decimal.TryParse(raw, currentStyles, System.Globalization.CultureInfo.CurrentCulture, out value)) return true;
            if (decimal.TryParse(raw.Replace(',', '.'), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out value)) return true;
            value = 0;
            return false;
        }

        void Save_Click(object s, RoutedEventArgs e)
        {
            try
            {
                // All validation runs before any database work, and each failure keeps the window
                // open.
                if (string.IsNullOrWhiteSpace(NameBox.Text))
                { MessageBox.Show("Ürün adı giriniz."); return; }

                if (!TryDecimalValue(PriceBox.Text, out decimal price) || price < 0)
                { MessageBox.Show("Geçerli fiyat giriniz."); return; }

                string rawPurchase = PurchasePriceBox.Text.Trim();
                decimal purchase = 0;
                // An empty purchase price counts as 0. Any other text must parse to a non-negative
                // number.
                if (rawPurchase.Length > 0
                    && (!TryDecimalValue(rawPurchase, out purchase) || purchase < 0))
                {
                    MessageBox.Show("Alış fiyatı boş veya geçerli, negatif olmayan bir sayı olmalıdır.");
                    return;
                }

                // Unlike the price, an invalid or negative stock is silently saved as 0.
                if (!TryDecimalValue(StockBox.Text, out decimal stock) || stock < 0)
                    stock = 0;

                var category =
                    string.IsNullOrWhiteSpace(CategoryBox.Text)
                        ? "Diğer"
                        : CategoryBox.Text.Trim();

                using var db = new CYVATIX.Data.AppDbContext();
                // The transaction spans the product, category, portion and image writes. An
                // exception before Commit leaves it uncommitted when it is disposed.
                using var tx = db.Database.BeginTransaction();

                var canonicalCategory =
                    RestaurantMenuCategoryService.ResolveCanonicalName(
                        db,
                        category);

                ProductModel product;

                // A barcode is generated only for new products. Existing products keep theirs, and
                // the image storage is keyed by it.
                if (productId == 0)
                {
                    product = new ProductModel
                    {
                        Barcode = NewUniqueBarcode(db)
                    };

                    db.Products.Add(product);
                }
                else
                {
                    // A record deleted in the meantime ends up in the outer catch.
                    product = db.Products.Find(productId) ?? throw new InvalidOperationException("Ürün kaydı bulunamadı.");
                }

                product.Name = NameBox.Text.Trim();
                product.Category = canonicalCategory;
                product.Price = price;
                product.PurchasePrice = purchase;
                product.Stock = stock;
                product.Unit =
                    (UnitBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Porsiyon";
                product.Description = DescriptionBox.Text.Trim();
                // The VAT rate is only overwritten when a decimal is selected, so otherwise the
                // stored or default rate stays.
                if (VatRateBox.SelectedItem is decimal vat)
                product.VatRate = vat;
                product.Allergens = string.Join(";", AllergenPanel.Children.OfType<CheckBox>()
                    .Where(x => x.IsChecked == true).Select(x => x.Tag?.ToString()).Where(x => !string.IsNullOrWhiteSpace(x)));

                // This first SaveChanges gives a new product its Id before the category, portion
                // and image steps that use the product.
                db.SaveChanges();
                RestaurantMenuCategoryService.EnsureExists(db, canonicalCategory);
                CYVATIX.Services.ProductPortionService.Save(db, product, portionVariations);

                // Image failures are caught separately, so the product, category and portions
                // still commit and only a warning is shown.
                try
                {
                    if (removeImageRequested)
                    {
                        ProductImageStorage.RemoveForBarcode(product.Barcode);
                        product.ImageUrl = "";
                    }
                    else if (!string.IsNullOrWhiteSpace(imageUrl))
                    {
                        // Copies the chosen file under the product's barcode and stores the path
                        // that comes back.
                        product.ImageUrl = ProductImageStorage.SaveForBarcode(product.Barcode, imageUrl);
                    }
                    else
                    {
                        // With no new image and no removal, the existing path is resolved again
                        // using the product Id.
                        product.ImageUrl = ProductImageStorage.Resolve(product.ImageUrl, product.Id);
                    }

                    db.SaveChanges();
                }
                catch (Exception imageEx)
                {
                    MessageBox.Show(
                        "Ürün kaydedildi ancak resim kaydedilemedi: " + imageEx.Message,
                        "ÜRÜN RESMİ",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }

                tx.Commit();
                // The cloud QR menu refresh is triggered only after a successful commit.
                CYVATIX.Services.CloudQrMenuService.TriggerSoon();

                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                // GetBaseException shows the innermost message, such as a database error wrapped
                // by Entity Framework.
                MessageBox.Show("Ürün kaydedilemedi: " + ex.GetBaseException().Message, "TEKLİ ÜRÜN EKLEME", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
