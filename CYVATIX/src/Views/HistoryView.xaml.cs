/*
 * Lists sales filtered by date range and payment type, and shows the selected sale's items in a
 * second grid. Quantity changes made there can be saved, and a sale can be cancelled. Item rows
 * are detached copies kept in editedItems, which is shared by selection, save, refresh and cancel.
 * On save, the code checks every edit before applying any. It then adjusts product stock, writes
 * stock movements and recomputes item and sale totals in one SaveChanges. Cancelling returns each
 * item's quantity to stock, logs it, and deletes the sale with its items.
 */
using CYVATIX.Data;
using CYVATIX.Models;
using CYVATIX.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace CYVATIX.Views
{
    public partial class HistoryView : UserControl
    {
        /// <summary>
        /// Holds copies of the selected sale's items bound to SaleItemsGrid. Grid edits change only
        /// these copies until SaveChanges_Click writes them back.
        /// </summary>
        private List<SaleItem> editedItems = new();

        public HistoryView()
        {
            InitializeComponent();

            // Both dates start at today, so the first load shows only today's sales.
            StartDate.SelectedDate = DateTime.Today;
            EndDate.SelectedDate = DateTime.Today;

            LoadSales();
        }

        private void LoadSales()
        {
            using var db = new AppDbContext();
            var query = db.Sales.AsQueryable();

            if (StartDate.SelectedDate.HasValue)
            {
                var start = StartDate.SelectedDate.Value.Date;
                query = query.Where(x => x.SaleDate >= start);
            }

            if (EndDate.SelectedDate.HasValue)
            {
                // The end bound is exclusive midnight of the following day. For example, an end
                // date of the 5th becomes "before the 6th at 00:00", which keeps sales timed late
                // on the 5th.
                var end = EndDate.SelectedDate.Value.Date.AddDays(1);
                query = query.Where(x => x.SaleDate < end);
            }

            // "Kart" matches every card type as the reports count it (stored as "Kredi Kartı");
            // other items are compared with PaymentType as they are; "Tümü" means no filter.
            string payment = "Tümü";
            if (PaymentFilter.SelectedItem is ComboBoxItem item)
                payment = item.Content?.ToString() ?? "Tümü";

            if (payment != "Tümü" && payment != "Kart")
                query = query.Where(x => x.PaymentType == payment);

            // The card check runs on the loaded list, so for "Kart" every sale matching the date
            // filters is read first and then narrowed in memory.
            var sales = query.OrderByDescending(x => x.SaleDate).ToList();
            if (payment == "Kart")
                sales = sales.Where(x => PaymentSummaryService.IsCard(x.PaymentType)).ToList();

            SalesGrid.ItemsSource = sales;
            CountText.Text = sales.Count.ToString();
            // Count and total describe the filtered list, formatted with two decimals in the
            // current culture.
            TotalText.Text = sales.Sum(x => x.TotalAmount).ToString("N2") + " TL";
        }

        private void Filter_Click(object sender, RoutedEventArgs e)
        {
            LoadSales();
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            LoadSales();
            // Reloading replaces the sales source, so the item copies and their grid are cleared
            // to avoid showing items of a sale no longer selected.
            editedItems.Clear();

            if (SaleItemsGrid != null)
                SaleItemsGrid.ItemsSource = null;
        }

        private void Clear_Click(object sender, RoutedEventArgs e)
        {
            // With both dates null, LoadSales applies no date bounds and lists sales of every
            // date.
            StartDate.SelectedDate = null;
            EndDate.SelectedDate = null;
            PaymentFilter.SelectedIndex = 0;

            LoadSales();
        }

        private void SalesGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // When the selection is cleared, for example after a reload, this returns and leaves
            // the item grid as it was.
            if (SalesGrid.SelectedItem is not Sale sale) return;

            using var db = new AppDbContext();

            // The projection builds new SaleItem objects from a context disposed at method end.
            // Grid edits therefore never reach the database until the save handler copies them
            // onto tracked rows.
            editedItems = db.SaleItems
                .Where(x => x.SaleId == sale.Id)
                .OrderBy(x => x.Id)
                .Select(x => new SaleItem
                {
                    Id = x.Id,
                    SaleId = x.SaleId,
                    ProductId = x.ProductId,
                    ProductName = x.ProductName,
                    Barcode = x.Barcode,
                    Price = x.Price,
                    Quantity = x.Quantity,
                    Total = x.Total,
                    PurchaseCostAtSale = x.PurchaseCostAtSale
                })
                .ToList();

            SaleItemsGrid.ItemsSource = null;
            SaleItemsGrid.ItemsSource = editedItems;
        }

        private void SaveChanges_Click(object sender, RoutedEventArgs e)
        {
            if (SalesGrid.SelectedItem is not Sale selectedSale)
            {
                MessageBox.Show("Önce bir satış seçin.");
                return;
            }

            if (!editedItems.Any())
            {
                MessageBox.Show("Bu satışa ait ürün bulunamadı.");
                return;
            }

            using var db = new AppDbContext();

            var sale = db.Sales.FirstOrDefault(x => x.Id == selectedSale.Id);
            if (sale == null)
            {
                MessageBox.Show("Satış bulunamadı.");
                return;
            }

            var dbItems = db.SaleItems.Where(x => x.SaleId == sale.Id).ToList();

            // This first pass only validates. Any zero or negative quantity, missing product, or
            // stock shortfall aborts before anything is changed.
            foreach (var editedItem in editedItems)
            {
                if (editedItem.Quantity <= 0)
                {
                    MessageBox.Show(editedItem.ProductName + " için miktar 0'dan büyük olmalıdır.");
                    return;
                }

                var dbItem = dbItems.FirstOrDefault(x => x.Id == editedItem.Id);
                // Items deleted from the database since loading are skipped in both passes.
                if (dbItem == null) continue;

                // A positive difference means more units sold and needs that much stock. For
                // example, 2 edited to 5 gives 3, so stock must be at least 3.
                var difference = editedItem.Quantity - dbItem.Quantity;
                var product = db.Products.FirstOrDefault(x => x.Id == dbItem.ProductId);
                if (product == null)
                {
                    MessageBox.Show(dbItem.ProductName + " ürünü bulunamadı.");
                    return;
                }

                if (difference > 0 && product.Stock < difference)
                {
                    MessageBox.Show(dbItem.ProductName + " için yeterli stok yok.");
                    return;
                }
            }

            foreach (var editedItem in editedItems)
            {
                var dbItem = dbItems.FirstOrDefault(x => x.Id == editedItem.Id);
                if (dbItem == null) continue;

                var newQuantity = editedItem.Quantity;
                var difference = newQuantity - dbItem.Quantity;
                var product = db.Products.FirstOrDefault(x => x.Id == dbItem.ProductId);

                if (product != null && difference != 0)
                {
                    // Continuing the example, stock 10 becomes 7 with a "Satış Düzenleme" movement
                    // of 3. Editing 2 down to 1 gives -1, so stock rises by 1 with a "Satış İade"
                    // movement of 1.
                    product.Stock -= difference;
                    db.StockMovements.Add(new StockMovement
                    {
                        ProductId = product.Id,
                        ProductName = product.Name,
                        Quantity = Math.Abs(difference),
                        Type = difference > 0 ? "Satış Düzenleme" : "Satış İade",
                        Date = DateTime.Now
                    });
                }

                dbItem.Quantity = newQuantity;
                // The line total is recomputed from the stored Price, not from the Total shown in
                // the grid.
                dbItem.Total = dbItem.Price * newQuantity;
            }

            // The sum covers every tracked item of the sale, edited or not, because dbItems were
            // updated in place.
            sale.TotalAmount = dbItems.Sum(x => x.Total);
            db.SaveChanges();

            MessageBox.Show("Satış değişiklikleri başarıyla kaydedildi.");

            LoadSales();
            editedItems.Clear();

            // A new context reads the saved values back using sale.Id, since reloading the sales
            // list can drop the grid selection.
            using var reloadDb = new AppDbContext();
            editedItems = reloadDb.SaleItems
                .Where(x => x.SaleId == sale.Id)
                .OrderBy(x => x.Id)
                .Select(x => new SaleItem
                {
                    Id = x.Id,
                    SaleId = x.SaleId,
                    ProductId = x.ProductId,
                    ProductName = x.ProductName,
                    Barcode = x.Barcode,
                    Price = x.Price,
                    Quantity = x.Quantity,
                    Total = x.Total,
                    PurchaseCostAtSale = x.PurchaseCostAtSale
                })
                .ToList();

            SaleItemsGrid.ItemsSource = null;
            SaleItemsGrid.ItemsSource = editedItems;
        }

        private void CancelSale_Click(object sender, RoutedEventArgs e)
        {
            if (SalesGrid.SelectedItem is not Sale selectedSale)
            {
                MessageBox.Show("İptal etmek için bir satış seçin.");
                return;
            }

            if (MessageBox.Show(
                "Bu satışı iptal etmek istediğinize emin misiniz?\n\nÜrün stokları geri eklenecektir.",
                "Satış İptali",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }

            // Stock increases, movements and deletions all go through this one context and are
            // committed by a single SaveChanges.
            using var db = new AppDbContext();

            var sale = db.Sales.FirstOrDefault(x => x.Id == selectedSale.Id);
            if (sale == null)
            {
                MessageBox.Show("Satış bulunamadı.");
                return;
            }

            var items = db.SaleItems.Where(x => x.SaleId == sale.Id).ToList();

            foreach (var item in items)
            {
                var product = db.Products.FirstOrDefault(x => x.Id == item.ProductId);
                if (product != null)
                {
                    // Each cancelled item's full quantity goes back to stock. Items whose product
                    // no longer exists are removed without any stock change or movement.
                    product.Stock += item.Quantity;
                    db.StockMovements.Add(new StockMovement
                    {
                        ProductId = product.Id,
                        ProductName = product.Name,
                        Quantity = item.Quantity,
                        Type = "Satış İptali",
                        Date = DateTime.Now
                    });
                }
            }

            db.SaleItems.RemoveRange(items);
            db.Sales.Remove(sale);
            db.SaveChanges();

            MessageBox.Show("Satış iptal edildi ve stoklar geri eklendi.");

            // The sale no longer exists, so its item copies and grid are cleared before the list
            // reloads.
            editedItems.Clear();
            SaleItemsGrid.ItemsSource = null;
            LoadSales();
        }
    }
}
