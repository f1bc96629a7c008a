/*
 * Lets users reorder menu categories and products on the sales screen, sizes the product tile
 * grid, and adds tapped products to the active order, using scale weight and portion choice where
 * they apply. Category order is saved as SortOrder in the database. Product order is saved as a
 * JSON map from category name to product ids in ProductOrderFile. Tile geometry comes from the
 * scroll viewer size, and the same page size drives drag-to-page placement. Scale events update
 * shared weight fields on the UI thread, and a reading counts as current only when it arrived
 * within the last eight seconds.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.Json;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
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
        /// Reorders the active categories and renumbers them, then moves the category and the
        /// visible category page to where it was dropped.
        /// </summary>
        private void MoveCategory(string from, int targetIndex)
        {
            try { using var c = new AppDbContext();var all = c.RestaurantMenuCategories.Where(x=>x.IsActive).OrderBy(x=>x.SortOrder).ThenBy(x=>x.Id).ToList();
            // Product categories with no category row get one, appended with the next SortOrder,
            // so every category can be moved. These rows are saved by the same SaveChanges call
            // below.
            foreach(var category in c.Products.Where(x=>!x.IsIngredient).Select(x=>x.Category).Distinct().ToList()) if(!all.Any(x=>x.Name==category)) { var row=new RestaurantMenuCategory{Name=category,IsActive=true,SortOrder=all.Count+1}; c.RestaurantMenuCategories.Add(row); all.Add(row); }
            // The index is clamped after removal. With five categories, four remain, so a
            // targetIndex of 9 becomes 4 and the category goes to the end.
            var source = all.FirstOrDefault(x => x.Name == from); if (source == null) return; all.Remove(source); all.Insert(Math.Clamp(targetIndex, 0, all.Count), source);
            // Renumbering from 1 keeps SortOrder contiguous whatever gaps or ties existed before.
            for(int i=0;i<all.Count;i++)all[i].SortOrder=i+1;c.SaveChanges();
            // The page is one-based. If CategoriesPerPage were 8, a targetIndex of 10 would give
            // page 10/8+1 = 2.
            CategoryPageSettings.Assign(source.Name, Math.Max(1, targetIndex/CategoriesPerPage+1), all.Select(x=>x.Name).ToList());
            // The group keys are one-based and categoryPage is zero-based, hence Key-1.
            categoryPage=CategoryPageSettings.Group(all.Select(x=>x.Name).ToList()).FirstOrDefault(x=>x.Value.Contains(source.Name)).Key-1;selectedCategory=source.Name;LoadCategories();}
            catch(Exception ex){CyvatixDialog.ShowWarning("Kategori sirasi kaydedilemedi: "+ex.Message,"SIRALAMA");}}

        /// <summary>
        /// Returns an empty map when the file is missing, the JSON cannot be read, or
        /// deserialization yields null. Read errors are swallowed.
        /// </summary>
        private static Dictionary<string,List<int>> ReadProductOrder() {try{if(File.Exists(ProductOrderFile))return JsonSerializer.Deserialize<Dictionary<string,List<int>>>(File.ReadAllText(ProductOrderFile))??new();}catch{}return new();}

        private void MoveProduct(int sourceId, int targetId)
        {
            // Ignored when dropped on itself or while a search filter is active, because the shown
            // list is then not the category's full order.
            if (sourceId==targetId||!string.IsNullOrWhiteSpace(ProductSearchBox.Text))return;
            try {using var db=new AppDbContext();var list=db.Products.Where(x=>!x.IsIngredient&&x.Category==selectedCategory).ToList();var orders=ReadProductOrder();
            var before=orders.TryGetValue(selectedCategory,out var b)?b:new List<int>();
            // Saved positions come first, and products absent from the saved list follow by name,
            // then by id. For saved [7,3] and products 3, 5, 7 and 9, the result starts 7, 3, then
            // 5 and 9 by name. Ids of products no longer present are dropped.
            var ids=list.OrderBy(x=>before.IndexOf(x.Id)<0?int.MaxValue:before.IndexOf(x.Id)).ThenBy(x=>x.Name).ThenBy(x=>x.Id).Select(x=>x.Id).ToList();
            // The source is removed before the target is looked up, so it lands just before the
            // target. For [1,2,3,4], moving 1 onto 3 gives [2,1,3,4]. Writing a .tmp file and then
            // moving it over the real one keeps a partial write from replacing the saved order.
            if(!ids.Remove(sourceId))return;var target=ids.IndexOf(targetId);if(target<0)return;ids.Insert(target,sourceId);orders[selectedCategory]=ids;Directory.CreateDirectory(Path.GetDirectoryName(ProductOrderFile)!);var temp=ProductOrderFile+".tmp";File.WriteAllText(temp,JsonSerializer.Serialize(orders));File.Move(temp,ProductOrderFile,true); LoadProducts(null);}
            catch(Exception ex){CyvatixDialog.ShowWarning("Urun sirasi kaydedilemedi: "+ex.Message,"SIRALAMA");}
        }

        /// <summary>
        /// Places a product at the first slot (atStart) or last slot of a zero-based page, using
        /// the same ordering and save steps as MoveProduct.
        /// </summary>
        private void MoveProductToPage(int sourceId, int targetPage, bool atStart)
        {
            if (!string.IsNullOrWhiteSpace(ProductSearchBox.Text)) return;
            try {
                using var db = new AppDbContext();
                var list = db.Products.Where(x => !x.IsIngredient && x.Category == selectedCategory).ToList();
                var orders = ReadProductOrder();
                var before = orders.TryGetValue(selectedCategory, out var b) ? b : new List<int>();
                var ids = list.OrderBy(x => before.IndexOf(x.Id) < 0 ? int.MaxValue : before.IndexOf(x.Id)).ThenBy(x => x.Name).ThenBy(x => x.Id).Select(x => x.Id).ToList();
                if (!ids.Remove(sourceId)) return;
                int pageSize = GetProductPageSize();
                // With a page size of 12 and targetPage 1, the start is index 12 and the end is
                // 23.
                int target = atStart ? targetPage * pageSize : (targetPage + 1) * pageSize - 1;
                // A slot past the end of the list clamps to an append.
                ids.Insert(Math.Clamp(target, 0, ids.Count), sourceId);
                orders[selectedCategory] = ids;
                Directory.CreateDirectory(Path.GetDirectoryName(ProductOrderFile)!);
                var temp = ProductOrderFile + ".tmp"; File.WriteAllText(temp, JsonSerializer.Serialize(orders)); File.Move(temp, ProductOrderFile, true);
                // Shows the page the product was moved to.
                productPage = Math.Max(0, targetPage);
                LoadProducts(null);
            } catch (Exception ex) { CyvatixDialog.ShowWarning("Ürün sayfa konumu kaydedilemedi: " + ex.Message, "SIRALAMA"); }
        }

        private void ProductScrollViewer_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
        {
            ResizeProductCards();
        }

        /// <summary>
        /// Subtracts fixed padding from the viewer size and picks 1 to 4 columns and rows by
        /// threshold. A 500-wide viewer gives 480, which is 3 columns. A 300-high viewer gives 288,
        /// which is 3 rows. A missing viewer counts as zero size.
        /// </summary>
        private (int Columns, int RowsPerPage, double Width, double Height) GetProductGeometry()
        {
            double viewportWidth = Math.Max(0, (ProductScrollViewer?.ActualWidth ?? 0) - 20);
            double viewportHeight = Math.Max(0, (ProductScrollViewer?.ActualHeight ?? 0) - 12);
            int columns = viewportWidth >= 605 ? 4 : viewportWidth >= 370 ? 3 : viewportWidth >= 205 ? 2 : 1;
            int rows = viewportHeight >= 420 ? 4 : viewportHeight >= 285 ? 3 : viewportHeight >= 160 ? 2 : 1;
            return (columns, rows, viewportWidth, viewportHeight);
        }

        private int GetProductPageSize()
        {
            var (columns, rows, _, _) = GetProductGeometry();
            return Math.Max(1, columns * rows);
        }

        private void ResizeProductCards()
        {
            if (ProductScrollViewer == null || ProductPanel == null || updatingProductTiles) return;
            var (columns, rows, width, height) = GetProductGeometry();
            if (width <= 0) return;
            // For width 480 and 3 columns, the tile width is floor(472/3)-8 = 149. It is never
            // below 65.
            double tileWidth = Math.Max(65, Math.Floor((width - 8) / columns) - 8);
            // With no usable height, tile height falls back to 80% of the tile width, with a
            // minimum of 90.
            double tileHeight = height > 0 ? Math.Max(78, Math.Floor((height - 8) / rows) - 8) : Math.Max(90, tileWidth * .80);
            tileHeight = Math.Min(tileHeight, 154);
            foreach (var button in ProductPanel.Children.OfType<Button>())
            {
                button.Width = tileWidth; button.Height = tileHeight;
                if (button.Content is Grid g)
                {
                    foreach (var t in FindTextBlocks(g))
                        if (t.FontSize > 13) t.FontSize = columns <= 2 ? 12 : 14;
                }
            }
            // Paging depends on the page size, so a change reloads the tiles. The flag blocks
            // re-entry from layout during the reload. The recursive call then sizes the new
            // buttons, and it stops because the page size now matches.
            int newPageSize = columns * rows;
            if (lastProductPageSize != newPageSize)
            {
                lastProductPageSize = newPageSize;
                try { updatingProductTiles = true; if (ProductPanel.Children.Count > 0) LoadProducts(currentProductSearch); }
                finally { updatingProductTiles = false; }
                ResizeProductCards();
            }
        }

        /// <summary>
        /// Walks the visual tree depth-first and yields every TextBlock descendant, not only direct
        /// children.
        /// </summary>
        private static IEnumerable<TextBlock> FindTextBlocks(DependencyObject root)
        {
            for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
                if (child is TextBlock tb) yield return tb;
                foreach (var nested in FindTextBlocks(child)) yield return nested;
            }
        }

        private static ImageSource? TryLoadProductImage(string? imageUrl)
        {
            return ProductImageStorage.Load(imageUrl, 360);
        }

        private static string GetProductSymbol(string category)
        {
            // Unknown categories get the default symbol.
            return category switch {
                "Çorbalar" => "◉", "Salatalar" => "✿", "İçecekler" => "◌", "Tatlılar" => "◆",
                "Ana Yemekler" => "●", _ => "◇" };
        }

        private void Category_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string category)
            {
                // Switching category resets to the first page, clears the search and closes the
                // extras panel before reloading.
                selectedCategory = category;
                productPage = 0;
                ProductSearchBox.Text = "";
                CloseSelectedExtras();
                LoadCategories();
            }
        }

        private void Product_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn || btn.Tag is not int productId) return;
            HighlightSelectedProductButton(btn);

            using var db = new AppDbContext();
            var product = db.Products.Find(productId);
            if (product == null) return;
            selectedScaleProduct = product;
            RefreshQuickScaleTexts();

            decimal quantity = quickQuantity;
            // Scale weight replaces quickQuantity only for weight products in these three
            // channels. Other channels use the typed quantity.
            if (IsWeightProduct(product) && (initialChannel == "Barkodlu Satış" || initialChannel == "Hızlı Satış" || initialChannel == "Masa"))
            {
                if (!HasFreshScaleReading())
                {
                    CyvatixDialog.ShowWarning("Terazi bağlantısı veya güncel ağırlık bilgisi yok. COM bağlantısını ve teraziyi kontrol edin.", "TERAZİ");
                    return;
                }

                // Gram units convert kilograms. A net of 0.25 kg gives 250 for a gram product and
                // 0.25 for a kilogram product.
                quantity = WeightQuantityForProduct(product, GetNetWeightKg());
                if (quantity <= 0m)
                {
                    CyvatixDialog.ShowWarning("Tartılı ürün eklemek için terazide geçerli net ağırlık olmalıdır. Teraziyi kontrol edin.", "TERAZİ AĞIRLIK BEKLİYOR");
                    return;
                }
            }

            var portion = ChoosePortion(db, product);
            // If the product has portions but the dialog was cancelled, nothing is added.
            if (ProductPortionService.HasPortions(db, product.Id) && portion == null) return;
            AddProductToOrder(product, quantity, portion);

            // The quick quantity resets after each add, so the next tap defaults to 1.
            quickQuantity = 1;
            quickQuantityInput = "";
            QuickQuantityText.Text = "Miktar: 1";
            if (initialChannel == "Barkodlu Satış") BarcodeBox.Focus();
        }

        private ProductPortionPrice? ChoosePortion(AppDbContext db, Product product)
        {
            var options = ProductPortionService.Load(db, product);
            // Returns null without a dialog when there are no portions, and also null when the
            // dialog is not confirmed.
            if (options.Count == 0) return null;
            var dialog = new ProductPortionSelectWindow(product.Name, product.Price, options) { Owner = Window.GetWindow(this) };
            return dialog.ShowDialog() == true ? dialog.SelectedPortion : null;
        }

        private void AddProductToOrder(Product product, decimal quantity, ProductPortionPrice? portion = null)
        {
            // Creates an order on the first add when none is active.
            if (orderId == 0) EnsureActiveOrder();
            using var db = new AppDbContext();
            var order = db.RestaurantOrders.Find(orderId);
            var sourceTableName = "";
            // The source table is recorded only for merged orders, so items can be traced to their
            // original table.
            if (!string.IsNullOrWhiteSpace(order?.MergedTableNames)) sourceTableName = db.RestaurantTables.Find(tableId)?.Name ?? "";
            decimal salePrice = initialChannel == "Paket Satış" ? PackagePriceSettingsService.GetPrice(product) : product.Price;
            // Only the portion's difference from the base price is added to the channel price. For
            // a base of 100, a package price of 110 and a portion of 130, the price is 140.
            salePrice += portion == null ? 0 : portion.Price - product.Price;
            string portionNote = portion == null ? "" : "Porsiyon: " + portion.Name;
            string itemName = portion == null || portion.Name == "Normal" ? product.Name : product.Name + " (" + portion.Name + ")";
            var now = DateTime.Now;
            var mergeSince = now.AddSeconds(-10);
            // Repeat taps within 10 seconds merge into one row only when product, portion note,
            // source table and price match and nothing was sent to the kitchen. The time check
            // runs in memory after ToList.
            var existingItem = db.RestaurantOrderItems
                .Where(x => x.RestaurantOrderId == orderId
                    && x.ProductId == product.Id
                    && x.Note == portionNote
                    && x.SourceTableName == sourceTableName
                    && x.Price == salePrice
                    && x.SentToKitchenQuantity <= 0)
                .OrderByDescending(x => x.Id)
                .ToList()
                .FirstOrDefault(x => x.AddedAt.HasValue && x.AddedAt.Value >= mergeSince);
            if (existingItem == null)
            {
                existingItem = new RestaurantOrderItem
                {
                    RestaurantOrderId = orderId,
                    ProductId = product.Id,
                    ProductName = itemName,
                    Note = portionNote,
                    Price = salePrice,
                    Quantity = quantity,
                    Total = salePrice * quantity,
                    SourceTableName = sourceTableName,
                    AddedAt = now
                };
                db.RestaurantOrderItems.Add(existingItem);
            }
            else
            {
                existingItem.Quantity += quantity;
                // The total is recomputed from price times the new quantity instead of being
                // incremented.
                existingItem.Total = existingItem.Price * existingItem.Quantity;
            }
            db.SaveChanges();

            selectedOrderItemIds.Clear();
            CloseSelectedExtras();
            RecalculateOrder(db);
            LoadOrder();
        }

        private void HighlightSelectedProductButton(Button button)
        {
            // Restores the default border on the previously highlighted button.
            if (selectedProductButton != null && !ReferenceEquals(selectedProductButton, button))
            {
                selectedProductButton.Background = Brushes.White;
                selectedProductButton.BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(231, 229, 228));
                selectedProductButton.BorderThickness = new Thickness(1);
            }

            selectedProductButton = button;
            button.Background = Brushes.White;
            button.BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(125, 45, 141));
            button.BorderThickness = new Thickness(2);
        }

        private static bool IsWeightProduct(Product product)
        {
            var unit = (product.Unit ?? "").Trim().ToUpperInvariant();
            // Both the dotted and the undotted spellings of the kilo forms are accepted.
            return unit is "KG" or "GR" or "KİLO" or "KILO" or "GRAM" or "KILOGRAM" or "KİLOGRAM" or "G";
        }

        private void InitializeScalePanel()
        {
            // Handlers are attached once, so repeated calls do not duplicate events.
            if (scaleInitialized) return;
            scaleInitialized = true;
            // Scale events are marshalled to the UI thread, and negative readings are clamped to
            // zero.
            scaleService.WeightReceived += (kg, _) => Dispatcher.BeginInvoke(() =>
            {
                grossWeightKg = Math.Max(0, kg);
                ScaleWebSnapshot.Publish(grossWeightKg);
                lastScaleReadingUtc = DateTime.UtcNow;
                RefreshQuickScaleTexts();
            });
            scaleService.ErrorReceived += _ => Dispatcher.BeginInvoke(() =>
            {
                // An error clears the timestamp, so HasFreshScaleReading fails until the next
                // weight arrives.
                lastScaleReadingUtc = DateTime.MinValue;
                RefreshQuickScaleTexts();
            });
        }

        private bool HasFreshScaleReading()
        {
            return scaleService.IsConnected && lastScaleReadingUtc != DateTime.MinValue && (DateTime.UtcNow - lastScaleReadingUtc).TotalSeconds <= 8;
        }

        private static decimal WeightQuantityForProduct(Product product, decimal netKg)
        {
            var unit = (product.Unit ?? "").Trim().ToUpperInvariant();
            return unit is "GRAM" or "GR" or "G" ? netKg * 1000m : netKg;
        }

        private void RefreshQuickScaleTexts()
        {
            // A stale reading shows zero. Grams print with no decimals, so 0.2504 kg shows "250
            // GR".
            var netKg = HasFreshScaleReading() ? Math.Max(0, grossWeightKg - tareWeightKg) : 0m;
            var grams = netKg * 1000m;
            if (QuickScaleWeightText != null) QuickScaleWeightText.Text = $"{grams:N0} GR";
            if (BarcodeScaleWeightText != null) BarcodeScaleWeightText.Text = $"{grams:N0} GR";
        }

        /// <summary>
        /// Does not check freshness itself; Product_Click checks that before calling it.
        /// </summary>
        private decimal GetNetWeightKg() => Math.Max(0, grossWeightKg - tareWeightKg);
    }
}
