/*
 * Tests recipe-driven stock, package pricing and automatic day end. RecipeDb makes a burger whose
 * recipe takes 150 Gr of mince (2 Kg in stock at 400 per Kg) and one bread (10 in stock at 5 each)
 * in a private database. The package-price and day-end tests change shared settings and restore
 * the defaults in finally. The day-end tests first close every open day session in the shared
 * database, so the session they add is the only one open.
 */
using CYVATIX.Data;
using CYVATIX.Models;
using CYVATIX.Services;

namespace CYVATIX.Tests;

public class SharedServicesTests
{
    static (AppDbContext Db, Product Burger, Product Mince, Product Bread) RecipeDb()
    {
        var db = new AppDbContext(TestProfile.NewDatabase("recipe"), false);
        var mince = new Product { Name = "Kıyma", Unit = "Kg", Stock = 2m, PurchasePrice = 400m, IsIngredient = true };
        var bread = new Product { Name = "Ekmek", Unit = "Adet", Stock = 10m, PurchasePrice = 5m, IsIngredient = true };
        var burger = new Product { Name = "Hamburger", Unit = "Porsiyon", Price = 150m };
        db.Products.AddRange(mince, bread, burger);
        db.SaveChanges();
        db.RecipeItems.AddRange(
            new RecipeItem { ProductId = burger.Id, IngredientProductId = mince.Id, Quantity = 150m, Unit = "Gr" },
            new RecipeItem { ProductId = burger.Id, IngredientProductId = bread.Id, Quantity = 1m, Unit = "Adet" });
        db.SaveChanges();
        return (db, burger, mince, bread);
    }

    [Fact]
    public void SellingARecipeProductLowersItsIngredientsAndReopeningRestoresThem()
    {
        var (db, burger, mince, bread) = RecipeDb();
        using var _ = db;
        var now = new DateTime(2025, 3, 1, 12, 0, 0);

        // Two burgers take 2 × 150 Gr = 0.3 Kg of mince and 2 breads: 2 - 0.3 = 1.7 and 10 - 2 =
        // 8. The burger's own stock stays at 0, and each movement is dated with the time passed
        // in.
        RecipeStockService.ConsumeForSale(db, burger, 2m, now);
        db.SaveChanges();
        Assert.Equal((1.7m, 8m), (db.Products.Find(mince.Id)!.Stock, db.Products.Find(bread.Id)!.Stock));
        Assert.Equal(0m, db.Products.Find(burger.Id)!.Stock);
        Assert.Contains(db.StockMovements, x => x.ProductId == mince.Id && x.Quantity == -0.3m && x.Type == "Çıkış / Satış" && x.Date == now);

        // Reopening adds the same quantities back, leaving four movements in all: two out and two
        // back.
        RecipeStockService.RestoreForReopen(db, burger, 2m, now);
        db.SaveChanges();
        Assert.Equal((2m, 10m), (db.Products.Find(mince.Id)!.Stock, db.Products.Find(bread.Id)!.Stock));
        Assert.Equal(4, db.StockMovements.Count());
    }

    [Fact]
    public void AProductWithoutRecipeUsesItsOwnStock()
    {
        var (db, _, _, bread) = RecipeDb();
        using var __ = db;
        // A product with no recipe loses its own stock: 10 - 3 = 7.
        RecipeStockService.ConsumeForSale(db, bread, 3m, DateTime.Now);
        db.SaveChanges();
        Assert.Equal(7m, db.Products.Find(bread.Id)!.Stock);
    }

    [Fact]
    public void RecipeCostAndPortionsConvertUnits()
    {
        var (db, burger, _, _) = RecipeDb();
        using var _ = db;
        // 0.15 Kg × 400 + 1 × 5; the 10 breads limit the portions before 2 Kg / 0.15 Kg = 13.
        Assert.Equal(65m, RecipeStockService.RecipeCost(db, burger.Id));
        Assert.Equal(10m, RecipeStockService.EstimatedPortions(db, burger.Id));
        // 500 Ml is 0.5 Litre; grams cannot be turned into pieces, so the quantity 3 comes back
        // unchanged.
        Assert.Equal(0.5m, RecipeStockService.ConvertQuantity(500m, "Ml", "Litre"));
        Assert.Equal(3m, RecipeStockService.ConvertQuantity(3m, "Gram", "Adet"));
    }

    [Fact]
    public void PackagePriceFollowsPricePercentageAndOverride()
    {
        var product = new Product { Id = 7, Price = 100m };
        var other = new Product { Id = 8, Price = 33.33m };
        try
        {
            // With package pricing off, the plain price is returned and the percentage is ignored.
            PackagePriceSettingsService.Save(new PackagePriceSettings { Enabled = false, GlobalPercent = 15m });
            Assert.Equal(100m, PackagePriceSettingsService.GetPrice(product));

            // The override of 90 for product 7 wins over the percentage; product 8 gets 33.33 ×
            // 1.15 = 38.3295, rounded to 38.33.
            PackagePriceSettingsService.Save(new PackagePriceSettings { Enabled = true, GlobalPercent = 15m, ProductPrices = new() { [7] = 90m } });
            Assert.Equal(90m, PackagePriceSettingsService.GetPrice(product));
            Assert.Equal(38.33m, PackagePriceSettingsService.GetPrice(other));
            Assert.Equal(90m, PackagePriceSettingsService.Load().ProductPrices[7]);
        }
        finally { PackagePriceSettingsService.Save(new PackagePriceSettings()); }
    }

    [Fact]
    public void AutomaticDayEndClosesTheOpenDayAtTheConfiguredTimeAndNotBefore()
    {
        var day = new DateTime(2025, 3, 1);
        using (var db = new AppDbContext())
        {
            // Closes every other open session so the Single queries below find only this test's
            // session.
            foreach (var open in db.DaySessions.Where(x => x.IsOpen)) open.IsOpen = false;
            db.DaySessions.Add(new DaySession { StartedAt = day.AddHours(9), StartedBy = "Test", IsOpen = true });
            db.SaveChanges();
        }
        try
        {
            // Open orders are allowed here, so leftover orders in the shared database can't block
            // the close.
            DayEndSettingsService.Save(new DayEndSettings { AutoEndEnabled = true, BlockWhenOpenOrders = false, Hour = 23, Minute = 30 });

            // One minute before the set time nothing happens, and the session stays open.
            Assert.False(DayEndSettingsService.TryRunAutomaticEnd(day.AddHours(23).AddMinutes(29), out _));
            using (var db = new AppDbContext())
                Assert.True(db.DaySessions.Single(x => x.StartedBy == "Test").IsOpen);

            // At the set time the day is closed, and EndedAt is the time passed in, not the wall
            // clock.
            Assert.True(DayEndSettingsService.TryRunAutomaticEnd(day.AddHours(23).AddMinutes(30), out var message));
            Assert.Contains("Otomatik gün sonu yapıldı", message);
            using (var db = new AppDbContext())
            {
                var closed = db.DaySessions.Single(x => x.StartedBy == "Test");
                Assert.False(closed.IsOpen);
                Assert.Equal(day.AddHours(23).AddMinutes(30), closed.EndedAt);
            }

            // A day opened after the end time stays open until the next day's end time.
            using (var db = new AppDbContext())
            {
                db.DaySessions.Add(new DaySession { StartedAt = day.AddHours(23).AddMinutes(45), StartedBy = "Test2", IsOpen = true });
                db.SaveChanges();
            }
            // A day opened at 23:45 is not closed the next morning, only once the next day's 23:30
            // has passed.
            Assert.False(DayEndSettingsService.TryRunAutomaticEnd(day.AddDays(1).AddHours(10), out _));
            Assert.True(DayEndSettingsService.TryRunAutomaticEnd(day.AddDays(1).AddHours(23).AddMinutes(31), out _));
        }
        finally { DayEndSettingsService.Save(new DayEndSettings()); }
    }

    [Fact]
    public void AutomaticDayEndWaitsForOpenOrdersWhenSetTo()
    {
        var day = new DateTime(2025, 4, 1);
        int orderId;
        using (var db = new AppDbContext())
        {
            foreach (var open in db.DaySessions.Where(x => x.IsOpen)) open.IsOpen = false;
            db.DaySessions.Add(new DaySession { StartedAt = day.AddHours(9), StartedBy = "Blocked", IsOpen = true });
            // One open order with an item; the message counts "1 açık adisyon" only if no other
            // open order with items is left in the shared database.
            var order = new RestaurantOrder { IsOpen = true };
            db.RestaurantOrders.Add(order);
            db.SaveChanges();
            orderId = order.Id;
            db.RestaurantOrderItems.Add(new RestaurantOrderItem { RestaurantOrderId = orderId, ProductName = "Çay", Quantity = 1 });
            db.SaveChanges();
        }
        try
        {
            DayEndSettingsService.Save(new DayEndSettings { AutoEndEnabled = true, BlockWhenOpenOrders = true, Hour = 23, Minute = 0 });
            Assert.False(DayEndSettingsService.TryRunAutomaticEnd(day.AddHours(23), out var message));
            Assert.Contains("1 açık adisyon", message);
            using var db = new AppDbContext();
            Assert.True(db.DaySessions.Single(x => x.StartedBy == "Blocked").IsOpen);
        }
        finally
        {
            // Restores the default settings, then removes the order's items before the order
            // itself.
            DayEndSettingsService.Save(new DayEndSettings());
            using var db = new AppDbContext();
            db.RestaurantOrderItems.RemoveRange(db.RestaurantOrderItems.Where(x => x.RestaurantOrderId == orderId));
            db.RestaurantOrders.RemoveRange(db.RestaurantOrders.Where(x => x.Id == orderId));
            db.SaveChanges();
        }
    }
}
