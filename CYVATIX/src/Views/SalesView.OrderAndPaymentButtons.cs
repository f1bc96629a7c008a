/*
 * Drives the order side of the sales screen: barcode scans and the keypad feed products and
 * quantities into the order, and row and header buttons edit or delete saved order items. Payment
 * buttons route into direct payment or a split payment window. Each handler that reads or writes
 * data opens its own short-lived AppDbContext, saves, and then calls LoadOrder to rebind the grid
 * and recompute the amounts from items and payments. State shared across handlers includes
 * orderId, selectedOrderItemIds, quickQuantityInput and quickQuantity, initialChannel,
 * activePaymentWindow and keepPaymentWindowOpen.
 */
using CYVATIX.Data;
using CYVATIX.Models;
using CYVATIX.Services;
using Microsoft.EntityFrameworkCore;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Input;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CYVATIX.Views;

public partial class SalesView : UserControl
{
    /// <summary>
    /// Acts only on Enter with a non-empty trimmed barcode, and returns focus to the box on every
    /// path after the lookup so scanning can continue.
    /// </summary>
    private void BarcodeBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        var barcode = (BarcodeBox.Text ?? "").Trim();
        if (barcode.Length == 0) return;
        using var db = new AppDbContext();
        // Ingredients are excluded, so scanning an ingredient's barcode reports it as not found.
        var p = db.Products.FirstOrDefault(x => x.Barcode == barcode && !x.IsIngredient);
        // The box is cleared before the result is checked, so it is emptied whether or not a
        // product matches.
        BarcodeBox.Clear();
        if (p == null)
        {
            CyvatixDialog.ShowWarning(barcode + " barkodlu ürün bulunamadı.", "BARKOD BULUNAMADI");
            BarcodeBox.Focus();
            return;
        }
        if (IsWeightProduct(p) && !HasFreshScaleReading())
        {
            CyvatixDialog.ShowWarning("Terazi bağlı değil veya güncel ağırlık okunamadı. Genel Ayarlar > Terazi Ayarları bölümünü kontrol edin.", "TERAZİ");
            BarcodeBox.Focus();
            return;
        }
        // Weighed products take their quantity from the scale's net weight through
        // WeightQuantityForProduct, and every other product adds exactly 1.
        var qty = IsWeightProduct(p) ? WeightQuantityForProduct(p, GetNetWeightKg()) : 1m;
        if (IsWeightProduct(p) && qty <= 0.000m)
        {
            CyvatixDialog.ShowWarning(p.Name + " tartılı üründür. Önce ürünü terazide tartın.", "TERAZİ AĞIRLIK BEKLİYOR");
            BarcodeBox.Focus();
            return;
        }
        var variant = ChoosePortion(db, p);
        // A product with portions is added only when a portion was chosen, so cancelling the
        // choice adds nothing; a product without portions goes on with a null variant.
        if (ProductPortionService.HasPortions(db, p.Id) && variant == null) return;
        AddProductToOrder(p, qty, variant);
        HighlightProductButtonById(p.Id);
        BarcodeBox.Focus();
    }

    /// <summary>
    /// Scans the product buttons whose Tag holds a product id and highlights the first match;
    /// nothing happens if no button on the panel carries that id.
    /// </summary>
    private void HighlightProductButtonById(int productId)
    {
        foreach (var btn in ProductPanel.Children.OfType<Button>())
        {
            if (btn.Tag is int id && id == productId)
            {
                HighlightSelectedProductButton(btn);
                return;
            }
        }
    }

    private void LoadOrder()
    {
        using var db = new AppDbContext();
        // With no order yet (orderId <= 0) the grid is bound to an empty list, and rows whose
        // quantity is not positive are hidden.
        var items = orderId > 0 ? db.RestaurantOrderItems.Where(x => x.RestaurantOrderId == orderId && x.Quantity > 0).OrderBy(x => x.Id).ToList() : new List<RestaurantOrderItem>();
        OrderGrid.ItemsSource = items;
        // Rebinding clears the grid selection, so rows whose ids are in selectedOrderItemIds are
        // selected again.
        foreach (var row in items.Where(x => selectedOrderItemIds.Contains(x.Id))) OrderGrid.SelectedItems.Add(row);
        var total = items.Sum(x => x.Total);
        var paid = orderId <= 0 ? 0m : db.RestaurantOrderPayments.Where(x => x.RestaurantOrderId == orderId).Select(x => x.Amount).AsEnumerable().Sum();
        // Remaining is clamped at zero: a total of 100 with 120 paid shows 0,00 TL.
        var remaining = Math.Max(0m, total - paid);
        RemainingText.Text = $"{remaining:N2} TL";
        TableRemainingText.Text = $"{remaining:N2} TL";
        var orderDiscount = orderId > 0 ? RestaurantDiscountService.CurrentDiscount(db, orderId) : 0m;
        // The discount is added back to the item total for the Adisyon figure, so items of 90 with
        // a discount of 10 show Adisyon 100,00 TL; the line stays empty until there is a payment
        // or a discount.
        PaymentInfoText.Text = paid > 0 || orderDiscount > 0 ? $"Adisyon: {total + orderDiscount:N2} TL  •  İskonto: {orderDiscount:N2} TL  •  Alınan: {paid:N2} TL  •  Kalan: {remaining:N2} TL" : "";
        var order = db.RestaurantOrders.Find(orderId);
        DisplayWaiterOrderNote(order?.Note);
        // The stored TotalAmount is written only when it differs from the item total, which avoids
        // a save on every reload.
        if (order != null && order.TotalAmount != total)
        {
            order.TotalAmount = total;
            db.SaveChanges();
        }
        LoadHeader();
        if (initialChannel == "Hızlı Satış") Services.CustomerDisplayService.UpdateFromOrder(orderId);
        // Masa / Mobil Garson / QR Menü için: bilgisayar POS'unda her sipariş değişikliğinde
        // ÖKC/TSM'ye otomatik gönder.
        if (initialChannel == "Masa" || initialChannel == "Mobil Garson" || initialChannel == "QR Menü" || initialChannel == "Online QR Menü")
            TsmAutoSyncService.Kick();
    }
    /// <summary>
    /// Returns early when the banner text would not change, so repeated calls with the same note do
    /// not touch the text or the visibility.
    /// </summary>
    private void DisplayWaiterOrderNote(string? note)
    {
        var text = (note ?? "").Trim();
        if (WaiterOrderNoteText.Text == (text.Length > 0 ? "NOT: " + text : "")) return;
        WaiterOrderNoteText.Text = text.Length > 0 ? "NOT: " + text : "";
        WaiterOrderNoteBanner.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }
    /// <summary>
    /// Skips the work while the view is hidden or no order is open; any error while reading the
    /// note leaves the banner as it was.
    /// </summary>
    private void RefreshWaiterOrderNote()
    {
        if (!IsVisible || orderId <= 0) return;
        try
        {
            using var db = new AppDbContext();
            DisplayWaiterOrderNote(db.RestaurantOrders.Find(orderId)?.Note);
        }
        catch { }
    }
    /// <summary>
    /// Sums every item of the order in memory, with no quantity filter, and does nothing when the
    /// order row does not exist.
    /// </summary>
    private void RecalculateOrder(AppDbContext db)
    {
        var order = db.RestaurantOrders.Find(orderId);
        if (order == null) return;
        order.TotalAmount = db.RestaurantOrderItems.Where(x => x.RestaurantOrderId == orderId).ToList().Sum(x => x.Total);
        db.SaveChanges();
    }
    /// <summary>
    /// A discount row counts as no selection, so the header buttons and Remove never change it.
    /// </summary>
    private RestaurantOrderItem? SelectedItem()
    {
        var item = OrderGrid.SelectedItem as RestaurantOrderItem;
        return item != null && RestaurantDiscountService.IsDiscount(item) ? null : item;
    }
    /// <summary>
    /// The row buttons carry the item id in Tag; a Tag that does not parse as an int is ignored.
    /// </summary>
    private void RowMinus_Click(object sender, RoutedEventArgs e) { if (sender is Button b && int.TryParse(b.Tag?.ToString(), out var id)) ChangeRowQuantity(id, -1); }
    private void RowPlus_Click(object sender, RoutedEventArgs e) { if (sender is Button b && int.TryParse(b.Tag?.ToString(), out var id)) ChangeRowQuantity(id, 1); }
    private void HeaderMinus_Click(object sender, RoutedEventArgs e) { ChangeSelectedQuantity(-1); }
    private void HeaderPlus_Click(object sender, RoutedEventArgs e) { ChangeSelectedQuantity(1); }
    /// <summary>
    /// Changes only items of the current order. A quantity that falls to zero or below deletes the
    /// row; otherwise Total is recomputed, e.g. price 25 and quantity 2 plus 1 gives 75. The
    /// order's TotalAmount is brought up to date by the LoadOrder call at the end.
    /// </summary>
    private void ChangeRowQuantity(int id, decimal delta)
    {
        using var db = new AppDbContext();
        var item = db.RestaurantOrderItems.Find(id);
        if (item == null || item.RestaurantOrderId != orderId) return;
        item.Quantity += delta;
        if (item.Quantity <= 0) db.RestaurantOrderItems.Remove(item); else item.Total = item.Price * item.Quantity;
        db.SaveChanges();
        RemoveOrderIfEmpty();
        LoadOrder();
    }
    private void Increase_Click(object sender, RoutedEventArgs e) => ChangeSelectedQuantity(1);
    private void Decrease_Click(object sender, RoutedEventArgs e) => ChangeSelectedQuantity(-1);
    /// <summary>
    /// Works on the grid's selected item and reloads it from a fresh context. A weighed item of 0,5
    /// minus 1 reaches -0,5 and is deleted rather than kept at zero.
    /// </summary>
    private void ChangeSelectedQuantity(decimal delta)
    {
        var selected = SelectedItem();
        if (selected == null) return;
        using var db = new AppDbContext();
        var item = db.RestaurantOrderItems.Find(selected.Id);
        if (item == null) return;
        item.Quantity += delta;
        if (item.Quantity <= 0) db.RestaurantOrderItems.Remove(item);
        else item.Total = item.Price * item.Quantity;
        db.SaveChanges();
        RecalculateOrder(db);
        RemoveOrderIfEmpty();
        LoadOrder();
    }
    /// <summary>
    /// Deletes the selected item and recomputes the order total before RemoveOrderIfEmpty and
    /// LoadOrder run.
    /// </summary>
    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        var selected = SelectedItem();
        if (selected == null) return;
        using var db = new AppDbContext();
        var item = db.RestaurantOrderItems.Find(selected.Id);
        if (item != null) db.RestaurantOrderItems.Remove(item);
        db.SaveChanges();
        RecalculateOrder(db);
        RemoveOrderIfEmpty();
        LoadOrder();
    }
    /// <summary>
    /// "C" clears the input, "⌫" drops its last character, and "." or "," adds a single comma, with
    /// a leading 0 when the input is empty.
    /// </summary>
    private void Number_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button b) return;
        var s = b.Content?.ToString() ?? "";
        if (s == "C") quickQuantityInput = "";
        else if (s == "⌫") quickQuantityInput = quickQuantityInput.Length > 0 ? quickQuantityInput[..^1] : "";
        else if (s == "." || s == ",") { if (!quickQuantityInput.Contains(',')) quickQuantityInput = (string.IsNullOrWhiteSpace(quickQuantityInput) ? "0" : quickQuantityInput) + ","; }
        else if (char.IsDigit(s.FirstOrDefault()))
        {
            // Each digit extends the input, so pressing "1" then "5" gives "15". After an add the
            // input is empty while the quantity stays 1, so the next digit starts afresh.
            quickQuantityInput += s;
        }
        // Parsed with Turkish culture, where the comma is the decimal separator: "1,5" gives 1.5.
        // Input that does not parse or is not positive sets the quantity to 0.
        if (!decimal.TryParse(quickQuantityInput, NumberStyles.Number, CultureInfo.GetCultureInfo("tr-TR"), out quickQuantity) || quickQuantity <= 0) quickQuantity = 0;
        QuickQuantityText.Text = "Miktar: " + (string.IsNullOrWhiteSpace(quickQuantityInput) ? "0" : quickQuantityInput);
        // Shows up to three decimals, so 1,25 appears as 1,25 and 2 appears as 2.
        OrderInfoText.Text = $"Sonraki ürün miktarı: {quickQuantity:0.###}";
    }
    /// <summary>
    /// Every key release restarts paging at the first page before the product list is filtered.
    /// </summary>
    private void ProductSearchBox_KeyUp(object sender, KeyEventArgs e) { productPage = 0; LoadProducts(ProductSearchBox.Text); }
    private void CashPayment_Click(object sender, RoutedEventArgs e) { if (PermissionService.Demand("payment")) PayRemaining("Nakit", false); }
    private void CardPayment_Click(object sender, RoutedEventArgs e) { if (PermissionService.Demand("payment")) PayRemaining("Kredi Kartı", false); }
    /// <summary>
    /// The INPOS buttons also need TSM mode switched on and at least one active TSM device.
    /// </summary>
    private void InposGmpCash_Click(object sender, RoutedEventArgs e) { if (PermissionService.Demand("payment") && EnsureTsmReady()) PayRemaining("INPOS NAKİT", false); }
    private void InposGmpCard_Click(object sender, RoutedEventArgs e) { if (PermissionService.Demand("payment") && EnsureTsmReady()) PayRemaining("INPOS KART", false); }
    /// <summary>
    /// Warns about the first unmet condition (TSM mode off, then no active device) and returns
    /// false; true means both checks passed.
    /// </summary>
    private bool EnsureTsmReady()
    {
        var cfg = OkcSettingsService.Load();
        if (!cfg.OkcMode) { CyvatixDialog.ShowWarning("TSM/ÖKC modu kapalı. Yönetim > Yazarkasa Bağla bölümünden TSM'yi etkinleştirin.", "İNPOS TSM"); return false; }
        if (OkcSettingsService.GetActiveTsmDevices(cfg).Count == 0) { CyvatixDialog.ShowWarning("Aktif TSM cihazı bulunamadı. Yönetim > Yazarkasa Bağla bölümünden TSM cihazını tanımlayın.", "İNPOS TSM"); return false; }
        return true;
    }
    /// <summary>
    /// Returns null when no local GMP3 device exists and returns the only device without asking.
    /// With several devices a picker opens with the preferred one preselected. A confirmed choice
    /// is stored as the new preferred device, and a cancel returns null.
    /// </summary>
    private OkcDevice? ChooseGmp3Device(OkcSettings cfg)
    {
        var gmps = OkcSettingsService.GetLocalGmp3Devices(cfg);
        if (gmps.Count == 0) return null;
        if (gmps.Count == 1) return gmps[0];
        var preferred = OkcSettingsService.GetLocalGmp3Device(cfg);
        var dlg = new InposDevicePickerWindow(gmps, preferred, "ÖDEME İÇİN İNPOS SEÇ") { Owner = Window.GetWindow(this) };
        if (dlg.ShowDialog() != true || dlg.SelectedDevice == null) return null;
        OkcSettingsService.SetPreferredGmp3Device(dlg.SelectedDevice);
        return dlg.SelectedDevice;
    }
    // TSM cihazı seç. Birden fazlası varsa diyalog açar.
    private OkcDevice? ChooseTsmDevice(OkcSettings cfg)
    {
        var tsms = OkcSettingsService.GetActiveTsmDevices(cfg);
        if (tsms.Count == 0) return null;
        if (tsms.Count == 1) return tsms[0];
        // The stored preference preselects the picker, and a confirmed choice replaces it so the
        // next prompt starts there.
        var preferred = OkcSettingsService.GetPreferredTsmDevice(cfg);
        var dlg = new InposDevicePickerWindow(tsms, preferred, "TSM İNPOS CİHAZI SEÇ") { Owner = Window.GetWindow(this) };
        if (dlg.ShowDialog() != true || dlg.SelectedDevice == null) return null;
        OkcSettingsService.SetPreferredTsmDevice(dlg.SelectedDevice);
        return dlg.SelectedDevice;
    }
    /// <summary>
    /// Every payment button of this kind opens the split payment flow.
    /// </summary>
    private void Payment_Click(object sender, RoutedEventArgs e)
    {
        SplitPayment_Click(sender, e);
    }

    private void SplitPayment_Click(object sender, RoutedEventArgs e)
    {
        if (!PermissionService.Demand("payment"))
            return;
        using var db = new AppDbContext();
        var order = db.RestaurantOrders.Find(orderId);
        if (order == null)
        {
            CyvatixDialog.ShowWarning("Adisyonda ürün yok.", "UYARI");
            return;
        }
        // Only items with a positive quantity count, and remaining is not clamped here.
        var orderTotal = db.RestaurantOrderItems.Where(x => x.RestaurantOrderId == orderId && x.Quantity > 0).ToList().Sum(x => x.Total);
        var paid = db.RestaurantOrderPayments.Where(x => x.RestaurantOrderId == orderId).Select(x => x.Amount).AsEnumerable().Sum();
        var remaining = orderTotal - paid;
        // A remainder of 0.009 or less counts as fully paid and the order is finalized without
        // opening the window.
        if (remaining <= 0.009m)
        {
            FinalizePaidOrder(db, order);
            return;
        }
        var items = db.RestaurantOrderItems.Where(x => x.RestaurantOrderId == orderId && x.Quantity > 0).OrderBy(x => x.Id).ToList();
        var w = new SplitPaymentWindow(remaining, items, false, initialChannel) { Owner = Window.GetWindow(this) };
        // The current order id is copied so the discount callbacks still target this order while
        // the window is open.
        var discountOrderId = orderId;
        // Applies the discount in its own context and reloads the grid, then hands the applied
        // value back to the window.
        w.EnableOrderDiscount((value, percent) =>
        {
            using var discountDb = new AppDbContext();
            var applied = RestaurantDiscountService.Apply(discountDb, discountOrderId, value, percent);
            LoadOrder();
            return applied;
        }, RestaurantDiscountService.CurrentDiscount(db, discountOrderId));
        w.CurrentDiscountHandler = () => { using var discountDb = new AppDbContext(); return RestaurantDiscountService.CurrentDiscount(discountDb, discountOrderId); };
        // In quick sale each payment entered in the window is booked at once through PayAmount.
        // The window is exposed through activePaymentWindow while it is open, and the finally
        // block resets both fields even if the dialog throws.
        if (initialChannel.Equals("Hızlı Satış", StringComparison.OrdinalIgnoreCase))
        {
            w.PaymentHandler = (amount, type) =>
            {
                return PayAmount(amount, type);
            };
            activePaymentWindow = w;
            keepPaymentWindowOpen = true;
            try
            {
                w.ShowDialog();
            }
            finally
            {
                keepPaymentWindowOpen = false;
                activePaymentWindow = null;
            }
            return;
        }
        if (initialChannel.Equals("Masa", StringComparison.OrdinalIgnoreCase))
        {
            w.PaymentHandler = (amount, type) =>
            {
                return PayAmount(amount, type);
            };
            w.ComplimentaryHandler = ApplyComplimentaryItems;
            // This reload reads orderId when it is called, not the copy taken for the discount
            // callbacks.
            w.ReloadItemsHandler = () => { using var db = new AppDbContext(); return db.RestaurantOrderItems.Where(x => x.RestaurantOrderId == orderId && x.Quantity > 0).OrderBy(x => x.Id).ToList(); };
            activePaymentWindow = w;
            keepPaymentWindowOpen = true;
            bool? tableResult;
            try
            {
                tableResult = w.ShowDialog();
            }
            finally
            {
                keepPaymentWindowOpen = false;
                activePaymentWindow = null;
            }
            // After a table payment the view goes back to the tables, except when open account was
            // chosen and the openaccount permission is granted.
            if (tableResult == true && w.PaymentType == "Açık Hesap")
            {
                if (PermissionService.Demand("openaccount"))
                    CompleteOpenAccount();
                else
                    backToTables?.Invoke();
                return;
            }
            backToTables?.Invoke();
            return;
        }
        // For other channels the chosen amount is applied only after the window closes with a
        // positive result. INPOS types go through PayAmount with its third argument set to true,
        // and all others go through ApplyPartialPayment.
        if (w.ShowDialog() == true)
        {
            if (w.PaymentType == "Açık Hesap")
            {
                if (PermissionService.Demand("openaccount"))
                    CompleteOpenAccount();
                return;
            }
            if (w.PaymentType == "INPOS NAKİT" || w.PaymentType == "INPOS KART" || w.PaymentType == "INPOS KISMİ") PayAmount(w.Amount, w.PaymentType, true);
            else ApplyPartialPayment(w.Amount, w.PaymentType);
        }
    }

    /// <summary>
    /// Joins the order id with OpenedAt in round-trip "O" format, so the same id with a different
    /// opening time gives a different key.
    /// </summary>
    private string TsmKey(RestaurantOrder order) => order.Id.ToString() + "|" + order.OpenedAt.ToString("O");

    private bool TsmBlocksLocalPayment() => false;

};
