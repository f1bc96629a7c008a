/*
 * Drives the mobile waiter server's private Route method through reflection, so no socket is
 * opened. Each call passes a method, a path and a serialized JSON body, and reads back status,
 * content type and body. The main test walks one waiter through the licence-gated login, the table
 * list, single-session tokens, placing an order and fetching package print data. It uses the
 * profile's shared default database and the licence cache file in the profile folder, and puts the
 * cache file back as it found it. The second test checks the static pages, the manifest and the
 * two embedded PNG icons.
 */
using System.Reflection;
using System.Text.Json;
using CYVATIX.Data;
using CYVATIX.Models;
using CYVATIX.Services;

namespace CYVATIX.Tests;

[Collection("Waiter")]
public class WaiterServerTests
{
    // MobileWaiterServer.Start binds every IPv4 interface, so the requests go through the same
    // Route the TCP handler calls, without opening a socket.
    static (int Status, string ContentType, string Body) Route(MobileWaiterServer server, string method, string path, object? body) =>
        ((int, string, string))typeof(MobileWaiterServer).GetMethod("Route", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(server, [method, path, body == null ? "" : JsonSerializer.Serialize(body)])!;

    /// <summary>
    /// The licence status cache in the profile folder; the login test deletes it, rewrites it and
    /// finally restores it.
    /// </summary>
    static string CacheFile => Path.Combine(TestModeService.ProfileFolder, "license-status-cache.json");

    [Fact]
    public void WaiterLogsInGetsTheTableListAndPlacesAnOrder()
    {
        // Eight hex characters of a new GUID keep the waiter, table and product names unique in
        // the shared database.
        var name = "W" + Guid.NewGuid().ToString("N")[..8];
        using (var db = new AppDbContext())
        {
            db.Users.Add(new User { Username = name, FullName = "Garson " + name, Role = "Garson", Permissions = "package", PasswordHash = PasswordHelper.HashPassword("1234") });
            db.RestaurantTables.Add(new RestaurantTable { Name = "Masa " + name, Area = "Salon" });
            db.RestaurantTables.Add(new RestaurantTable { Name = "Paket " + name, Area = "SERVİS" });
            db.SaveChanges();
        }
        // Read before anything changes the file, so the finally block can restore it, or delete it
        // if there was none.
        var savedCache = File.Exists(CacheFile) ? File.ReadAllText(CacheFile) : null;
        using var server = new MobileWaiterServer();
        try
        {
            // Without a cached waiter licence the login is refused.
            File.Delete(CacheFile);
            var refused = Route(server, "POST", "/api/login", new { username = name, password = "1234" });
            Assert.Equal(403, refused.Status);
            Assert.Contains("lisans", JsonDocument.Parse(refused.Body).RootElement.GetProperty("error").GetString());

            // Stores a verified waiter entitlement in the cache. From then on, a wrong password is
            // expected to get 401 and the right one 200.
            new CentralLicenseService().SaveVerifiedWaiterEntitlement(new CentralLicenseStatus { CanUse = true, LicenseNumber = "0042" }, 10);
            Assert.Equal(401, Route(server, "POST", "/api/login", new { username = name, password = "yanlış" }).Status);
            var login = Route(server, "POST", "/api/login", new { username = name, password = "1234" });
            Assert.Equal(200, login.Status);
            var token = JsonDocument.Parse(login.Body).RootElement.GetProperty("token").GetString()!;
            // The token must be exactly 64 lowercase hex characters.
            Assert.Matches("^[0-9a-f]{64}$", token);

            var state = Route(server, "POST", "/api/state", new { token });
            Assert.Equal(200, state.Status);
            var tables = JsonDocument.Parse(state.Body).RootElement.GetProperty("tables").EnumerateArray().Select(t => t.GetProperty("name").GetString()).ToList();
            Assert.Contains("Masa " + name, tables);
            // Tables in the SERVİS area are left out of the waiter's table list.
            Assert.DoesNotContain("Paket " + name, tables);

            // A second login of the same waiter ends the first device's session.
            var again = Route(server, "POST", "/api/login", new { username = name, password = "1234" });
            Assert.Equal(200, again.Status);
            var old = Route(server, "POST", "/api/state", new { token });
            Assert.Equal(401, old.Status);
            Assert.Contains("başka bir cihazdan", JsonDocument.Parse(old.Body).RootElement.GetProperty("error").GetString());

            // An order from the phone lands in the table's open order.
            int tableId, productId;
            using (var db = new AppDbContext())
            {
                // An open day session is ensured before ordering, reusing one left open by other
                // tests.
                if (!db.DaySessions.Any(x => x.IsOpen)) db.DaySessions.Add(new DaySession { StartedBy = "Garson " + name });
                var product = new Product { Name = "Çorba " + name, Price = 90m };
                db.Products.Add(product);
                db.SaveChanges();
                (tableId, productId) = (db.RestaurantTables.Single(x => x.Name == "Masa " + name).Id, product.Id);
            }
            // The order uses the second login's token, since the first one was invalidated.
            var newToken = JsonDocument.Parse(again.Body).RootElement.GetProperty("token").GetString()!;
            var order = Route(server, "POST", "/api/order", new { token = newToken, tableId, items = new[] { new { productId, quantity = 2m, note = "az tuzlu" } } });
            Assert.Equal(200, order.Status);
            using var check = new AppDbContext();
            var placed = check.RestaurantOrders.Single(x => x.RestaurantTableId == tableId && x.IsOpen);
            // The server marks the order with the mobile waiter channel and totals quantity times
            // price: 2 × 90 = 180.
            Assert.Equal(("Mobil Garson", 180m), (placed.OrderChannel, placed.TotalAmount));
            var line = Assert.Single(check.RestaurantOrderItems.Where(x => x.RestaurantOrderId == placed.Id).ToList());
            Assert.Equal((productId, 2m, 180m, "az tuzlu"), (line.ProductId, line.Quantity, line.Total, line.Note));

            // A package table's print data is its current order's, not an older delivered one's.
            var package = check.RestaurantTables.Single(x => x.Name == "Paket " + name);
            // An older delivered order and an open current one share the package table; the print
            // data has to come from the current one.
            var delivered = new RestaurantOrder { RestaurantTableId = package.Id, OrderChannel = "Paket Satış", DeliveryStatus = "Teslim Edildi" };
            var current = new RestaurantOrder { RestaurantTableId = package.Id, OrderChannel = "Paket Satış", IsOpen = true };
            check.RestaurantOrders.AddRange(delivered, current);
            check.SaveChanges();
            var soup = new RestaurantOrderItem { RestaurantOrderId = current.Id, ProductId = productId, ProductName = "Çorba", Price = 90m, Quantity = 1m, Total = 90m };
            check.RestaurantOrderItems.Add(soup);
            check.SaveChanges();
            var printData = Route(server, "POST", "/api/pc/print-data", new { token = newToken, tableId = package.Id, templateIndex = -1 });
            Assert.Equal(200, printData.Status);
            // Only the returned orderId is checked, and it must be the open order's id.
            Assert.Equal(current.Id, JsonDocument.Parse(printData.Body).RootElement.GetProperty("orderId").GetInt32());

            // The open orders would hold up the day-end tests.
            check.RemoveRange(placed, line, delivered, current, soup);
            check.SaveChanges();
        }
        finally
        {
            // Restores the cache as found, so later tests see the same licence state.
            if (savedCache == null) File.Delete(CacheFile); else File.WriteAllText(CacheFile, savedCache);
        }
    }

    [Fact]
    public void WaiterWebAppPagesAndIconsAreServed()
    {
        using var server = new MobileWaiterServer();
        // Page requests carry no token: the waiter page refers to the login API, and the PC page
        // refers to the channel-start API.
        var page = Route(server, "GET", "/garson", null);
        Assert.Equal(200, page.Status);
        Assert.Contains("/api/login", page.Body);
        Assert.Contains("/api/pc/channel-start", Route(server, "GET", "/pc", null).Body);
        Assert.Equal("/garson", JsonDocument.Parse(Route(server, "GET", "/manifest.json", null).Body).RootElement.GetProperty("start_url").GetString());
        // A GET on an API path gets 404 instead of a page or data.
        Assert.Equal(404, Route(server, "GET", "/api/state", null).Status);
        foreach (var field in new[] { "AppIconPngBase64", "PcAppIconPngBase64" })
        {
            // Both private static base64 fields must decode to bytes starting with the PNG
            // signature.
            var png = Convert.FromBase64String((string)typeof(MobileWaiterServer).GetField(field, BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!);
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png[..4]);
        }
    }
}
