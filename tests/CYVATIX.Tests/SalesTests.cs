/*
 * Tests the restaurant discount line and the cost captured for a sale. OpenOrder builds an open
 * table order worth 2 × 50 + 2 × 25 = 150 in a private database, with an optional prior payment.
 * Apply returns the amount still to pay: total minus discount minus payments.
 */
using CYVATIX.Data;
using CYVATIX.Models;
using CYVATIX.Services;

namespace CYVATIX.Tests;

public class SalesTests
{
    static (AppDbContext Db, int OrderId) OpenOrder(decimal paid)
    {
        var db = new AppDbContext(TestProfile.NewDatabase("sales"), false);
        var order = new RestaurantOrder { RestaurantTableId = 1, IsOpen = true, OrderChannel = "Masa" };
        db.RestaurantOrders.Add(order);
        db.SaveChanges();
        db.RestaurantOrderItems.AddRange(
            new RestaurantOrderItem { RestaurantOrderId = order.Id, ProductId = 1, ProductName = "Adana", Price = 50m, Quantity = 2, Total = 100m },
            new RestaurantOrderItem { RestaurantOrderId = order.Id, ProductId = 2, ProductName = "Ayran", Price = 25m, Quantity = 2, Total = 50m });
        // A payment row is added only when a positive amount is given.
        if (paid > 0) db.RestaurantOrderPayments.Add(new RestaurantOrderPayment { RestaurantOrderId = order.Id, Amount = paid });
        db.SaveChanges();
        return (db, order.Id);
    }

    [Fact]
    public void DiscountReplacesItsOwnLineLowersTheTotalAndZeroRemovesIt()
    {
        var (db, orderId) = OpenOrder(paid: 100m);
        using var _ = db;

        // 10% of 150 is 15, so 150 - 15 - 100 = 35; the 25 TL discount then replaces it, leaving
        // 150 - 25 - 100 = 25.
        Assert.Equal(35m, RestaurantDiscountService.Apply(db, orderId, 10m, true));
        Assert.Equal(25m, RestaurantDiscountService.Apply(db, orderId, 25m, false));
        var line = Assert.Single(db.RestaurantOrderItems.ToList(), RestaurantDiscountService.IsDiscount);
        Assert.Equal(("İSKONTO (TL)", -25m), (line.ProductName, line.Total));
        Assert.Equal(125m, db.RestaurantOrders.Find(orderId)!.TotalAmount);
        Assert.Equal(25m, RestaurantDiscountService.CurrentDiscount(db, orderId));

        // A zero discount removes the line and leaves 150 - 100 = 50 to pay.
        Assert.Equal(50m, RestaurantDiscountService.Apply(db, orderId, 0m, false));
        Assert.DoesNotContain(db.RestaurantOrderItems.ToList(), RestaurantDiscountService.IsDiscount);
    }

    [Fact]
    public void DiscountThatZeroesTheBillOrReachesThePaymentsIsRefused()
    {
        var (db, orderId) = OpenOrder(paid: 100m);
        using var _ = db;

        // 100% would zero the bill, 50 TL would bring it to the 100 already paid, and 101% goes
        // past both; each is refused and leaves no discount line.
        Assert.Throws<InvalidOperationException>(() => RestaurantDiscountService.Apply(db, orderId, 100m, true));
        Assert.Throws<InvalidOperationException>(() => RestaurantDiscountService.Apply(db, orderId, 50m, false));
        Assert.Throws<InvalidOperationException>(() => RestaurantDiscountService.Apply(db, orderId, 101m, true));
        Assert.Equal(0m, RestaurantDiscountService.CurrentDiscount(db, orderId));
        Assert.Equal(2, db.RestaurantOrderItems.Count());
    }

    [Fact]
    public void SaleCostIsThePurchasePriceElseTheRecipeCostElseUnknown()
    {
        using var db = new AppDbContext(TestProfile.NewDatabase("salecost"), false);
        var meat = new Product { Name = "Et", Unit = "Kg", PurchasePrice = 500m, IsIngredient = true };
        var bought = new Product { Name = "Kola", Unit = "Adet", Price = 40m, PurchasePrice = 20m };
        var cooked = new Product { Name = "Köfte", Unit = "Porsiyon", Price = 200m };
        var unknown = new Product { Name = "Çay", Unit = "Adet", Price = 15m };
        db.Products.AddRange(meat, bought, cooked, unknown);
        db.SaveChanges();
        db.RecipeItems.Add(new RecipeItem { ProductId = cooked.Id, IngredientProductId = meat.Id, Quantity = 200m, Unit = "Gr" });
        db.SaveChanges();

        // The bought product uses its purchase price of 20; Köfte's recipe uses 200 Gr of meat at
        // 500 per Kg, giving 0.2 × 500 = 100; Çay has neither, so the result is null, as it is for
        // a null product.
        Assert.Equal(20m, SaleCostSnapshotService.Capture(db, bought));
        Assert.Equal(100m, SaleCostSnapshotService.Capture(db, cooked));
        Assert.Null(SaleCostSnapshotService.Capture(db, unknown));
        Assert.Null(SaleCostSnapshotService.Capture(db, null));
    }
}
