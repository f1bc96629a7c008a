/*
 * Turns product lists from XLSX, CSV or JSON into ImportedProduct rows and writes them into the
 * database. Read picks a parser by file extension. The CSV and Excel parsers build a string table
 * that ReadTable maps to rows by finding the name, category and price columns in the header, while
 * the JSON parser reads objects by alternative key names. Read and ReadJsonText apply the same
 * count and field checks. Import then copies the SQLite database to a timestamped backup and,
 * inside one transaction, creates missing categories and products or updates the prices of
 * existing ones.
 */
using System.Data;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Xml.Linq;
using Microsoft.EntityFrameworkCore;
using CYVATIX.Data;
using CYVATIX.Models;

namespace CYVATIX.Services;

public static class ProductImportService
{
    /// <summary>
    /// The extension match ignores case, so .XLSX works; any other extension throws before the file
    /// is read.
    /// </summary>
    public static List<ImportedProduct> Read(string file)
    {
        var ext = Path.GetExtension(file).ToLowerInvariant();
        var rows = ext switch
        {
            ".json" => ReadJson(File.ReadAllText(file)),
            ".xlsx" => ReadExcel(file),
            ".csv" => ReadCsv(File.ReadAllText(file)),
            _ => throw new InvalidDataException("Desteklenen dosyalar: XLSX, CSV, JSON.")
        };
        // Accepted input is 1 to 20,000 rows, each with a non-blank name and category and a price
        // from 0 to 100,000,000 inclusive. The first bad row, such as one priced -5, rejects the
        // whole file and is named in the message.
        if (rows.Count == 0) throw new InvalidDataException("Dosyada aktarılabilir ürün bulunamadı.");
        if (rows.Count > 20000) throw new InvalidDataException("Tek seferde en fazla 20.000 ürün aktarılabilir.");
        foreach (var r in rows)
        {
            if (string.IsNullOrWhiteSpace(r.Name) || string.IsNullOrWhiteSpace(r.Category)
                || r.Price < 0 || r.Price > 100000000)
                throw new InvalidDataException("Ürün adı, kategori veya fiyat hatalı: " + r.Name);
        }
        return rows;
    }

    /// <summary>
    /// Applies the same checks as Read, but to JSON text passed in directly instead of a file.
    /// </summary>
    public static List<ImportedProduct> ReadJsonText(string content)
    {
        var rows = ReadJson(content);
        if (rows.Count == 0) throw new InvalidDataException("JSON içinde aktarılabilir ürün bulunamadı.");
        if (rows.Count > 20000) throw new InvalidDataException("Tek seferde en fazla 20.000 ürün aktarılabilir.");
        foreach (var r in rows)
        {
            if (string.IsNullOrWhiteSpace(r.Name) || string.IsNullOrWhiteSpace(r.Category)
                || r.Price < 0 || r.Price > 100000000)
                throw new InvalidDataException("Ürün adı, kategori veya fiyat hatalı: " + r.Name);
        }
        return rows;
    }

    /// <summary>
    /// Sends already-parsed rows, such as those from ReadJsonText, to Import with a fixed label in
    /// the file argument.
    /// </summary>
    public static string ImportRows(List<ImportedProduct> rows, bool updatePrices) =>
        Import("JSON YAPIŞTIR", rows, updatePrices);

    static List<ImportedProduct> ReadJson(string content)
    {
        using var doc = JsonDocument.Parse(content);
        var root = doc.RootElement;
        // The root may be the array itself or an object whose urunler property holds it; any other
        // shape throws.
        if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("urunler", out var productsList))
            root = productsList;
        if (root.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException("JSON içinde urunler dizisi bulunmalı.");
        var list = new List<ImportedProduct>();

        foreach (var item in root.EnumerateArray())
        {
            // Returns the first key present among the alternatives. A non-string value such as the
            // number 45.5 comes back as its JSON text "45.5". A missing key gives an empty string,
            // which Price rejects, so an item with no price key throws.
            string Value(params string[] keys)
            {
                foreach (var key in keys)
                    if (item.TryGetProperty(key, out var p))
                        return p.ValueKind == JsonValueKind.String ? p.GetString() ?? "" : p.ToString();
                return "";
            }
            // Array items that are not objects are skipped without error.
            if (item.ValueKind == JsonValueKind.Object)
                list.Add(new ImportedProduct
                {
                    Name = Value("urun_adi", "urunAdi", "name", "Ürün Adı"),
                    Category = Value("kategori", "category", "Kategori"),
                    Price = Price(Value("fiyat", "price", "Fiyat")),
                    ImageUrl = Value("resimUrl", "resim_url", "imageUrl", "image", "resim", "Ürün Resmi")
                });
        }
        return list;
    }

    /// <summary>
    /// Strips the lira sign, TL in any case and spaces, then decides which mark is the decimal
    /// point before parsing with invariant culture.
    /// </summary>
    static decimal Price(string input)
    {
        var clean = input.Trim().Replace("₺", "").Replace("TL", "", StringComparison.OrdinalIgnoreCase).Replace(" ", "");
        // With both marks present, the later one is the decimal point: "1.234,50" and "1,234.50"
        // both become "1234.50". A lone comma is decimal ("12,5" gives 12.5). A single dot
        // followed by exactly three digits is a thousands mark ("1.500" gives 1500), while "12.50"
        // stays 12.50.
        if (clean.Contains(',') && clean.Contains('.'))
            clean = clean.LastIndexOf(',') > clean.LastIndexOf('.')
                ? clean.Replace(".", "").Replace(',', '.')
                : clean.Replace(",", "");
        else if (clean.Contains(',')) clean = clean.Replace(',', '.');
        else if (clean.Count(c => c == '.') == 1 && clean.Split('.')[1].Length == 3) clean = clean.Replace(".", "");

        // Anything still unparseable, including an empty string, throws with the original input in
        // the message.
        if (!decimal.TryParse(clean, NumberStyles.Number, CultureInfo.InvariantCulture, out var value))
            throw new InvalidDataException("Fiyat okunamadı: " + input);
        return value;
    }

    static List<ImportedProduct> ReadCsv(string csv)
    {
        // Strips a leading byte order mark, accepts \n or \r\n endings and drops blank lines
        // before requiring a header plus at least one data line.
        var lines = csv.TrimStart('\uFEFF').Split('\n')
            .Select(x => x.TrimEnd('\r')).Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
        if (lines.Count < 2) throw new InvalidDataException("CSV başlık ve ürün satırları içermeli.");
        // The separator is guessed from the header only: more semicolons than commas, or a tie,
        // picks ';'. So "Ad;Kategori;Fiyat" uses ';' and "Name,Category,Price" uses ','.
        var separator = lines[0].Count(c => c == ';') >= lines[0].Count(c => c == ',') ? ';' : ',';
        return ReadTable(lines.Select(line => SplitCsv(line, separator)).ToList());
    }

    /// <summary>
    /// Splits outside double quotes. Quote characters toggle quoting and are dropped, a doubled
    /// quote inside quotes yields one literal quote, and each field is trimmed.
    /// </summary>
    static List<string> SplitCsv(string line, char sep)
    {
        var fields = new List<string>();
        var cur = new System.Text.StringBuilder();
        var quoted = false;
        for (int i = 0; i < line.Length; i++)
        {
            var c = line[i];
            if (c == '"')
            {
                if (quoted && i + 1 < line.Length && line[i + 1] == '"') { cur.Append('"'); i++; }
                else quoted = !quoted;
            }
            else if (c == sep && !quoted) { fields.Add(cur.ToString().Trim()); cur.Clear(); }
            else cur.Append(c);
        }
        // The last field is always added, so "a;b;" gives three fields, the third empty.
        fields.Add(cur.ToString().Trim());
        return fields;
    }

    /// <summary>
    /// Reads the XLSX as a zip archive. Only xl/worksheets/sheet1.xml is read, and cells of type s
    /// are resolved through the shared string table.
    /// </summary>
    static List<ImportedProduct> ReadExcel(string file)
    {
        using var zip = ZipFile.OpenRead(file);
        var shared = new List<string>();
        var sharedEntry = zip.GetEntry("xl/sharedStrings.xml");
        if (sharedEntry is not null)
        {
            using var s = sharedEntry.Open();
            // Each si entry may hold several t runs, which are joined; its position in the list is
            // the index that s cells refer to.
            shared = XDocument.Load(s).Descendants().Where(x => x.Name.LocalName == "si")
                .Select(x => string.Concat(x.Descendants().Where(y => y.Name.LocalName == "t").Select(y => y.Value))).ToList();
        }
        using var sheet = (zip.GetEntry("xl/worksheets/sheet1.xml") ?? throw new InvalidDataException("Excel ilk sayfa bulunamadı.")).Open();
        var doc = XDocument.Load(sheet);
        var rows = new List<List<string>>();
        foreach (var r in doc.Descendants().Where(x => x.Name.LocalName == "row"))
        {
            var row = new List<string>();
            foreach (var c in r.Elements().Where(x => x.Name.LocalName == "c"))
            {
                // The column number comes from the reference letters in base 26: "C7" gives 3 and
                // "AB12" gives 1*26+2 = 28. A cell without a reference counts as column A.
                var refText = c.Attribute("r")?.Value ?? "A";
                var col = 0;
                foreach (var ch in refText.TakeWhile(char.IsLetter))
                    col = col * 26 + char.ToUpperInvariant(ch) - 64;
                // Cells with no letters or past column 256 are ignored. Skipped columns are padded
                // with empty strings, so each value lands at index col-1.
                if (col < 1 || col > 256) continue;
                while (row.Count < col) row.Add("");
                var raw = c.Elements().FirstOrDefault(x => x.Name.LocalName == "v")?.Value ?? "";
                // A shared string index outside the table leaves the raw number as the value.
                if (c.Attribute("t")?.Value == "s" && int.TryParse(raw, out var i) && i >= 0 && i < shared.Count)
                    raw = shared[i];
                if (c.Attribute("t")?.Value == "inlineStr")
                    raw = string.Concat(c.Descendants().Where(x => x.Name.LocalName == "t").Select(x => x.Value));
                row[col - 1] = raw;
            }
            // Rows whose cells are all blank are dropped, so the first non-empty row serves as the
            // header.
            if (row.Any(x => !string.IsNullOrWhiteSpace(x))) rows.Add(row);
        }
        return ReadTable(rows);
    }

    static List<ImportedProduct> ReadTable(List<List<string>> table)
    {
        if (table.Count < 2) throw new InvalidDataException("Başlık ve ürün satırları bulunamadı.");
        // Headers are compared after Turkish lowercasing, replacing Turkish letters with plain
        // ones and removing spaces and underscores: "Ürün Adı" becomes "urunadi" and "Satış
        // Fiyatı" becomes "satisfiyati".
        static string Normalize(string x) => x.Trim().ToLower(new CultureInfo("tr-TR"))
            .Replace("ı", "i").Replace("ü", "u").Replace("ö", "o").Replace("ş", "s").Replace("ğ", "g").Replace("ç", "c")
            .Replace(" ", "").Replace("_", "");
        var heads = table[0].Select(Normalize).ToList();
        // Returns the first header column matching any alias, or -1 if none matches.
        int Find(string[] names) => heads.FindIndex(h => names.Any(n => h == n));
        var name = Find(new[] { "urunadi", "urun", "malzeme", "name", "product", "productname" });
        var cat = Find(new[] { "kategori", "grup", "category", "group" });
        var price = Find(new[] { "fiyat", "satisfiyati", "tutar", "price", "satisfiyat" });
        if (name < 0 || cat < 0 || price < 0)
            throw new InvalidDataException("Ürün adı, kategori ve fiyat sütunları bulunamadı. Excel başlıklarını bu üç adla düzenleyin.");
        var list = new List<ImportedProduct>();
        foreach (var row in table.Skip(1))
        {
            // Short rows read missing cells as empty. A row is kept if any of the three cells has
            // text, and a kept row with a blank price throws in Price. Rows from tables never
            // carry an image URL.
            string Get(int i) => i < row.Count ? row[i].Trim() : "";
            if (!string.IsNullOrWhiteSpace(Get(name)) || !string.IsNullOrWhiteSpace(Get(cat)) || !string.IsNullOrWhiteSpace(Get(price)))
                list.Add(new ImportedProduct { Name = Get(name), Category = Get(cat), Price = Price(Get(price)) });
        }
        return list;
    }

    public static string Import(string file, List<ImportedProduct> rows, bool updatePrices)
    {
        using var db = new AppDbContext();
        var folder = Path.Combine(TestModeService.MainAppFolder, "YEDEKLER", "URUN_AKTAR");
        Directory.CreateDirectory(folder);
        // The timestamp includes milliseconds, so two imports in the same second get separate
        // files. The backup is made before the transaction and stays on disk even if the import
        // later fails.
        var backup = Path.Combine(folder, "urun_aktar_oncesi_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + ".db");
        using (var source = new Microsoft.Data.Sqlite.SqliteConnection(db.Database.GetDbConnection().ConnectionString))
        using (var target = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + backup))
        {
            // Copies the live database into the new file through SQLite's online backup.
            source.Open(); target.Open(); source.BackupDatabase(target);
        }

        int created = 0, updated = 0, skipped = 0;
        using var tx = db.Database.BeginTransaction();
        // Products and categories are loaded once and searched in memory. New items join the same
        // lists, so a name and category repeated in the input match the product created earlier in
        // the loop and are updated or skipped instead of duplicated.
        var products = db.Products.ToList();
        var groups = db.RestaurantMenuCategories.ToList();
        foreach (var row in rows)
        {
            var name = row.Name.Trim();
            var category = row.Category.Trim();
            var product = products.FirstOrDefault(p =>
                p.Name.Equals(name, StringComparison.OrdinalIgnoreCase) &&
                p.Category.Equals(category, StringComparison.OrdinalIgnoreCase));
            // Existing products are skipped before any category work, so when updatePrices is
            // false a skipped row never creates a category.
            if (product != null && !updatePrices) { skipped++; continue; }
            if (!groups.Any(c => c.Name.Equals(category, StringComparison.OrdinalIgnoreCase)))
            {
                // SortOrder is the category count at that moment, so two new categories in one
                // import get n and n+1, where n is the number loaded.
                var item = new RestaurantMenuCategory { Name = category, SortOrder = groups.Count, IsActive = true };
                db.RestaurantMenuCategories.Add(item); groups.Add(item);
            }
            if (product == null)
            {
                // New products get unit Adet and a barcode of IMP plus the first 18 hex digits of
                // a new GUID; updated products keep their barcode.
                product = new Product
                {
                    Name = name,
                    Category = category,
                    Price = row.Price,
                    Unit = "Adet",
                    Barcode = "IMP" + Guid.NewGuid().ToString("N")[..18]
                };
                db.Products.Add(product);
                products.Add(product);
                created++;
            }
            else { product.Price = row.Price; updated++; }

            if (!string.IsNullOrWhiteSpace(row.ImageUrl))
            {
                try
                {
                    // The image is stored under the product's barcode for new and updated products
                    // alike; only JSON rows can carry an ImageUrl.
                    product.ImageUrl = ProductImageStorage.SaveForBarcode(product.Barcode, row.ImageUrl.Trim());
                }
                catch { /* geçersiz bir adres tüm aktarımı durdurmasın */ }
            }
        }
        // All changes are saved once and committed together; an exception before the commit leaves
        // the data unchanged.
        db.SaveChanges();
        tx.Commit();
        // The cloud menu refresh is requested only after a successful commit.
        CloudQrMenuService.TriggerSoon();
        return $"Aktarım tamamlandı. Yeni ürün: {created}, fiyatı güncellenen: {updated}, atlanan: {skipped}.\nYedek: {backup}";
    }
}
