/*
 * Sends an open order's full bill to a chosen TSM payment device and records the payment only if
 * the order is unchanged when the device reports success. The order's lines become fiscal sale
 * lines with a VAT rate for each product, and InposTsmService sends or checks them under a key
 * built from the order. While waiting, the view is disabled. A paid result is applied through
 * TsmAutoSyncService only after a fresh context confirms that the same order is still open and
 * selected, has identical lines and has no payment rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Net.Http;
using System.Net.Http.Json;
using QRCoder;
using Microsoft.EntityFrameworkCore;
using CYVATIX.Models;
using CYVATIX.Data;
using CYVATIX.Services;
using CYVATIX.Views;

namespace CYVATIX.Views;

public partial class SalesView : UserControl
{
    // TSM cihaz işlemi çift tetiklenemez; ödeme sırasında
    // GALRELIX kayıtları değişirse TSM sonucu otomatik kaydedilmez.
    private async void PaymentTsm_Click(object sender, RoutedEventArgs e)
    {
        // Either flag means a device request is already running, so a second click does nothing.
        if (tsmWorking || tsmOnlyPaymentRequestInProgress) return;
        if (!PermissionService.Demand("payment")) return;
        using var db = new AppDbContext();
        var order = db.RestaurantOrders.Find(orderId);
        if (order == null || !order.IsOpen) return;
        var settings = OkcSettingsService.Load();
        if (!settings.OkcMode) { CyvatixDialog.ShowWarning("ÖKC modu açık olmalıdır.", "TSM"); return; }
        var device = ChooseTsmDevice(settings);
        if (device == null) { CyvatixDialog.ShowWarning("ÖKC > TSM ekranından giriş yapıp TSM cihazını kaydedin veya cihaz seçimini tamamlayın.", "TSM"); return; }
        var lines = db.RestaurantOrderItems.Where(x => x.RestaurantOrderId == orderId && x.Quantity > 0).OrderBy(x => x.Id).ToList();
        if (lines.Count == 0) return;
        // Earlier payments are summed in memory after AsEnumerable; a positive sum blocks the
        // send, because only whole-order collection is supported.
        var paidBeforeTsm = db.RestaurantOrderPayments.Where(x => x.RestaurantOrderId == orderId).Select(x => x.Amount).AsEnumerable().Sum();
        if (paidBeforeTsm > 0) { CyvatixDialog.ShowWarning("Bu sürüm TSM ile tam adisyon tahsilatı içindir. Önceden parçalı ödeme alınmış adisyon gönderilmedi.", "TSM"); return; }
        var total = lines.Sum(x => x.Total);
        var key = TsmKey(order);
        // If a request for this key is already pending, the confirmation is skipped and the call
        // goes straight to the service with the same key.
        if (!InposTsmService.HasPending(key) && !CyvatixDialog.Confirm($"{total:N2} TL adisyon {device.SerialNo} TSM cihazına gönderilsin mi?", "TSM")) return;
        List<InposSaleLine> fiscalLines;
        // A VAT lookup error stops the action here, before anything reaches the device.
        try { fiscalLines = lines.Select(x => new InposSaleLine(x.ProductId, x.ProductName, x.Price, x.Quantity, OkcSettingsService.GetRequiredProductVat(x.ProductId))).ToList(); }
        catch (Exception ex) { CyvatixDialog.ShowWarning(ex.Message, "TSM KDV"); return; }
        // The id is captured before the await so that the check after payment can tell whether the
        // view moved to another order meanwhile.
        var targetOrderId = orderId;
        tsmWorking = true;
        IsEnabled = false;
        PaymentInfoText.Text = "TSM işlemi: Cihazda siparişi seçip ödemeyi tamamlayın. GALRELIX ödeme onayını bekliyor (en fazla 120 saniye)...";
        try
        {
            var result = await InposTsmService.SendOrCheckAsync(key, "GALRELIX ADİSYON " + order.Id, device, fiscalLines, total);
            if (!result.Paid) { CyvatixDialog.ShowInfo(result.Message, "TSM"); return; }
            using var saveDb = new AppDbContext();
            var saveOrder = saveDb.RestaurantOrders.Find(targetOrderId);
            if (saveOrder == null || !saveOrder.IsOpen || orderId != targetOrderId) { CyvatixDialog.ShowWarning("Adisyon durumu değişti; TSM ödemesi otomatik işlenmedi.", "TSM"); return; }
            var currentLines = saveDb.RestaurantOrderItems.Where(x => x.RestaurantOrderId == targetOrderId && x.Quantity > 0).OrderBy(x => x.Id).ToList();
            // The current lines are rebuilt with the same constructor and VAT lookup, so their
            // fingerprint matches the sent one only if nothing changed. If a VAT lookup throws
            // here, the catch handles it and nothing is saved.
            var currentFingerprint = InposTsmService.Fingerprint(currentLines.Select(x => new InposSaleLine(x.ProductId, x.ProductName, x.Price, x.Quantity, OkcSettingsService.GetRequiredProductVat(x.ProductId))).ToList());
            // A payment row added during the wait also blocks saving, even when the lines still
            // match.
            if (currentFingerprint != InposTsmService.Fingerprint(fiscalLines) || saveDb.RestaurantOrderPayments.Any(x => x.RestaurantOrderId == targetOrderId)) { CyvatixDialog.ShowWarning("Adisyon veya ödeme kayıtları değişti. TSM ödemesi otomatik işlenmedi.", "TSM"); return; }
            if (!TsmAutoSyncService.ApplyVerifiedClosedPayment(key, targetOrderId, result)) { CyvatixDialog.ShowWarning("TSM tahsilatı görüldü fakat güvenli yerel kayıt doğrulanamadı. İkinci ödeme almayın; TSM/ödeme raporunu kontrol edin.", "TSM"); return; }
            using var after = new AppDbContext();
            // A third context reads what the sync service wrote. An order that is still open means
            // the device amount did not close it.
            var afterOrder = after.RestaurantOrders.Find(targetOrderId);
            // Nothing is shown here when the order closed normally; the finally block reloads the
            // view either way.
            if (afterOrder != null && afterOrder.IsOpen) CyvatixDialog.ShowInfo("TSM kısmi tahsilat kaydedildi; masa kalan bakiyeyle açık.", "TSM");
        }
        catch (Exception ex) { CyvatixDialog.ShowWarning("TSM: " + ex.Message, "TSM"); }
        finally { tsmWorking = false; IsEnabled = true; LoadOrder(); }
    }
}
