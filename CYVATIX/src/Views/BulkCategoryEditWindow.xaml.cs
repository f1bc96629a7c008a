/*
 * Lets the user edit every product of one category in a grid and writes all edits back in one
 * save. The constructor loads the category's products, ordered by name, into string-backed Row
 * objects bound to the grid. Save commits any pending grid edit, looks up each product by Id,
 * parses the numeric text and stores everything with a single SaveChanges. After saving it
 * triggers the cloud menu service and closes with DialogResult true.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CYVATIX.Data;
using CYVATIX.Services;
using System.Collections.ObjectModel;
using System.Globalization;

namespace CYVATIX.Views
{
    public partial class BulkCategoryEditWindow : Window
    {
        private readonly string category;
        private readonly ObservableCollection<Row> rows = new();

        public BulkCategoryEditWindow(string categoryName)
        {
            InitializeComponent();
            category = categoryName;
            CategoryTitle.Text = "Kategori: " + category;

            VatColumn.ItemsSource = OkcSettingsService.Load().VatRates;
            UnitColumn.ItemsSource = new[] { "Adet", "Porsiyon", "Kg", "Gram", "Litre", "Paket", "Kutu" };

            using var db = new AppDbContext();
            foreach (var p in db.Products
                                .Where(x => x.Category == category)
                                .OrderBy(x => x.Name)
                                .ToList())
            {
                // Numbers are shown with at most two decimals in the current culture, so 12.5
                // shows as "12.5" and 3 as "3".
                rows.Add(new Row
                {
                    Id = p.Id,
                    Name = p.Name,
                    PurchasePrice = p.PurchasePrice.ToString("0.##"),
                    Price = p.Price.ToString("0.##"),
                    Stock = p.Stock.ToString("0.##"),
                    Unit = p.Unit,
                    Vat = p.VatRate
                });
            }

            Grid.ItemsSource = rows;
            CountText.Text = rows.Count + " ürün";
        }

        /// <summary>
        /// Commas are first turned into dots and parsed invariantly ("12,50" gives 12.50); null
        /// counts as "0". If that fails, a current-culture parse is tried.
        /// </summary>
        private static bool Num(string? s, out decimal v) =>
            decimal.TryParse((s ?? "0").Replace(',', '.'), NumberStyles.Any,
                             CultureInfo.InvariantCulture, out v) ||
            decimal.TryParse(s, out v);

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Cell then row commit pushes an edit still in progress into its Row before the values
            // are read.
            Grid.CommitEdit(DataGridEditingUnit.Cell, true);
            Grid.CommitEdit(DataGridEditingUnit.Row, true);

            using var db = new AppDbContext();
            foreach (var r in rows)
            {
                var p = db.Products.Find(r.Id);
                // Products deleted since the window opened are skipped.
                if (p == null) continue;
                if (!Num(r.Price, out var price) || price < 0)
                {
                    MessageBox.Show(r.Name + " satış fiyatı geçersiz.");
                    // Returning before SaveChanges discards changes to earlier rows and keeps the
                    // window open.
                    return;
                }
                // Bad or negative cost and stock become 0 instead of stopping the save.
                if (!Num(r.PurchasePrice, out var cost) || cost < 0) cost = 0;
                if (!Num(r.Stock, out var stock) || stock < 0) stock = 0;

                p.Name = (r.Name ?? "").Trim();
                p.Price = price;
                p.PurchasePrice = cost;
                p.Stock = stock;
                p.Unit = string.IsNullOrWhiteSpace(r.Unit) ? "Porsiyon" : r.Unit;
                p.VatRate = r.Vat;
            }
            db.SaveChanges();
            CloudQrMenuService.TriggerSoon();
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

        /// <summary>
        /// Numeric fields are strings so the grid can hold unparsed text until Save validates it.
        /// </summary>
        public sealed class Row
        {
            public int Id { get; set; }
            public string Name { get; set; } = "";
            public string PurchasePrice { get; set; } = "0";
            public string Price { get; set; } = "0";
            public string Stock { get; set; } = "0";
            public string Unit { get; set; } = "Porsiyon";
            public decimal Vat { get; set; }
        }
    }
}
