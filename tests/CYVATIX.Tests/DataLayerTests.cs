using CYVATIX.Data;
using CYVATIX.Models;
using CYVATIX.Services;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace CYVATIX.Tests;

public class DataLayerTests
{
    [Fact]
    public void FreshDatabaseGetsEveryTableAndTheSeedRows()
    {
        var cs = TestProfile.NewDatabase("fresh");
        using var db = new AppDbContext(cs, false);
        db.EnsureDefaultUser();

        var tables = db.Database.SqlQueryRaw<string>("SELECT name AS Value FROM sqlite_master WHERE type = 'table'").ToList();
        foreach (var entity in db.Model.GetEntityTypes())
            Assert.Contains(entity.GetTableName(), tables);
        Assert.Contains("TsmAppliedReceipts", tables);
        Assert.Contains("QrProcessedCloudRequests", tables);

        var day = Assert.Single(db.DaySessions);
        Assert.True(day.IsOpen);
        Assert.Equal("Sistem", day.StartedBy);
        var caller = Assert.Single(db.CallerIdSettings);
        Assert.Equal(("TCP", "0.0.0.0", 5055), (caller.Mode, caller.IpAddress, caller.Port));
        var patron = Assert.Single(db.Users);
        Assert.Equal(("patron", "Patron"), (patron.Username, patron.Role));
        Assert.True(PasswordHelper.VerifyPassword("1", patron.PasswordHash));
        Assert.False(PasswordHelper.VerifyPassword("2", patron.PasswordHash));
        Assert.NotEqual("1", patron.PasswordCipher);

        // An open-account sale that has been collected stays paid when the program starts again.
        var sale = new Sale { SaleDate = DateTime.Now, PaymentType = "Açık Hesap", TotalAmount = 50m, IsPaid = true, PaidAt = DateTime.Now };
        db.Sales.Add(sale);
        db.SaveChanges();
        db.CustomerAccountTransactions.Add(new CustomerAccountTransaction { RestaurantCustomerId = 1, Type = "Borç", Amount = 50m, SaleId = sale.Id });
        db.SaveChanges();
        using var restarted = new AppDbContext(cs + ";", false);
        Assert.True(restarted.Sales.Single(x => x.Id == sale.Id).IsPaid);
    }

    [Fact]
    public void OldDatabaseIsUpgradedInPlaceAndKeepsItsRows()
    {
        var cs = TestProfile.NewDatabase("old");
        using (var cn = new SqliteConnection(cs))
        {
            cn.Open();
            using var cmd = cn.CreateCommand();
            cmd.CommandText = @"
CREATE TABLE Products (Id INTEGER PRIMARY KEY AUTOINCREMENT, Barcode TEXT NOT NULL, Name TEXT NOT NULL, Category TEXT NOT NULL, Price TEXT NOT NULL, Unit TEXT NOT NULL, Stock TEXT NOT NULL);
CREATE TABLE Sales (Id INTEGER PRIMARY KEY AUTOINCREMENT, SaleDate TEXT NOT NULL, TotalAmount TEXT NOT NULL, PaymentType TEXT NOT NULL);
CREATE TABLE SaleItems (Id INTEGER PRIMARY KEY AUTOINCREMENT, SaleId INTEGER NOT NULL, ProductId INTEGER NOT NULL, ProductName TEXT NOT NULL, Barcode TEXT NOT NULL, Price TEXT NOT NULL, Quantity TEXT NOT NULL, Total TEXT NOT NULL);
CREATE TABLE StockMovements (Id INTEGER PRIMARY KEY AUTOINCREMENT, ProductId INTEGER NOT NULL, ProductName TEXT NOT NULL, Type TEXT NOT NULL, Quantity TEXT NOT NULL, Date TEXT NOT NULL);
CREATE TABLE CashTransactions (Id INTEGER PRIMARY KEY AUTOINCREMENT, Type TEXT NOT NULL, Amount TEXT NOT NULL, Description TEXT NOT NULL, Date TEXT NOT NULL);
CREATE TABLE Users (Id INTEGER PRIMARY KEY AUTOINCREMENT, Username TEXT NOT NULL, PasswordHash TEXT NOT NULL, FullName TEXT NOT NULL, Role TEXT NOT NULL, IsActive INTEGER NOT NULL);
CREATE TABLE CustomerRegistrations (Id INTEGER PRIMARY KEY AUTOINCREMENT, RegistrationDate TEXT NOT NULL, AuthorizedName TEXT NOT NULL, BusinessName TEXT NOT NULL, PhoneNumber TEXT NOT NULL, LicenseKey TEXT NOT NULL, LicenseStatus TEXT NOT NULL, TrialStartDate TEXT NOT NULL, TrialEndDate TEXT NOT NULL, LicenseApproved INTEGER NOT NULL);
INSERT INTO Products (Barcode, Name, Category, Price, Unit, Stock) VALUES ('869', 'Ayran', 'İçecek', '15.5', 'Adet', '12');
INSERT INTO Sales (SaleDate, TotalAmount, PaymentType) VALUES ('2025-01-02 10:00:00', '31', 'Nakit');
INSERT INTO Users (Username, PasswordHash, FullName, Role, IsActive) VALUES ('kasiyer', 'x', 'Kasiyer 1', 'Personel', 1);";
            cmd.ExecuteNonQuery();
        }

        using var db = new AppDbContext(cs, false);
        var product = Assert.Single(db.Products);
        Assert.Equal(("Ayran", 15.5m, 12m, 20m, 10m), (product.Name, product.Price, product.Stock, product.VatRate, product.MinStock));
        var sale = Assert.Single(db.Sales);
        Assert.Equal((31m, true, 0), (sale.TotalAmount, sale.IsPaid, sale.RestaurantOrderId));
        Assert.Equal("", Assert.Single(db.Users).Permissions);
        Assert.Empty(db.RestaurantOrders);
        Assert.Single(db.DaySessions);
    }
}
