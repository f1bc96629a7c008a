/*
 * Builds the sales screen's category and product tile grids from the database, and wires their
 * paging and drag-and-drop reordering. LoadCategories merges the category names, splits them into
 * numbered pages, draws page and category buttons, then calls LoadProducts. LoadProducts filters
 * products by search text or by the selected category, sorts them by the saved order and then by
 * name, and builds tiles for one page and the page bar. The fields selectedCategory, categoryPage,
 * productPage and currentProductSearch carry the state across rebuilds, and each click changes
 * them and redraws. Drags start only after the mouse passes the system drag distance, and the data
 * format string tells category drags from product drags.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CYVATIX.Data;
using CYVATIX.Models;
using CYVATIX.Services;

namespace CYVATIX.Views
{
    public partial class SalesView : UserControl
    {
        /// <summary>
        /// Rebuilds both category panels from scratch on every call. categoryPage is zero-based
        /// while the grouped keys are one-based page numbers, hence the +1 and -1 adjustments
        /// throughout.
        /// </summary>
        private void LoadCategories()
        {
            using var c = new AppDbContext();
            // Active menu categories come first in SortOrder. Distinct categories of
            // non-ingredient products are appended after them only if not already listed, and this
            // check is case-sensitive.
            var categories = c.RestaurantMenuCategories.Where(x => x.IsActive).OrderBy(x => x.SortOrder).Select(x => x.Name).ToList();
            var productCategories = c.Products
                .Where(x => !x.IsIngredient)
                .Select(x => x.Category)
                .Distinct()
                .ToList();
            foreach (var productCategory in productCategories)
                if (!categories.Contains(productCategory))
                    categories.Add(productCategory);
            // Falls back to the first category, or to an empty string when there are none.
            if (string.IsNullOrWhiteSpace(selectedCategory) || !categories.Contains(selectedCategory))
                selectedCategory = categories.FirstOrDefault() ?? "";
            var grouped = CategoryPageSettings.Group(categories);
            var pageNumbers = grouped.Keys.OrderBy(x => x).ToList();
            // If the remembered page no longer exists, jump to the lowest page; with keys {1, 3}
            // and categoryPage 1 (page 2), categoryPage becomes 0.
            if (!pageNumbers.Contains(categoryPage + 1)) categoryPage = pageNumbers[0] - 1;
            // Keeps the selection on the visible page, comparing case-insensitively; otherwise the
            // page's first category is selected.
            if (!(grouped.GetValueOrDefault(categoryPage + 1)?.Contains(selectedCategory, StringComparer.OrdinalIgnoreCase) ?? false))
                selectedCategory = grouped.GetValueOrDefault(categoryPage + 1)?.FirstOrDefault() ?? "";
            CategoryPagePanel.Children.Clear();
            foreach (var pageNumber in pageNumbers)
            {
                // Copied per iteration so each button's handlers keep their own zero-based page.
                var targetPage = pageNumber - 1;
                var pageButton = new Button
                {
                    Content = $"BÖLÜM {pageNumber}",
                    Height = 44,
                    Margin = new Thickness(1, 0, 1, 5),
                    Padding = new Thickness(0),
                    FontSize = 10,
                    FontWeight = FontWeights.Bold,
                    Foreground = Brushes.White,
                    BorderThickness = new Thickness(0),
                    Background = targetPage == categoryPage
                        ? new SolidColorBrush(Color.FromRgb(234, 88, 12))
                        : new SolidColorBrush(Color.FromRgb(38, 20, 68))
                };
                pageButton.AllowDrop = true;
                pageButton.DragOver += DragOverCategory;
                // Dropping a category on a page button targets that page's first slot, targetPage
                // * CategoriesPerPage; with 10 per page, page 3 gives index 20.
                pageButton.Drop += (_, e) =>
                {
                    if (e.Data.GetDataPresent("GALRELIX_CATEGORY"))
                        MoveCategory((string)e.Data.GetData("GALRELIX_CATEGORY")!, targetPage * CategoriesPerPage);
                    e.Handled = true;
                };
                // Switching page resets product paging and search, then rebuilds everything,
                // including products, through the recursive call.
                pageButton.Click += (_, _) =>
                {
                    categoryPage = targetPage;
                    selectedCategory = grouped.GetValueOrDefault(pageNumber)?.FirstOrDefault() ?? "";
                    productPage = 0;
                    ProductSearchBox.Text = "";
                    LoadCategories();
                };
                CategoryPagePanel.Children.Add(pageButton);
            }
            CategoryPanel.Children.Clear();
            foreach (var category in grouped.GetValueOrDefault(categoryPage + 1) ?? [])
            {
                // Font size steps down with name length: 10 characters gives 14, 15 gives 13, 20
                // gives 12 and 30 gives 11. Line height tightens above 18 characters.
                var label = new TextBlock
                {
                    Text = category,
                    TextWrapping = TextWrapping.Wrap,
                    TextAlignment = TextAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    FontWeight = FontWeights.SemiBold,
                    FontSize = category.Length > 24 ? 11 : category.Length > 17 ? 12 : category.Length > 11 ? 13 : 14,
                    LineHeight = category.Length > 18 ? 13 : 16,
                    MaxWidth = 112
                };
                var b = new Button
                {
                    Content = label,
                    Tag = category,
                    Style = (Style)FindResource("CategoryButton")
                };
                // Highlighting uses plain string equality, unlike the case-insensitive page check
                // above.
                if (category == selectedCategory)
                {
                    b.Background = Brushes.White;
                    b.Foreground = new SolidColorBrush(Color.FromRgb(38, 20, 68));
                    b.FontWeight = FontWeights.Bold;
                }
                b.Click += Category_Click;
                b.AllowDrop = true;
                b.PreviewMouseLeftButtonDown += BeginReorderDrag;
                // The drag payload is the category name.
                b.PreviewMouseMove += (_, e) => StartReorderDrag(b, e, "GALRELIX_CATEGORY", category);
                b.DragOver += DragOverCategory;
                b.Drop += (_, e) =>
                {
                    if (e.Data.GetDataPresent("GALRELIX_CATEGORY"))
                    {
                        // The target's position within the visible page, with a missing index
                        // clamped to 0. The absolute target is page * CategoriesPerPage +
                        // position; the third item on categoryPage 1 with 10 per page gives 12.
                        var skippedItems = Math.Max(0, grouped.GetValueOrDefault(categoryPage + 1)?.IndexOf(category) ?? 0);
                        MoveCategory((string)e.Data.GetData("GALRELIX_CATEGORY")!, Math.Max(0, categoryPage) * CategoriesPerPage + skippedItems);
                    }
                    e.Handled = true;
                };
                // Width follows the category column minus 35, never below 65.
                b.Width  = Math.Max(65, CategoryColumn.Width.Value - 35);
                var categoryBorderHeight = CategoryBorder?.ActualHeight ?? 0;
                // Ten buttons are fitted to the border height: (ActualHeight − 105) / 10 − 4,
                // clamped to 25–46. 605 gives 46 and 405 gives 26. Before layout, ActualHeight is
                // 0 and 42 is used.
                b.Height = categoryBorderHeight > 0
                    ? Math.Clamp((categoryBorderHeight - 105) / 10 - 4, 25, 46)
                    : 42;
                b.Margin = new Thickness(2, 2, 2, 2);
                // Caps the text at a third of the button height within 9–14; a height of 26 gives
                // 8.67, clamped to 9.
                label.FontSize = Math.Min(label.FontSize, Math.Clamp(b.Height / 3, 9.0, 14.0));
                CategoryPanel.Children.Add(b);
            }
            LoadProducts();
        }
        /// <summary>
        /// Remembers the search so page clicks can redraw the same result. A non-empty search
        /// ignores the category and matches lowercased names across every category.
        /// </summary>
        private void LoadProducts(string? search = null)
        {
            currentProductSearch = search;
            using var c = new AppDbContext();
            var q = c.Products.Where(x => !x.IsIngredient);
            if (!string.IsNullOrWhiteSpace(search))
            {
                var term = search.Trim().ToLower();
                q = q.Where(x => x.Name.ToLower().Contains(term));
            }
            else if (!string.IsNullOrWhiteSpace(selectedCategory))
                q = q.Where(x => x.Category == selectedCategory);
            ProductPanel.Children.Clear();
            // The previous tile buttons were just removed, so no selection can remain.
            selectedProductButton = null;
            var layout = ReadProductOrder();
            // The saved order is looked up by selectedCategory even while searching.
            var orderForCategory = layout.TryGetValue(selectedCategory, out var saved) ? saved : [];
            // Sorting runs in memory after loading. IDs in the saved list sort by their position,
            // unlisted ones go last via int.MaxValue, and ties sort by name.
            var products = q.ToList()
                .OrderBy(x => orderForCategory.IndexOf(x.Id) < 0 ? int.MaxValue : orderForCategory.IndexOf(x.Id))
                .ThenBy(x => x.Name)
                .ToList();
            var pageSize = GetProductPageSize();
            // Ceiling division with at least one page: 25 products at size 12 gives (25 + 11) / 12
            // = 3, and 0 products gives 1.
            var pageCount = Math.Max(1, (products.Count + pageSize - 1) / pageSize);
            // Pulls productPage back into range when fewer products remain than the page index
            // expects.
            productPage = Math.Clamp(productPage, 0, pageCount - 1);
            foreach (var product in products.Skip(productPage * pageSize).Take(pageSize))
            {
                // A null barcode is passed as an empty string.
                var productImage = TryLoadProductImage(ProductImageStorage.Resolve(product.ImageUrl, product.Id, product.Barcode ?? ""));

                var panel = new Grid
                {
                    ClipToBounds = true,
                    Background = Brushes.White
                };
                // The star row holds the image or placeholder and takes the remaining height; the
                // auto row holds name and price.
                panel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                // UniformToFill crops the image to fill the row, and the grid's ClipToBounds keeps
                // the overflow inside the tile.
                if (productImage is not null)
                {
                    var image = new Image
                    {
                        Source = productImage,
                        Stretch = Stretch.UniformToFill,
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        VerticalAlignment = VerticalAlignment.Stretch,
                        Margin = new Thickness(0)
                    };
                    Grid.SetRow(image, 0);
                    panel.Children.Add(image);
                }
                else
                {
                    var placeholder = new Border
                    {
                        Background = new SolidColorBrush(Color.FromRgb(245, 240, 250))
                    };
                    var emptyLabel = new TextBlock
                    {
                        Text = "🍽",
                        FontWeight = FontWeights.Normal,
                        FontSize = 17,
                        Foreground = new SolidColorBrush(Color.FromRgb(38, 20, 68)),
                        TextWrapping = TextWrapping.Wrap,
                        TextAlignment = TextAlignment.Center,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(10)
                    };
                    placeholder.Child = emptyLabel;
                    Grid.SetRow(placeholder, 0);
                    panel.Children.Add(placeholder);
                }
                // MaxHeight 34 with LineHeight 15 leaves room for about two lines before the
                // ellipsis.
                var name = new TextBlock
                {
                    Text = product.Name,
                    FontWeight = FontWeights.SemiBold,
                    FontSize = 12,
                    Foreground = new SolidColorBrush(Color.FromRgb(41, 37, 36)),
                    TextWrapping = TextWrapping.Wrap,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    MaxHeight = 34,
                    LineHeight = 15
                };
                var priceText = new TextBlock
                {
                    Text = $"{product.Price:N2} ₺",
                    FontWeight = FontWeights.Bold,
                    FontSize = 13,
                    Foreground = new SolidColorBrush(Color.FromRgb(234, 88, 12)),
                    Margin = new Thickness(0, 2, 0, 0)
                };
                var textPanel = new StackPanel();
                textPanel.Children.Add(name);
                textPanel.Children.Add(priceText);
                var details = new Border
                {
                    Background = Brushes.White,
                    Padding = new Thickness(8, 6, 8, 7),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(231, 229, 228)),
                    BorderThickness = new Thickness(0, 1, 0, 0)
                };
                details.Child = textPanel;
                Grid.SetRow(details, 1);
                panel.Children.Add(details);
                // Tag carries the product Id for the click handler.
                var btn = new Button { Tag = product.Id, Content = panel, Style = (Style)FindResource("ProductButton"), Background = Brushes.White, BorderBrush = new SolidColorBrush(Color.FromRgb(231, 229, 228)) };
                btn.Click += Product_Click;
                // The move menu appears only when browsing a category that spans several pages.
                // Each page gets a submenu to place the product first or last there, and
                // destination is copied per iteration for the lambdas.
                if (string.IsNullOrWhiteSpace(search) && pageCount > 1)
                {
                    var menu = new ContextMenu();
                    for (var pageIndex = 0; pageIndex < pageCount; pageIndex++)
                    {
                        var destination = pageIndex;
                        var parent = new MenuItem { Header = $"{pageIndex + 1}. SAYFAYA TAŞI" };
                        var first = new MenuItem { Header = "İLK SIRAYA" };
                        first.Click += (_, _) => MoveProductToPage(product.Id, destination, true);
                        var last = new MenuItem { Header = "SON SIRAYA" };
                        last.Click += (_, _) => MoveProductToPage(product.Id, destination, false);
                        parent.Items.Add(first);
                        parent.Items.Add(last);
                        menu.Items.Add(parent);
                    }
                    btn.ContextMenu = menu;
                }
                btn.AllowDrop = true;
                btn.PreviewMouseLeftButtonDown += BeginReorderDrag;
                btn.PreviewMouseMove += (_, e) => StartReorderDrag(btn, e, "GALRELIX_PRODUCT", product.Id);
                // Only product drags are accepted as a move; category drags show no effect.
                btn.DragOver += (_, e) =>
                {
                    e.Effects = e.Data.GetDataPresent("GALRELIX_PRODUCT") ? DragDropEffects.Move : DragDropEffects.None;
                    e.Handled = true;
                };
                btn.Drop += (_, e) =>
                {
                    // Passes the dragged product's Id and this tile's Id.
                    if (e.Data.GetDataPresent("GALRELIX_PRODUCT")) MoveProduct((int)e.Data.GetData("GALRELIX_PRODUCT")!, product.Id);
                    e.Handled = true;
                };
                ProductPanel.Children.Add(btn);
            }
            // Draws the page bar after the tiles, then sizes the cards.
            RenderProductPages(pageCount);
            ResizeProductCards();
        }
        private void RenderProductPages(int pageCount)
        {
            // Returns without drawing if either named element is null.
            if (ProductPagePanel is null || ProductPaginationBorder is null) return;
            ProductPagePanel.Children.Clear();
            // The bar is hidden when everything fits on one page.
            ProductPaginationBorder.Visibility = pageCount > 1 ? Visibility.Visible : Visibility.Collapsed;
            if (pageCount <= 1) return;
            for (var pageIndex = 0; pageIndex < pageCount; pageIndex++)
            {
                var targetPage = pageIndex;
                var pageButton = new Button
                {
                    Content = $"{pageIndex + 1}. SAYFA",
                    Tag = targetPage,
                    Height = 38,
                    MinWidth = 88,
                    Margin = new Thickness(3, 0, 3, 0),
                    Padding = new Thickness(10, 0, 10, 0),
                    FontSize = 12,
                    FontWeight = FontWeights.Bold,
                    Foreground = pageIndex == productPage ? Brushes.White : new SolidColorBrush(Color.FromRgb(23, 32, 51)),
                    Background = pageIndex == productPage ? new SolidColorBrush(Color.FromRgb(37, 99, 235)) : Brushes.White,
                    BorderBrush = new SolidColorBrush(Color.FromRgb(203, 213, 225)),
                    BorderThickness = new Thickness(1),
                    Cursor = Cursors.Hand
                };
                pageButton.Click += ProductPage_Click;
                ProductPagePanel.Children.Add(pageButton);
            }
        }
        private void ProductPage_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button { Tag: int targetPage })
            {
                productPage = targetPage;
                CloseSelectedExtras();
                // Reuses the remembered search so paging through search results keeps the filter.
                LoadProducts(currentProductSearch);
            }
        }
        /// <summary>
        /// Records the press point relative to the root, for the drag threshold check.
        /// </summary>
        private void BeginReorderDrag(object sender, MouseButtonEventArgs e) => dragOrigin = e.GetPosition(null);
        private void StartReorderDrag(Button button, MouseEventArgs e, string format, object value)
        {
            // Runs on every mouse move. It returns unless the left button is held and the pointer
            // has moved at least the system minimum on either axis.
            if (e.LeftButton != MouseButtonState.Pressed) return;
            var current = e.GetPosition(null);
            if (Math.Abs(current.X - dragOrigin.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(current.Y - dragOrigin.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            // DoDragDrop blocks until the drag ends, while the targets' Drop handlers do the
            // reordering.
            DragDrop.DoDragDrop(button, new DataObject(format, value), DragDropEffects.Move);
        }
        /// <summary>
        /// Shared by category buttons and category page buttons; only category drags get the Move
        /// effect.
        /// </summary>
        private void DragOverCategory(object sender, DragEventArgs e)
        {
            e.Effects = e.Data.GetDataPresent("GALRELIX_CATEGORY") ? DragDropEffects.Move : DragDropEffects.None;
            e.Handled = true;
        }
    }
}
