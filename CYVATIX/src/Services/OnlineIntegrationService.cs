using System.Diagnostics;
using CYVATIX.Data;
using CYVATIX.Models;

namespace CYVATIX.Services;

/// <summary>
/// Trendyol, Getir ve Yemeksepeti siparişleri: OnlineOrders kaydı, onayda mutfağa adisyon, yola
/// çıkış ve teslimde gelir kaydı.
/// </summary>
public static class OnlineIntegrationService
{
    public sealed class TestOrder
    {
        public string Platform { get; set; } = "";
        public string OrderNo { get; set; } = "";
        public string Customer { get; set; } = "";
        public string Phone { get; set; } = "";
        public string Address { get; set; } = "";
        public string Note { get; set; } = "";
        public decimal Total { get; set; }
        public List<OnlineOrderItem> Items { get; set; } = new();
    }

    public static void OpenPlatform(string platform)
    {
        var url = platform switch
        {
            "Trendyol" => "https://partner.trendyol.com/",
            "Getir" => "https://getir.com/",
            _ => "https://partner.yemeksepeti.com/"
        };
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    /// <summary>
    /// Writes a "Yeni" order with up to two menu products (1 and 2 pieces), so the screens that
    /// reload from OnlineOrders show it at once.
    /// </summary>
    public static TestOrder CreateTestOrder(string platform)
    {
        using var db = new AppDbContext();
        var products = db.Products.Where(x => !x.IsIngredient).OrderBy(x => x.Id).Take(2).ToList();
        var test = new TestOrder
        {
            Platform = platform,
            OrderNo = "TEST-" + DateTime.Now.ToString("HHmmssfff"),
            Customer = platform + " Test Müşteri",
            Phone = "05000000000",
            Address = "Test adresi",
            Note = "Test siparişi"
        };
        test.Items = products.Select((p, i) => new OnlineOrderItem { ProductId = p.Id, ProductName = p.Name, Price = p.Price, Quantity = i + 1, Total = p.Price * (i + 1) }).ToList();
        if (test.Items.Count == 0) test.Items.Add(new OnlineOrderItem { ProductName = "TEST ÜRÜN", Price = 100, Quantity = 1, Total = 100 });
        test.Total = test.Items.Sum(x => x.Total);

        var order = new OnlineOrder { Platform = platform, ExternalOrderNo = test.OrderNo, CustomerName = test.Customer, CustomerPhone = test.Phone, CustomerAddress = test.Address, Note = test.Note, TotalAmount = test.Total, Status = "Yeni", CreatedAt = DateTime.Now };
        db.OnlineOrders.Add(order);
        db.SaveChanges();
        foreach (var item in test.Items) item.OnlineOrderId = order.Id;
        db.OnlineOrderItems.AddRange(test.Items);
        db.SaveChanges();
        return test;
    }

    public static int TransferToRestaurant(TestOrder order)
    {
        using var db = new AppDbContext();
        var row = db.OnlineOrders.FirstOrDefault(x => x.Platform == order.Platform && x.ExternalOrderNo == order.OrderNo)
                  ?? throw new InvalidOperationException("Sipariş bulunamadı.");
        return Approve(row.Id);
    }

    /// <summary>
    /// Only a "Yeni" order is approved: it opens a restaurant order on the platform's SERVİS table
    /// and sends it to the kitchen. Any other status returns the restaurant order already linked.
    /// </summary>
    public static int Approve(int onlineOrderId)
    {
        using var db = new AppDbContext();
        var o = db.OnlineOrders.Find(onlineOrderId) ?? throw new InvalidOperationException("Sipariş bulunamadı.");
        if (o.Status != "Yeni") return o.RestaurantOrderId;

        var table = db.RestaurantTables.FirstOrDefault(x => x.Area == "SERVİS" && x.Name == o.Platform);
        if (table == null)
        {
            table = new RestaurantTable { Name = o.Platform, Area = "SERVİS", SortOrder = 9997, IsActive = true };
            db.RestaurantTables.Add(table);
            db.SaveChanges();
        }

        var now = DateTime.Now;
        var order = new RestaurantOrder
        {
            RestaurantTableId = table.Id,
            OpenedAt = now,
            IsOpen = true,
            CustomerName = o.CustomerName,
            CustomerPhone = o.CustomerPhone,
            CustomerAddress = o.CustomerAddress,
            OrderChannel = o.Platform,
            OpenedByUserName = UserSession.DisplayName,
            Note = $"{o.Platform} #{o.ExternalOrderNo} {o.Note}".Trim(),
            TotalAmount = o.TotalAmount
        };
        db.RestaurantOrders.Add(order);
        db.SaveChanges();

        var items = db.OnlineOrderItems.Where(x => x.OnlineOrderId == o.Id).ToList().Select(x => new RestaurantOrderItem
        {
            RestaurantOrderId = order.Id,
            ProductId = x.ProductId,
            ProductName = x.ProductName,
            Price = x.Price,
            Quantity = x.Quantity,
            Total = x.Total,
            Note = x.Note
        }).ToList();
        db.RestaurantOrderItems.AddRange(items);
        db.SaveChanges();

        // A failed print still approves the order, as on the kiosk.
        try { ProductPrinterRoutingService.PrintKitchenRouted(db, PrintSettingsService.Load(), $"{o.Platform} #{o.ExternalOrderNo}", UserSession.DisplayName, order.Id, items, order.Note); }
        catch { }
        foreach (var item in items) item.SentToKitchenQuantity = item.Quantity;
        order.KitchenSentAt = now;

        o.Status = "Onaylandı";
        o.ApprovedAt = now;
        o.RestaurantOrderId = order.Id;
        db.SaveChanges();
        return order.Id;
    }

    public static void MarkOutForDelivery(int onlineOrderId)
    {
        using var db = new AppDbContext();
        var o = db.OnlineOrders.Find(onlineOrderId) ?? throw new InvalidOperationException("Sipariş bulunamadı.");
        o.Status = "Yola Çıktı";
        o.OutForDeliveryAt = DateTime.Now;
        db.SaveChanges();
    }

    /// <summary>
    /// Closes the linked restaurant order as a paid sale (payment type = platform) and books the
    /// income, once: an order already delivered or already turned into a sale is not booked again.
    /// </summary>
    public static void Deliver(int onlineOrderId)
    {
        using var db = new AppDbContext();
        var o = db.OnlineOrders.Find(onlineOrderId) ?? throw new InvalidOperationException("Sipariş bulunamadı.");
        if (o.Status == "Teslim Edildi") return;
        var now = DateTime.Now;
        o.Status = "Teslim Edildi";
        o.DeliveredAt = now;

        var order = db.RestaurantOrders.Find(o.RestaurantOrderId);
        if (order != null && !db.Sales.Any(x => x.RestaurantOrderId == order.Id))
        {
            var items = db.RestaurantOrderItems.Where(x => x.RestaurantOrderId == order.Id).ToList();
            var total = items.Sum(x => x.Total);
            var sale = new Sale { SaleDate = now, PaymentType = o.Platform, TotalAmount = total, RestaurantOrderId = order.Id, UserName = UserSession.DisplayName, IsPaid = true, PaidAt = now, TerminalName = o.Platform };
            db.Sales.Add(sale);
            db.SaveChanges();
            foreach (var item in items)
            {
                var product = db.Products.Find(item.ProductId);
                if (product != null) RecipeStockService.ConsumeForSale(db, product, item.Quantity, now);
                db.SaleItems.Add(new SaleItem { SaleId = sale.Id, ProductId = item.ProductId, ProductName = item.ProductName, Barcode = product?.Barcode ?? "", Price = item.Price, Quantity = item.Quantity, Total = item.Total, PurchaseCostAtSale = SaleCostSnapshotService.Capture(db, product) });
            }
            db.SalePayments.Add(new SalePayment { SaleId = sale.Id, PaymentDate = now, PaymentType = o.Platform, Amount = total });
            db.CashTransactions.Add(new CashTransaction { Type = "Gelir", Amount = total, Description = $"Restoran Adisyon #{order.Id} - {o.Platform} Sipariş #{o.ExternalOrderNo}", Date = now, TerminalName = o.Platform });
            order.TotalAmount = total;
            order.DeliveryStatus = "Teslim Edildi";
            order.DeliveredAt = now;
            order.IsOpen = false;
            order.ClosedAt = now;
        }
        db.SaveChanges();
    }

    /// <summary>Platform orders still waiting for approval or dispatch.</summary>
    public static List<OnlineOrder> GetIncoming(string platform)
    {
        using var db = new AppDbContext();
        return db.OnlineOrders.Where(x => x.Platform == platform && (x.Status == "Yeni" || x.Status == "Onaylandı")).OrderBy(x => x.CreatedAt).ToList();
    }

    public static List<OnlineOrder> GetTracking()
    {
        using var db = new AppDbContext();
        return db.OnlineOrders.Where(x => x.Status == "Yola Çıktı").OrderBy(x => x.CreatedAt).ToList();
    }
}
