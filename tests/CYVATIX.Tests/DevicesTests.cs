using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using CYVATIX.Data;
using CYVATIX.Models;
using CYVATIX.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

namespace CYVATIX.Tests;

/// <summary>
/// Printers, scale, ÖKC agreement and TSM. RAW print jobs go through the program's winspool
/// P/Invoke into the stand-in spooler stubs/winspool/fake_winspool.c (built here with cc), which
/// writes every job into ./fake-spool.
/// </summary>
public class DevicesTests
{
    static readonly Lazy<string> Spool = new(() =>
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir is not null && dir.GetFiles("*.slnx").Length == 0) dir = dir.Parent;
        var source = Path.Combine(dir!.FullName, "stubs", "winspool", "fake_winspool.c");
        var lib = Path.Combine(TestProfile.Root, "libfakewinspool.so");
        var psi = new ProcessStartInfo("cc") { RedirectStandardError = true };
        foreach (var a in new[] { "-shared", "-fPIC", "-o", lib, source }) psi.ArgumentList.Add(a);
        using (var cc = Process.Start(psi)!) { var err = cc.StandardError.ReadToEnd(); cc.WaitForExit(); Assert.True(cc.ExitCode == 0, err); }
        NativeLibrary.SetDllImportResolver(typeof(EscPosThermalPrinterService).Assembly,
            (name, _, _) => name == "winspool.drv" ? NativeLibrary.Load(lib) : IntPtr.Zero);
        return Directory.CreateDirectory(Path.Combine(Environment.CurrentDirectory, "fake-spool")).FullName;
    });

    /// <summary>The jobs sent to printers whose names start with prefix, in spool order.</summary>
    static List<(string Printer, string Document, byte[] Bytes)> Jobs(string prefix) =>
        Directory.GetFiles(Spool.Value, "*.txt").Order()
            .Select(f => (Info: File.ReadAllText(f).Split('\n'), Bytes: File.ReadAllBytes(Path.ChangeExtension(f, ".prn"))))
            .Where(x => x.Info[0].StartsWith(prefix, StringComparison.Ordinal))
            .Select(x => (x.Info[0], x.Info[1], x.Bytes)).ToList();

    static bool Has(byte[] haystack, params byte[] needle) => haystack.AsSpan().IndexOf(needle) >= 0;
    static bool Has(byte[] haystack, string ascii) => Has(haystack, Encoding.ASCII.GetBytes(ascii));
    static string Tag() => "P" + Guid.NewGuid().ToString("N")[..8];

    [Fact]
    public void WeighingTicketPrintsItsCodeAsACode128BarcodeTheTillCanScan()
    {
        _ = Spool.Value;
        var t = Tag();
        var ticket = new WeighingTicketPayload
        {
            Code = "25121314150799",
            Terminal = "KASA-1",
            Amount = 187.5m,
            Lines = [new WeighingTicketLine { ProductId = 3, Name = "Zeytin", Quantity = 0.75m, UnitPrice = 250m, Total = 187.5m }]
        };

        WeighingTicketPrintService.Print(ticket, t + "-TARTI");

        var job = Assert.Single(Jobs(t)).Bytes;
        // GS k 73 (Code 128), 9 bytes: "{C" then the 14 digits packed two a byte.
        Assert.True(Has(job, 0x1D, 0x6B, 73, 9, (byte)'{', (byte)'C', 25, 12, 13, 14, 15, 7, 99));
        Assert.True(Has(job, "Zeytin") && Has(job, "TOPLAM 187,50"));
        Assert.Contains("<svg", WeighingTicketPrintService.BuildBarcodeSvg(ticket.Code, 280d));
    }

    [Fact]
    public void ReceiptGoesToTheMainPrinterThenDrawerTemplateAndExtraPrinters()
    {
        _ = Spool.Value;
        var t = Tag();
        PrintSettingsService.Save(new PrintSettings
        {
            ReceiptHeader = "GALRELIX",
            ReceiptTurkishCodePage = 99,
            OpenCashDrawerAfterReceipt = true,
            ReceiptExchangeRateAuto = false,
            ReceiptManualUsdRate = 32.5m,
            ReceiptTemplates = [new NamedPrinterTemplate { PrinterName = t + "-SABLON", Header = "ŞUBE 2" }],
            AdditionalReceiptPrinters = [t + "-EK", (t + "-ek").ToLowerInvariant(), t + "-KASA"]
        });

        EscPosThermalPrinterService.PrintReceipt(t + "-KASA", "MASA 5", "AYŞE", 458, [new EscPosSaleLine(2, "Çay", null, 1000m)], 1000m);

        var jobs = Jobs(t);
        Assert.Equal([t + "-KASA", t + "-KASA", t + "-SABLON", t + "-EK"], jobs.Select(x => x.Printer));
        var receipt = jobs[0].Bytes;
        // ESC @, ESC t 13 (99 is not allowed), ESC 3 22.
        Assert.Equal(new byte[] { 0x1B, 0x40, 0x1B, 0x74, 13, 0x1B, 0x33, 22 }, receipt[..8]);
        Assert.True(Has(receipt, "NO:00458"));
        Assert.True(Has(receipt, (byte)'2', (byte)'x', (byte)' ', 0x80, (byte)'a', (byte)'y'));
        Assert.True(Has(receipt, (byte)'A', (byte)'Y', 0x9E, (byte)'E'));
        Assert.True(Has(receipt, "1.000,00 TL"));
        Assert.True(Has(receipt, "USD: 30,77"));
        Assert.Equal(new byte[] { 0x1B, 0x64, 0x06, 0x1D, 0x56, 0x00 }, receipt[^6..]);
        Assert.Equal("GALRELIX Hesap #458", jobs[0].Document);
        Assert.Equal(new byte[] { 0x1B, 0x70, 0x00, 0x32, 0x32 }, jobs[1].Bytes);
        Assert.True(Has(jobs[2].Bytes, 0x9E, (byte)'U', (byte)'B', (byte)'E', (byte)' ', (byte)'2'));
        Assert.False(Has(jobs[2].Bytes, "GALRELIX"));
        Assert.True(Has(jobs[2].Bytes, "USD: 30,77"));
        Assert.Equal(receipt, jobs[3].Bytes);
        Assert.Equal("GALRELIX Hesap #458 (Ek Kasa)", jobs[3].Document);
    }

    [Fact]
    public void KitchenItemsAreRoutedByProductThenCategoryThenKitchenPrinter()
    {
        _ = Spool.Value;
        var t = Tag();
        using var db = new AppDbContext(TestProfile.NewDatabase("routing"), false);
        var burger = new Product { Name = "Burger", Category = "Izgara", Price = 150m };
        var cola = new Product { Name = "Kola", Category = "İçecek", Price = 40m };
        var soup = new Product { Name = "Çorba", Category = "Izgara", Price = 60m };
        db.Products.AddRange(burger, cola, soup);
        db.SaveChanges();
        ProductPrinterRoutingService.Save(new PrinterRoutingSettings
        {
            ProductPrinters = { [soup.Id] = t + "-SICAK" },
            CategoryPrinters = { ["İçecek"] = t + "-BAR" }
        });
        var settings = new PrintSettings
        {
            KitchenPrinter = t + "-MUTFAK",
            BarPrinter = t + "-BAR",
            KitchenTemplates = [new NamedPrinterTemplate { PrinterName = t + "-KOPYA", Header = "KOPYA" }]
        };
        PrintSettingsService.Save(settings);
        var items = new List<RestaurantOrderItem>
        {
            new() { ProductId = burger.Id, ProductName = "Burger", Quantity = 2 },
            new() { ProductId = cola.Id, ProductName = "Kola", Quantity = 3, SentToKitchenQuantity = 1 },
            new() { ProductId = soup.Id, ProductName = "Corba", Quantity = 1 },
            new() { ProductId = burger.Id, ProductName = "Burger", Quantity = 1, PrintedKitchenPrinter = t + "-ESKI" },
            new() { ProductId = burger.Id, ProductName = "Burger", Quantity = 1, SentToKitchenQuantity = 1 }
        };

        ProductPrinterRoutingService.PrintKitchenRouted(db, settings, "MASA 3", "ALI", 77, items, "ACELE");

        var jobs = Jobs(t).ToDictionary(x => x.Printer[(t.Length + 1)..], x => x.Bytes);
        Assert.Equal(["BAR", "ESKI", "KOPYA", "MUTFAK", "SICAK"], jobs.Keys.Order());
        Assert.True(Has(jobs["MUTFAK"], "MUTFAK - MASA 3") && Has(jobs["MUTFAK"], "2x  Burger") && Has(jobs["MUTFAK"], "NOT: ACELE"));
        Assert.True(Has(jobs["KOPYA"], "KOPYA - MASA 3") && Has(jobs["KOPYA"], "2x  Burger"));
        Assert.True(Has(jobs["BAR"], "BAR - MASA 3") && Has(jobs["BAR"], "2x  Kola"));
        Assert.False(Has(jobs["BAR"], "Burger"));
        Assert.True(Has(jobs["SICAK"], "1x  Corba") && Has(jobs["ESKI"], "1x  Burger"));
        // Kitchen slips end with a partial cut.
        Assert.Equal(new byte[] { 0x1D, 0x21, 0, 0x1B, 0x45, 0, 0x1B, 0x61, 0, 0x0A, 0x0A, 0x1D, 0x56, 0x42, 0 }, jobs["MUTFAK"][^15..]);
        Assert.Equal([t + "-MUTFAK", t + "-BAR", t + "-SICAK", t + "-ESKI", ""], items.Select(x => x.PrintedKitchenPrinter));
    }

    [Fact]
    public void CancellationSlipGoesToTheRoutedPrinterAndAlwaysUsesCodePage13()
    {
        _ = Spool.Value;
        var t = Tag();
        using var db = new AppDbContext(TestProfile.NewDatabase("cancel"), false);
        var cola = new Product { Name = "Kola", Category = "Soğuk" };
        db.Products.Add(cola);
        db.SaveChanges();
        ProductPrinterRoutingService.Save(new PrinterRoutingSettings { CategoryPrinters = { ["Soğuk"] = t + "-BAR" } });
        var settings = new PrintSettings { KitchenPrinter = t + "-MUTFAK", ReceiptTurkishCodePage = 19 };
        var item = new RestaurantOrderItem { ProductId = cola.Id, ProductName = "Kola" };

        ProductPrinterRoutingService.PrintCancellationRouted(db, settings, "MASA 1", 9, item, 0m);
        ProductPrinterRoutingService.PrintCancellationRouted(db, settings, "MASA 1", 9, item, 1.5m);

        var job = Assert.Single(Jobs(t));
        Assert.Equal(t + "-BAR", job.Printer);
        Assert.Equal(new byte[] { 0x1B, 0x40, 0x1B, 0x74, 13 }, job.Bytes[..5]);
        Assert.True(Has(job.Bytes, "*** IPTAL ***") && Has(job.Bytes, "MASA 1  #9") && Has(job.Bytes, " Kola"));
    }

    [Fact]
    public void ThermalReportIsRefusedOnNarrowPaperAndAnUnopenablePrinterThrows()
    {
        _ = Spool.Value;
        var t = Tag();
        var report = new ThermalReportDocument();
        report.Add("GÜN SONU", center: true, bold: true);
        PrintSettingsService.Save(new PrintSettings { ReceiptWidthMm = 58 });
        Assert.Throws<InvalidOperationException>(() => EscPosThermalPrinterService.PrintThermalReport(t + "-RAPOR", report));
        Assert.Empty(Jobs(t));

        PrintSettingsService.Save(new PrintSettings { ReceiptWidthMm = 80 });
        EscPosThermalPrinterService.PrintThermalReport(t + "-RAPOR", report);
        var job = Assert.Single(Jobs(t));
        Assert.True(Has(job.Bytes, 0x1B, 0x61, 1, 0x1B, 0x45, 1, (byte)'G', 0x9A, (byte)'N'));

        var error = Assert.Throws<InvalidOperationException>(() => EscPosThermalPrinterService.OpenCashDrawer("OFFLINE-" + t));
        Assert.StartsWith("Yazıcı açılamadı", error.Message);
    }

    [Theory]
    [InlineData("ST,GS,+ 1.250kg", 1.25, "KG")]
    [InlineData("13,5 KGR", 13.5, "KG")]
    [InlineData("NET 250 g", 0.25, "GRAM")]
    [InlineData("-0.500kg", 0.5, "KG")]
    [InlineData("W: 2.4", 2.4, "KG")]
    public void ScaleLinesParseToKilograms(string line, double kilograms, string unit)
    {
        Assert.True(ScaleService.TryParseWeight(line, out var kg, out var source));
        Assert.Equal((decimal)kilograms, kg);
        Assert.Equal(unit, source);
        Assert.False(ScaleService.TryParseWeight("ST,GS,", out _, out _));
    }

    [Fact]
    public void PartialFiscalAmountIsSplitOverVatRates()
    {
        var lines = new[] { new InposSaleLine(1, "Çay", 10m, 3m, 10m), new InposSaleLine(2, "Tatlı", 40m, 1m, 20m), new InposSaleLine(3, "İade", 5m, 0m, 20m) };
        var part = InposOkcService.BuildFiscalLinesForAmount(lines, 35m);
        Assert.Equal([(1, "KISMI ODEME KDV %10", 15m, 1m, 10m), (2, "KISMI ODEME KDV %20", 20m, 1m, 20m)],
            part.Select(x => (x.ProductId, x.Name, x.UnitPrice, x.Quantity, x.VatRate)));
        Assert.Equal(lines[..2], InposOkcService.BuildFiscalLinesForAmount(lines, 70m));
        var split = InposOkcService.SplitPaymentCollections(lines, 35m);
        Assert.Equal((35m, 35m), (split.PaidAmount, split.UnpaidAmount));
        Assert.StartsWith("EKSİK: InposExt.Net.dll", InposOkcService.SdkStatus());
    }

    [Fact]
    public void AcceptingTheOkcAgreementSavesItAndWritesAPdf()
    {
        var state = OkcAgreementService.Accept(" Lezzet Lokantasi ", "Kadıköy", "1234567890", "AYŞE", "");

        var loaded = OkcAgreementService.Load();
        Assert.True(OkcAgreementService.IsAccepted(loaded));
        Assert.Equal(("Lezzet Lokantasi", "Kadıköy", "1234567890", "AYŞE", "1.2"), (loaded!.BusinessName, loaded.TaxOffice, loaded.TaxNumber, loaded.AcceptedBy, loaded.Version));
        Assert.Equal(OkcAgreementService.AgreementText.Trim(), OkcAgreementService.GetEditableText().Trim());
        Assert.Equal(state.PdfPath, loaded.PdfPath);
        var pdf = File.ReadAllText(state.PdfPath!, Encoding.ASCII);
        Assert.StartsWith("%PDF-1.4", pdf);
        Assert.Contains("/Count 2", pdf);
        Assert.Contains("(Isletme Adi: Lezzet Lokantasi) Tj", pdf);
        Assert.Contains("(Vergi Dairesi: Kadikoy) Tj", pdf);
        Assert.Contains("(Onaylayan Kullanici: AYSE) Tj", pdf);
        Assert.Equal(state.PdfPath, OkcAgreementService.EnsurePdf());
    }

    [Fact]
    public async Task TsmLoginKeepsTheTokenAndReadsDevicesOfTheTaxNumber()
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=127.0.0.1", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        san.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(san.Build());
        using var cert = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        using (var root = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
        {
            root.Open(OpenFlags.ReadWrite);
            root.Add(X509CertificateLoader.LoadCertificate(cert.Export(X509ContentType.Cert)));
        }
        var seen = new List<string>();
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 0, l => l.UseHttps(X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null))));
        await using var app = builder.Build();
        app.MapPost("/api/login", async (HttpContext c) =>
        {
            using var body = await JsonDocument.ParseAsync(c.Request.Body);
            seen.Add("login " + body.RootElement.GetProperty("username").GetString() + " " + body.RootElement.GetProperty("password").GetString());
            return Results.Json(new { accessToken = "tok-1", expiresIn = 600 });
        });
        app.MapGet("/api/getMatches", (HttpContext c) =>
        {
            seen.Add("matches " + c.Request.Query["vkn"] + " " + c.Request.Headers.Authorization);
            return Results.Json(new[] { new { id = "m-1", name = "Merkez", csn = new[] { "AB0000000001", "AB0000000002" } } });
        });
        await app.StartAsync();
        var port = new Uri(app.Urls.First()).Port;
        var options = new TsmOptions { Server = $"https://127.0.0.1:{port}/", Email = " kasa@example.com ", Vkn = "1234567890" };

        await InposTsmService.LoginAsync(options, "gizli");
        var devices = await InposTsmService.GetDevicesAsync(options);

        Assert.Equal(["login kasa@example.com gizli", "matches 1234567890 Bearer tok-1"], seen);
        // The saved password for the automatic login is still read after a change of customer profile.
        var pointer = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRATEDOR_ACTIVE_PROFILE.txt");
        File.WriteAllText(pointer, Guid.NewGuid().ToString("N"));
        try { Assert.True(TsmCredentialStore.TryLoad($"https://127.0.0.1:{port}|kasa@example.com", out var saved) && saved == "gizli"); }
        finally { File.Delete(pointer); }
        Assert.Equal([("m-1", "AB0000000001", "Merkez"), ("m-1", "AB0000000002", "Merkez")], devices.Select(x => (x.MatchId, x.SerialNo, x.Branch)));
        await Assert.ThrowsAsync<Exception>(() => InposTsmService.GetDevicesAsync(new TsmOptions { Server = options.Server, Email = options.Email, Vkn = "12345" }));
        await Assert.ThrowsAsync<Exception>(() => InposTsmService.LoginAsync(new TsmOptions { Server = $"http://127.0.0.1:{port}" }, "x"));
    }
}
