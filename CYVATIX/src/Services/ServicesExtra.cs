/*
 * Holds print configuration and a product catalog import. PrintSettingsService reads and writes a
 * JSON settings file in the profile folder, lists local printers, and sizes a FlowDocument to one
 * fixed page whose height is estimated from item and note counts. ProductCatalogService adds
 * products from a semicolon-separated CSV next to the executable, skipping barcodes that already
 * exist.
 */
using CYVATIX.Data;
using CYVATIX.Models;
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Printing;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Documents;

namespace CYVATIX.Services
{
    public static class PrintSettingsService
    {
        /// <summary>
        /// Read once when the class is first used; both paths are fixed from then on.
        /// </summary>
        private static readonly string Folder = TestModeService.ProfileFolder;
        private static readonly string FilePath = Path.Combine(Folder, "print-settings.json");

        public static PrintSettings Load()
        {
            // A missing file, invalid JSON or a JSON null all give default settings.
            try { if (!File.Exists(FilePath)) return new PrintSettings(); return JsonSerializer.Deserialize<PrintSettings>(File.ReadAllText(FilePath)) ?? new PrintSettings(); }
            catch { return new PrintSettings(); }
        }
        public static void Save(PrintSettings settings) { Directory.CreateDirectory(Folder); File.WriteAllText(FilePath, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true })); }
        public static string[] GetPrinterNames()
        {
            try
            {
                using var localServer = new LocalPrintServer();
                // Full queue names are sorted with the default string comparer. Any spooler error
                // gives an empty array.
                return localServer.GetPrintQueues().Select(x => x.FullName).OrderBy(x => x).ToArray();
            }
            catch { return Array.Empty<string>(); }
        }
        /// <summary>
        /// An empty name, or a name whose lookup throws, falls back to the default queue.
        /// </summary>
        public static PrintQueue GetPrintQueue(string selectedPrinter)
        {
            var server = new LocalPrintServer();
            if (!string.IsNullOrWhiteSpace(selectedPrinter))
                try { return server.GetPrintQueue(selectedPrinter); }
                catch { }
            return server.DefaultPrintQueue;
        }
        /// <summary>
        /// Minimum, maximum and actual sizes are all pinned to the same values so the paginator
        /// produces fixed pages. Height is floored at 35 mm, e.g. 20 mm becomes 35 mm, about 132.3
        /// DIP. The column width is at least 80 DIP.
        /// </summary>
        public static void SetCompactPage(FlowDocument doc, double widthDip, double heightMm)
        {
            var fixedHeight = MmToDip(Math.Max(35, heightMm));
            doc.PageWidth = widthDip;
            doc.PageHeight = fixedHeight;
            doc.MinPageWidth = widthDip;
            doc.MaxPageWidth = widthDip;
            doc.MinPageHeight = fixedHeight;
            doc.MaxPageHeight = fixedHeight;
            doc.ColumnWidth = Math.Max(80, widthDip - doc.PagePadding.Left - doc.PagePadding.Right);
            ((IDocumentPaginatorSource)doc).DocumentPaginator.PageSize = new Size(widthDip, fixedHeight);
        }
        /// <summary>
        /// Example: 3 items and 1 note give 31 + 21 + 4.5 = 56.5 mm.
        /// </summary>
        public static double CompactReceiptHeightMm(int itemCount, int noteCount) => 31 + itemCount * 7.0 + noteCount * 4.5;
        /// <summary>
        /// Example: 2 items, no notes and an order note give 27 + 16 + 0 + 6 = 49 mm.
        /// </summary>
        public static double CompactKitchenHeightMm(int itemCount, int noteCount, bool hasOrderNote) => 27 + itemCount * 8.0 + noteCount * 4.5 + (hasOrderNote ? 6 : 0);
        /// <summary>
        /// 25.4 mm per inch and 96 DIP per inch, so 80 mm ≈ 302.4 DIP.
        /// </summary>
        public static double MmToDip(double mm) => mm / 25.4 * 96.0;
    }

    public static class ProductCatalogService
    {
        /// <summary>
        /// Skips the header row. Columns are barcode;name;category;unit;price;stock, and lines with
        /// fewer than six fields are skipped. Everything is saved once at the end, and the count
        /// returned is the number of rows added.
        /// </summary>
        public static int ImportCatalog()
        {
            var path = Path.Combine(AppContext.BaseDirectory, "Catalog", "market_products.csv");
            if (!File.Exists(path)) throw new FileNotFoundException("Katalog dosyası bulunamadı.", path);
            int imported = 0;
            using var db = new AppDbContext();
            foreach (var line in File.ReadAllLines(path, Encoding.UTF8).Skip(1))
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                var p = line.Split(';');
                if (p.Length < 6) continue;
                var barcode = p[0].Trim();
                // New rows stay unsaved until the end, so the Local check is what catches a
                // barcode repeated within the CSV itself.
                if (string.IsNullOrWhiteSpace(barcode) || db.Products.Local.Any(x => x.Barcode == barcode) || db.Products.Any(x => x.Barcode == barcode)) continue;
                db.Products.Add(new Product { Barcode = barcode, Name = p[1].Trim(), Category = p[2].Trim(), Unit = p[3].Trim(), Price = ParseDecimal(p[4]), Stock = ParseDecimal(p[5]) });
                imported++;
            }
            if (imported > 0) db.SaveChanges();
            return imported;
        }
        /// <summary>
        /// Uses Turkish number rules, where the comma is the decimal separator and the dot groups
        /// thousands: "12,50" gives 12.50 and "1.234,5" gives 1234.5. Unparseable text gives 0.
        /// </summary>
        private static decimal ParseDecimal(string value)
        {
            value = value.Trim();
            var tr = new CultureInfo("tr-TR");
            if (decimal.TryParse(value, NumberStyles.Any, tr, out var parsed)) return parsed;
            return 0;
        }
    }

    public sealed class ImportedProduct
    { public string Name { get; set; } = ""; public decimal Price { get; set; } public string Category { get; set; } = ""; public string ImageUrl { get; set; } = ""; }
}
