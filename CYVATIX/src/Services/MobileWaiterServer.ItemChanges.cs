/*
 * Three request handlers change the items on an open table order: one moves a 14-digit weighing
 * barcode into an empty quick-sale order, one steps a single item's quantity by one, and one
 * cancels or returns several items at once. Each handler deserializes its JSON body, authorizes
 * the token, checks a permission and validates input. It then opens its own AppDbContext, edits
 * the order and its items, saves, and raises OrderReceived. The quantity and multi-item handlers
 * reject changes that would leave the order total below the payments already recorded, and they
 * send cancellation prints for quantities already sent to the kitchen.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text.Encodings.Web;
using System.Text.Json;
using CYVATIX.Data;
using CYVATIX.Models;
using CYVATIX.Services;
using Microsoft.EntityFrameworkCore;
using QRCoder;

namespace CYVATIX.Services
{
    public sealed partial class MobileWaiterServer : IDisposable
    {
        /// <summary>
        /// Inside one transaction, the table must be an active quick-sale table in the service
        /// area, and its open order must have no positive-quantity items and no payments. The
        /// ticket must still have Status 0, and its lines must number 1 to 150 with valid ids,
        /// quantities and totals. The conditional UPDATE flips Status from 0 to 1 only while it is
        /// still 0, so when two terminals claim the same code only one gets a row count of 1 and
        /// the other gets 409. Items are then copied in, and TotalAmount is set to the sum of the
        /// line totals. Any exception returns 409 before Commit, so disposing the transaction rolls
        /// back the claim.
        /// </summary>
        private (int, string, string) PcWeighingClaim(string body) { var req=JsonSerializer.Deserialize<PcWeighingClaimRequest>(body,JsonOpts); var(session,err)=Authorize(req?.Token); if(err!=null)return err.Value; if(!Has(session!, "sales"))return JsonError(403,"Tartim fişi okutma yetkisi yok."); if(req==null||req.TableId<=0)return JsonError(400,"Hizli satis secilmedi."); var code=(req.Code??"").Trim(); if(code.Length!=14||code.Any(c=>c<'0'||c>'9'))return JsonError(400,"14 haneli tartim barkodu okutunuz."); try{using var db=new AppDbContext(); using var trx=db.Database.BeginTransaction(); var table=db.RestaurantTables.FirstOrDefault(t=>t.Id==req.TableId&&t.IsActive&&t.Area=="SERVİS"&&t.Name.StartsWith("Hızlı Satış ")); if(table==null)return JsonError(400,"Yalniz hizli satis kasasinda okutulur."); var order=db.RestaurantOrders.FirstOrDefault(x=>x.RestaurantTableId==table.Id&&x.IsOpen); if(order==null)return JsonError(409,"Hizli satis adisyonu yeniden acilmali."); if(db.RestaurantOrderItems.Any(x=>x.RestaurantOrderId==order.Id&&x.Quantity>0)||db.RestaurantOrderPayments.Any(x=>x.RestaurantOrderId==order.Id))return JsonError(409,"Barkod okutmadan once sepet bos olmali."); var ticket=db.WeighingTickets.FirstOrDefault(x=>x.Code==code&&x.Status==0); if(ticket==null)return JsonError(409,"Barkod baska kasada kullaniliyor, odendi veya gecersiz."); var lines=JsonSerializer.Deserialize<List<WeighingTicketLine>>(ticket.LinesJson)??new(); if(lines.Count==0||lines.Count>150||lines.Any(l=>l.ProductId<=0||l.Quantity<=0||l.UnitPrice<0||l.Total<=0))return JsonError(409,"Kayitli tartim urunleri eksik/gecersiz; kasadaki listeye eklenmedi."); if(db.Database.ExecuteSqlInterpolated($"UPDATE WeighingTickets SET Status=1, ClaimedTerminal={"WEBPC:"+order.Id}, ClaimedAt={DateTime.Now} WHERE Code={code} AND Status=0")!=1)return JsonError(409,"Barkod diger kasada alindi."); foreach(var l in lines)db.RestaurantOrderItems.Add(new RestaurantOrderItem{RestaurantOrderId=order.Id,ProductId=l.ProductId,ProductName=l.Name,Price=l.UnitPrice,Quantity=l.Quantity,Total=l.Total,Note=l.Note}); order.TotalAmount=lines.Sum(x=>x.Total); order.Note=order.Note+" [TARTIM:"+code+"]"; db.SaveChanges(); trx.Commit(); OrderReceived?.Invoke(); return JsonOk(new{ok=true,code,totalWeight=ticket.Amount,lines,message="Tartim urunleri kasaya aktarildi."}); }catch(Exception ex){return JsonError(409,"Tartim barkodu: "+ex.GetBaseException().Message);} }
        private (int, string, string) PcItemQuantity(string body)
        {
            var req = JsonSerializer.Deserialize<PcQuantityRequest>(body, JsonOpts);
            var (session, err) = Authorize(req?.Token);
            if (err != null) return err.Value;
            if (!Has(session!, "sales")) return JsonError(403, "Siparis degistirme yetkisi yok.");
            // Delta must be exactly +1 or -1, so each request moves the quantity by a single unit.
            if (req == null || req.TableId <= 0 || req.ItemId <= 0 || (req.Delta != 1 && req.Delta != -1)) return JsonError(400, "Gecersiz urun adedi istegi.");
            using var db = new AppDbContext();
            var order = db.RestaurantOrders.FirstOrDefault(x => x.RestaurantTableId == req.TableId && x.IsOpen);
            if (order == null) return JsonError(404, "Acik adisyon bulunamadi.");
            var item = db.RestaurantOrderItems.FirstOrDefault(x => x.Id == req.ItemId && x.RestaurantOrderId == order.Id && x.Quantity > 0);
            if (item == null) return JsonError(404, "Urun bu adisyonda bulunamadi.");
            // Example: a quantity of 2 with Delta -1 gives 1, and a quantity of 1 with Delta -1
            // gives 0, which removes the item further down.
            decimal newQty = item.Quantity + req.Delta;
            if (newQty < 0 || newQty > 999) return JsonError(400, "Adet siniri asildi.");
            // Lowering the quantity below what the kitchen already received needs the cancel
            // permission in addition to sales.
            if (newQty < item.SentToKitchenQuantity && !Has(session!, "cancel")) return JsonError(403, "Mutfaga gonderilmis adedi azaltmak icin IPTAL yetkisi gerekir.");
            var oldTotal = item.Total;
            var newTotal = item.Price * newQty;
            // Example: an order total of 100 with this item at 15 × 2 = 30 and Delta -1 gives a
            // newTotal of 15 and a newTotalAmount of 100 - 30 + 15 = 85.
            var newTotalAmount = order.TotalAmount - oldTotal + newTotal;
            // The payments are summed in memory after loading, not in the database query.
            var paid = db.RestaurantOrderPayments.Where(x => x.RestaurantOrderId == order.Id).AsEnumerable().Sum(x => x.Amount);
            // The 0.001 margin keeps rounding noise from blocking a total that equals the amount
            // paid.
            if (newTotalAmount + 0.001m < paid) return JsonError(409, "Adet azaltildiginda tutar alinmis odemeden dusuk kalir.");
            if (newQty < item.SentToKitchenQuantity)
            {
                // Only the part that was sent and is now removed gets printed; for example, sent 3
                // and a new quantity of 2 prints a cancellation for 1.
                var qty = item.SentToKitchenQuantity - newQty;
                try
                {
                    var ps = PrintSettingsService.Load();
                    var loc = TableRegionPrintLabel.ForTable(db.RestaurantTables.Find(req.TableId), "MASA");
                    ProductPrinterRoutingService.PrintCancellationRouted(db, ps, loc, order.Id, item, qty);
                }
                catch { }
                // Later reductions compare against the lowered sent quantity, so the same units
                // are not printed as cancelled twice.
                item.SentToKitchenQuantity = newQty;
            }
            order.TotalAmount = Math.Max(0, newTotalAmount);
            if (newQty <= 0)
            {
                db.RestaurantOrderItems.Remove(item);
                // When no other positive-quantity item remains, the whole order is deleted unless
                // PreserveEmptyTrackedOrderClosure returns true for it.
                if (!db.RestaurantOrderItems.Any(x => x.RestaurantOrderId == order.Id && x.Id != item.Id && x.Quantity > 0) && !TsmAutoSyncService.PreserveEmptyTrackedOrderClosure(order))
                    db.RestaurantOrders.Remove(order);
            }
            else { item.Quantity = newQty; item.Total = newTotal; }
            db.SaveChanges();
            OrderReceived?.Invoke();
            return JsonOk(new { ok = true, message = req.Delta > 0 ? "Urun adedi artirildi." : "Urun adedi azaltildi." });
        }

        /// <summary>
        /// isReturn selects the permission ("return" or "cancel") and decides whether a return
        /// record with a reason is written for each removed item.
        /// </summary>
        private (int, string, string) PcChangeItems(string body, bool isReturn)
        {
            var req = JsonSerializer.Deserialize<PcMultiItemRequest>(body, JsonOpts);
            var (session, err) = Authorize(req?.Token);
            if (err != null) return err.Value;
            if (!Has(session!, isReturn ? "return" : "cancel")) return JsonError(403, "Bu islem icin yetkiniz yok.");
            if (req == null || req.TableId <= 0 || req.ItemIds == null || req.ItemIds.Count == 0 || req.ItemIds.Count > 50) return JsonError(400, "Gecersiz urun secimi.");
            if (isReturn && string.IsNullOrWhiteSpace(req.Reason)) return JsonError(400, "Iade nedeni zorunlu.");
            var ids = req.ItemIds.Distinct().ToHashSet();
            // Duplicate ids make the set smaller than the list; for example, [5, 5] gives a set of
            // 1 against a list of 2 and is rejected.
            if (ids.Count != req.ItemIds.Count || ids.Any(x => x <= 0)) return JsonError(400, "Gecersiz urun secimi.");
            using var db = new AppDbContext();
            var order = db.RestaurantOrders.FirstOrDefault(x => x.RestaurantTableId == req.TableId && x.IsOpen);
            if (order == null) return JsonError(404, "Acik adisyon bulunamadi.");
            var activeItems = db.RestaurantOrderItems.Where(x => x.RestaurantOrderId == order.Id && x.Quantity > 0).ToList();
            var selected = activeItems.Where(x => ids.Contains(x.Id)).ToList();
            // Every requested id must match an active item of this order, otherwise the selection
            // is treated as outdated and nothing is changed.
            if (selected.Count != ids.Count) return JsonError(409, "Secili urun degisti, tekrar secin.");
            var keep = activeItems.Where(x => !ids.Contains(x.Id)).ToList();
            // The new total is the sum of the kept items' totals, recomputed rather than reached
            // by subtracting from TotalAmount.
            var newTotal = keep.Sum(x => x.Total);
            var paid = db.RestaurantOrderPayments.Where(x => x.RestaurantOrderId == order.Id).AsEnumerable().Sum(x => x.Amount);
            if (newTotal + 0.001m < paid) return JsonError(409, "Iptal/iade sonrasi kalan tutar alinmis odemeden dusuk olamaz.");
            foreach (var item in selected)
            {
                // The record stores the item's full quantity and total as they stood before
                // removal.
                if (isReturn) db.RestaurantReturnRecords.Add(new RestaurantReturnRecord { RestaurantOrderId = order.Id, RestaurantTableId = order.RestaurantTableId, ProductId = item.ProductId, ProductName = item.ProductName, Quantity = item.Quantity, Amount = item.Total, Reason = req.Reason!.Trim(), UserName = session!.DisplayName, Date = DateTime.Now });
                if (item.SentToKitchenQuantity > 0)
                {
                    try
                    {
                        var ps = PrintSettingsService.Load();
                        var loc = TableRegionPrintLabel.ForTable(db.RestaurantTables.Find(order.RestaurantTableId), "MASA");
                        // The whole quantity sent to the kitchen is printed as cancelled, and, as
                        // in the quantity handler, print failures do not stop the removal.
                        ProductPrinterRoutingService.PrintCancellationRouted(db, ps, loc, order.Id, item, item.SentToKitchenQuantity);
                    }
                    catch { }
                }
            }
            db.RestaurantOrderItems.RemoveRange(selected);
            order.TotalAmount = newTotal;
            // With nothing left, a return on an order the kitchen already received closes the
            // order with a zero total, keeping any existing ClosedAt. Otherwise the empty order is
            // deleted unless PreserveEmptyTrackedOrderClosure returns true for it.
            if (keep.Count == 0) { if (isReturn && order.KitchenSentAt.HasValue) { order.IsOpen = false; order.ClosedAt = order.ClosedAt ?? DateTime.Now; order.TotalAmount = 0; } else if (!TsmAutoSyncService.PreserveEmptyTrackedOrderClosure(order)) { db.RestaurantOrders.Remove(order); } }
            db.SaveChanges();
            OrderReceived?.Invoke();
            return JsonOk(new { ok = true, message = selected.Count + (isReturn ? " urun iade edildi." : " urun iptal edildi.") });
        }
    }
}
