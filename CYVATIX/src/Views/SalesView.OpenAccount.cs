/*
 * Closes restaurant orders from the sales screen in two ways: it moves an order's unpaid remainder
 * onto a customer's open account, or it makes order items complimentary. It also edits order and
 * table notes. Both closing paths reload the order by the orderId field into a fresh AppDbContext
 * and work inside a database transaction. Both end in FinalizePaidOrder when nothing is left to
 * pay. CompleteOrderInternal turns the order into a Sale with items, payments and cash entries,
 * closes the order, and then tries to mark a weighing ticket paid. Returning to the table list
 * goes through the backToTables callback.
 */
using CYVATIX.Data;
using CYVATIX.Models;
using CYVATIX.Services;
using System.Windows.Threading;
using Microsoft.EntityFrameworkCore;
using System.Windows;
using System.Windows.Controls;

namespace CYVATIX.Views;

public partial class SalesView : UserControl
{
    /// <summary>
    /// Every call site uses ?.Invoke, so a null callback just leaves the view where it is.
    /// </summary>
    private readonly Action? backToTables;
    private void OpenAccount_Click(object sender, RoutedEventArgs e)
    {
        // A failed permission check ends the action quietly, with no message from this method.
        if (!CYVATIX.Services.PermissionService.Demand("openaccount"))
        {
            return;
        }
        CompleteOpenAccount();
    }

    private void CompleteOpenAccount()
    {
        // Stops before any order is created or loaded when TsmBlocksLocalPayment returns true.
        if (TsmBlocksLocalPayment())
        {
            return;
        }
        EnsureActiveOrder();
        var order = GetOrder();

        if (order is null)
        {
            return;
        }

        // Without a customer phone the customer picker opens, and the order is read again so a
        // phone set by that selection is seen.
        if (string.IsNullOrWhiteSpace(order.CustomerPhone))
        {
            SelectCustomer("");
            order = GetOrder();
        }

        if (order is null || string.IsNullOrWhiteSpace(order.CustomerPhone))
        {
            CyvatixDialog.ShowWarning("Açık hesap için önce müşteri seçmelisiniz.", "AÇIK HESAP");
            return;
        }

        // The order is loaded again into this context so that the changes below are tracked and
        // saved by the same db. Items with zero or negative quantity are left out.
        using var db = new AppDbContext();
        order = db.RestaurantOrders.Find(orderId);
        if (order == null) return;
        var items = db.RestaurantOrderItems.Where(x => x.RestaurantOrderId == orderId && x.Quantity > 0).ToList();

        if (items.Count == 0)
        {
            CyvatixDialog.ShowWarning("Adisyonda ürün yok.", "UYARI");
            return;
        }

        // The customer is matched by phone, and the first match wins.
        var customer = db.RestaurantCustomers.FirstOrDefault(x => x.Phone == order.CustomerPhone);

        if (customer is null)
        {
            CyvatixDialog.ShowWarning("Seçili müşteri bulunamadı.", "MÜŞTERİ");
            return;
        }

        // The debt is the item total minus the payments already taken, with a floor of zero. For
        // example, 250.00 of items with 100.00 paid leaves 150.00, and 300.00 paid gives 0.
        var total = items.Sum(x => x.Total);
        var existingPayments = db.RestaurantOrderPayments
            .Where(x => x.RestaurantOrderId == orderId)
            .OrderBy(x => x.PaymentDate)
            .ToList();

        var alreadyPaid = existingPayments.Sum(x => x.Amount);
        var remaining = Math.Max(0, total - alreadyPaid);

        // A remainder of 0.001 or less counts as paid, so the order is finalized without an
        // account entry.
        if (remaining <= 0.001m)
        {
            FinalizePaidOrder(db, order);
            backToTables?.Invoke();
            return;
        }

        if (!CyvatixDialog.Confirm(
                $"{customer.Name} adına kalan {remaining:N2} TL açık hesaba aktarılsın mı?\n\nDaha önce alınan: {alreadyPaid:N2} TL",
                "AÇIK HESAP"))
        {
            return;
        }

        // Earlier payments go to CompleteOrderInternal as sale payments and cash income. The new
        // debt is not passed as a payment part.
        var existingParts = existingPayments
            .Select(x => new PaymentPart(x.PaymentType, x.Amount, x.PaymentDate))
            .ToList();

        // Because this transaction is already open, CompleteOrderInternal does not start its own.
        // The sale, its items and the debt entry therefore commit together.
        using var transaction = db.Database.BeginTransaction();

        // Passing false makes the sale unpaid with a null PaidAt. The returned sale id links the
        // debt entry to the sale.
        var saleId = CompleteOrderInternal(
            db,
            order,
            items,
            false,
            "Açık Hesap",
            existingParts,
            customer.Id);

        // The debt is only the unpaid remainder, not the full order total.
        db.CustomerAccountTransactions.Add(new CustomerAccountTransaction
        {
            RestaurantCustomerId = customer.Id,
            Date = DateTime.Now,
            Type = "Borç",
            Amount = remaining,
            Description = $"Açık Hesap Adisyon #{order.Id}",
            SaleId = saleId
        });

        // The sale was already saved inside CompleteOrderInternal; this save adds the account
        // entry in the same transaction.
        db.SaveChanges();
        transaction.Commit();

        CyvatixDialog.ShowSuccess(
            $"Açık hesap oluşturuldu.\nMüşteri: {customer.Name}\nKalan borç: {remaining:N2} TL",
            "AÇIK HESAP");

        backToTables?.Invoke();
    }

    /// <summary>
    /// Builds a Sale from the order, closes the order and returns the new sale id. It throws when a
    /// Sale already points at this order, which blocks a second sale for the same order. Stock is
    /// consumed per item through RecipeStockService. Each payment part with a positive amount
    /// becomes a SalePayment plus an income CashTransaction, both dated at the part's own date. The
    /// order's RestaurantOrderPayments are then deleted.
    /// </summary>
    private int CompleteOrderInternal(
        AppDbContext db,
        RestaurantOrder order,
        List<RestaurantOrderItem> items,
        bool isPaid,
        string paymentType,
        IEnumerable<PaymentPart> payments,
        int customerId)
    {
        // A transaction is opened only when the caller has none. Otherwise transaction is null,
        // and the caller's Commit decides the outcome.
        using var transaction = db.Database.CurrentTransaction == null ? db.Database.BeginTransaction() : null;

        var existing = db.Sales.FirstOrDefault(x => x.RestaurantOrderId == order.Id);

        if (existing != null)
            throw new InvalidOperationException("Bu adisyonun satış kaydı daha önce oluşturulmuş. Çift kayıt engellendi.");

        var total = items.Sum(x => x.Total);
        var now = DateTime.Now;
        var sale = new Sale
        {
            SaleDate = now,
            PaymentType = paymentType,
            TotalAmount = total,
            RestaurantOrderId = order.Id
        };
        // The sale is credited to whoever opened the order, or to the current session's display
        // name when that is blank.
        sale.UserName =
            string.IsNullOrWhiteSpace(order.OpenedByUserName)
            ? UserSession.DisplayName
            : order.OpenedByUserName;
        sale.IsPaid = isPaid;
        sale.PaidAt = isPaid ? now : null;
        sale.RestaurantCustomerId = customerId;
        db.Sales.Add(sale);

        // Saving here assigns sale.Id before the items and payments refer to it.
        db.SaveChanges();

        foreach (var item in items)
        {
            // A missing product still yields a sale item, with an empty barcode and no stock
            // consumed.
            var product = db.Products.Find(item.ProductId);
            if (product != null)
                CYVATIX.Services.RecipeStockService.ConsumeForSale(db, product, item.Quantity, now);

            // Discount lines store RestaurantDiscountService.Marker as the barcode and a null
            // purchase cost. Other lines store the product's barcode and a cost snapshot.
            db.SaleItems.Add(new SaleItem
            {
                SaleId = sale.Id,
                ProductId = item.ProductId,
                ProductName = item.ProductName,
                Barcode = CYVATIX.Services.RestaurantDiscountService.IsDiscount(item)
                    ? RestaurantDiscountService.Marker
                    : product?.Barcode ?? "",
                Price = item.Price,
                Quantity = item.Quantity,
                Total = item.Total,
                PurchaseCostAtSale = CYVATIX.Services.RestaurantDiscountService.IsDiscount(item)
                    ? null
                    : CYVATIX.Services.SaleCostSnapshotService.Capture(db, product)
            });
        }

        // Parts of zero or less are skipped. For example, 100 cash plus 0 card gives one
        // SalePayment and one income of 100.
        foreach (var part in payments.Where(x => x.Amount > 0))
        {
            db.SalePayments.Add(new SalePayment
            {
                SaleId = sale.Id,
                PaymentDate = part.Date,
                PaymentType = part.Type,
                Amount = part.Amount
            });

            db.CashTransactions.Add(new CashTransaction
            {
                Type = "Gelir",
                Amount = part.Amount,
                Description = $"Restoran Adisyon #{order.Id} - {part.Type}",
                Date = part.Date
            });
        }

        var orderPayments = db.RestaurantOrderPayments
            .Where(x => x.RestaurantOrderId == order.Id)
            .ToList();

        if (orderPayments.Count > 0)
        {
            db.RestaurantOrderPayments.RemoveRange(orderPayments);
        }

        // The order total is overwritten with the item sum, and the order closes at the same
        // timestamp as the sale.
        order.TotalAmount = total;
        order.IsOpen = false;
        order.ClosedAt = now;

        db.SaveChanges();
        // Commits only a transaction opened here. The weighing-ticket step runs after the commit,
        // so a failure there cannot undo the sale.
        transaction?.Commit();
        const string ticketKey = "[TARTIM:";
        // The ticket code is the text between the key and the next ']' in the order note; a note
        // "x [TARTIM:A12] y" yields "A12". With no key in the note, claimedWeighTicketCode is used
        // instead.
        var ticketStart = (order.Note ?? "").IndexOf(ticketKey, StringComparison.Ordinal);
        string ticketCode = ticketStart >= 0
            ? (order.Note ?? "")[(ticketStart + ticketKey.Length)..].Split(']')[0]
            : "";
        var weighTicketCode = string.IsNullOrWhiteSpace(ticketCode)
            ? claimedWeighTicketCode
            : ticketCode;
        if (!string.IsNullOrWhiteSpace(weighTicketCode))
        {
            try
            {
                // claimedWeighTicketCode is cleared only after MarkPaid succeeds.
                WeighingTicketService.MarkPaid(weighTicketCode);
                claimedWeighTicketCode = "";
            }
            catch (Exception ex)
            {
                // On failure, the ticket code, sale id and error text are appended to a log under
                // local application data. Any logging error is swallowed, so the sale id is still
                // returned.
                try
                {
                    var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRATEDOR");
                    Directory.CreateDirectory(dir);
                    File.AppendAllText(Path.Combine(dir, "weigh_ticket_paid_pending.log"),
                        $"{DateTime.Now:O} {weighTicketCode} sale={sale.Id} {ex.GetBaseException().Message}{Environment.NewLine}");
                }
                catch
                {
                }
            }
        }

        return sale.Id;
    }

    /// <summary>
    /// Makes order items complimentary and returns the amount still owed afterwards. With all set,
    /// every priced item is taken at its full quantity; otherwise the selected (item id, quantity)
    /// pairs are used. Every request is validated before any row changes. The request is refused
    /// when it would push the order total below the payments already taken. Failures are thrown as
    /// InvalidOperationException for the caller to show.
    /// </summary>
    private decimal ApplyComplimentaryItems(bool all, IReadOnlyList<(int ItemId, decimal Quantity)> selected)
    {
        if (!CYVATIX.Services.PermissionService.Demand("complimentary"))
        {
            // Unlike OpenAccount_Click, a missing permission throws here instead of returning.
            throw new InvalidOperationException("İkram yetkiniz yok.");
        }
        using var db = new AppDbContext();
        using var transaction = db.Database.BeginTransaction();

        var order = db.RestaurantOrders.Find(orderId);
        if (order == null || !order.IsOpen)
        {
            throw new InvalidOperationException("Açık masa bulunamadı.");
        }

        var items = db.RestaurantOrderItems
            .Where(x => x.RestaurantOrderId == orderId && x.Quantity > 0)
            .OrderBy(x => x.Id)
            .ToList();

        var raw = all
            ? items.Where(x => x.Price > 0).Select(x => (ItemId: x.Id, x.Quantity)).ToList()
            : selected.ToList();

        if (raw.Count == 0)
        {
            throw new InvalidOperationException("İkram yapılacak ücretli ürün bulunamadı.");
        }

        // Repeated ids are merged. For example, [(7, 1), (7, 2)] becomes {7: 3}, which must not
        // exceed item 7's quantity.
        var requests = raw
            .GroupBy(x => x.ItemId)
            .ToDictionary(x => x.Key, x => x.Sum(y => y.Quantity));

        foreach (var (id, qty) in requests)
        {
            var item = items.FirstOrDefault(x => x.Id == id);
            if (item == null || item.Price <= 0 || qty <= 0 || qty > item.Quantity)
            {
                throw new InvalidOperationException("İkram adedi veya ürün bilgisi geçersiz.");
            }
        }

        var paid = db.RestaurantOrderPayments
            .Where(x => x.RestaurantOrderId == orderId)
            .ToList()
            .Sum(x => x.Amount);

        var currentOrderTotal = items.Sum(x => x.Total);
        // Each request is valued at unit price times quantity, rounded to two places away from
        // zero. For example, with a 100.00 total, 3 × 12.50 = 37.50 requested and 70.00 paid,
        // 62.50 is below 69.999, so the request throws.
        var requestedTotal = requests.Sum(x =>
            decimal.Round(items.First(i => i.Id == x.Key).Price * x.Value, 2, MidpointRounding.AwayFromZero));

        if (currentOrderTotal - requestedTotal < paid - 0.001m)
        {
            throw new InvalidOperationException("Önceden alınmış tahsilattan fazla ikram yapılamaz. Önce ödeme/iade tutarını kontrol edin.");
        }

        var tableNameForLog = TableRegionPrintLabel.ForTable(
            db.RestaurantTables.Find(order.RestaurantTableId), "MASA");
        foreach (var (id, qty) in requests)
        {
            var item = items.First(x => x.Id == id);
            var originalPrice = item.Price;
            var originalKitchenSent = item.SentToKitchenQuantity;
            RestaurantOrderItem complimentary;

            // A request covering the whole line (within 0.0001) makes that line itself free and
            // tags its note. A partial request splits the line in two.
            if (Math.Abs(qty - item.Quantity) <= 0.0001m)
            {
                complimentary = item;
                item.Price = 0;
                item.Total = 0;
                item.Note = string.IsNullOrWhiteSpace(item.Note) ? "İKRAM" : $"{item.Note} / İKRAM";
            }
            else
            {
                // The paid line keeps the rest. For example, 5 at 10.00 with 2 given free leaves 3
                // at a total of 30.00.
                item.Quantity -= qty;
                item.Total = decimal.Round(item.Price * item.Quantity, 2, MidpointRounding.AwayFromZero);

                // İkram yaratılan ayrı satıra mutfak etkisi aktarılır.
                // Böylece fiziksel mutfak çıktısı yinelenmez.
                var transferred = Math.Min(originalKitchenSent, qty);
                // For example, with 4 already sent to the kitchen and 2 given free, the free line
                // takes 2 and the paid line keeps 2. With only 1 sent, the free line takes 1 and
                // the paid line keeps 0.
                item.SentToKitchenQuantity = Math.Max(0, originalKitchenSent - transferred);

                complimentary = new RestaurantOrderItem
                {
                    RestaurantOrderId = orderId,
                    ProductId = item.ProductId,
                    ProductName = item.ProductName,
                    Price = 0,
                    Total = 0,
                    Quantity = qty,
                    Note = string.IsNullOrWhiteSpace(item.Note) ? "İKRAM" : $"{item.Note} / İKRAM",
                    SentToKitchenQuantity = transferred,
                    SourceTableName = item.SourceTableName,
                    PrintedKitchenPrinter = item.PrintedKitchenPrinter
                };

                db.RestaurantOrderItems.Add(complimentary);
            }

            // Saving inside the loop gives a newly added free line its Id before the record below
            // refers to it.
            db.SaveChanges();

            // The record keeps the pre-complimentary unit price, so Amount shows the value given
            // away.
            db.RestaurantComplimentaryRecords.Add(new CYVATIX.Models.RestaurantComplimentaryRecord
            {
                RestaurantOrderId = orderId,
                RestaurantOrderItemId = complimentary.Id,
                ProductId = complimentary.ProductId,
                ProductName = complimentary.ProductName,
                TableName = tableNameForLog,
                UserName = UserSession.DisplayName,
                CreatedAt = DateTime.Now,
                Quantity = qty,
                OriginalUnitPrice = originalPrice,
                Amount = decimal.Round(originalPrice * qty, 2, MidpointRounding.AwayFromZero)
            });
        }

        // The total is summed from every item row of the order, including the new zero-price
        // lines.
        order.TotalAmount = db.RestaurantOrderItems
            .Where(x => x.RestaurantOrderId == orderId)
            .ToList()
            .Sum(x => x.Total);

        db.SaveChanges();

        var remainingAfterComplimentary = Math.Max(0, order.TotalAmount - paid);

        var autoCompleted = remainingAfterComplimentary <= 0.001m;

        if (autoCompleted)
        {
            FinalizePaidOrder(db, order);
        }

        // The commit comes before the cloud menu and sync triggers and before any view change.
        transaction.Commit();
        CloudQrMenuService.TriggerSoon();
        TsmAutoSyncService.Kick();
        if (autoCompleted)
        {
            // After auto-completion, the view returns to the tables only when no payment window is
            // open.
            if (activePaymentWindow is null)
            {
                backToTables?.Invoke();
            }
        }
        else
        {
            LoadOrder();
        }
        return remainingAfterComplimentary;
    }

    /// <summary>
    /// Gives away the selected line's whole quantity after confirmation. Any exception, including
    /// permission and validation failures from ApplyComplimentaryItems, is shown with its base
    /// message.
    /// </summary>
    private void Complimentary_Click(object sender, RoutedEventArgs e)
    {
        var item = SelectedItem();

        if (item is null)
        {
            CyvatixDialog.ShowWarning("Önce ikram yapılacak ürünü seçin.", "İKRAM");
            return;
        }

        try
        {
            if (!CyvatixDialog.Confirm($"{item.Quantity:0.##} x {item.ProductName} ikram edilsin mi?", "İKRAM"))
            {
                return;
            }

            ApplyComplimentaryItems(false, [(item.Id, item.Quantity)]);
        }
        catch (Exception ex)
        {
            CyvatixDialog.ShowWarning(ex.GetBaseException().Message, "İKRAM");
        }
    }
    /// <summary>
    /// Public, so it can run outside BackToTables_Click as well. It uses its own context for
    /// cleaning up empty open orders.
    /// </summary>
    public void PrepareForBackNavigation()
    {
        RemoveOrderIfEmpty();

        using var db = new AppDbContext();
        RestaurantOrderService.CleanupEmptyOpenOrders(db);

    }

    private void BackToTables_Click(object sender, RoutedEventArgs e)
    {
        PrepareForBackNavigation();
        backToTables?.Invoke();
    }

    private void NewOrder_Click(object sender, RoutedEventArgs e)
    {
        // Only shows a message; no new order is created.
        CyvatixDialog.ShowInfo("Bu masa için açık adisyon zaten kullanılıyor. Çoklu adisyon desteği bir sonraki aşamada ayrıca eklenebilir.", "GALRELIX RESTORAN");
    }

    private void OrderNote_Click(object sender, RoutedEventArgs e)
    {
        // A null answer from AskText means cancel, while an empty string is saved as the note. The
        // waiter note display updates only after the save.
        var note = AskText("ADİSYON NOTU", "Adisyon notunu yazın:", GetOrder()?.Note ?? "");
        if (note is null) return;
        using var db = new AppDbContext();
        var order = db.RestaurantOrders.Find(orderId);
        if (order != null)
        {
            order.Note = note;
            db.SaveChanges();
            DisplayWaiterOrderNote(note);
        }
    }

    private void TableNote_Click(object sender, RoutedEventArgs e)
    {
        using var db = new AppDbContext();
        var table = db.RestaurantTables.Find(tableId);

        if (table == null)
        {
            return;
        }

        // The prompt is prefilled with the table's current note, and a null answer leaves the note
        // unchanged.
        var note = AskText("MASA NOTU", "Masa notunu yazın:", table.Note);

        if (note is null)
        {
            return;
        }

        table.Note = note;
        db.SaveChanges();
    }
}
