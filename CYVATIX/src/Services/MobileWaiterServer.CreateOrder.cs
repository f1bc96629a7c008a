/*
 * Takes a waiter's order request from a JSON body and adds it to the open order of a table. The
 * request must pass the token check, the sales permission and an open business day, and the table
 * must be usable. Portion choices are checked for every item before any order is written. The
 * table's open order is reused or created, each positive-quantity item is added with its allowed
 * extras priced in, and a repeat added within ten seconds is merged. The order total is then
 * recalculated and OrderReceived is raised.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using CYVATIX.Data;
using CYVATIX.Models;

namespace CYVATIX.Services
{
    public sealed partial class MobileWaiterServer : IDisposable
    {
        private (int, string, string) CreateOrder(string body)
        {
            var req = JsonSerializer.Deserialize<WaiterOrderRequest>(body, JsonOpts);
            var auth = Authorize(req?.Token);
            // Authorize supplies a ready response when the token fails, and that response is
            // returned as it is.
            if (auth.Response != null) return auth.Response.Value;
            if (!Has(auth.Session!, "sales")) return JsonError(403, "Bu kullanıcıda sipariş alma yetkisi yok.");
            // The null request is checked here, after authorization, so an empty or unreadable
            // body gets the token error first.
            if (req == null || req.TableId <= 0 || req.Items == null || req.Items.Count == 0) return JsonError(400, "Masa ve ürün seçimi zorunlu.");
            using var c = new AppDbContext();
            if (!c.DaySessions.Any(x => x.IsOpen)) return JsonError(409, "Ana kasada önce GÜN BAŞI yapılmalı.");
            // Active tables outside "SERVİS" always match. In that area only tables whose names
            // start with the quick-sale or package prefixes are accepted.
            var t = c.RestaurantTables.FirstOrDefault(x => x.Id == req.TableId && x.IsActive && (x.Area != "SERVİS" || x.Name.StartsWith("Hızlı Satış ") || x.Name.StartsWith("Paket ")));
            if (t == null) return JsonError(404, "Masa bulunamadı.");
            if (t.Area == "SERVİS" && t.Name.StartsWith("Paket ") && !Has(auth.Session!, "package")) return JsonError(403, "Paket Servis yetkiniz yok.");
            // This first pass writes nothing, so a missing portion rejects the whole request
            // before an order is created or changed.
            foreach (var input in req.Items.Where(x => x.Quantity > 0))
            {
                if (!ProductPortionService.HasPortions(c, input.ProductId)) continue;
                // If no matching portion group is linked to the product, groupId is 0, no option
                // matches it and the request is rejected.
                var groupId = c.ProductExtraGroups.Where(x => x.ProductId == input.ProductId).Join(c.MenuExtraGroups, x => x.MenuExtraGroupId, g => g.Id, (x, g) => g).Where(g => g.Name == "PORSİYON SEÇİMİ" && g.IsRequired && !g.MultiSelect).Select(g => g.Id).FirstOrDefault();
                var chosenIds = (input.ExtraOptionIds ?? new List<int>()).Distinct().ToList();
                // Exactly one active option from the portion group must be chosen. Duplicate ids
                // were removed above, so sending the same id twice still counts once.
                if (c.MenuExtraOptions.Count(x => x.IsActive && x.MenuExtraGroupId == groupId && chosenIds.Contains(x.Id)) != 1) return JsonError(400, "Bu ürün için önce porsiyon seçiniz.");
            }
            var order = c.RestaurantOrders.FirstOrDefault(x => x.RestaurantTableId == req.TableId && x.IsOpen);
            if (order == null)
            {
                order = new RestaurantOrder { RestaurantTableId = req.TableId, OpenedAt = DateTime.Now, IsOpen = true, OrderChannel = t.Area == "SERVİS" ? (t.Name.StartsWith("Paket ") ? "Paket Satış" : "Hızlı Satış") : "Mobil Garson", OpenedByUserName = auth.Session!.DisplayName };
                c.RestaurantOrders.Add(order);
                // Saving here assigns the order Id, which the new items reference.
                c.SaveChanges();
            }
            foreach (var input in req.Items.Where(x => x.Quantity > 0))
            {
                var product = c.Products.Find(input.ProductId); if (product == null) continue;
                var selectedExtraIds = (input.ExtraOptionIds ?? new List<int>()).Distinct().ToList();
                // Unknown or inactive option ids are dropped.
                var selectedExtras = selectedExtraIds.Count == 0 ? new List<MenuExtraOption>() : c.MenuExtraOptions.Where(x => x.IsActive && selectedExtraIds.Contains(x.Id)).ToList();
                var allowedGroupIds = c.ProductExtraGroups.Where(x => x.ProductId == product.Id).Select(x => x.MenuExtraGroupId).ToList();
                // Extras are allowed from groups linked to the product and from groups linked to
                // its category.
                allowedGroupIds.AddRange(c.CategoryExtraGroups.Where(x => x.Category == product.Category).Select(x => x.MenuExtraGroupId).ToList());
                allowedGroupIds = allowedGroupIds.Distinct().ToList();
                // Options from groups not linked to this product are silently discarded.
                selectedExtras = selectedExtras.Where(x => allowedGroupIds.Contains(x.MenuExtraGroupId)).ToList();
                var portionGroupId = c.MenuExtraGroups.Where(g => allowedGroupIds.Contains(g.Id) && g.Name == "PORSİYON SEÇİMİ" && g.IsRequired && !g.MultiSelect).Select(g => g.Id).FirstOrDefault();
                var groupPortions = selectedExtras.Where(x => x.MenuExtraGroupId == portionGroupId).ToList();
                if (portionGroupId > 0 && groupPortions.Count != 1) { return JsonError(400, "Bu ürün için önce porsiyon seçiniz."); }
                var portion = groupPortions.FirstOrDefault();
                var normalExtras = selectedExtras.Where(x => x.MenuExtraGroupId != portionGroupId).ToList();
                // Example: a price of 100 with extras of 20 and 5 gives a unit price of 125, and a
                // quantity of 2 gives a total of 250.
                var unitPrice = product.Price + selectedExtras.Sum(x => x.ExtraPrice);
                var notes = new List<string>();
                if (!string.IsNullOrWhiteSpace(input.Note)) notes.Add(input.Note.Trim());
                if (portion != null) notes.Add("Porsiyon: " + portion.Name);
                if (normalExtras.Count > 0) notes.Add("Extra: " + string.Join(", ", normalExtras.Select(x => x.Name + (x.ExtraPrice > 0 ? $" (+{x.ExtraPrice:N2} TL)" : ""))));
                var note = string.Join(" | ", notes);
                // The "Normal" portion leaves the plain product name.
                var itemName = portion == null || portion.Name == "Normal" ? product.Name : product.Name + " (" + portion.Name + ")";
                var now = DateTime.Now;
                var mergeSince = now.AddSeconds(-10);
                // A row is merged only if it has the same product, note and unit price, nothing
                // has gone to the kitchen, and it was added within the last 10 seconds. The newest
                // such row is chosen, and the time filter runs in memory.
                var existingItem = c.RestaurantOrderItems.Where(x => x.RestaurantOrderId == order.Id && x.ProductId == product.Id && x.Note == note && x.Price == unitPrice && x.SentToKitchenQuantity == 0).OrderByDescending(x => x.Id).ToList().FirstOrDefault(x => x.AddedAt >= mergeSince);
                if (existingItem == null) c.RestaurantOrderItems.Add(new RestaurantOrderItem { RestaurantOrderId = order.Id, ProductId = product.Id, ProductName = itemName, Price = unitPrice, Quantity = input.Quantity, Total = unitPrice * input.Quantity, Note = note, AddedAt = now });
                else { existingItem.Quantity += input.Quantity; existingItem.Total = existingItem.Price * existingItem.Quantity; }
            }
            c.SaveChanges();
            // The total is summed from saved rows, so merged quantities are included. Rows with
            // zero or negative quantity are left out.
            order.TotalAmount = c.RestaurantOrderItems.Where(x => x.RestaurantOrderId == order.Id && x.Quantity > 0).ToList().Sum(x => x.Total);
            if (!string.IsNullOrWhiteSpace(req.OrderNote)) order.Note = req.OrderNote.Trim();
            order.LastWaiterName = auth.Session!.DisplayName;
            // Adding items clears any pending bill request.
            order.BillRequestedAt = null; c.SaveChanges();
            OrderReceived?.Invoke();
            return JsonOk(new { ok = true, orderId = order.Id, total = order.TotalAmount, message = t.Name + " siparişi kaydedildi." });
        }
    }
}
