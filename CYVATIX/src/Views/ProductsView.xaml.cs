using CYVATIX.Data;
using CYVATIX.Models;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CYVATIX.Views
{
    /// <summary>
    /// The products screen: products listed by category, opening the single editor, a product's
    /// extra features, the bulk add window and the bulk category editor. The second tab hosts the
    /// menu settings (categories, quick add/delete, extra groups).
    /// </summary>
    public partial class ProductsView : UserControl
    {
        /// <summary>
        /// Placeholder entry at the top of the list. SelectedCategory maps it to an empty string,
        /// so choosing it never filters by category.
        /// </summary>
        private const string AllCategories = "TÜMÜ";

        public ProductsView()
        {
            InitializeComponent();
            MenuSettingsTab.Content = new MenuSettingsView();
            LoadCategories();
        }

        /// <summary>
        /// An empty string means no category filter, both for the placeholder and for no selection.
        /// Callers test Length == 0 for that case.
        /// </summary>
        private string SelectedCategory => CategoryList.SelectedItem as string is { } c && c != AllCategories ? c : "";

        private void LoadCategories()
        {
            // The selection is read before ItemsSource is replaced. It is restored only if that
            // category is still in the new list. Otherwise the placeholder is selected.
            var current = CategoryList.SelectedItem as string;
            using var db = new AppDbContext();
            // Menu categories come first, in their sort order. Product categories that are not
            // menu categories follow alphabetically, and blank ones are dropped.
            var list = db.RestaurantMenuCategories.OrderBy(x => x.SortOrder).Select(x => x.Name).ToList();
            list.AddRange(db.Products.Select(x => x.Category).Distinct().ToList()
                .Where(x => !string.IsNullOrWhiteSpace(x) && !list.Contains(x)).OrderBy(x => x));
            list.Insert(0, AllCategories);
            CategoryList.ItemsSource = list;
            CategoryList.SelectedItem = current != null && list.Contains(current) ? current : AllCategories;
            LoadProducts();
        }

        private void LoadProducts()
        {
            var category = SelectedCategory;
            var search = SearchBox.Text.Trim();
            using var db = new AppDbContext();
            // Ingredients are never listed on this screen.
            var products = db.Products.Where(x => !x.IsIngredient);
            if (category.Length > 0) products = products.Where(x => x.Category == category);
            // Filtering by category and sorting run in the database. The search runs in memory
            // after ToList. Names match culture-aware and ignore case, barcodes match ordinal. An
            // empty search keeps every row.
            ProductGrid.ItemsSource = products.OrderBy(x => x.Category).ThenBy(x => x.Name).ToList()
                .Where(x => search.Length == 0
                    || x.Name.Contains(search, StringComparison.CurrentCultureIgnoreCase)
                    || x.Barcode.Contains(search, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        private void CategoryList_SelectionChanged(object sender, SelectionChangedEventArgs e) => LoadProducts();

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e) => LoadProducts();

        private void Refresh_Click(object sender, RoutedEventArgs e) => LoadCategories();

        private void NewProduct_Click(object sender, RoutedEventArgs e)
        {
            // Id 0 opens the editor for a new product, preset to the current category. An empty
            // category is passed under the placeholder. Categories reload only on a true result,
            // since a save can add a new category.
            if (new ProductEditWindow(0, SelectedCategory) { Owner = Window.GetWindow(this) }.ShowDialog() == true) LoadCategories();
        }

        private void EditProduct_Click(object sender, RoutedEventArgs e) => EditSelected();

        private void ProductGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e) => EditSelected();

        private void EditSelected()
        {
            if (ProductGrid.SelectedItem is not Product product) { MessageBox.Show("Önce bir ürün seçiniz.", "ÜRÜNLER"); return; }
            if (new ProductEditWindow(product.Id) { Owner = Window.GetWindow(this) }.ShowDialog() == true) LoadCategories();
        }

        private void Extras_Click(object sender, RoutedEventArgs e)
        {
            if (ProductGrid.SelectedItem is not Product product) { MessageBox.Show("Önce bir ürün seçiniz.", "ÜRÜNLER"); return; }
            // The dialog result is ignored and nothing is reloaded.
            new ExtraFeaturesWindow(product.Id, product.Category) { Owner = Window.GetWindow(this) }.ShowDialog();
        }

        private void BulkAdd_Click(object sender, RoutedEventArgs e)
        {
            if (new BulkProductAddWindow(SelectedCategory) { Owner = Window.GetWindow(this) }.ShowDialog() == true) LoadCategories();
        }

        private void BulkEdit_Click(object sender, RoutedEventArgs e)
        {
            // Bulk editing needs a real category, so the placeholder is refused here. Success
            // reloads only the product list.
            if (SelectedCategory.Length == 0) { MessageBox.Show("Önce bir kategori seçiniz.", "TOPLU DÜZENLEME"); return; }
            if (new BulkCategoryEditWindow(SelectedCategory) { Owner = Window.GetWindow(this) }.ShowDialog() == true) LoadProducts();
        }
    }
}
