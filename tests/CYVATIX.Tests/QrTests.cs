/*
 * Tests for the local HTTP endpoints and the online-order flow, run against the shared test
 * database. The first test posts a delivery-panel snapshot to the extension bridge and lets the
 * background monitor import it. Other tests cover the read-only QR menu host, the online order
 * lifecycle from incoming to delivered sale, and the table QR PDF writer. Tests that seed shared
 * rows add a random eight-character suffix, so their queries match only their own data. The bridge
 * and the menu host are started on demand before any request is sent.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using CYVATIX.Data;
using CYVATIX.Models;
using CYVATIX.Services;

namespace CYVATIX.Tests;

public class QrTests
{
    /// <summary>
    /// Fixed loopback address and route that the bridge singleton listens on; the GET check below
    /// reuses it.
    /// </summary>
    const string BridgeUrl = "http://127.0.0.1:49348/galrelix/yemeksepeti";

    /// <summary>
    /// Starts the bridge if needed, posts the body as UTF-8 JSON and returns only the status code;
    /// a null origin sends no Origin header at all.
    /// </summary>
    static async Task<HttpStatusCode> PostToBridge(string json, string? origin = "chrome-extension://galrelix")
    {
        YemeksepetiPanelBridge.Instance.EnsureStarted();
        using var http = new HttpClient();
        using var request = new HttpRequestMessage(HttpMethod.Post, BridgeUrl) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
        if (origin != null) request.Headers.Add("Origin", origin);
        using var response = await http.SendAsync(request);
        return response.StatusCode;
    }

    [Fact]
    public async Task APanelSnapshotPostedByTheExtensionIsImportedIntoOnlineOrdersOnce()
    {
        // The first eight hex digits of a fresh GUID keep this run's product names and order
        // numbers apart from earlier rows in the shared database.
        var u = Guid.NewGuid().ToString("N")[..8];
        int lahmacunId;
        using (var db = new AppDbContext())
        {
            var lahmacun = new Product { Name = "Lahmacun " + u, Price = 60m };
            db.Products.Add(lahmacun);
            db.SaveChanges();
            lahmacunId = lahmacun.Id;
        }
        // With $$ only {{u}} is interpolated and single braces stay literal JSON. The first
        // order's lines give 2 × 60 + 25 = 145, matching its totalText; the second order's single
        // 25 line disagrees with its 999 total.
        var json = $$"""
        {"url":"https://partner.yemeksepeti.com/orders","history":false,"orders":[
          {"orderNo":"YS{{u}}","status":"Yeni sipariş","totalText":"145,00 ₺","customer":"Ayşe","phone":"0555","address":"Kadıköy",
           "items":[{"name":"Lahmacun {{u}}","quantity":2,"priceText":"60,00 ₺","note":"acısız"},{"name":"Ayran {{u}}","quantity":1,"priceText":"25,00 TL"}]},
          {"orderNo":"YSX{{u}}","status":"Yeni","totalText":"999,00 ₺","items":[{"name":"Ayran {{u}}","quantity":1,"priceText":"25,00"}]}]}
        """;

        // NoContent only means the bridge accepted the snapshot; the rows are written by the
        // monitor polls that follow.
        Assert.Equal(HttpStatusCode.NoContent, await PostToBridge(json));
        // Polling twice checks that the import runs once: the Assert.Single below fails if the
        // second poll adds the order again.
        await YemeksepetiBackgroundMonitor.Instance.PollOnceAsync();
        await YemeksepetiBackgroundMonitor.Instance.PollOnceAsync();

        // The mismatched order still shows in the monitor's LastOrders even though it is not
        // stored.
        Assert.Contains(YemeksepetiBackgroundMonitor.Instance.LastOrders, x => x.OrderNo == "YSX" + u);
        using var check = new AppDbContext();
        var order = Assert.Single(check.OnlineOrders.Where(x => x.Platform == "Yemeksepeti" && x.ExternalOrderNo == "YS" + u).ToList());
        // The panel status "Yeni sipariş" is stored as "Yeni", and "145,00 ₺" is read with a comma
        // decimal separator as 145.
        Assert.Equal(("Yeni", 145m, "Ayşe"), (order.Status, order.TotalAmount, order.CustomerName));
        var items = check.OnlineOrderItems.Where(x => x.OnlineOrderId == order.Id).OrderBy(x => x.Id).ToList();
        // The Lahmacun line matches the seeded product by name, giving its id and 2 × 60 = 120;
        // the Ayran line matches no product, so it keeps ProductId 0 with 25 read from "25,00 TL".
        Assert.Equal(new[] { (lahmacunId, 2m, 120m), (0, 1m, 25m) }, items.Select(x => (x.ProductId, x.Quantity, x.Total)));
        // The second order's lines add up to 25, not 999, so it is left for the operator.
        Assert.False(check.OnlineOrders.Any(x => x.ExternalOrderNo == "YSX" + u));
    }

    [Fact]
    public async Task TheBridgeRefusesForeignOriginsPlainHttpPagesAndOtherRoutes()
    {
        // A valid https page URL with no orders, so the first call differs from a good request
        // only in its origin.
        const string body = """{"url":"https://partner.yemeksepeti.com/","orders":[]}""";
        Assert.Equal(HttpStatusCode.Forbidden, await PostToBridge(body, "https://evil.example"));
        // Same body but an http page URL, sent with the default extension origin, which gives
        // BadRequest.
        Assert.Equal(HttpStatusCode.BadRequest, await PostToBridge("""{"url":"http://partner.yemeksepeti.com/","orders":[]}"""));
        using var http = new HttpClient();
        // A GET to the same path gets NotFound, so the route only answers POST.
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync(BridgeUrl)).StatusCode);
    }

    [Fact]
    public async Task TheLocalQrMenuListsActiveCategoriesProductsAndRefusesOrders()
    {
        var u = Guid.NewGuid().ToString("N")[..8];
        int tableId;
        using (var db = new AppDbContext())
        {
            // Gizli is inactive, so it and its Künefe must be hidden; Pul Biber is an ingredient
            // in the active Kebap category.
            db.RestaurantMenuCategories.Add(new RestaurantMenuCategory { Name = "Kebap " + u, SortOrder = -1 });
            db.RestaurantMenuCategories.Add(new RestaurantMenuCategory { Name = "Gizli " + u, IsActive = false });
            db.Products.Add(new Product { Name = "Adana " + u, Category = "Kebap " + u, Price = 320m });
            db.Products.Add(new Product { Name = "Pul Biber " + u, Category = "Kebap " + u, IsIngredient = true });
            db.Products.Add(new Product { Name = "Künefe " + u, Category = "Gizli " + u, Price = 150m });
            var table = new RestaurantTable { Name = "Bahçe " + u };
            db.RestaurantTables.Add(table);
            db.SaveChanges();
            tableId = table.Id;
        }
        // The host has to be started before its Port is read for the base address.
        await QrMenuHostService.StartAsync();
        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{QrMenuHostService.Port}") };
        using var menu = JsonDocument.Parse(await http.GetStringAsync($"/api/menu?tableId={tableId}"));
        Assert.Equal("Bahçe " + u, menu.RootElement.GetProperty("table").GetString());
        var categories = menu.RootElement.GetProperty("categories").EnumerateArray().ToList();
        Assert.DoesNotContain(categories, c => c.GetProperty("name").GetString() == "Gizli " + u);
        var kebap = Assert.Single(categories, c => c.GetProperty("name").GetString() == "Kebap " + u);
        // Exactly one product under Kebap shows that the ingredient product is left out of the
        // menu.
        var product = Assert.Single(kebap.GetProperty("products").EnumerateArray());
        Assert.Equal(("Adana " + u, 320m), (product.GetProperty("name").GetString(), product.GetProperty("price").GetDecimal()));

        // Any order post is answered with Forbidden, so the local menu only lists items and takes
        // no orders.
        using var order = await http.PostAsync("/api/order", new StringContent($$"""{"tableId":{{tableId}},"items":[{"productId":1,"quantity":1}]}""", Encoding.UTF8, "application/json"));
        Assert.Equal(HttpStatusCode.Forbidden, order.StatusCode);
    }

    [Fact]
    public void AnOnlineOrderGoesFromNewThroughKitchenAndRoadToADeliveredSale()
    {
        // Creates an incoming order under the given platform name, which GetIncoming for that
        // platform then lists.
        var test = OnlineIntegrationService.CreateTestOrder("Getir");
        Assert.Contains(OnlineIntegrationService.GetIncoming("Getir"), x => x.ExternalOrderNo == test.OrderNo);

        // Transfer approves the order: status "Onaylandı", a linked restaurant order already sent
        // to the kitchen, on a table named after the platform, with lines adding up to the order
        // total.
        var restaurantOrderId = OnlineIntegrationService.TransferToRestaurant(test);
        int onlineId;
        using (var db = new AppDbContext())
        {
            var online = db.OnlineOrders.Single(x => x.ExternalOrderNo == test.OrderNo);
            onlineId = online.Id;
            Assert.Equal(("Onaylandı", restaurantOrderId), (online.Status, online.RestaurantOrderId));
            var order = db.RestaurantOrders.Find(restaurantOrderId)!;
            Assert.True(order.IsOpen && order.KitchenSentAt != null);
            Assert.Equal("Getir", db.RestaurantTables.Find(order.RestaurantTableId)!.Name);
            Assert.Equal(test.Total, db.RestaurantOrderItems.Where(x => x.RestaurantOrderId == order.Id).ToList().Sum(x => x.Total));
        }
        // Only a new order is approved; a second approval opens no second ticket.
        Assert.Equal(restaurantOrderId, OnlineIntegrationService.Approve(onlineId));

        // Out for delivery moves the order from the incoming list to the tracking list.
        OnlineIntegrationService.MarkOutForDelivery(onlineId);
        Assert.Contains(OnlineIntegrationService.GetTracking(), x => x.Id == onlineId);
        Assert.DoesNotContain(OnlineIntegrationService.GetIncoming("Getir"), x => x.Id == onlineId);

        // Deliver is called twice; the single sale, payment and cash-income assertions below show
        // that the second call adds nothing.
        OnlineIntegrationService.Deliver(onlineId);
        OnlineIntegrationService.Deliver(onlineId);
        using var check = new AppDbContext();
        Assert.Equal("Teslim Edildi", check.OnlineOrders.Find(onlineId)!.Status);
        Assert.False(check.RestaurantOrders.Find(restaurantOrderId)!.IsOpen);
        // Delivery closes the restaurant order and records one sale whose payment type is the
        // platform name, one payment row for the full total, and one income entry naming the
        // ticket and the platform order number.
        var sale = Assert.Single(check.Sales.Where(x => x.RestaurantOrderId == restaurantOrderId).ToList());
        Assert.Equal(("Getir", test.Total), (sale.PaymentType, sale.TotalAmount));
        Assert.Equal(test.Total, check.SalePayments.Single(x => x.SaleId == sale.Id).Amount);
        Assert.Single(check.CashTransactions.Where(x => x.Type == "Gelir" && x.Description == $"Restoran Adisyon #{restaurantOrderId} - Getir Sipariş #{test.OrderNo}").ToList());
    }

    [Fact]
    public void TheTableQrPdfHasOnePagePerTableWithTheTableNames()
    {
        // A unique file name under the test profile root, so runs don't overwrite each other's
        // PDFs.
        var path = Path.Combine(TestProfile.Root, "qr-" + Guid.NewGuid().ToString("N") + ".pdf");
        QrPdfService.Save(path, "GALRELIX RESTORAN", new List<TableQrPdfItem>
        {
            new("Bahçe 1", "https://galrelix.example/onlineqrmenu?t=1"),
            new("Şömine (İç)", "https://galrelix.example/onlineqrmenu?t=2")
        });

        var bytes = File.ReadAllBytes(path);
        // Latin-1 maps each byte to one char, so string indexes equal byte offsets, which the xref
        // checks below need.
        var text = Encoding.Latin1.GetString(bytes);
        Assert.StartsWith("%PDF-1.4", text);
        Assert.EndsWith("%%EOF", text);
        // The page tree's /Count 2 shows one page for each of the two tables.
        Assert.Contains("/Count 2", text);
        Assert.Contains("(Bah\u00e7e 1) Tj", text);
        // Ş and İ use the Windows-1254 codes named in the font's /Differences; parentheses are escaped.
        Assert.Contains("(\u00DE\u00f6mine \\(\u00DD\u00e7\\)) Tj", text);
        // The cross-reference offsets point at the objects.
        var xref = int.Parse(text[(text.LastIndexOf("startxref\n", StringComparison.Ordinal) + 10)..].Split('\n')[0]);
        // The number after the last startxref must be the byte offset where the xref keyword
        // starts.
        Assert.StartsWith("xref", text[xref..]);
        var firstOffset = int.Parse(text[xref..].Split('\n')[3][..10]);
        Assert.StartsWith("1 0 obj", text[firstOffset..]);
    }
}
