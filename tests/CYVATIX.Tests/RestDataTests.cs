/*
 * Tests the weighing ticket lifecycle and the REST sync between the main and client registers. A
 * saved ticket has a 14-digit code and status 0; a claim sets status 1 and records the order and
 * terminal, and payment sets status 2. The Main methods take a payload that carries the terminal.
 * The sync test runs the REST data service in-process as main, switches the saved settings to a
 * client role, and checks that the client's new rows reach the main register through the offline
 * outbox.
 */
using System.Net;
using System.Net.Sockets;
using CYVATIX.Data;
using CYVATIX.Models;
using CYVATIX.Services;

namespace CYVATIX.Tests;

public class RestDataTests
{
    /// <summary>
    /// Two weighed lines totalling 405 + 180 = 585, with fractional quantities.
    /// </summary>
    static List<WeighingTicketLine> Lines() =>
    [
        new WeighingTicketLine { ProductId = 1, Name = "Kuzu Pirzola", Quantity = 0.45m, UnitPrice = 900m, Total = 405m, Note = "" },
        new WeighingTicketLine { ProductId = 2, Name = "Köfte", Quantity = 0.30m, UnitPrice = 600m, Total = 180m, Note = "Acılı" }
    ];

    [Fact]
    public void WeighingTicketIsSavedClaimedOnceAndPaid()
    {
        var saved = WeighingTicketService.Save(Lines());
        Assert.Matches("^[0-9]{14}$", saved.Code);
        Assert.Equal(585m, saved.Amount);

        // The plain Claim overload is given only an order id, yet the row ends up claimed by the
        // "KASA-1" terminal.
        var claimed = WeighingTicketService.Claim(saved.Code, 42);
        Assert.Equal(2, claimed.Lines.Count);
        Assert.Equal("Köfte", claimed.Lines[1].Name);
        Assert.Equal(0.30m, claimed.Lines[1].Quantity);
        using (var db = new AppDbContext())
        {
            var row = db.WeighingTickets.Single(x => x.Code == saved.Code);
            Assert.Equal(1, row.Status);
            Assert.Equal(42, row.ClaimedOrderId);
            Assert.Equal("KASA-1", row.ClaimedTerminal);
        }

        // The second register scanning the same code is refused.
        var second = Assert.Throws<InvalidOperationException>(() => WeighingTicketService.ClaimMain(new WeighingTicketPayload { Code = saved.Code, Terminal = "KASA-2" }));
        Assert.Contains("başka kasada", second.Message);

        // Payment sets status 2 and PaidAt and keeps the claiming terminal.
        WeighingTicketService.MarkPaid(saved.Code);
        using (var db = new AppDbContext())
        {
            var row = db.WeighingTickets.Single(x => x.Code == saved.Code);
            Assert.Equal(2, row.Status);
            Assert.NotNull(row.PaidAt);
            Assert.Equal("KASA-1", row.ClaimedTerminal);
        }
        // A paid ticket can be neither claimed nor paid again.
        Assert.Throws<InvalidOperationException>(() => WeighingTicketService.Claim(saved.Code, 43));
        Assert.Throws<InvalidOperationException>(() => WeighingTicketService.MarkPaid(saved.Code));
    }

    [Fact]
    public void UnclaimedOrEmptyWeighingTicketIsRefused()
    {
        // A ticket with no lines cannot be saved.
        Assert.Throws<InvalidOperationException>(() => WeighingTicketService.Save([]));

        var saved = WeighingTicketService.SaveMain(new WeighingTicketPayload { Terminal = "WEBPC", Lines = Lines(), Amount = 585m });
        // Paying a ticket that was never claimed is refused, and its status stays at 0.
        Assert.Throws<InvalidOperationException>(() => WeighingTicketService.MarkPaidMain(new WeighingTicketPayload { Code = saved.Code }));
        using var db = new AppDbContext();
        Assert.Equal(0, db.WeighingTickets.Single(x => x.Code == saved.Code).Status);
    }

    [Fact]
    public async Task AClientRegisterMirrorsTheMainRegisterAndItsNewRowsArriveWithNegativeIds()
    {
        var u = Guid.NewGuid().ToString("N")[..8];
        // Listening on port 0 lets the OS pick a free port; the listener is stopped so the REST
        // service can bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        int tableId;
        using (var db = new AppDbContext())
        {
            var table = new RestaurantTable { Name = "Masa " + u, Area = "Salon" };
            db.RestaurantTables.Add(table);
            db.SaveChanges();
            tableId = table.Id;
        }
        // Remembers whether a settings file existed and what the current settings were, so the
        // finally block can restore both.
        var settingsFile = Path.Combine(TestModeService.ProfileFolder, "database-settings.json");
        var hadSettings = File.Exists(settingsFile);
        var saved = DatabaseSettingsService.Current;
        GalrelixRestDataService.Start(new DatabaseSettings { Mode = "Network", Role = "Main", ServiceToken = "TOKEN" + u, ServicePort = port });
        try
        {
            using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };
            // The health route answers without a token, while the sync route answers Unauthorized
            // to a request without one.
            Assert.Equal(HttpStatusCode.OK, (await http.GetAsync("/health")).StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync("/api/sync/all")).StatusCode);

            // The client pulls the main register's data with the token, then saves a new order and its line.
            DatabaseSettingsService.Save(new DatabaseSettings { Mode = "Network", Role = "Client", TerminalName = "KASA-2", Server = "127.0.0.1", ServicePort = port, ServiceToken = "TOKEN" + u });
            // Pulls the main register's data into the client right away, so the seeded table can
            // be read back through the client context.
            GalrelixRestClient.ForceRefresh(DatabaseSettingsService.Current);
            using (var client = new AppDbContext())
            {
                Assert.Equal("Masa " + u, client.RestaurantTables.Find(tableId)!.Name);
                var order = new RestaurantOrder { RestaurantTableId = tableId, Note = u };
                client.RestaurantOrders.Add(order);
                // The order is saved first so its id exists when the line is added.
                client.SaveChanges();
                client.RestaurantOrderItems.Add(new RestaurantOrderItem { RestaurantOrderId = order.Id, ProductName = "Ayran " + u, Price = 25m, Total = 25m });
                client.SaveChanges();
            }
            // Retries the flush up to 50 times, 100 ms apart, until FlushNow reports success.
            for (var i = 0; i < 50 && !RestOfflineOutbox.FlushNow(); i++) await Task.Delay(100);
            Assert.Equal(0, RestOfflineOutbox.PendingCount);
        }
        finally
        {
            // Restores the settings before stopping the service; the settings file is deleted if
            // it did not exist before.
            DatabaseSettingsService.Save(saved);
            if (!hadSettings) File.Delete(settingsFile);
            GalrelixRestDataService.Stop();
        }
        using var check = new AppDbContext();
        var arrived = check.RestaurantOrders.Single(x => x.Note == u);
        // A row created on the client arrives with a negative id, and its line's order id points
        // at that same negative id.
        Assert.True(arrived.Id < 0);
        var line = check.RestaurantOrderItems.Single(x => x.ProductName == "Ayran " + u);
        Assert.Equal(arrived.Id, line.RestaurantOrderId);
        // The open order would hold up the day-end tests.
        check.RemoveRange(arrived, line);
        check.SaveChanges();
    }
}
