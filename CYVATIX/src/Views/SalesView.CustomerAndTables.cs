/*
 * Handles the sales screen's order-level actions for the order identified by orderId on table
 * tableId: guest count, customer selection and history, moving the order to another table, merging
 * another occupied table's open order into this one, and changing one line's unit price. Each
 * action opens its own short-lived AppDbContext, reloads the order by orderId, checks that it is
 * still in a usable state and writes its changes with a single SaveChanges. It then refreshes the
 * view through LoadHeader or LoadOrder, or returns to the table list through backToTables. Table
 * moves, merges and price changes also call CloudQrMenuService.TriggerSoon and
 * TsmAutoSyncService.Kick after saving.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CYVATIX.Models;
using CYVATIX.Services;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using MessageBox = System.Windows.MessageBox;

namespace CYVATIX.Views
{
    public partial class SalesView : UserControl
    {
        private void GuestCount_Click(object sender, RoutedEventArgs e)
        {
            // Kişi sayısı sadece masa adisyonu için kullanılır; paket/gel-al siparişlerinde birim kullanılmaz.
            if (!string.Equals(initialChannel, "Masa", StringComparison.OrdinalIgnoreCase)) return;

            // The prompt is prefilled with the stored count, or left empty when that count is 0. A
            // cancelled prompt returns null and changes nothing, and blank input counts as 0. For
            // example, "" stores 0, while "101" or "abc" only shows the warning.
            int currentGuests = GetOrder()?.GuestCount ?? 0;
            string current = currentGuests > 0 ? currentGuests.ToString() : "";
            string? value = AskText("KİŞİ SAYISI", "Masadaki kişi sayısı (boş bırakmak için 0):", current);
            if (value == null) return;
            if (string.IsNullOrWhiteSpace(value)) value = "0";
            if (!int.TryParse(value, out int guests) || guests < 0 || guests > 100)
            {
                CyvatixDialog.ShowWarning("Kişi sayısı 0 ile 100 arasında olmalıdır.", "KİŞİ SAYISI");
                return;
            }

            // The order is read again in a new context because GetOrder's context is already
            // disposed. A missing or closed order is skipped without a message.
            using var db = new CYVATIX.Data.AppDbContext();
            var order = db.RestaurantOrders.Find(orderId);
            if (order == null || !order.IsOpen) return;

            order.GuestCount = guests;
            db.SaveChanges();
            LoadHeader();
        }

        private void Customer_Click(object sender, RoutedEventArgs e)
        {
            // The order's stored phone, or an empty string, is passed to the customer window as
            // its starting search value.
            SelectCustomer(GetOrder()?.CustomerPhone ?? "");
        }

        private void SelectCustomer(string phone)
        {
            // Only a dialog that closes with true and has a SelectedCustomer leads to a write.
            var w = new RestaurantCustomerWindow(phone) { Owner = Window.GetWindow(this) };
            bool? result = w.ShowDialog();
            if (result != true || w.SelectedCustomer == null) return;

            var c = w.SelectedCustomer;
            using var db = new CYVATIX.Data.AppDbContext();
            var order = db.RestaurantOrders.Find(orderId);
            if (order != null)
            {
                // Name, phone and address are copied from the chosen customer onto the order. The
                // header is reloaded even when the order is not found.
                order.CustomerName = c.Name;
                order.CustomerPhone = c.Phone;
                order.CustomerAddress = c.Address;
                db.SaveChanges();
            }
            LoadHeader();
        }

        private CYVATIX.Models.RestaurantOrder? GetOrder()
        {
            // The context is disposed before the caller uses the result, so the returned entity is
            // for reading only, and changes made to it are never saved.
            using var db = new CYVATIX.Data.AppDbContext();
            return db.RestaurantOrders.Find(orderId);
        }

        private void SplitOrder_Click(object sender, RoutedEventArgs e)
        {
            CyvatixDialog.ShowInfo("Adisyon ayırma ekranı sonraki aşamada satır seçerek bölme şeklinde eklenecek.", "GALRELIX RESTORAN");
        }

        private void ChangeTable_Click(object sender, RoutedEventArgs e)
        {
            // The picker only offers empty tables.
            var picker = new TablePickerWindow("MASA DEĞİŞTİR • HEDEF MASAYI SEÇ", tableId, onlyEmpty: true) { Owner = Window.GetWindow(this) };
            if (picker.ShowDialog() != true) return;
            using var db = new CYVATIX.Data.AppDbContext();
            var order = db.RestaurantOrders.Find(orderId);
            if (order == null) return;
            // The chosen table is checked again in the database for an open order before the move,
            // so an occupied target stops the action with a warning.
            bool targetBusy = db.RestaurantOrders.Any(x => x.IsOpen && x.RestaurantTableId == picker.SelectedTableId);
            if (targetBusy)
            {
                CyvatixDialog.ShowWarning("Seçilen masada açık adisyon var. Masa değiştirme için boş masa seçiniz.", "MASA DEĞİŞTİR");
                return;
            }
            order.RestaurantTableId = picker.SelectedTableId;
            // If some items already have a positive SentToKitchenQuantity but the order has no
            // KitchenSentAt, the move stamps the current time so the kitchen state stays recorded.
            if (!order.KitchenSentAt.HasValue && db.RestaurantOrderItems.Any(x => x.RestaurantOrderId == order.Id && x.SentToKitchenQuantity > 0))
                order.KitchenSentAt = DateTime.Now;
            db.SaveChanges();
            CYVATIX.Services.CloudQrMenuService.TriggerSoon();
            CYVATIX.Services.TsmAutoSyncService.Kick();
            CyvatixDialog.ShowSuccess($"Tüm adisyon {picker.SelectedTableName} masasına taşındı.", "MASA DEĞİŞTİR");
            // The order no longer belongs to this view's table, so the screen goes back to the
            // table list instead of reloading.
            backToTables?.Invoke();
        }

        private void MergeTable_Click(object sender, RoutedEventArgs e)
        {
            // Splits a stored merged-names string on '+', ',' or ';' and trims each piece. For
            // example, "A1 + B2" gives ["A1", "B2"], and null gives an empty sequence.
            static IEnumerable<string> Parts(string? value) => (value ?? "")
                .Split(new[] { '+', ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim())
                .Where(x => x.Length > 0);

            if (!string.Equals(initialChannel, "Masa", StringComparison.OrdinalIgnoreCase))
            {
                CyvatixDialog.ShowWarning("Masa birleştirme yalnız masa satışında kullanılabilir.", "MASA BİRLEŞTİR");
                return;
            }

            // Runs before the picker opens. The current order must be open, must have at least one
            // line with positive quantity and must have no payment records.
            using (var precheck = new CYVATIX.Data.AppDbContext())
            {
                var currentOrder = precheck.RestaurantOrders.Find(orderId);
                bool currentHasItems = currentOrder != null && currentOrder.IsOpen &&
                    precheck.RestaurantOrderItems.Any(x => x.RestaurantOrderId == orderId && x.Quantity > 0);
                if (!currentHasItems)
                {
                    CyvatixDialog.ShowWarning("Birleştirilecek mevcut masada açık ürün bulunmuyor.", "MASA BİRLEŞTİR");
                    return;
                }
                if (precheck.RestaurantOrderPayments.Any(x => x.RestaurantOrderId == orderId))
                {
                    CyvatixDialog.ShowWarning("Mevcut masada tahsilat başladığı için masa birleştirilemez. Önce ödeme işlemini tamamlayın veya geri alın.", "MASA BİRLEŞTİR");
                    return;
                }
            }

            // Birleştirilecek masa dolu olmalıdır. Gidilen masa açık adisyon taşıyan diğer masa olarak seçilir.
            var picker = new TablePickerWindow("MASA BİRLEŞTİR • DİĞER DOLU MASAYI SEÇ", tableId, onlyEmpty: false, onlyOccupied: true) { Owner = Window.GetWindow(this) };
            if (picker.ShowDialog() != true) return;

            using var db = new CYVATIX.Data.AppDbContext();
            var targetOrder = db.RestaurantOrders.Find(orderId);
            // The source is the most recently opened open order on the picked table.
            var sourceOrder = db.RestaurantOrders
                .Where(x => x.IsOpen && x.RestaurantTableId == picker.SelectedTableId)
                .OrderByDescending(x => x.OpenedAt)
                .FirstOrDefault();
            var currentTable = db.RestaurantTables.Find(tableId);
            var sourceTable = db.RestaurantTables.Find(picker.SelectedTableId);
            // Picking a table whose newest open order is the current order counts as not found.
            if (targetOrder == null || sourceOrder == null || sourceOrder.Id == targetOrder.Id || currentTable == null || sourceTable == null)
            {
                CyvatixDialog.ShowWarning("Seçilen dolu masanın açık adisyonu bulunamadı.", "MASA BİRLEŞTİR");
                return;
            }
            var sourceDiscount = CYVATIX.Services.RestaurantDiscountService.CurrentDiscount(db, sourceOrder.Id);
            // Both orders must have a current discount of zero before their lines are combined.
            if (CYVATIX.Services.RestaurantDiscountService.CurrentDiscount(db, targetOrder.Id) > 0 || sourceDiscount > 0)
            {
                CyvatixDialog.ShowWarning("İskontolu masaları birleştirmeden önce açık hesaplarındaki iskontoyu kaldırın.", "MASA BİRLEŞTİR");
                return;
            }
            if (db.RestaurantOrderPayments.Any(x => x.RestaurantOrderId == sourceOrder.Id))
            {
                CyvatixDialog.ShowWarning($"{sourceTable.Name} masasında tahsilat başladığı için birleştirme yapılamaz.", "MASA BİRLEŞTİR");
                return;
            }

            if (MessageBox.Show($"{currentTable.Name} ile {sourceTable.Name} birleştirilsin mi?\n\nÜrünler {currentTable.Name} masasında toplanacak; hangi ürünün hangi masadan geldiği adisyonda gösterilecek.", "MASA BİRLEŞTİR", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

            var currentItems = db.RestaurantOrderItems.Where(x => x.RestaurantOrderId == targetOrder.Id && x.Quantity > 0).ToList();
            // Current lines are tagged with this table's name only when they have no tag yet, so
            // tags from earlier merges are kept.
            foreach (var item in currentItems)
            {
                if (string.IsNullOrWhiteSpace(item.SourceTableName))
                    item.SourceTableName = currentTable.Name;
            }

            var sourceItems = db.RestaurantOrderItems.Where(x => x.RestaurantOrderId == sourceOrder.Id && x.Quantity > 0).ToList();
            // Source lines keep any existing tag, otherwise they get the source table's name, and
            // they are then moved onto the target order.
            foreach (var item in sourceItems)
            {
                if (string.IsNullOrWhiteSpace(item.SourceTableName))
                    item.SourceTableName = sourceTable.Name;
                item.RestaurantOrderId = targetOrder.Id;
            }

            // Earlier merge names and both table names are combined and repeats are removed,
            // ignoring case. For example, target with no history on A1 plus a source on B2 with
            // history "B1 + B2" gives A1, B1, B2, B2, which becomes "A1 + B1 + B2".
            var mergedList = Parts(targetOrder.MergedTableNames)
                .Concat(new[] { currentTable.Name })
                .Concat(Parts(sourceOrder.MergedTableNames))
                .Concat(new[] { sourceTable.Name })
                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            targetOrder.MergedTableNames = string.Join(" + ", mergedList);
            // The total is rebuilt only from the positive-quantity lines of both orders.
            targetOrder.TotalAmount = currentItems.Concat(sourceItems).Sum(x => x.Total);
            // Guests are added and capped at 100, so 60 and 50 give 100.
            targetOrder.GuestCount = Math.Min(100, targetOrder.GuestCount + sourceOrder.GuestCount);
            if (targetOrder.KitchenSentAt == null && currentItems.Concat(sourceItems).Any(x => x.SentToKitchenQuantity > 0))
                targetOrder.KitchenSentAt = sourceOrder.KitchenSentAt ?? DateTime.Now;
            targetOrder.Note = string.IsNullOrWhiteSpace(targetOrder.Note)
                ? $"Birleşen masalar: {targetOrder.MergedTableNames}"
                : targetOrder.Note + " | Birleşen masalar: " + targetOrder.MergedTableNames;

            // The source order is closed with a zero total and a changed channel, so its lines are
            // counted only under the target.
            sourceOrder.IsOpen = false;
            sourceOrder.ClosedAt = DateTime.Now;
            sourceOrder.TotalAmount = 0;
            sourceOrder.OrderChannel = "Masa Birleştirildi";
            sourceOrder.Note = $"{sourceTable.Name}, {currentTable.Name} masasına birleştirildi.";
            db.SaveChanges();
            CYVATIX.Services.CloudQrMenuService.TriggerSoon();
            CYVATIX.Services.TsmAutoSyncService.Kick();

            // Artık kalıcı olan gidilen masa adisyonu sağ panelde aktif olduğu için yeniden açıyoruz.
            LoadOrder();
            CyvatixDialog.ShowSuccess($"{sourceTable.Name} → {currentTable.Name} birleştirildi.\n\nBirleşen masalar: {targetOrder.MergedTableNames}", "MASA BİRLEŞTİR");
        }

        private void CustomerHistory_Click(object sender, RoutedEventArgs e)
        {
            using var db = new CYVATIX.Data.AppDbContext();
            var order = db.RestaurantOrders.Find(orderId);
            if (order == null || string.IsNullOrWhiteSpace(order.CustomerPhone))
            {
                CyvatixDialog.ShowWarning("Kayıtlı müşteri telefon bilgisi bulunamadı.", "SON 3 SİPARİŞ");
                return;
            }
            var w = new CustomerOrderHistoryWindow(order.CustomerPhone, order.CustomerName, order.Id) { Owner = Window.GetWindow(this) };
            w.ShowDialog();
        }

        private void ChangeItemPrice_Click(object sender, RoutedEventArgs e)
        {
            // The price prompt works on the line currently selected in the list.
            var old = SelectedItem();
            if (old == null)
            {
                CyvatixDialog.ShowWarning("Önce fiyatı değiştirilecek ürünü seçin.", "FİYAT DEĞİŞTİR");
                return;
            }

            // The prefill uses the Turkish format, so 1234.5 is shown as "1.234,50".
            string initial = old.Price.ToString("N2", CultureInfo.GetCultureInfo("tr-TR"));
            string? input = AskText("FİYAT DEĞİŞTİR", $"{old.ProductName} için yeni birim satış fiyatı (TL):", initial);
            if (input == null) return;

            // "₺" and "TL" are removed. When both separators appear, the later one is taken as the
            // decimal mark: "1.234,50" and "1,234.50" both become "1234,50". Otherwise dots become
            // commas, so "75.5" becomes "75,5".
            string text = input.Trim().Replace("₺", "").Replace("TL", "", StringComparison.OrdinalIgnoreCase).Trim();
            var culture = CultureInfo.GetCultureInfo("tr-TR");
            if (text.Contains(',') && text.Contains('.'))
                text = text.LastIndexOf(',') > text.LastIndexOf('.') ? text.Replace(".", "") : text.Replace(",", "").Replace(".", ",");
            else
                text = text.Replace(".", ",");

            // AllowDecimalPoint rejects signs and group separators. A value must be between 0 and
            // 10,000,000 with at most two decimals, so "1.234" (read as 1,234) is rejected.
            if (!decimal.TryParse(text, NumberStyles.AllowDecimalPoint, culture, out decimal newPrice) ||
                newPrice < 0 || newPrice > 10000000 || decimal.Round(newPrice, 2) != newPrice)
            {
                CyvatixDialog.ShowWarning("Geçerli bir tutar yazın (örnek: 75,50). En fazla iki ondalık basamak kullanılabilir.", "FİYAT DEĞİŞTİR");
                return;
            }

            using var db = new CYVATIX.Data.AppDbContext();
            // Every early return below disposes the transaction without a commit, so nothing is
            // written.
            using var tx = db.Database.BeginTransaction();
            var order = db.RestaurantOrders.Find(orderId);
            var item = db.RestaurantOrderItems.Find(old.Id);
            if (order == null || !order.IsOpen || item == null || item.RestaurantOrderId != order.Id || item.Quantity <= 0)
            {
                CyvatixDialog.ShowWarning("Açık adisyon satırı bulunamadı. Listeyi yenileyip tekrar deneyin.", "FİYAT DEĞİŞTİR");
                return;
            }
            // Lines whose note contains "İKRAM" keep their price.
            if (item.Note?.Contains("İKRAM", StringComparison.OrdinalIgnoreCase) == true)
            {
                CyvatixDialog.ShowWarning("İkram olarak kaydedilmiş satırın fiyatı değiştirilemez. İkram raporunun tutarlılığı korunur.", "FİYAT DEĞİŞTİR");
                return;
            }

            // The line total is rounded to two places away from zero. For example, quantity 2 at
            // 75,50 gives 151,00.
            decimal newLineTotal = decimal.Round(newPrice * item.Quantity, 2, MidpointRounding.AwayFromZero);
            // The order total adds the stored totals of the other lines to the new total for this
            // line, computed in memory after AsEnumerable.
            decimal orderTotal = db.RestaurantOrderItems
                .Where(x => x.RestaurantOrderId == orderId && x.Quantity > 0)
                .AsEnumerable()
                .Sum(x => x.Id == item.Id ? newLineTotal : x.Total);
            decimal paidTotal = db.RestaurantOrderPayments.Where(x => x.RestaurantOrderId == orderId).AsEnumerable().Sum(x => x.Amount);
            // The new total may not fall below the amount already paid. The 0.001 margin allows
            // for rounding, so 150,00 against 150,00 paid passes.
            if (orderTotal < paidTotal - 0.001m)
            {
                CyvatixDialog.ShowWarning("Yeni tutar önceki tahsilatların altına düşemez. Önce ödeme kayıtlarını kontrol edin.", "FİYAT DEĞİŞTİR");
                return;
            }

            item.Price = newPrice;
            item.Total = newLineTotal;
            order.TotalAmount = orderTotal;
            db.SaveChanges();
            tx.Commit();
            // The edited line's id is added to the selection so it stays selected after LoadOrder
            // rebuilds the list.
            selectedOrderItemIds.Add(item.Id);
            LoadOrder();
            CYVATIX.Services.CloudQrMenuService.TriggerSoon();
            CYVATIX.Services.TsmAutoSyncService.Kick();
        }
    }
}
