/*
 * Collects several new menu products in an editable grid and saves them together in one database
 * transaction. Each grid row is a Row object that holds the raw text typed by the user, while a
 * side panel edits the description, allergens and image of the selected row. The loadingDetail
 * flag stops that panel from writing back while it is being filled. Save_Click parses every row,
 * creates any missing categories, writes the products, then adds portion variations and images
 * before it commits.
 */
using CYVATIX.Data;
using CYVATIX.Models;
using CYVATIX.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore.Storage;

namespace CYVATIX.Views;

public partial class BulkProductAddWindow : Window
{
    /// <summary>
    /// Keeps every grid value as text so that half-typed input is kept as it is. Parsing and range
    /// checks run only in Save_Click.
    /// </summary>
    public sealed class Row
    {
        public string Barcode { get; set; } = "";
        public string Name { get; set; } = "";
        public string Category { get; set; } = "";
        public string Price { get; set; } = "0";
        public string PurchasePrice { get; set; } = "";
        public string Stock { get; set; } = "0";
        public string Unit { get; set; } = "Porsiyon";
        public string Description { get; set; } = "";
        public string Allergens { get; set; } = "";
        public string ImagePath { get; set; } = "";
        public System.Collections.Generic.List<ProductPortionPrice> PortionVariations { get; set; } = new();
    }
    /// <summary>
    /// Bound to BulkGrid, so rows added later appear in the grid at once.
    /// </summary>
    private readonly ObservableCollection<Row> rows = new();
    /// <summary>
    /// Default category copied into every blank row that AddFive creates.
    /// </summary>
    private readonly string initialCategory;
    /// <summary>
    /// Row shown in the detail panel, or null when nothing is selected. The detail handlers write
    /// only into this row.
    /// </summary>
    private Row? currentRow;
    /// <summary>
    /// True while BulkGrid_SelectionChanged fills the detail controls, so their change handlers do
    /// not write back into the row.
    /// </summary>
    private bool loadingDetail;

    /// <summary>
    /// Loaded handlers run in the order added: first fit the window to the screen, then lay out the
    /// panels, then start editing the first cell.
    /// </summary>
    public BulkProductAddWindow(string category = "")
    {
        InitializeComponent();
        Loaded += (_, _) => FitBulkWindow();
        SizeChanged += (_, _) => ApplyResponsiveBulkProducts();
        Loaded += (_, _) => ApplyResponsiveBulkProducts();
        // When no VAT rate is selected, Save_Click falls back to 20.
        BulkVatRateBox.ItemsSource = CYVATIX.Services.OkcSettingsService.Load().VatRates; if (BulkVatRateBox.Items.Count > 0) BulkVatRateBox.SelectedIndex = 0;
        initialCategory = category;
        AddFive();
        BulkGrid.ItemsSource = rows;
        // Posted at Input priority so the grid has built its rows before the first cell is
        // selected and opened for editing.
        Loaded += (_, _) => Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
        {
            if (BulkGrid.Items.Count == 0) return;
            BulkGrid.SelectedIndex = 0;
            BulkGrid.CurrentCell = new DataGridCellInfo(BulkGrid.Items[0], BulkGrid.Columns[0]);
            BulkGrid.BeginEdit();
            if (TouchKeyboardService.AutoEnabled) TouchKeyboardService.Show();
        });
    }
    /// <summary>
    /// Example: with a work area 1366 wide and Width 1400, Width becomes 1346. It never drops below
    /// 570 wide or 400 high, even on smaller screens.
    /// </summary>
    private void FitBulkWindow()
    {
        // Erişilebilir ekran işleme alanını (taskbar hariç) al
        Rect workArea = SystemParameters.WorkArea;

        // Pencere ekrandan taşıyorsa boyutu küçült
        if (Width > workArea.Width - 20)
            Width = Math.Max(570, workArea.Width - 20);  // 20 piksel güvenlik payı bırak
        if (Height > workArea.Height - 20)
            Height = Math.Max(400, workArea.Height - 20);
    }
    /// <summary>
    /// Below 800 wide, the detail panel moves under the grid, spanning both columns, and the height
    /// is split 3:2. Otherwise it sits in column 1 and grid row 1 collapses to zero height. Before
    /// the first layout ActualWidth is 0, which gives the side-by-side layout.
    /// </summary>
    private void ApplyResponsiveBulkProducts()
    {
        // The guard covers the seven fixed column indexes used below.
        if (BulkGrid == null || BulkGrid.Columns.Count < 7) return;
        bool detailBelow = ActualWidth > 0 && ActualWidth < 800;
        if (BulkContentGrid != null && BulkDetailBorder != null)
        {
            BulkContentGrid.RowDefinitions[0].Height = detailBelow ? new GridLength(3, GridUnitType.Star) : new GridLength(1, GridUnitType.Star);
            BulkContentGrid.RowDefinitions[1].Height = detailBelow ? new GridLength(2, GridUnitType.Star) : new GridLength(0);
            Grid.SetRow(BulkDetailBorder, detailBelow ? 1 : 0);
            Grid.SetColumn(BulkDetailBorder, detailBelow ? 0 : 1);
            Grid.SetColumnSpan(BulkDetailBorder, detailBelow ? 2 : 1);
            BulkGrid.Margin = detailBelow ? new Thickness(0, 0, 0, 8) : new Thickness(0, 0, 12, 0);
        }
        BulkGrid.Columns[0].Width = new DataGridLength(2, DataGridLengthUnitType.Star);
        BulkGrid.Columns[1].Width = new DataGridLength(1.4, DataGridLengthUnitType.Star);
        BulkGrid.Columns[2].Width = new DataGridLength(1.0, DataGridLengthUnitType.Star);
        BulkGrid.Columns[3].Width = new DataGridLength(1.0, DataGridLengthUnitType.Star);
        BulkGrid.Columns[4].Width = new DataGridLength(0.8, DataGridLengthUnitType.Star);
        BulkGrid.Columns[5].Width = new DataGridLength(1.15, DataGridLengthUnitType.Star);
        BulkGrid.Columns[6].Width = new DataGridLength(1.0, DataGridLengthUnitType.Star);
    }

    /// <summary>
    /// Adds five blank rows each time and never removes existing ones.
    /// </summary>
    private void AddFive()
    {
        for (int i = 0; i < 5; i++) rows.Add(new Row { Category = initialCategory, Unit = "Porsiyon", Stock = "0", Price = "0", PurchasePrice = "" });
    }
    /// <summary>
    /// The header is read now, while the event arguments are valid. The keyboard call is deferred
    /// until the editing TextBox is ready.
    /// </summary>
    private void BulkGrid_PreparingCellForEdit(object sender, DataGridPreparingCellForEditEventArgs e)
    {
        var element = e.EditingElement;
        if (element is not TextBox box) return;
        string header = e.Column.Header?.ToString() ?? "";
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
        {
            if (!TouchKeyboardService.AutoEnabled) return;
            // The price, purchase price and stock columns get the numeric pad. Every other text
            // column gets the full touch keyboard.
            if (header == "Satış" || header == "Alış" || header == "Stok") TouchInputBehavior.ShowNumeric(box);
            else TouchKeyboardService.Show();
        });
    }

    private void BulkGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (BulkGrid.SelectedItem is not Row row) { currentRow = null; return; }
        currentRow = row;
        loadingDetail = true;
        DetailDescription.Text = row.Description;
        DetailImage.Source = string.IsNullOrWhiteSpace(row.ImagePath) ? null : ProductImageStorage.Load(row.ImagePath, 300);
        // Allergens are stored as a ';'-separated list. For example "a;;b" gives {a, b}. Checkbox
        // Tags are matched case-insensitively.
        var set = row.Allergens.Split(';', StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var child in DetailAllergens.Children.OfType<CheckBox>()) child.IsChecked = set.Contains(child.Tag?.ToString() ?? "");
        loadingDetail = false;
    }
    private void DetailDescription_Changed(object sender, TextChangedEventArgs e) { if (!loadingDetail && currentRow != null) currentRow.Description = DetailDescription.Text; }
    /// <summary>
    /// Rebuilds the whole list from the checked boxes in panel order instead of adding or removing
    /// a single entry.
    /// </summary>
    private void Allergen_Changed(object sender, RoutedEventArgs e) { if (!loadingDetail && currentRow != null) currentRow.Allergens = string.Join(";", DetailAllergens.Children.OfType<CheckBox>().Where(x => x.IsChecked == true).Select(x => x.Tag?.ToString())); }
    /// <summary>
    /// Only the source file path is stored here. Copying the file into product storage happens at
    /// save through SaveForBarcode.
    /// </summary>
    private void SelectImage_Click(object sender, RoutedEventArgs e)
    {
        if (currentRow == null) { System.Windows.MessageBox.Show("Önce soldan ürün satırını seçin."); return; }
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Resimler|*.jpg;*.jpeg;*.png;*.webp;*.bmp" };
        if (dialog.ShowDialog() == true) { currentRow.ImagePath = dialog.FileName; DetailImage.Source = ProductImageStorage.Load(dialog.FileName, 300); }
    }
    private void ClearImage_Click(object sender, RoutedEventArgs e) { if (currentRow != null) { currentRow.ImagePath = ""; DetailImage.Source = null; } }

    /// <summary>
    /// The button sits inside a grid row, so its DataContext is that row.
    /// </summary>
    private void Portion_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.Button button || button.DataContext is not Row row) return;
        if (!ProductEditWindow.TryDecimalValue(row.Price, out var normal) || normal < 0)
        { System.Windows.MessageBox.Show("Önce bu ürünün normal satış fiyatını giriniz.", "PORSİYON"); return; }
        var editor = new ProductPortionEditorWindow(normal, row.PortionVariations) { Owner = this };
        // The variation list is replaced only when the editor is confirmed and returns a list.
        // Otherwise the old list stays.
        if (editor.ShowDialog() == true && editor.Result != null) row.PortionVariations = editor.Result;
    }
    private void AddRows_Click(object s, RoutedEventArgs e) => AddFive();
    private void Cancel_Click(object s, RoutedEventArgs e) => DialogResult = false;
    /// <summary>
    /// If anything fails, the window stays open with all rows kept, and the transaction is disposed
    /// without a commit.
    /// </summary>
    private void Save_Click(object s, RoutedEventArgs e)
    {
        // Committing the cell and then the row pushes a pending grid edit into its Row object.
        // Without this, the last typed value could be missed.
        BulkGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        BulkGrid.CommitEdit(DataGridEditingUnit.Row, true);
        // Rows with a blank name are skipped without any message.
        var validRows = rows.Where(x => !string.IsNullOrWhiteSpace(x.Name)).ToList();
        if (validRows.Count == 0) { System.Windows.MessageBox.Show("Kaydedilecek ürün adı giriniz.", "TOPLU ÜRÜN"); return; }
        try
        {
            using var db = new AppDbContext();
            using var transaction = db.Database.BeginTransaction();
            var categories = db.RestaurantMenuCategories.ToList();
            var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Maps trimmed names, ignoring case, to the stored name, and the first duplicate wins.
            // For example, a row typed "pizza" is filed under an existing "Pizza".
            foreach (var c in categories) if (!names.ContainsKey(c.Name.Trim())) names[c.Name.Trim()] = c.Name;
            // New categories continue after the highest SortOrder: with a maximum of 4 they get 5,
            // 6 and so on, and on an empty table they start at 1.
            int sort = categories.Count == 0 ? 1 : categories.Max(x => x.SortOrder) + 1;
            var savedProducts = new List<(Row Row, Product Product)>();
            var selectedVat = BulkVatRateBox.SelectedItem is decimal v ? v : 20m;
            foreach (var row in validRows)
            {
                string category = string.IsNullOrWhiteSpace(row.Category) ? "Diğer" : row.Category.Trim();
                // A new category is added to the map at once, so later rows with the same name
                // reuse it instead of adding it twice.
                if (!names.TryGetValue(category, out var finalCategory)) { finalCategory = category; db.RestaurantMenuCategories.Add(new RestaurantMenuCategory { Name = finalCategory, SortOrder = sort++, IsActive = true }); names[finalCategory] = finalCategory; }
                // Returning here happens before any SaveChanges, so nothing from this batch is
                // written.
                if (!ProductEditWindow.TryDecimalValue(row.Price, out var price) || price < 0) { System.Windows.MessageBox.Show(row.Name + ": Geçerli satış fiyatı giriniz."); return; }
                decimal purchase = 0;
                if (!string.IsNullOrWhiteSpace(row.PurchasePrice) && (!ProductEditWindow.TryDecimalValue(row.PurchasePrice, out purchase) || purchase < 0)) { System.Windows.MessageBox.Show(row.Name + ": Geçerli alış fiyatı giriniz veya boş bırakınız."); return; }
                // Unparsable text gives 0. Negative values are raised to 0 on the next line.
                ProductEditWindow.TryDecimalValue(row.Stock, out var stock);
                // Barcode is "RST" plus the first 20 of the 32 hex digits of a new GUID, which
                // makes 23 characters.
                var product = new Product { Barcode = "RST" + Guid.NewGuid().ToString("N")[..20], Name = row.Name.Trim(), Category = finalCategory, Price = price, Stock = Math.Max(0, stock), PurchasePrice = purchase, Unit = string.IsNullOrWhiteSpace(row.Unit) ? "Porsiyon" : row.Unit.Trim(), Description = row.Description, Allergens = row.Allergens, VatRate = selectedVat };
                db.Products.Add(product);
                savedProducts.Add((row, product));
            }
            // Writes categories and products inside the transaction before portion variations and
            // images are attached to them.
            db.SaveChanges();

            foreach (var saved in savedProducts.Where(x => x.Row.PortionVariations.Count > 0))
                CYVATIX.Services.ProductPortionService.Save(db, saved.Product, saved.Row.PortionVariations);
            foreach (var saved in savedProducts.Where(x => !string.IsNullOrWhiteSpace(x.Row.ImagePath)))
            {
                try
                {
                    // An image failure affects only that product: a warning is shown, and the
                    // product is still saved without an image.
                    saved.Product.ImageUrl = CYVATIX.Services.ProductImageStorage.SaveForBarcode(saved.Product.Barcode, saved.Row.ImagePath);
                }
                catch (Exception imageError)
                {
                    System.Windows.MessageBox.Show(saved.Row.Name + ": resim eklenemedi: " + imageError.Message, "RESİM UYARISI");
                }
            }
            // Writes the ImageUrl values set above. Nothing is final until the commit on the next
            // line.
            db.SaveChanges();
            transaction.Commit();
            // Runs only after a successful commit.
            CloudQrMenuService.TriggerSoon();
            System.Windows.MessageBox.Show($"{savedProducts.Count} ürün kaydedildi ve satış ekranına işlendi.", "TOPLU ÜRÜN"); DialogResult = true;
        }
        catch (Exception ex) { System.Windows.MessageBox.Show("Toplu ürünler kaydedilemedi. Verileriniz korunuyor.\n" + ex.Message, "GALRELIX RESTORAN - Hata"); }
    }
}
