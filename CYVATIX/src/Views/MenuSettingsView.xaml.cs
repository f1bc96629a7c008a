/*
 * Backs a menu settings screen that edits restaurant categories, products, extra option groups and
 * Android caller ID settings in the database through AppDbContext. Each handler opens its own
 * short-lived context, writes, calls CloudQrMenuService.TriggerSoon so the online QR menu picks up
 * the change, and then calls LoadAll to rebind every grid and list from fresh queries. Categories
 * are linked to products and category extra groups by name string, not by id, so renames and
 * deletes have to check or rewrite those rows. A bulk entry grid keeps BulkProductRow objects in
 * memory until SaveBulkRows_Click validates them and inserts them in one transaction.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.EntityFrameworkCore;
using CYVATIX.Data;
using CYVATIX.Models;
using CYVATIX.Services;

namespace CYVATIX.Views;

public partial class MenuSettingsView : UserControl
{
    /// <summary>
    /// Bound through DataContext = this; the same collection instance is kept for the view's
    /// lifetime and only cleared and refilled.
    /// </summary>
    public ObservableCollection<BulkProductRow> BulkProductRows { get; } = new();
    /// <summary>
    /// Choices for the bulk grid's category column, refilled by LoadAll so new or renamed
    /// categories appear without replacing the bound collection.
    /// </summary>
    public ObservableCollection<string> BulkCategoryNames { get; } = new();


    public MenuSettingsView()
    {
        InitializeComponent();
        DataContext = this;
        // LoadAll must run before ResetBulkRows so the blank rows can take the first category name
        // as their default.
        LoadAll();
        ResetBulkRows();
    }

    private void OpenKeyboard_Click(object sender, RoutedEventArgs e) => TouchKeyboardService.Show();

    /// <summary>
    /// Rebuilds every list from the database; each call uses a new context, so the entities bound
    /// to the grids are detached snapshots.
    /// </summary>
    private void LoadAll()
    {
        using var db = new AppDbContext();
        var categories = db.RestaurantMenuCategories.OrderBy(x => x.SortOrder).ThenBy(x => x.Name).ToList();
        CategoriesGrid.ItemsSource = categories;
        ProductCategoryBox.ItemsSource = categories.Select(x => x.Name).ToList();
        BulkCategoryNames.Clear();
        // Refilled item by item rather than reassigned, because the XAML binds to this property's
        // existing instance.
        foreach (var name in categories.Select(x => x.Name)) BulkCategoryNames.Add(name);
        var products = db.Products.OrderBy(x => x.Category).ThenBy(x => x.Name).ToList();
        foreach (var p in products)
            p.ImageUrl = ProductImageStorage.Resolve(p.ImageUrl, p.Id);
        ProductsGrid.ItemsSource = products;
        var groups = db.MenuExtraGroups.OrderBy(x => x.Name).ToList();
        ExtraGroupBox.ItemsSource = groups;
        ProductExtraGroupsList.ItemsSource = groups;
        // Inner join, so options whose group id matches no group are left out of the grid.
        ExtrasGrid.ItemsSource = db.MenuExtraOptions.Join(db.MenuExtraGroups, o => o.MenuExtraGroupId, g => g.Id, (o, g) => new ExtraRow { GroupName = g.Name, OptionName = o.Name, ExtraPrice = o.ExtraPrice })
            .OrderBy(x => x.GroupName).ThenBy(x => x.OptionName).ToList();
        // Caller ID settings are treated as a single row; when none exists the fields keep
        // whatever they showed before.
        var caller = db.CallerIdSettings.FirstOrDefault();
        if (caller != null)
        {
            CallerEnabledCheck.IsChecked = caller.Enabled;
            CallerIpBox.Text = caller.IpAddress;
            CallerPortBox.Text = caller.Port.ToString();
            CallerBridgeUrlText.Text = $"Android: http://{LocalNetworkInfo.GetLanIp()}:{caller.Port}/android/caller?phone=05xxxxxxxxx";
        }
    }

    private void AddCategory_Click(object sender, RoutedEventArgs e)
    {
        var name = CategoryNameBox.Text.Trim();
        if (name.Length == 0) return;
        using var db = new AppDbContext();
        if (!db.RestaurantMenuCategories.Any(x => x.Name == name))
        {
            // New categories go to the end of the sort order: with a current maximum of 4 the new
            // one gets 5, and an empty table starts at 1.
            var sort = db.RestaurantMenuCategories.Any() ? db.RestaurantMenuCategories.Max(x => x.SortOrder) + 1 : 1;
            db.RestaurantMenuCategories.Add(new RestaurantMenuCategory { Name = name, SortOrder = sort, IsActive = true });
            db.SaveChanges();
            CloudQrMenuService.TriggerSoon();
        }
        // The box is cleared and the lists reloaded even when an exactly matching name already
        // existed and nothing was added.
        CategoryNameBox.Clear();
        LoadAll();
    }

    private void RenameCategory_Click(object sender, RoutedEventArgs e)
    {
        if (CategoriesGrid.SelectedItem is not RestaurantMenuCategory category)
        {
            MessageBox.Show("Önce listeden kategori seçin.", "KATEGORİ");
            return;
        }

        var edit = new Window
        {
            Title = "KATEGORİ ADINI DEĞİŞTİR",
            Width = 420,
            Height = 205,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = Window.GetWindow(this),
            ResizeMode = ResizeMode.NoResize
        };
        var panel = new StackPanel { Margin = new Thickness(18) };
        panel.Children.Add(new TextBlock { Text = "Yeni kategori adı", FontWeight = FontWeights.SemiBold });
        var entry = new TextBox { Text = category.Name, Height = 38, Margin = new Thickness(0, 8, 0, 12), Padding = new Thickness(8) };
        panel.Children.Add(entry);
        var save = new Button { Content = "KAYDET", Height = 40, Background = Brushes.SeaGreen, Foreground = Brushes.White };
        save.Click += (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(entry.Text)) return;
            edit.DialogResult = true;
        };
        panel.Children.Add(save);
        edit.Content = panel;
        if (edit.ShowDialog() != true) return;

        var name = entry.Text.Trim();
        if (name.Length > 80)
        {
            MessageBox.Show("Kategori adı en fazla 80 karakter olabilir.");
            return;
        }

        using var db = new AppDbContext();
        // Case-insensitive match that excludes the category itself, so changing only the letter
        // case of its own name is allowed.
        if (db.RestaurantMenuCategories.Any(x => x.Id != category.Id && x.Name.ToLower() == name.ToLower()))
        {
            MessageBox.Show("Aynı isimde bir kategori zaten var.", "KATEGORİ");
            return;
        }

        try
        {
            // Products and category extra group links point at categories by name, so all three
            // updates must succeed or fail together.
            using var transaction = db.Database.BeginTransaction();
            var dbCategory = db.RestaurantMenuCategories.Find(category.Id);
            // Returning here disposes the transaction without Commit, so nothing is written.
            if (dbCategory == null) return;
            var old = dbCategory.Name;
            dbCategory.Name = name;

            foreach (var product in db.Products.Where(x => x.Category == old))
                product.Category = name;
            foreach (var link in db.CategoryExtraGroups.Where(x => x.Category == old))
                link.Category = name;

            db.SaveChanges();
            transaction.Commit();
            // Runs after the commit; an error renaming the page settings is ignored and does not
            // undo the database rename.
            try { CategoryPageSettings.Rename(old, name); } catch { }
            CloudQrMenuService.TriggerSoon();
            LoadAll();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Kategori adı değiştirilemedi: " + ex.GetBaseException().Message, "KATEGORİ");
        }
    }

    private void DeleteCategory_Click(object sender, RoutedEventArgs e)
    {
        if (CategoriesGrid.SelectedItem is not RestaurantMenuCategory category) return;
        using var db = new AppDbContext();
        // Refuses to delete while any product still uses this name, since products would keep a
        // category string with no matching category row.
        if (db.Products.Any(x => x.Category == category.Name))
        {
            MessageBox.Show("Bu kategoriye bağlı ürünler var. Önce ürünleri başka kategoriye taşıyın veya silin.");
            return;
        }
        var c = db.RestaurantMenuCategories.Find(category.Id);
        if (c != null) db.RestaurantMenuCategories.Remove(c);
        db.SaveChanges();
        CloudQrMenuService.TriggerSoon();
        LoadAll();
    }

    /// <summary>Ürün kartındaki ağırlık seçeneği — fiyat TL / KG veya TL / adet etiketiyle uyumlu tutulur.</summary>
    private void ProductWeighted_Changed(object sender, RoutedEventArgs e)
    {
        // The handler can run before the label or checkbox exists, hence the null checks; the
        // label follows whether the price is per kilogram or per piece.
        if (ProductPriceUnitLabel != null)
            ProductPriceUnitLabel.Text = ProductWeightedBox?.IsChecked == true
                ? "1 KG satış fiyatı (TL)"
                : "Satış fiyatı (TL / adet)";
    }

    private void AddProduct_Click(object sender, RoutedEventArgs e)
    {
        var name = ProductNameBox.Text.Trim();
        var category = ProductCategoryBox.SelectedItem?.ToString() ?? "";
        // Both price and stock must parse through TryDecimal, so "12,50" and "12.50" are both
        // accepted as 12.50.
        if (name.Length == 0 || category.Length == 0 || !TryDecimal(ProductPriceBox.Text, out var price) || !TryDecimal(ProductStockBox.Text, out var stock))
        {
            MessageBox.Show("Ürün adı, kategori, fiyat ve stok bilgilerini kontrol edin.");
            return;
        }
        using var db = new AppDbContext();
        var barcode = ProductBarcodeBox.Text.Trim();
        // A blank barcode is replaced with a generated "RST" code; a typed one is kept and checked
        // for duplicates like any other.
        if (barcode.Length == 0) barcode = NewRestaurantBarcode();
        if (db.Products.Any(x => x.Barcode == barcode))
        {
            MessageBox.Show("Bu barkod/kod zaten kayıtlı.");
            return;
        }
        var product = new Product
        {
            Name = name,
            Category = category,
            Price = price,
            Stock = stock,
            Barcode = barcode,
            Unit = ProductWeightedBox.IsChecked == true ? "KG" : "Porsiyon",
            ImageUrl = ProductImageStorage.Persist(ProductImageUrlBox.Text.Trim())
        };
        db.Products.Add(product);
        // Saved first so the product gets its database Id, which CanonicalizeProduct needs to
        // place the image.
        db.SaveChanges();

        if (!string.IsNullOrWhiteSpace(product.ImageUrl))
        {
            product.ImageUrl = ProductImageStorage.CanonicalizeProduct(product.Id, product.ImageUrl);
            db.SaveChanges();
        }

        CloudQrMenuService.TriggerSoon();
        // Extra group links are added after the product has an Id, using every group selected in
        // the multi-select list.
        foreach (MenuExtraGroup group in ProductExtraGroupsList.SelectedItems)
            db.ProductExtraGroups.Add(new ProductExtraGroup { ProductId = product.Id, MenuExtraGroupId = group.Id });
        db.SaveChanges();
        CloudQrMenuService.TriggerSoon();
        ProductNameBox.Clear(); ProductPriceBox.Clear(); ProductBarcodeBox.Clear(); ProductImageUrlBox.Clear(); ProductWeightedBox.IsChecked = false;
        LoadAll();
    }

    private void ProductsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only name, weight flag and image are copied into the form; price, stock, category and
        // barcode fields are left as they were.
        if (ProductsGrid.SelectedItem is not Product p) return;
        ProductNameBox.Text = p.Name;
        ProductWeightedBox.IsChecked = string.Equals(p.Unit, "KG", StringComparison.OrdinalIgnoreCase);
        ProductImageUrlBox.Text = ProductImageStorage.Resolve(p.ImageUrl, p.Id);
    }

    private void FindImageOnline_Click(object sender, RoutedEventArgs e)
    {
        var query = ProductNameBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(query) && ProductsGrid.SelectedItem is Product selected)
            query = selected.Name;
        if (string.IsNullOrWhiteSpace(query))
        {
            MessageBox.Show("Önce ürün seçin veya ürün adını yazın.");
            return;
        }

        var url = "https://www.google.com/search?tbm=isch&q=" + Uri.EscapeDataString(query + " ürün");
        try
        {
            // UseShellExecute is required for Process.Start to hand a URL to the default browser
            // on .NET Core and later.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show("Görsel araması açılamadı: " + ex.Message);
        }
    }

    private void SaveSelectedProductImage_Click(object sender, RoutedEventArgs e)
    {
        if (ProductsGrid.SelectedItem is not Product selected)
        {
            MessageBox.Show("Önce listeden bir ürün seçin.");
            return;
        }

        var url = ProductImageUrlBox.Text.Trim();
        // An empty address passes this check and goes on to Persist, which is how a product's
        // image is cleared.
        if (!string.IsNullOrWhiteSpace(url) &&
            !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) &&
            !url.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
        {
            MessageBox.Show("Görsel adresi http:// veya https:// ile başlamalı.");
            return;
        }

        using var db = new AppDbContext();
        // The grid item is a detached snapshot, so the tracked entity is reloaded by Id before
        // editing.
        var product = db.Products.Find(selected.Id);
        if (product == null) return;
        try
        {
            product.ImageUrl = ProductImageStorage.Persist(url);
            db.SaveChanges();
            if (!string.IsNullOrWhiteSpace(product.ImageUrl))
            {
                product.ImageUrl = ProductImageStorage.CanonicalizeProduct(product.Id, product.ImageUrl);
                db.SaveChanges();
            }
            CloudQrMenuService.TriggerSoon();
            LoadAll();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "RESİM KAYDEDİLEMEDİ", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        MessageBox.Show("Ürün görseli kaydedildi. Online QR Menü senkronuna eklendi.");
    }

    private void DeleteProduct_Click(object sender, RoutedEventArgs e)
    {
        if (ProductsGrid.SelectedItem is not Product selected) return;
        if (MessageBox.Show(selected.Name + " silinsin mi?", "ÜRÜN SİL", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        using var db = new AppDbContext();
        var product = db.Products.Find(selected.Id);
        if (product != null) db.Products.Remove(product);
        // The product's extra group links are removed in the same SaveChanges as the product.
        db.ProductExtraGroups.RemoveRange(db.ProductExtraGroups.Where(x => x.ProductId == selected.Id));
        db.SaveChanges();
        CloudQrMenuService.TriggerSoon();
        LoadAll();
    }

    private void ResetBulkRows()
    {
        BulkProductRows.Clear();
        // Five blank rows are the starting size of the bulk entry grid.
        for (var i = 0; i < 5; i++) AddBlankBulkRow();
        BulkResultText.Text = "";
    }

    private void AddBlankBulkRow()
    {
        // Each new row defaults to the first category, or an empty string when no categories are
        // loaded.
        BulkProductRows.Add(new BulkProductRow { Category = BulkCategoryNames.FirstOrDefault() ?? "" });
    }

    private void AddBulkRow_Click(object sender, RoutedEventArgs e)
    {
        AddBlankBulkRow();
    }

    private void RemoveBulkRow_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: BulkProductRow row })
            BulkProductRows.Remove(row);
        // At least one row is always left in the grid after a removal.
        if (BulkProductRows.Count == 0)
            AddBlankBulkRow();
    }

    private void CancelBulkRows_Click(object sender, RoutedEventArgs e)
    {
        ResetBulkRows();
    }

    private void SaveBulkRows_Click(object sender, RoutedEventArgs e)
    {
        // A row counts as filled only if name, price, description or image has text; the prefilled
        // category alone does not make it a product row.
        var rows = BulkProductRows
            .Where(x => !string.IsNullOrWhiteSpace(x.ProductName) || !string.IsNullOrWhiteSpace(x.Price) || !string.IsNullOrWhiteSpace(x.Description) || !string.IsNullOrWhiteSpace(x.ImageUrl))
            .ToList();
        if (rows.Count == 0)
        {
            MessageBox.Show("Kaydedilecek ürün bilgisi girilmedi.", "TOPLU ÜRÜN", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        using var db = new AppDbContext();
        using var transaction = db.Database.BeginTransaction();
        try
        {
            // Only active categories are valid, compared ignoring case under the current culture,
            // so a row naming an inactive category is skipped.
            var activeCategories = new HashSet<string>(
                db.RestaurantMenuCategories.Where(x => x.IsActive).Select(x => x.Name).ToList(),
                StringComparer.CurrentCultureIgnoreCase);
            // All products are loaded once and new ones are appended, so duplicate and barcode
            // checks also see rows added earlier in this batch.
            var existingProducts = db.Products.ToList();
            var saved = 0;
            var skipped = new List<string>();

            for (var i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                // Row numbers count filled rows only: if grid row 2 is empty, grid row 3 is
                // reported as row 2.
                var rowNumber = i + 1;
                var category = (row.Category ?? "").Trim();
                var name = (row.ProductName ?? "").Trim();
                if (category.Length == 0 || !activeCategories.Contains(category))
                {
                    skipped.Add($"Satır {rowNumber}: kategori seçilmedi.");
                    continue;
                }
                if (name.Length == 0)
                {
                    skipped.Add($"Satır {rowNumber}: ürün adı boş.");
                    continue;
                }
                if (!TryDecimal(row.Price ?? "", out var price) || price < 0)
                {
                    skipped.Add($"Satır {rowNumber}: fiyat geçersiz.");
                    continue;
                }
                // A product is a duplicate when both name and category match ignoring case; the
                // same name in another category is allowed.
                if (existingProducts.Any(x => string.Equals(x.Name, name, StringComparison.CurrentCultureIgnoreCase) &&
                                             string.Equals(x.Category, category, StringComparison.CurrentCultureIgnoreCase)))
                {
                    skipped.Add($"Satır {rowNumber}: '{name}' zaten kayıtlı.");
                    continue;
                }

                var barcode = NewRestaurantBarcode();
                // Draws new codes until none of the loaded or batch products uses it, ignoring
                // case.
                while (existingProducts.Any(x => string.Equals(x.Barcode, barcode, StringComparison.OrdinalIgnoreCase)))
                    barcode = NewRestaurantBarcode();

                var product = new Product
                {
                    Name = name,
                    Category = category,
                    Price = price,
                    Stock = 0,
                    Barcode = barcode,
                    Unit = "Porsiyon",
                    Description = (row.Description ?? "").Trim(),
                    ImageUrl = ProductImageStorage.Persist((row.ImageUrl ?? "").Trim())
                };
                db.Products.Add(product);
                existingProducts.Add(product);
                saved++;
            }

            // With nothing valid, the transaction is rolled back and at most the first eight skip
            // reasons are shown.
            if (saved == 0)
            {
                transaction.Rollback();
                var detail = string.Join("\n", skipped.Take(8));
                MessageBox.Show("Hiçbir ürün kaydedilemedi.\n\n" + detail, "TOPLU ÜRÜN", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The first save assigns Ids to the new products, which CanonicalizeProduct uses in
            // the next step.
            db.SaveChanges();
            // This loop covers every loaded product with an image, not only new ones, and since
            // those entities are tracked any value CanonicalizeProduct returns for them is saved
            // too.
            foreach (var product in existingProducts.Where(x => !string.IsNullOrWhiteSpace(x.ImageUrl)))
                product.ImageUrl = ProductImageStorage.CanonicalizeProduct(product.Id, product.ImageUrl);
            db.SaveChanges();
            CloudQrMenuService.TriggerSoon();
            transaction.Commit();
            LoadAll();

            var result = $"{saved} ürün başarıyla kaydedildi.";
            if (skipped.Count > 0)
                result += $" {skipped.Count} satır kaydedilmedi: " + string.Join(" | ", skipped.Take(5));
            BulkResultText.Text = result;
            MessageBox.Show(result, "TOPLU ÜRÜN", MessageBoxButton.OK,
                skipped.Count == 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);
            // When any row was skipped the grid is left as is, so the user can correct those rows;
            // saved rows stay in it as well.
            if (skipped.Count == 0)
                ResetBulkRows();
        }
        catch (Exception ex)
        {
            transaction.Rollback();
            MessageBox.Show("Toplu ürün kaydı sırasında işlem geri alındı.\n\n" + ex.Message, "TOPLU ÜRÜN", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void AddExtraGroup_Click(object sender, RoutedEventArgs e)
    {
        var name = ExtraGroupNameBox.Text.Trim();
        if (name.Length == 0) return;
        using var db = new AppDbContext();
        db.MenuExtraGroups.Add(new MenuExtraGroup { Name = name, IsRequired = ExtraRequiredCheck.IsChecked == true, MultiSelect = ExtraMultiCheck.IsChecked == true });
        db.SaveChanges();
        CloudQrMenuService.TriggerSoon();
        ExtraGroupNameBox.Clear();
        LoadAll();
    }

    private void AddExtraOption_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing unless the group box yields an int id as its selected value.
        if (ExtraGroupBox.SelectedValue is not int groupId) return;
        var name = ExtraOptionNameBox.Text.Trim();
        // An empty name or an unparsable price returns silently without a message.
        if (name.Length == 0 || !TryDecimal(ExtraPriceBox.Text, out var price)) return;
        using var db = new AppDbContext();
        db.MenuExtraOptions.Add(new MenuExtraOption { MenuExtraGroupId = groupId, Name = name, ExtraPrice = price, IsActive = true });
        db.SaveChanges();
        CloudQrMenuService.TriggerSoon();
        ExtraOptionNameBox.Clear(); ExtraPriceBox.Text = "0";
        LoadAll();
    }

    private void SaveCallerId_Click(object sender, RoutedEventArgs e)
    {
        // Ports must fall within the TCP range 1 to 65535; non-numeric text is rejected the same
        // way.
        if (!int.TryParse(CallerPortBox.Text, out var port) || port < 1 || port > 65535)
        {
            MessageBox.Show("Port numarası geçersiz.");
            return;
        }
        using var db = new AppDbContext();
        var caller = db.CallerIdSettings.FirstOrDefault() ?? new CallerIdSetting();
        caller.Enabled = CallerEnabledCheck.IsChecked == true;
        caller.Mode = "MOBILE_HTTP_TCP";
        caller.IpAddress = string.IsNullOrWhiteSpace(CallerIpBox.Text) ? "0.0.0.0" : CallerIpBox.Text.Trim();
        caller.Port = port;
        // An Id of 0 means the settings row was just created above and has to be added before
        // saving.
        if (caller.Id == 0) db.CallerIdSettings.Add(caller);
        db.SaveChanges();
        CloudQrMenuService.TriggerSoon();
        CallerBridgeUrlText.Text = $"Android: http://{LocalNetworkInfo.GetLanIp()}:{port}/android/caller?phone=05xxxxxxxxx";
        MessageBox.Show("Android Caller ID ayarı kaydedildi. Program yeniden açıldığında dinleme servisi başlayacak.");
    }

    private void TestAndroidCaller_Click(object sender, RoutedEventArgs e)
    {
        var win = new IncomingCallerWindow("05321234567", "Android") { Owner = Window.GetWindow(this) };
        win.ShowDialog();
    }

    private static bool TryDecimal(string text, out decimal value)
    {
        // Commas become dots and parsing uses the invariant culture, so "3,75" reads as 3.75;
        // "1.234,5" becomes "1.234.5" and fails to parse.
        text = (text ?? "").Trim().Replace(',', '.');
        return decimal.TryParse(text, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out value);
    }

    private static string NewRestaurantBarcode()
    {
        // Uses the first 13 hex digits of a new GUID, giving a 16-character code such as "RST"
        // followed by 13 uppercase hex characters.
        return "RST" + Guid.NewGuid().ToString("N").Substring(0, 13).ToUpperInvariant();
    }

    private void CategoriesGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selecting a category preselects it in the product form's category box, matched by name
        // string.
        if (CategoriesGrid.SelectedItem is RestaurantMenuCategory c)
            ProductCategoryBox.SelectedItem = c.Name;
    }

    private void SelectAllProducts_Click(object sender, RoutedEventArgs e)
    {
        ProductsGrid.SelectAll();
    }

    private void BulkDeleteProducts_Click(object sender, RoutedEventArgs e)
    {
        // The grid's multi-selection is cast to Product, so every selected item is expected to be
        // a product row.
        var selected = ProductsGrid.SelectedItems.Cast<Product>().ToList();
        if (selected.Count == 0)
        {
            MessageBox.Show("Silmek için ürün kutucuklarını işaretleyin.");
            return;
        }
        if (!ModernConfirmWindow.ShowConfirm(
                "TOPLU ÜRÜN SİL",
                $"Seçili {selected.Count} ürün silinsin mi?",
                string.Join("\n", selected.Take(8).Select(x => "• " + x.Name)),
                "SİL",
                "VAZGEÇ"))
            return;

        var ids = selected.Select(x => x.Id).ToArray();
        using var db = new AppDbContext();
        // Recipe lines are removed whether the product is the recipe's product or one of its
        // ingredients.
        db.RecipeItems.RemoveRange(db.RecipeItems.Where(x => ids.Contains(x.ProductId) || ids.Contains(x.IngredientProductId)));
        db.QuickProducts.RemoveRange(db.QuickProducts.Where(x => ids.Contains(x.ProductId)));
        db.ProductExtraGroups.RemoveRange(db.ProductExtraGroups.Where(x => ids.Contains(x.ProductId)));
        // All dependent rows and the products are deleted in one SaveChanges.
        db.Products.RemoveRange(db.Products.Where(x => ids.Contains(x.Id)));
        db.SaveChanges();
        CloudQrMenuService.TriggerSoon();
        LoadAll();
    }

    /// <summary>
    /// Holds one bulk grid row as raw text; Price stays a string until SaveBulkRows_Click parses it
    /// with TryDecimal.
    /// </summary>
    public sealed class BulkProductRow
    {
        public string Category { get; set; } = "";
        public string ProductName { get; set; } = "";
        public string Price { get; set; } = "";
        public string Description { get; set; } = "";
        public string ImageUrl { get; set; } = "";
    }

    /// <summary>
    /// Flattened row for the extras grid, built from the join of options with their group names in
    /// LoadAll.
    /// </summary>
    private sealed class ExtraRow
    {
        public decimal ExtraPrice { get; set; }
        public string GroupName { get; set; } = "";
        public string OptionName { get; set; } = "";
    }
}
