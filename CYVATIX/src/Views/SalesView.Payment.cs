/*
 * Takes payment for the order held in orderId. PayRemaining works out the open balance and passes
 * it to PayAmount. PayAmount checks and clamps the amount. It then either hands the three device
 * payment types to SubmitTsmOnlyPaymentAsync, which only prepares an order on the fiscal device
 * and records nothing locally, or passes any other type to ApplyPartialPayment.
 * ApplyPartialPayment saves a payment row, and once the balance reaches zero it closes the order
 * through FinalizePaidOrder. Each method opens its own AppDbContext and recomputes totals from the
 * database instead of trusting values from the screen.
 */
using Microsoft.EntityFrameworkCore;
using CYVATIX.Data;
using CYVATIX.Models;
using CYVATIX.Services;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Text.Json;

namespace CYVATIX.Views
{
    public partial class SalesView : UserControl
    {
        /// <summary>
        /// The open balance is the sum of item totals with positive quantity minus every recorded
        /// payment, floored at zero. For example, items totalling 150 with 40 paid call PayAmount
        /// with 110.
        /// </summary>
        void PayRemaining(string paymentType, bool skipConfirmation=false)
        {
            using var db=new AppDbContext();
            decimal total=db.RestaurantOrderItems.Where(x=>x.RestaurantOrderId==orderId&&x.Quantity>0).ToList().Sum(x=>x.Total);
            decimal paid=db.RestaurantOrderPayments.Where(x=>x.RestaurantOrderId==orderId).AsEnumerable().Sum(x=>x.Amount);
            PayAmount(Math.Max(0,total-paid),paymentType,skipConfirmation);
        }
        /// <summary>
        /// The method is async void, so callers cannot await it. tsmOnlyPaymentRequestInProgress is
        /// the only guard against a second submission for the same check, and the finally block
        /// clears it on every path, including early returns.
        /// </summary>
        private async void SubmitTsmOnlyPaymentAsync(string key, string title, OkcDevice device, IReadOnlyList<InposSaleLine> remainingLines, decimal amount, decimal remaining, bool isPartial, string paymentHint)
        {
            if (tsmOnlyPaymentRequestInProgress || tsmWorking) { CyvatixDialog.ShowWarning("Bu adisyon için İNPOS TSM isteği zaten işleniyor. İkinci kez göndermeyin.", "İNPOS TSM"); return; }
            tsmOnlyPaymentRequestInProgress=true;
            try{
            // A full-balance request is refused while a manual partial order for the same key is
            // still pending, so two device orders are never open at once for one check.
            if (!isPartial && InposTsmService.PendingSnapshot().Any(p => p.Key == key && p.ManualPartial)) { CyvatixDialog.ShowWarning("Bu adisyonun kısmi TSM siparişi cihazda bekliyor. Önce o işlemi tamamlayın veya TSM kayıtlarını mutabık hale getirin. İkinci sipariş açılmadı.", "İNPOS TSM"); return; }
            // A partial request sends the chosen amount with the device hint. A full request syncs
            // the whole remaining balance.
            var result = isPartial
                ? await InposTsmService.PrepareManualPartialAsync(key, title, device, remainingLines, amount, paymentHint)
                : await InposTsmService.AutoSyncAsync(key, title, device, remainingLines, remaining);
            // When the request fails, no local payment row exists yet, so nothing needs rolling
            // back.
            if(!result.Success){ CyvatixDialog.ShowWarning(result.Message+"\n\nTSM onayı alınmadı; GALRELIX ödeme eklemedi, masa kapanmadı. Sonuç belirsizse ikinci ödeme başlatmayın.","İNPOS TSM"); return; }
            TsmAutoSyncService.Kick();
            // Success here only means the device order is ready; the payment is not collected yet,
            // and no payment row is written in this method.
            if(isPartial) CyvatixDialog.ShowInfo($"{amount:N2} TL kısmi tutar TSM'de hazırlandı. "+"İNPOS Siparişler ekranında bu tutarı doğrulayıp cihazdan tahsil edin. GALRELIX ödeme belgesini doğruladığında kalan tutarı güncelleyecektir.\n\nBu işlem henüz tahsilat değildir.","İNPOS TSM");
            else CyvatixDialog.ShowInfo($"{remaining:N2} TL açık bakiye İNPOS Siparişler ekranında hazır. "+"Tahsilatı cihazda tamamlayın; GALRELIX TSM kapanış belgesini ayrıca doğrulayacaktır.\n\nBu işlem henüz tahsilat değildir.","İNPOS TSM");
            }
            catch(Exception ex){ InposTsmService.Log("TSM-ONLY PAYMENT UI ERROR: "+ex.GetBaseException().Message); CyvatixDialog.ShowWarning("TSM isteği tamamlanamadı: "+ex.Message+"\nİkinci kez ödeme yapmadan önce İNPOS Siparişler ekranını kontrol edin.","İNPOS TSM"); }
            finally{ tsmOnlyPaymentRequestInProgress=false; }
        }
        void PayAmount(decimal requestedAmount, string paymentType, bool skipConfirmation=false)
        {
            // Each early return in this method leaves the database unchanged.
            if (TsmBlocksLocalPayment()) return;
                        using var db=new AppDbContext();
            var order=db.RestaurantOrders.Find(orderId);
            if(order==null)return;
            var items=db.RestaurantOrderItems.Where(x=>x.RestaurantOrderId==orderId&&x.Quantity>0).ToList();
            if(items.Count==0){CyvatixDialog.ShowWarning("Adisyonda ürün yok.","UYARI");return;}
            decimal total=items.Sum(x=>x.Total);
            decimal paid=db.RestaurantOrderPayments.Where(x=>x.RestaurantOrderId==orderId).AsEnumerable().Sum(x=>x.Amount);
            decimal remainingBefore=total-paid;
            // The 0.009 tolerance absorbs sub-cent rounding. A balance already at or below it goes
            // straight to closing the order, with no amount prompt.
            if(remainingBefore<=0.009m){FinalizePaidOrder(db,order);return;}
            // The requested amount is clamped to between zero and the balance. With a balance of
            // 110, a request of 200 becomes 110, and a negative request becomes 0, which triggers
            // the warning.
            decimal amount=Math.Min(remainingBefore,Math.Max(0,requestedAmount));
            if(amount<=0.009m){CyvatixDialog.ShowWarning("Geçerli bir ödeme tutarı girin.","ÖDEME");return;}
            if(!skipConfirmation && !CyvatixDialog.Confirm($"{amount:N2} TL {paymentType} olarak tahsil edilsin mi?\nKalan bakiye: {Math.Max(0,remainingBefore-amount):N2} TL","ÖDEME ONAYI")) return;
            // The three device payment types are matched case-insensitively. Every other type
            // falls through to ApplyPartialPayment.
            if (paymentType.Equals("INPOS NAKİT", StringComparison.OrdinalIgnoreCase) || paymentType.Equals("INPOS KART", StringComparison.OrdinalIgnoreCase) || paymentType.Equals("INPOS KISMİ", StringComparison.OrdinalIgnoreCase))
            {
                var okc = OkcSettingsService.Load();
                if (!okc.OkcMode) { CyvatixDialog.ShowWarning("TSM/ÖKC modu kapalı. İNPOS tahsilatı yapılmadı ve masa kapatılmadı.", "İNPOS TSM"); return; }
                var device = ChooseTsmDevice(okc);
                if (device == null) { CyvatixDialog.ShowWarning("Aktif TSM cihazı seçilmedi. İNPOS tahsilatı yapılmadı ve masa kapatılmadı.", "İNPOS TSM"); return; }
                List<InposSaleLine> allDocumentLines;
                try
                {
                    // A missing VAT rate for a product throws inside the projection; the exception
                    // is shown and the payment is abandoned.
                    allDocumentLines=items.Select(x=>new InposSaleLine(x.ProductId,string.IsNullOrWhiteSpace(x.ProductName)?("URUN "+x.ProductId):x.ProductName,x.Price,x.Quantity,OkcSettingsService.GetRequiredProductVat(x.ProductId))).ToList();
                }
                catch(Exception ex){ CyvatixDialog.ShowWarning(ex.Message,"İNPOS KDV"); return; }
                // The already-paid amount is used to split document lines into paid and unpaid
                // parts. The unpaid total must match the local balance within 0.02, otherwise the
                // device and local records would disagree.
                var split=InposOkcService.SplitPaymentCollections(allDocumentLines,paid);
                var remainingLines=split.Unpaid.ToList();
                if(remainingLines.Count==0 || split.UnpaidAmount<=0.009m || Math.Abs(split.UnpaidAmount-remainingBefore)>0.02m){ CyvatixDialog.ShowWarning("TSM'ye hazırlanacak kalan ürün toplamı GALRELIX açık bakiye ile uyuşmuyor. İşlem durduruldu; ödeme kaydedilmedi.","İNPOS TSM"); return; }
                // With a balance of 110, an amount of 50 is partial, while 109.995 counts as full.
                // The partial type is only accepted for truly partial amounts.
                bool isPartialOnly=amount<remainingBefore-0.009m;
                if(paymentType.Equals("INPOS KISMİ",StringComparison.OrdinalIgnoreCase) && !isPartialOnly) { CyvatixDialog.ShowWarning("Kısmi tutar açık bakiyeden küçük olmalıdır.","İNPOS TSM"); return; }
                string tableName=db.RestaurantTables.Find(order.RestaurantTableId)?.Name ?? ("MASA "+order.RestaurantTableId);
                string title=tableName+" - ADISYON "+order.Id;
                if(!string.IsNullOrWhiteSpace(order.MergedTableNames)){title +=" - BIRLESEN: "+order.MergedTableNames.Trim();}
                string paymentHint=paymentType.Equals("INPOS KART",StringComparison.OrdinalIgnoreCase)?"KART":paymentType.Equals("INPOS KISMİ",StringComparison.OrdinalIgnoreCase)?"CİHAZDA SEÇ":"NAKİT";
                // The call is not awaited, so PayAmount returns before the device responds.
                SubmitTsmOnlyPaymentAsync(TsmKey(order), title, device, remainingLines, amount, remainingBefore, isPartialOnly, paymentHint);
                return;
            }
            ApplyPartialPayment(amount,paymentType);
        }
        void ApplyPartialPayment(decimal amount, string paymentType)
        {
            // When tsmApplying is set, the blocking check is skipped; the same flag also
            // suppresses the partial-payment dialog and navigation further down.
            if(!tsmApplying && TsmBlocksLocalPayment()) return;
            using var db=new AppDbContext();
            var order=db.RestaurantOrders.Find(orderId);if(order==null)return;
            var items=db.RestaurantOrderItems.Where(x=>x.RestaurantOrderId==orderId&&x.Quantity>0).ToList();
            decimal total=items.Sum(x=>x.Total);
            decimal paid=db.RestaurantOrderPayments.Where(x=>x.RestaurantOrderId==orderId).AsEnumerable().Sum(x=>x.Amount);
            decimal remaining=total-paid;
            // Up to 0.01 above the balance is accepted. With a balance of 110.00, an amount of
            // 110.01 passes and 110.02 is refused.
            if(amount<=0||amount-remaining>0.01m){CyvatixDialog.ShowWarning("Tahsilat tutarı kalan tutardan büyük olamaz.","ÖDEME");return;}
            // The payment is saved before any closing logic, so FinalizePaidOrder reads it back
            // with the others.
            db.RestaurantOrderPayments.Add(new RestaurantOrderPayment{RestaurantOrderId=orderId,PaymentDate=DateTime.Now,PaymentType=paymentType,Amount=amount});
            db.SaveChanges();
            decimal newPaid=paid+amount;
            decimal newRemaining=total-newPaid;
            if(newRemaining<=0.009m)
            {
                bool quickSale=order.OrderChannel=="Hızlı Satış";
                bool packageSale=order.OrderChannel=="Paket Satış";
                // Package orders are marked as paid and delivered before closing.
                if(packageSale){ order.DeliveryStatus="Ödeme Alındı"; order.DeliveredAt=DateTime.Now; }
                db.SaveChanges();
                if(quickSale)
                {
                    // A daily number is assigned only when the order does not have one yet.
                    if(order.DisplayOrderNo<=0) order.DisplayOrderNo=DailyOrderNumberService.NextConfirmedOrderNumber();
                    // Discount lines are left out of the kitchen print and the sent-quantity
                    // update.
                    var itemsToPrint=db.RestaurantOrderItems
                        .Where(x=>x.RestaurantOrderId==order.Id&&x.Quantity>0)
                        .OrderBy(x=>x.Id)
                        .ToList()
                        .Where(x => !RestaurantDiscountService.IsDiscount(x))
                        .ToList();
                    var printSettings=PrintSettingsService.Load();
                    if(itemsToPrint.Count>0){
                        try{
                            ProductPrinterRoutingService.PrintKitchenRouted(db,printSettings,$"HIZLI SATIŞ • NO {order.DisplayOrderNo:000}",order.OpenedByUserName,order.Id,itemsToPrint,order.Note);
                        }catch(Exception ex){
                            // A print failure does not stop the flow; the items are still marked
                            // as sent below.
                            CyvatixDialog.ShowWarning("Mutfak fişi yazdırılamadı: "+ex.GetBaseException().Message+"\nSipariş mutfak ekranına yine gönderildi.","MUTFAK YAZICI");
                        }
                    }
                    foreach(var it in itemsToPrint) it.SentToKitchenQuantity=it.Quantity;
                    order.KitchenSentAt=DateTime.Now;
                    order.KitchenReadyAt=null;
                    order.DeliveryStatus="Bekliyor";
                    db.SaveChanges();
                }
                // Closing runs after the kitchen step so the quick-sale order already carries its
                // number and kitchen state.
                FinalizePaidOrder(db,order);
                if(quickSale) PrintReceipt(order.Id,false,true);
                CyvatixDialog.ShowPaymentSuccess(packageSale?$"Ödeme alındı. Paket kapatıldı.\nToplam: {total:N2} TL":$"Adisyon tamamen ödendi.\nToplam: {total:N2} TL");
                if(quickSale)
                {
                    // Setting orderId to zero before EnsureOrder makes the screen start a fresh
                    // quick-sale order.
                    orderId=0;
                    selectedOrderItemIds.Clear();
                    EnsureOrder();
                    LoadOrder();
                    LoadHeader();
                    quickQuantity=1;quickQuantityInput="";
                    QuickQuantityText.Text="Miktar: 1";
                }
                else if(!keepPaymentWindowOpen) backToTables?.Invoke();
            }
            else
            {
                // Partial payment: the order stays open, and the view is reloaded so it shows the
                // new balance.
                LoadOrder();
                if(!tsmApplying){
                    CyvatixDialog.ShowPartialPaymentSuccess($"{amount:N2} TL {paymentType} alındı.\nKalan: {newRemaining:N2} TL");
                    if(!keepPaymentWindowOpen) backToTables?.Invoke();
                }
            }
        }
        void FinalizePaidOrder(AppDbContext db, RestaurantOrder order)
        {
            // With no positive-quantity items, the method returns without closing the order.
            var items=db.RestaurantOrderItems.Where(x=>x.RestaurantOrderId==order.Id&&x.Quantity>0).ToList();
            if(items.Count==0)return;
            var payments=db.RestaurantOrderPayments.Where(x=>x.RestaurantOrderId==order.Id).OrderBy(x=>x.PaymentDate).ToList().Select(x=>new PaymentPart(x.PaymentType,x.Amount,x.PaymentDate)).ToList();
            // When every payment shares one type, that type is passed on. Mixed types, such as
            // Nakit 60 and Kart 50, are passed as a split payment.
            string paymentType=payments.Select(x=>x.Type).Distinct().Count()<=1?(payments.FirstOrDefault().Type??"Nakit"):"Parçalı Ödeme";
            CompleteOrderInternal(db,order,items,true,paymentType,payments,0);
            CustomerDisplayService.ShowWelcome();
        }
    }
}
