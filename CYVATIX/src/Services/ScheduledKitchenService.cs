/*
 * Finds open orders whose scheduled kitchen time has passed and prints their unsent items through
 * the routed kitchen printers, labeled as reserved. Each success marks the items sent and clears
 * the schedule and reservation name. All changes are saved once at the end.
 */
using System;
using System.Linq;
using CYVATIX.Data;

namespace CYVATIX.Services
{
    /// <summary>Zamanı gelen rezervasyonların mutfağa gönderilmemiş ürünlerini mutfağa gönderir.</summary>
    public static class ScheduledKitchenService
    {
        public static void ProcessDue()
        {
            using var db = new AppDbContext();
            // Compared with local DateTime.Now, so ScheduledKitchenAt is read as local time.
            var due = db.RestaurantOrders
                .Where(x => x.IsOpen && x.ScheduledKitchenAt != null && x.ScheduledKitchenAt <= DateTime.Now)
                .ToList();
            foreach (var order in due)
            {
                var items = db.RestaurantOrderItems
                    .Where(x => x.RestaurantOrderId == order.Id && x.Quantity > x.SentToKitchenQuantity)
                    .OrderBy(x => x.Id)
                    .ToList();
                // Nothing left to send, so the schedule is cleared without printing.
                if (items.Count == 0)
                {
                    order.ScheduledKitchenAt = null;
                    order.ReservationName = "";
                    continue;
                }

                var table = db.RestaurantTables.Find(order.RestaurantTableId);
                var settings = PrintSettingsService.Load();
                try
                {
                    ProductPrinterRoutingService.PrintKitchenRouted(
                        db,
                        settings,
                        TableRegionPrintLabel.ForTable(table, "MASA"),
                        order.OpenedByUserName,
                        order.Id,
                        items,
                        "REZERVE • " + order.Note);
                }
                catch
                {
                    // A print failure leaves this order scheduled, so it is tried again on the
                    // next call, while other orders' changes are still saved.
                    continue;
                }

                foreach (var item in items)
                {
                    item.SentToKitchenQuantity = item.Quantity;
                }

                order.KitchenSentAt = DateTime.Now;
                order.ScheduledKitchenAt = null;
                order.ReservationName = "";
            }

            // One save covers every order; an exception before this point saves nothing.
            db.SaveChanges();
        }
    }
}
