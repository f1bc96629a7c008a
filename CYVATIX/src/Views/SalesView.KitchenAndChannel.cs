/*
 * Handles the sales-screen actions for the current restaurant order: moving selected lines to
 * another table, printing the bill, switching the order channel, closing a counter-number order
 * and sending unsent quantities to the kitchen. Each handler opens its own AppDbContext and works
 * from the shared orderId and tableId fields. After saving, a handler either reloads the view or
 * calls backToTables. Moving lines runs in one transaction that repeats its guard checks. Kitchen
 * sending works on the gap between Quantity and SentToKitchenQuantity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using CYVATIX.Data;
using CYVATIX.Services;
using CYVATIX.Models;
using Microsoft.EntityFrameworkCore;

namespace CYVATIX.Views;

public partial class SalesView : UserControl
{
    private void MoveProduct_Click(object sender, RoutedEventArgs e)
    {
        // Grid selection and the selectedOrderItemIds set are merged and deduplicated, so an item
        // chosen both ways counts once; this matters because the loaded-row count is later
        // compared to this length.
        var selectedIds = OrderGrid.SelectedItems.Cast<RestaurantOrderItem>().Select(x => x.Id).Concat(selectedOrderItemIds).Distinct().ToArray();
        if (selectedIds.Length == 0) { CyvatixDialog.ShowWarning("Önce taşınacak ürünleri seçiniz.", "ÜRÜNLERİ TAŞI"); return; }
        using (var discountDb = new AppDbContext())
        {
            // A discount above zero blocks the move; this check and the payment check below use
            // short-lived contexts and run before the table picker opens.
            var currentDiscount = RestaurantDiscountService.CurrentDiscount(discountDb, orderId);
            if (currentDiscount > 0)
            {
                CyvatixDialog.ShowWarning("İskontolu adisyonda ürün taşımadan önce iskontoyu kaldırın.", "ÜRÜNLERİ TAŞI");
                return;
            }
        }
        using (var paymentDb = new AppDbContext())
        {
            var paymentStarted = paymentDb.RestaurantOrderPayments.Any(x => x.RestaurantOrderId == orderId);
            if (paymentStarted)
            {
                CyvatixDialog.ShowWarning("Bu adisyonda tahsilat başladığı için ürün başka masaya taşınamaz. Önce ödeme işlemini tamamlayın veya geri alın.", "ÜRÜNLERİ TAŞI");
                return;
            }
        }
        var picker = new TablePickerWindow("ÜRÜNLERİ TAŞI • HEDEF MASAYI SEÇ", tableId, false, false) { Owner = Window.GetWindow(this) };
        if (picker.ShowDialog() != true) return;
        try
        {
            using var db = new AppDbContext();
            using var tx = db.Database.BeginTransaction();
            // The source order and its payments are read again inside the transaction because
            // either may have changed while the picker dialog was open.
            var sourceOrder = db.RestaurantOrders.FirstOrDefault(x => x.Id == orderId && x.IsOpen);
            if (sourceOrder == null) { CyvatixDialog.ShowWarning("Açık kaynak adisyon bulunamadı. Lütfen ekranı yenileyin.", "ÜRÜNLERİ TAŞI"); return; }
            var sourcePaymentStartedInTransaction = db.RestaurantOrderPayments.Any(x => x.RestaurantOrderId == orderId);
            if (sourcePaymentStartedInTransaction) { CyvatixDialog.ShowWarning("Taşıma sırasında ödeme başlatıldı. İşlem yapılmadı.", "ÜRÜNLERİ TAŞI"); return; }
            // Only this order's lines with positive quantity that are in the selection are loaded;
            // if one was zeroed or moved meanwhile, the counts differ and nothing changes.
            // Example: three ids selected, one zeroed, two rows load, so the move stops.
            var items = db.RestaurantOrderItems.Where(x => x.RestaurantOrderId == orderId && x.Quantity > 0 && selectedIds.Contains(x.Id)).ToList();
            if (items.Count != selectedIds.Length) { CyvatixDialog.ShowWarning("Seçilen ürünlerden biri değişmiş. Lütfen ekranı yenileyip tekrar seçin.", "ÜRÜNLERİ TAŞI"); return; }
            // Each early return inside this block leaves the transaction uncommitted, so disposing
            // it discards the work, including a target order created just before.
            var targetTable = db.RestaurantTables.FirstOrDefault(x => x.Id == picker.SelectedTableId && x.IsActive);
            if (targetTable == null || targetTable.Id == tableId) { CyvatixDialog.ShowWarning("Geçerli bir farklı hedef masa seçiniz.", "ÜRÜNLERİ TAŞI"); return; }
            var targetOrder = db.RestaurantOrders.FirstOrDefault(x => x.IsOpen && x.RestaurantTableId == targetTable.Id);
            if (targetOrder != null)
            {
                var targetPaymentStarted = db.RestaurantOrderPayments.Any(x => x.RestaurantOrderId == targetOrder.Id);
                if (targetPaymentStarted) { CyvatixDialog.ShowWarning("Hedef masada tahsilat başlamış. Başka bir masa seçiniz.", "ÜRÜNLERİ TAŞI"); return; }
            }
            if (targetOrder == null)
            {
                // A new target order is saved at once so it has a key that the moved lines can be
                // pointed at.
                targetOrder = new RestaurantOrder { RestaurantTableId = targetTable.Id, OpenedAt = DateTime.Now, IsOpen = true, OrderChannel="Masa", OpenedByUserName=UserSession.DisplayName };
                db.RestaurantOrders.Add(targetOrder); db.SaveChanges();
            }
            bool movedSentItems = false;
            foreach (var item in items)
            {
                if (item.SentToKitchenQuantity > 0) movedSentItems = true;
                // A target line with the same product, price and note absorbs the moved quantity
                // and sent quantity, and its total becomes price times quantity. Example: target
                // 2×15 plus moved 3×15 gives 5 and 75. Otherwise the line is re-pointed to the
                // target order.
                var existing = db.RestaurantOrderItems.FirstOrDefault(x => x.RestaurantOrderId == targetOrder.Id && x.ProductId == item.ProductId && x.Price == item.Price && x.Note == item.Note);
                if (existing != null) { existing.Quantity += item.Quantity; existing.Total = existing.Price * existing.Quantity; existing.SentToKitchenQuantity += item.SentToKitchenQuantity; db.RestaurantOrderItems.Remove(item); }
                else item.RestaurantOrderId = targetOrder.Id;
            }
            db.SaveChanges();
            // Both totals are summed from rows after the first SaveChanges, so removed and
            // re-pointed lines are already reflected.
            targetOrder.TotalAmount = db.RestaurantOrderItems.Where(x => x.RestaurantOrderId == targetOrder.Id).ToList().Sum(x => x.Total);
            sourceOrder.TotalAmount = db.RestaurantOrderItems.Where(x => x.RestaurantOrderId == sourceOrder.Id).ToList().Sum(x => x.Total);
            // A kitchen timestamp is set on the target only if a moved line had been sent and the
            // target has none; the source's time is preferred over now.
            if (movedSentItems && !targetOrder.KitchenSentAt.HasValue) targetOrder.KitchenSentAt = sourceOrder.KitchenSentAt ?? DateTime.Now;
            db.SaveChanges(); tx.Commit();
            // Moved ids are dropped from the selection only after the commit succeeds.
            foreach (var id in selectedIds) selectedOrderItemIds.Remove(id);
            RemoveOrderIfEmpty(); LoadOrder(); CloudQrMenuService.TriggerSoon(); TsmAutoSyncService.Kick(); CyvatixDialog.ShowSuccess($"{items.Count} seçili ürün → {picker.SelectedTableName} masasına taşındı.", "ÜRÜNLERİ TAŞI");
        }
        catch (Exception ex) { CyvatixDialog.ShowWarning("Ürünler taşınamadı. İşlem geri alındı. " + ex.GetBaseException().Message, "ÜRÜNLERİ TAŞI"); }
    }

    private async void PrintBill_Click(object sender, RoutedEventArgs e)
    {
        using var db = new AppDbContext(); var order = db.RestaurantOrders.Find(orderId);
        // A missing or closed order returns without any message.
        if (order == null || !order.IsOpen) { return; }
        var items = db.RestaurantOrderItems.Where(x => x.RestaurantOrderId == orderId && x.Quantity > 0).ToList();
        if (items.Count == 0) { CyvatixDialog.ShowWarning("Adisyon boş.", "ADİSYON"); return; }
        var table = db.RestaurantTables.Find(tableId);
        var settings = PrintSettingsService.Load();
        var currentDiscount = RestaurantDiscountService.CurrentDiscount(db, orderId);
        try
        {
            PrinterService.PrintReceipt(PrinterService.CreateReceiptDocument(TableRegionPrintLabel.ForTable(table, "Masa"), (UserSession.CurrentUser?.BusinessName ?? UserSession.BusinessName), table?.Name ?? "", TableRegionPrintLabel.ForTable(table), UserSession.DisplayName, items, settings, currentDiscount));
            // The notice receives the plain sum of line totals; the discount goes only into the
            // printed document. If printing throws, the notice is skipped.
            await CloudReceiptPublishedAlertService.NotifyReceiptPublishedAsync(db, order.Id, tableId, TableRegionPrintLabel.ForTable(table), table?.Name ?? "", items.Sum(x => x.Total), settings);
        }
        catch (Exception ex) { CyvatixDialog.ShowWarning("Adisyon yazdırılamadı:\n" + ex.Message, "YAZICI HATASI"); }
    }

    private void Channel_Click(object sender, RoutedEventArgs e)
    {
        // The channel name comes from the clicked button's Tag; any other sender or Tag type is
        // ignored.
        if (sender is not Button btn || btn.Tag is not string channel) return;
        using var db = new AppDbContext();
        var ord = db.RestaurantOrders.Find(orderId);
        if (ord == null) return;
        ord.OrderChannel = channel;
        db.SaveChanges();
        LoadHeader();
        // For these two channels the customer selection opens with the order's stored phone.
        if (channel == "Paket Satış" || channel == "Telefon")
            SelectCustomer(ord.CustomerPhone);
        RefreshCourierPanel();
    }

    private void CounterOrderClose_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing unless the view was opened for the counter-number channel.
        if (initialChannel != "Numaratör Satış") return;

        using var db = new AppDbContext();
        var order = db.RestaurantOrders.Find(orderId);
        if (order == null)
        {
            return;
        }

        var items = db.RestaurantOrderItems.Where(x => x.RestaurantOrderId == orderId && x.Quantity > 0).ToList();
        if (items.Count == 0)
        {
            CyvatixDialog.ShowWarning("Siparişe en az bir ürün ekleyin.", "NUMARATÖR SATIŞ");
            return;
        }

        // Numaratör satışta kapatma numarası, siparişe ürün girilip sipariş
        // butonuna basıldığı AN verilir.
        if (order.DisplayOrderNo <= 0)
        {
            // A number is drawn only when none is set, so closing the same order again keeps its
            // number.
            order.DisplayOrderNo = DailyOrderNumberService.NextConfirmedOrderNumber();
        }
        foreach (var item in items)
        {
            // The whole quantity is marked sent without printing a kitchen ticket here; the ready
            // time is cleared and the delivery status reset.
            item.SentToKitchenQuantity = item.Quantity;
        }
        order.KitchenSentAt = DateTime.Now;
        order.KitchenReadyAt = null;
        order.DeliveryStatus = "Bekliyor";
        db.SaveChanges();

        try
        {
            // A failure to play the sound is swallowed so the return to the tables still happens.
            System.Media.SystemSounds.Asterisk.Play();
        }
        catch
        {
        }

        backToTables?.Invoke();
    }

    private void SendKitchen_Click(object sender, RoutedEventArgs e)
    {
        // EnsureActiveOrder runs first so that orderId is set before it is read.
        EnsureActiveOrder();
        using var db = new AppDbContext(); var order = db.RestaurantOrders.Find(orderId); var table = db.RestaurantTables.Find(tableId);
        if (order == null) { return; }
        // Only lines with unsent quantity are taken, in Id order. Example: Quantity 5 with 3 sent
        // is included, and after saving its sent count becomes 5.
        var items = db.RestaurantOrderItems.Where(x => x.RestaurantOrderId == orderId && x.Quantity > x.SentToKitchenQuantity).OrderBy(x => x.Id).ToList();
        if (items.Count == 0) { CyvatixDialog.ShowWarning("Mutfağa gönderilecek yeni ürün yok.", "MUTFAK"); return; }
        var settings = PrintSettingsService.Load();
        try
        {
            ProductPrinterRoutingService.PrintKitchenRouted(db, settings, TableRegionPrintLabel.ForTable(table, "MASA"), order.OpenedByUserName, order.Id, items, order.Note);
        }
        catch (Exception ex) { if (!CyvatixDialog.Confirm("Mutfak fişi yazdırılamadı:\n" + ex.Message + "\n\nSipariş yine de gönderildi kabul edilsin mi?", "MUTFAK YAZICI HATASI")) return; }
        // Reached after a print failure only if the user confirmed; declining leaves every line
        // unsent.
        foreach (var item in items) item.SentToKitchenQuantity = item.Quantity;
        order.KitchenSentAt = DateTime.Now;
        // Sending clears the scheduled kitchen time and the reservation name.
        order.ScheduledKitchenAt = null;
        order.ReservationName = "";
        db.SaveChanges();
        backToTables?.Invoke();
    }
}
