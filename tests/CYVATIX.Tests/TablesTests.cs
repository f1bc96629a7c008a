/*
 * Exercises the caller ID listener over real loopback sockets and the restaurant floor services
 * over per-test SQLite files. Each listener test takes a free port, starts a CallerIdService on it
 * and turns the CallReceived event into an awaitable result. It then sends HTTP requests or a raw
 * TCP line. The remaining tests build tables, orders and sections in a new database and check
 * which ones the list, cleanup and section services keep, drop, hide or reorder. One of them
 * covers the section order file written into the profile folder.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using CYVATIX.Data;
using CYVATIX.Models;
using CYVATIX.Services;

namespace CYVATIX.Tests;

public class TablesTests
{
    static int FreePort()
    {
        // Binding port 0 lets the operating system pick an unused port, which is read back from
        // the endpoint and released so the service under test can bind it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    [Fact]
    public async Task TheAndroidBridgeRaisesCallReceivedAndDiscoverAnswersTheMarker()
    {
        var port = FreePort();
        using var service = new CallerIdService();
        // RunContinuationsAsynchronously stops the awaiting test from running inline on the thread
        // that raises the event; TrySetResult ignores any later call.
        var call = new TaskCompletionSource<(string Phone, string Source)>(TaskCreationOptions.RunContinuationsAsynchronously);
        service.CallReceived += (phone, source) => call.TrySetResult((phone, source));
        service.Start("127.0.0.1", port);

        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        // The number travels in the phone query parameter of a GET on the android caller path, and
        // the expected source for it is "Android".
        using var response = await http.GetAsync($"http://127.0.0.1:{port}/android/caller?phone=05321234567");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal(("05321234567", "Android"), await call.Task.WaitAsync(TimeSpan.FromSeconds(10)));

        // The discover reply must contain the fixed marker text, compared ordinally, so case
        // matters.
        var body = await http.GetStringAsync($"http://127.0.0.1:{port}/discover");
        Assert.Contains("GALRELIX_CALLER_ID", body, StringComparison.Ordinal);
    }

    [Fact]
    public async Task AFixedLineDeviceSendsTheNumberAsAPlainTcpLine()
    {
        var port = FreePort();
        using var service = new CallerIdService();
        var call = new TaskCompletionSource<(string Phone, string Source)>(TaskCreationOptions.RunContinuationsAsynchronously);
        service.CallReceived += (phone, source) => call.TrySetResult((phone, source));
        service.Start("127.0.0.1", port);

        // Disposing the client closes the connection right after the line is written; the service
        // is expected to take the digits before CRLF and report them with the fixed-line source.
        using (var client = new TcpClient())
        {
            await client.ConnectAsync(IPAddress.Loopback, port);
            await client.GetStream().WriteAsync(Encoding.ASCII.GetBytes("02161234567\r\n"));
        }
        Assert.Equal(("02161234567", "Sabit Hat"), await call.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task HttpRequestsOfAnyMethodAreAnsweredAndNeverTakenAsANumber()
    {
        var port = FreePort();
        using var service = new CallerIdService();
        var calls = new System.Collections.Concurrent.ConcurrentQueue<(string Phone, string Source)>();
        service.CallReceived += (phone, source) => calls.Enqueue((phone, source));
        service.Start("127.0.0.1", port);

        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        // HEAD on discover and POST on the caller path must both get 200, whatever the method.
        using (var head = await http.SendAsync(new HttpRequestMessage(HttpMethod.Head, $"http://127.0.0.1:{port}/discover")))
            Assert.Equal(HttpStatusCode.OK, head.StatusCode);
        using (var post = await http.PostAsync($"http://127.0.0.1:{port}/android/caller?phone=05551234567", new StringContent("")))
            Assert.Equal(HttpStatusCode.OK, post.StatusCode);
        // The call is raised after the reply is written.
        for (var i = 0; i < 50 && calls.IsEmpty; i++) await Task.Delay(100);
        // Polls up to 50 times 100 ms because the event comes after the reply. The exact one-item
        // sequence also shows that the HEAD request raised no call.
        Assert.Equal(new[] { ("05551234567", "Android") }, calls);
    }

    [Fact]
    public void StartingOnABusyPortThrowsAddressAlreadyInUse()
    {
        // Holds a loopback port open so that Start on the same port must fail; the finally
        // releases it even when an assertion fails.
        var busy = new TcpListener(IPAddress.Loopback, 0);
        busy.Start();
        try
        {
            using var service = new CallerIdService();
            // The bind failure is expected to reach the caller as a SocketException, not be
            // swallowed inside Start.
            var ex = Assert.Throws<SocketException>(() => service.Start("127.0.0.1", ((IPEndPoint)busy.LocalEndpoint).Port));
            Assert.Equal(SocketError.AddressAlreadyInUse, ex.SocketErrorCode);
        }
        finally { busy.Stop(); }
    }

    [Fact]
    public void TheFloorShowsActiveNonServiceTablesWithoutStaleDuplicates()
    {
        using var db = new AppDbContext(TestProfile.NewDatabase("floor"), false);
        var section = new RestaurantSection { Name = "BAHÇE" };
        db.RestaurantSections.Add(section);
        db.SaveChanges();
        // Six tables: a plain "Masa 1", a copy differing only by case and surrounding spaces, an
        // exact copy, the same name in another section, an inactive table and a table in the
        // SERVİS area.
        var masa1 = new RestaurantTable { Name = "Masa 1" };
        var masa1Copy = new RestaurantTable { Name = " masa 1 " };
        var masa1CopyOpen = new RestaurantTable { Name = "Masa 1" };
        var garden = new RestaurantTable { Name = "Masa 1", SectionId = section.Id };
        var inactive = new RestaurantTable { Name = "Masa 2", IsActive = false };
        var package = new RestaurantTable { Name = "Paket 120000", Area = "SERVİS" };
        db.RestaurantTables.AddRange(masa1, masa1Copy, masa1CopyOpen, garden, inactive, package);
        db.SaveChanges();
        // Only the exact copy gets an open order; no order is made for the padded copy.
        db.RestaurantOrders.Add(new RestaurantOrder { RestaurantTableId = masa1CopyOpen.Id });
        db.SaveChanges();

        var openIds = db.RestaurantOrders.Where(x => x.IsOpen).Select(x => x.RestaurantTableId).ToList();
        // The open order's table ids are passed in, so VisibleTables works on the given lists and
        // the id ordering fixes which duplicate counts as first.
        var visible = RestaurantTableListService.VisibleTables(db.RestaurantTables.OrderBy(x => x.Id).ToList(), openIds);

        // Expected: the first "Masa 1" stays, and the copy with an open order stays as well. The
        // padded lower-case copy without an order is dropped as stale. The same name in the BAHÇE
        // section stays, and the inactive and SERVİS tables are left out.
        Assert.Equal(new[] { masa1.Id, masa1CopyOpen.Id, garden.Id }, visible.Select(x => x.Id));
    }

    [Fact]
    public void CleanupDeletesZeroLinesAndEmptyOpenOrdersButKeepsSeatedAndFilledOnes()
    {
        var cs = TestProfile.NewDatabase("cleanup");
        using var db = new AppDbContext(cs, false);
        var empty = new RestaurantOrder { RestaurantTableId = 1 };
        var zeroOnly = new RestaurantOrder { RestaurantTableId = 2 };
        var seated = new RestaurantOrder { RestaurantTableId = 3, GuestCount = 2 };
        var filled = new RestaurantOrder { RestaurantTableId = 4 };
        var closed = new RestaurantOrder { RestaurantTableId = 5, IsOpen = false, ClosedAt = DateTime.Now };
        db.RestaurantOrders.AddRange(empty, zeroOnly, seated, filled, closed);
        db.SaveChanges();
        // zeroOnly gets only a zero-quantity line, filled a real two-unit line, and the closed
        // order a zero-quantity line.
        db.RestaurantOrderItems.AddRange(
            new RestaurantOrderItem { RestaurantOrderId = zeroOnly.Id, ProductName = "Çay", Quantity = 0m },
            new RestaurantOrderItem { RestaurantOrderId = filled.Id, ProductName = "Çay", Quantity = 2m, Price = 10m, Total = 20m },
            new RestaurantOrderItem { RestaurantOrderId = closed.Id, ProductName = "Su", Quantity = 0m });
        db.SaveChanges();

        // Two orders go: empty, and zeroOnly whose only line is zero. The seated order survives on
        // its guest count alone, and closed orders are not removed.
        Assert.Equal(2, RestaurantOrderService.CleanupEmptyOpenOrders(db));

        // A second context on the same file reads what was stored, not the first context's tracked
        // entities.
        using var check = new AppDbContext(cs, false);
        Assert.Equal(new[] { seated.Id, filled.Id, closed.Id }, check.RestaurantOrders.OrderBy(x => x.Id).Select(x => x.Id));
        // Only the two-unit line remains, so zero lines are deleted from the closed order as well,
        // although that order itself is kept.
        Assert.Equal(new[] { 2m }, check.RestaurantOrderItems.Select(x => x.Quantity));
    }

    [Fact]
    public void HidingTheSalonStoresAMarkerSectionThatTheTabsSkip()
    {
        using var db = new AppDbContext(TestProfile.NewDatabase("sections"), false);
        var terrace = new RestaurantSection { Name = "TERAS", SortOrder = 2 };
        var garden = new RestaurantSection { Name = "BAHÇE", SortOrder = 1 };
        db.RestaurantSections.AddRange(terrace, garden);
        db.SaveChanges();
        // With no marker row the salon counts as visible, and the default section id is then 0.
        Assert.Equal(0, RestaurantSectionService.DefaultSectionId(db));

        // SetSalonVisible only changes the context; the following SaveChanges is what stores the
        // marker row.
        RestaurantSectionService.SetSalonVisible(db, false);
        db.SaveChanges();
        Assert.False(RestaurantSectionService.IsSalonVisible(db));
        Assert.Contains(db.RestaurantSections, x => x.Name == RestaurantSectionService.HiddenSalonMarker);
        // The marker row is left out of the visible sections, leaving just the two real ones.
        Assert.Equal(new[] { "TERAS", "BAHÇE" }, RestaurantSectionService.VisibleSections(db).OrderBy(x => x.Id).Select(x => x.Name));
        // With the salon hidden, the default moves to a real section, BAHÇE here, instead of 0.
        Assert.Equal(garden.Id, RestaurantSectionService.DefaultSectionId(db));

        RestaurantSectionService.SetSalonVisible(db, true);
        db.SaveChanges();
        Assert.True(RestaurantSectionService.IsSalonVisible(db));
        // Showing the salon again removes the marker row, so only the two real sections remain.
        Assert.Equal(2, db.RestaurantSections.Count());
    }

    [Fact]
    public void DraggingASectionTabStoresTheNewOrder()
    {
        // These ids are not from a database; only the stored display order file is involved.
        var ids = new[] { 1001, 1002, 1003 };
        RestaurantSectionService.MoveDisplaySection(ids, 1003, 1001);
        // Moving 1003 before 1001 gives 1003, 1001, 1002, and 1004, which is absent from the
        // stored order, goes at the end.
        Assert.Equal(new[] { 1003, 1001, 1002, 1004 }, RestaurantSectionService.DisplayOrder(ids.Append(1004)));
        Assert.True(File.Exists(Path.Combine(TestModeService.ProfileFolder, "section-display-order.json")));
    }
}
