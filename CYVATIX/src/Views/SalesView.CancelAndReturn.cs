/*
 * Cancels or returns selected order lines in the sales view, and lets clicks on the order grid
 * toggle rows in and out of the selection. Cancel and return follow the same path: check
 * permission, reject discount lines and an empty selection, and compare the remaining total with
 * payments already taken using a short-lived context. They then confirm or ask for a reason, and
 * in a fresh context print kitchen cancellations, delete the lines with their complimentary
 * records, save and recalculate. The whole class shares orderId and selectedOrderItemIds, and the
 * handlers here keep selectedOrderItemIds matched to the grid selection.
 */
using System.Windows.Controls;
using System.Windows;
using System.Windows.Input;
using CYVATIX.Data;
using CYVATIX.Models;
using CYVATIX.Services;
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using System.Linq;
using System;

namespace CYVATIX.Views
{
    public partial class SalesView : UserControl
    {
        private void CancelItem_Click(object sender, RoutedEventArgs e)
        {
            if (!PermissionService.Demand("cancel")) return;
            var selectedItems = OrderGrid.SelectedItems.Cast<RestaurantOrderItem>().ToList();
            // The discount test comes first. On an empty selection Any is false, so control falls
            // through to the empty-selection warning.
            if (selectedItems.Any(RestaurantDiscountService.IsDiscount))
            {
                CyvatixDialog.ShowWarning("İskonto, ürün iptali ile silinmez. İSKONTO alanına 0 girerek kaldırın.", "İSKONTO");
                return;
            }
            if (selectedItems.Count == 0)
            {
                CyvatixDialog.ShowWarning("İptal edilecek bir veya birden fazla satırı seçin. Ctrl ile çoklu seçim yapabilirsiniz.", "ÜRÜN İPTAL");
                return;
            }
            using (var checkDb = new AppDbContext())
            {
                // Only lines with a positive Quantity count. AsEnumerable makes Sum run in memory
                // over the loaded entities' Total rather than in SQL.
                var currentTotal = checkDb.RestaurantOrderItems
                    .Where(x => x.RestaurantOrderId == orderId && x.Quantity > 0)
                    .AsEnumerable()
                    .Sum(x => x.Total);
                var deleteTotal = selectedItems.Sum(x => x.Total);
                var paidTotal = checkDb.RestaurantOrderPayments
                    .Where(x => x.RestaurantOrderId == orderId)
                    .AsEnumerable()
                    .Sum(x => x.Amount);
                // The 0.009 tolerance absorbs rounding. For example, with a total of 100, a
                // deletion of 40 and a payment of 60.005, the test is 60.009 < 60.005, which is
                // false, so the cancel is allowed. A payment of 60.01 blocks it.
                if (currentTotal - deleteTotal + 0.009m < paidTotal)
                {
                    CyvatixDialog.ShowWarning(
                        $"Bu ürünler iptal edilirse adisyon toplamı alınmış ödemeden düşük kalır.\n\nAlınan ödeme: {paidTotal:N2} TL\nİptal sonrası adisyon: {currentTotal - deleteTotal:N2} TL",
                        "İPTAL EDİLEMEZ");
                    return;
                }
            }
            // At most eight lines are listed. With 11 selected, eight bullets are followed by "...
            // ve 3 satır daha".
            var details = string.Join("\n", selectedItems.Take(8).Select(x => $"• {x.Quantity:N2} x {x.ProductName}"));
            if (selectedItems.Count > 8)
                details += $"\n... ve {selectedItems.Count - 8} satır daha";
            if (!CyvatixDialog.Confirm($"Seçili {selectedItems.Count} satır toplu iptal edilsin mi?\n\n{details}", "TOPLU ÜRÜN İPTAL"))
                return;

            using var db = new AppDbContext();
            foreach (var selected in selectedItems)
            {
                // Grid rows are not tracked by this context, so each one is reloaded by Id. A row
                // deleted in the meantime is skipped.
                var item = db.RestaurantOrderItems.Find(selected.Id);
                if (item == null) continue;
                // The slip uses the full quantity already sent to the kitchen and is printed
                // before the line is removed. Print errors are swallowed inside
                // TryPrintKitchenCancellation, so they never stop the cancellation.
                if (item.SentToKitchenQuantity > 0)
                    TryPrintKitchenCancellation(db, item, item.SentToKitchenQuantity);
                // The stored selection drops the id so it does not refer to a deleted line.
                selectedOrderItemIds.Remove(item.Id);
                // Complimentary records tied to the line are removed in the same SaveChanges as
                // the line itself.
                var complimentaryRecords = db.RestaurantComplimentaryRecords
                    .Where(x => x.RestaurantOrderItemId == item.Id)
                    .ToList();
                if (complimentaryRecords.Count > 0)
                    db.RestaurantComplimentaryRecords.RemoveRange(complimentaryRecords);
                db.RestaurantOrderItems.Remove(item);
            }
            // All removals are committed together before the order is recalculated, pruned if
            // empty and reloaded.
            db.SaveChanges();
            RecalculateOrder(db);
            RemoveOrderIfEmpty();
            TsmAutoSyncService.Kick();
            LoadOrder();
        }

        /// <summary>
        /// The order and table lookups and the routed print are all inside the try, and any
        /// exception there is ignored. If the order is not found, the table is null and the item's
        /// own RestaurantOrderId is used as the order id.
        /// </summary>
        private void TryPrintKitchenCancellation(AppDbContext db, RestaurantOrderItem item, decimal qty)
        {
            var p = PrintSettingsService.Load();
            try
            {
                var order = db.RestaurantOrders.Find(item.RestaurantOrderId);
                var tbl = order == null ? null : db.RestaurantTables.Find(order.RestaurantTableId);
                ProductPrinterRoutingService.PrintCancellationRouted(
                    db, p, TableRegionPrintLabel.ForTable(tbl, "MASA"), order?.Id ?? item.RestaurantOrderId, item, qty);
            }
            catch
            {
                // İptal yazdırma hatasında kayıt geri alınmaz.
            }
        }

        private void Cari_Click(object sender, RoutedEventArgs e)
        {
            CompleteOpenAccount();
        }

        /// <summary>
        /// Works like CancelItem_Click, but asks for a reason instead of a confirmation, writes a
        /// return record per line and can close the order.
        /// </summary>
        private void Return_Click(object sender, RoutedEventArgs e)
        {
            if (!PermissionService.Demand("return")) return;
            var selectedItems = OrderGrid.SelectedItems.Cast<RestaurantOrderItem>().ToList();
            if (selectedItems.Any(RestaurantDiscountService.IsDiscount))
            {
                CyvatixDialog.ShowWarning("İskonto iade edilecek bir ürün değildir. İSKONTO alanından düzeltin.", "İSKONTO");
                return;
            }
            if (selectedItems.Count == 0)
            {
                CyvatixDialog.ShowWarning("Önce iade edilecek ürünü veya ürünleri seçin.", "İADE");
                return;
            }

            using (var checkDb = new AppDbContext())
            {
                var currentTotal = checkDb.RestaurantOrderItems
                    .Where(x => x.RestaurantOrderId == orderId && x.Quantity > 0)
                    .AsEnumerable()
                    .Sum(x => x.Total);
                var returnTotal = selectedItems.Sum(x => x.Total);
                var paidTotal = checkDb.RestaurantOrderPayments
                    .Where(x => x.RestaurantOrderId == orderId)
                    .AsEnumerable()
                    .Sum(x => x.Amount);
                if (currentTotal - returnTotal + 0.009m < paidTotal)
                {
                    CyvatixDialog.ShowWarning(
                        $"Bu ürünler iade edilirse adisyon toplamı alınmış ödemeden düşük kalır.\n\nAlınan ödeme: {paidTotal:N2} TL\nİade sonrası adisyon: {currentTotal - returnTotal:N2} TL",
                        "İADE EDİLEMEZ");
                    return;
                }
            }

            // Closing the reason window returns null, which aborts the return before anything is
            // written.
            var reason = SelectReturnReason();
            if (string.IsNullOrWhiteSpace(reason)) return;

            using (var db = new AppDbContext())
            {
                var order = db.RestaurantOrders.Find(orderId);
                if (order == null) return;
                // One timestamp is shared by every return record and by ClosedAt.
                var now = DateTime.Now;

                foreach (var selected in selectedItems)
                {
                    var item = db.RestaurantOrderItems.Find(selected.Id);
                    if (item == null) continue;

                    // The record copies the quantity and total before the line is deleted, so the
                    // report keeps the returned amount.
                    db.RestaurantReturnRecords.Add(new RestaurantReturnRecord
                    {
                        RestaurantOrderId = order.Id,
                        RestaurantTableId = order.RestaurantTableId,
                        ProductId = item.ProductId,
                        ProductName = item.ProductName,
                        Quantity = item.Quantity,
                        Amount = item.Total,
                        Reason = reason,
                        UserName = UserSession.DisplayName,
                        Date = now
                    });

                    if (item.SentToKitchenQuantity > 0)
                        TryPrintKitchenCancellation(db, item, item.SentToKitchenQuantity);

                    selectedOrderItemIds.Remove(item.Id);
                    var complimentaryRecords = db.RestaurantComplimentaryRecords
                        .Where(x => x.RestaurantOrderItemId == item.Id)
                        .ToList();
                    if (complimentaryRecords.Count > 0)
                        db.RestaurantComplimentaryRecords.RemoveRange(complimentaryRecords);
                    db.RestaurantOrderItems.Remove(item);
                }

                db.SaveChanges();
                RecalculateOrder(db);

                // This runs after save and recalculation. If no positive-quantity lines remain and
                // the order had been sent to the kitchen, the order is kept but marked closed with
                // a zero total, and orderId is reset so the view starts empty. An existing
                // ClosedAt is preserved. Otherwise RemoveOrderIfEmpty handles it.
                var hasRemainingItems = db.RestaurantOrderItems.Any(x => x.RestaurantOrderId == order.Id && x.Quantity > 0);
                if (!hasRemainingItems && order.KitchenSentAt != null)
                {
                    order.IsOpen = false;
                    order.ClosedAt = order.ClosedAt == null ? now : order.ClosedAt;
                    order.TotalAmount = 0;
                    db.SaveChanges();
                    orderId = 0;
                }
                else
                {
                    RemoveOrderIfEmpty();
                }
                LoadOrder();
                CyvatixDialog.ShowSuccess("Seçili ürünler '" + reason + "' nedeni ile iade raporuna işlendi.", "İADE");
            }
        }
        /// <summary>
        /// Shows a modal list of fixed reasons. Releasing the left mouse button on a selected entry
        /// sets DialogResult to true, which closes the window and returns that text. Any other
        /// close returns null.
        /// </summary>
        private string SelectReturnReason()
        {
            string[] reasons = {
                "Müşteri vazgeçti", "Yanlış ürün girildi", "Yanlış sipariş",
                "Ürün hatalı / bozuk", "Soğuk / geç servis", "Mutfak hatası",
                "Fiyat / hesap hatası", "Diğer"
            };
            var win = new Window
            {
                Title = "İADE NEDENİ",
                Width = 450,
                Height = 470,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = Window.GetWindow(this),
                ResizeMode = ResizeMode.NoResize
            };
            var grid = new Grid { Margin = new Thickness(14) };
            grid.RowDefinitions.Add(new RowDefinition());
            var list = new ListBox { ItemsSource = reasons, FontSize = 17 };
            // PreviewMouseLeftButtonUp fires after the ListBox has selected the item on mouse
            // down, so SelectedItem already holds the clicked reason.
            list.PreviewMouseLeftButtonUp += (_, _) => { if (list.SelectedItem != null) win.DialogResult = true; };
            grid.Children.Add(list);
            win.Content = grid;
            return win.ShowDialog() == true ? list.SelectedItem?.ToString() : null;
        }

        /// <summary>
        /// Turns a plain click into a toggle, so several rows can be selected without Ctrl.
        /// </summary>
        private void OrderGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var row = ItemsControl.ContainerFromElement(OrderGrid, e.OriginalSource as DependencyObject) as DataGridRow;
            // Clicks that land outside a row holding an order item are left to the grid's normal
            // handling.
            if (row?.Item is not RestaurantOrderItem item) return;
            // A click on the row's − / + button is left to that button's Click handler.
            for (var dep = e.OriginalSource as DependencyObject; dep != null && dep != row; dep = System.Windows.Media.VisualTreeHelper.GetParent(dep))
                if (dep is Button) return;
            // The grid selection, selectedOrderItemIds and the extras panel change together:
            // removing closes the extras, adding shows them for the clicked item.
            if (OrderGrid.SelectedItems.Contains(item))
            {
                OrderGrid.SelectedItems.Remove(item);
                selectedOrderItemIds.Remove(item.Id);
                CloseSelectedExtras();
            }
            else
            {
                OrderGrid.SelectedItems.Add(item);
                selectedOrderItemIds.Add(item.Id);
                ShowSelectedExtras(item);
            }
            // Marking the event handled stops the DataGrid's default click selection, which would
            // otherwise replace the toggled selection with the single clicked row.
            e.Handled = true;
        }
    }
}
