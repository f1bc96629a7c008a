using CYVATIX.Data;
using CYVATIX.Models;
using CYVATIX.Services;

namespace CYVATIX.Tests;

/// <summary>
/// Menu, products and settings jobs that run without WPF: menu import, category spellings,
/// portions (a product's required extra group), product images and the settings files.
/// </summary>
public class MenuTests
{
    /// <summary>
    /// Eight hex characters of a GUID keep rows from repeated runs apart in the shared database.
    /// </summary>
    static string Tag() => Guid.NewGuid().ToString("N")[..8];

    [Fact]
    public void PastedJsonAndCsvRowsAreReadWithTurkishAndEnglishPriceForms()
    {
        // Each row uses a different key spelling for category, name and price.
        var rows = ProductImportService.ReadJsonText("""
            {"urunler": [
              {"kategori": "Ana Yemekler", "urunAdi": "Tavuk Şiş", "fiyat": "1.250"},
              {"category": "Tatlılar", "name": "Künefe", "price": "1.234,50 TL"},
              {"kategori": "İçecekler", "urun_adi": "Ayran", "fiyat": 12.5}
            ]}
            """);
        // "1.250" is read with the dot as thousands separator (1250). "1.234,50 TL" gives 1234.50,
        // and a JSON number is taken as it is.
        Assert.Equal(new[] { 1250m, 1234.50m, 12.5m }, rows.Select(x => x.Price));
        Assert.Equal(("Tavuk Şiş", "Ana Yemekler"), (rows[0].Name, rows[0].Category));

        var csv = Path.Combine(TestProfile.Root, "menu-" + Tag() + ".csv");
        // The file has a leading BOM, ';' as separator, a quoted name that contains ';' and a
        // comma decimal (85,5 gives 85.5).
        File.WriteAllText(csv, "\uFEFFÜrün Adı;Kategori;Fiyat\n\"Tost; Kaşarlı\";Kahvaltı;85,5\n");
        var csvRow = Assert.Single(ProductImportService.Read(csv));
        Assert.Equal(("Tost; Kaşarlı", "Kahvaltı", 85.5m), (csvRow.Name, csvRow.Category, csvRow.Price));

        // An empty category is rejected.
        Assert.Throws<InvalidDataException>(() => ProductImportService.ReadJsonText("""[{"kategori": "", "urunAdi": "Çay", "fiyat": 10}]"""));
        File.WriteAllText(csv, "Ad;Grup\nÇay;İçecek\n");
        // A header with no recognised name or price column is rejected.
        Assert.Throws<InvalidDataException>(() => ProductImportService.Read(csv));
        // The .txt path is never written, so the extension alone causes the rejection.
        Assert.Throws<InvalidDataException>(() => ProductImportService.Read(Path.ChangeExtension(csv, ".txt")));
    }

    [Fact]
    public void ImportBacksUpTheDatabaseCreatesCategoriesAndProductsAndUpdatesPricesOnlyWhenAsked()
    {
        var t = Tag();
        var rows = new List<ImportedProduct>
        {
            new() { Category = "Çorbalar " + t, Name = "Mercimek " + t, Price = 90m },
            new() { Category = "Çorbalar " + t, Name = "Ezogelin " + t, Price = 95m },
            new() { Category = "Izgara " + t, Name = "Köfte " + t, Price = 300m }
        };

        var summary = ProductImportService.ImportRows(rows, false);
        Assert.Contains("Yeni ürün: 3, fiyatı güncellenen: 0, atlanan: 0", summary);
        // The backup path is the text after "Yedek: " in the summary.
        var backup = summary.Split("Yedek: ")[1].Trim();
        Assert.True(File.Exists(backup));
        Assert.Equal(Path.Combine(TestModeService.MainAppFolder, "YEDEKLER", "URUN_AKTAR"), Path.GetDirectoryName(backup));

        using (var db = new AppDbContext())
        {
            // AsEnumerable moves the EndsWith filter into memory.
            Assert.Equal(2, db.RestaurantMenuCategories.AsEnumerable().Count(x => x.Name.EndsWith(t) && x.IsActive));
            var imported = db.Products.Where(x => x.Name.EndsWith(t)).ToList();
            Assert.Equal(3, imported.Count);
            // Imported products get a barcode of "IMP" followed by 18 more characters, 21 in all,
            // and the unit "Adet".
            Assert.All(imported, p => Assert.True(p.Barcode.StartsWith("IMP") && p.Barcode.Length == 21 && p.Unit == "Adet"));
        }

        // Names match case-insensitively within the category.
        var again = new List<ImportedProduct> { new() { Category = "çorbalar " + t, Name = "MERCIMEK " + t, Price = 110m } };
        // Without the update flag a matching row is counted as skipped. With it, only the price
        // changes.
        Assert.Contains("Yeni ürün: 0, fiyatı güncellenen: 0, atlanan: 1", ProductImportService.ImportRows(again, false));
        Assert.Contains("Yeni ürün: 0, fiyatı güncellenen: 1, atlanan: 0", ProductImportService.ImportRows(again, true));
        using (var db = new AppDbContext())
            Assert.Equal(110m, db.Products.Single(x => x.Name == "Mercimek " + t).Price);
    }

    [Fact]
    public void CategorySpellingsResolveToTheExistingNameAndEnsureExistsAddsOnlyNewOnes()
    {
        // A fresh database file, so these counts don't depend on other tests.
        using var db = new AppDbContext(TestProfile.NewDatabase("menu-categories"), false);
        db.RestaurantMenuCategories.AddRange(
            new RestaurantMenuCategory { Name = "İçecekler", SortOrder = 4 },
            new RestaurantMenuCategory { Name = "Diğer", SortOrder = 7 });
        db.Products.Add(new Product { Name = "Sütlaç", Category = "Tatlılar" });
        db.SaveChanges();

        // Names are trimmed and compared case-insensitively with Turkish İ, and inner spaces
        // collapse to one. A name known only from a product's category also resolves, and a blank
        // name gives "Diğer".
        Assert.Equal("İçecekler", RestaurantMenuCategoryService.ResolveCanonicalName(db, "  içecekler "));
        Assert.Equal("Diğer", RestaurantMenuCategoryService.ResolveCanonicalName(db, "DİĞER"));
        Assert.Equal("Tatlılar", RestaurantMenuCategoryService.ResolveCanonicalName(db, "TATLILAR"));
        Assert.Equal("Diğer", RestaurantMenuCategoryService.ResolveCanonicalName(db, "   "));
        Assert.Equal("Ana Yemek", RestaurantMenuCategoryService.ResolveCanonicalName(db, " Ana   Yemek "));

        // Only "tatlılar" is new, and it is added under the product's spelling with SortOrder one
        // past the highest, 7 + 1 = 8.
        RestaurantMenuCategoryService.EnsureExists(db, "İÇECEKLER");
        RestaurantMenuCategoryService.EnsureExists(db, "tatlılar");
        var names = db.RestaurantMenuCategories.OrderBy(x => x.SortOrder).Select(x => new { x.Name, x.SortOrder }).ToList();
        Assert.Equal(3, names.Count);
        Assert.Equal(new { Name = "Tatlılar", SortOrder = 8 }, names[2]);
    }

    [Fact]
    public void PortionsAreStoredAsPriceDifferencesInTheProductsRequiredGroup()
    {
        using var db = new AppDbContext(TestProfile.NewDatabase("menu-portions"), false);
        var product = new Product { Name = "Adana", Category = "Izgara", Price = 100m };
        db.Products.Add(product);
        db.SaveChanges();

        ProductPortionService.Save(db, product, new[]
        {
            new ProductPortionPrice { Name = " 1.5 Porsiyon ", Price = 140m },
            new ProductPortionPrice { Name = "Yarım", Price = 80m }
        });
        var group = db.MenuExtraGroups.Single();
        Assert.Equal((ProductPortionService.GroupName, true, false), (group.Name, group.IsRequired, group.MultiSelect));
        Assert.Contains(db.ProductExtraGroups, x => x.ProductId == product.Id && x.MenuExtraGroupId == group.Id);
        // Portions are stored as differences from the base price of 100: Normal 0, 140 - 100 = 40,
        // 80 - 100 = -20. Names are trimmed.
        Assert.Equal(new[] { ("Normal", 0m), ("1.5 Porsiyon", 40m), ("Yarım", -20m) },
            db.MenuExtraOptions.OrderBy(x => x.Id).AsEnumerable().Select(x => (x.Name, x.ExtraPrice)));

        // A later base-price change shifts every portion by the same amount.
        product.Price = 120m;
        // Load adds each difference to the current price: 120 + 40 = 160, 120 - 20 = 100. The
        // Normal option is not returned.
        Assert.Equal(new[] { ("1.5 Porsiyon", 160m), ("Yarım", 100m) },
            ProductPortionService.Load(db, product).Select(x => (x.Name, x.Price)));

        // Names that differ only in case count as duplicates, and "Normal" is reserved.
        Assert.Throws<InvalidOperationException>(() => ProductPortionService.Save(db, product, new[]
        {
            new ProductPortionPrice { Name = "Büyük", Price = 150m },
            new ProductPortionPrice { Name = "BÜYÜK", Price = 160m }
        }));
        Assert.Throws<InvalidOperationException>(() => ProductPortionService.Save(db, product, new[] { new ProductPortionPrice { Name = "Normal", Price = 1m } }));

        // An empty list removes the group's options and its link to the product.
        ProductPortionService.Save(db, product, Array.Empty<ProductPortionPrice>());
        Assert.False(ProductPortionService.HasPortions(db, product.Id));
        Assert.Empty(db.MenuExtraOptions);
        Assert.Empty(db.ProductExtraGroups);
    }

    [Fact]
    public void ProductImageIsFoundByItsBarcodeAndRemovedWithOnlyImageFilesDeleted()
    {
        // SaveForBarcode decodes with WPF imaging, so the stored file is placed as it would be.
        var barcode = "RST" + Tag();
        Directory.CreateDirectory(ProductImageStorage.ImageFolder);
        var stored = Path.Combine(ProductImageStorage.ImageFolder, barcode + ".png");
        var note = Path.Combine(ProductImageStorage.ImageFolder, barcode + ".txt");
        // These bytes are not an image, so IsStoredFile must go by the file's place and name.
        File.WriteAllBytes(stored, new byte[] { 1, 2, 3 });
        File.WriteAllText(note, "not");

        Assert.True(ProductImageStorage.IsStoredFile(stored));
        // An empty path is resolved from the barcode.
        Assert.Equal(stored, ProductImageStorage.Resolve("", 0, barcode));
        // A path that no longer exists is found by its file name inside RESIMLER.
        Assert.Equal(stored, ProductImageStorage.Resolve(Path.Combine(TestProfile.Root, "eski-bilgisayar", barcode + ".png")));
        // A web address is returned unchanged.
        Assert.Equal("https://x.test/a.jpg", ProductImageStorage.Resolve("https://x.test/a.jpg", 0, barcode));

        ProductImageStorage.RemoveForBarcode(barcode);
        Assert.False(File.Exists(stored));
        // Only image files are deleted; the .txt note stays.
        Assert.True(File.Exists(note));
        Assert.Equal("", ProductImageStorage.Resolve("", 0, barcode));
    }

    [Fact]
    public void SalesScreenFirstLoadHidesOnlineSalesOnceThenKeepsTheSavedChoice()
    {
        // Deleting the marker makes the next load apply the one-time hiding again.
        var marker = Path.Combine(TestModeService.ProfileFolder, "r76-online-sales-default-hidden.flag");
        File.Delete(marker);
        SalesScreenSettingsService.Save(new SalesScreenSettings { ShowOnline = true, ShowPackage = false });

        var first = SalesScreenSettingsService.Load();
        // The first load hides online sales even though they were saved as shown.
        Assert.Equal((false, false), (first.ShowOnline, first.ShowPackage));
        Assert.True(File.Exists(marker));

        SalesScreenSettingsService.Save(new SalesScreenSettings { ShowOnline = true });
        Assert.True(SalesScreenSettingsService.Load().ShowOnline);
    }

    [Fact]
    public void ScaleAndCustomerDisplaySettingsAreSavedAndReadBack()
    {
        Assert.True(ScaleSettingsService.TrySave(new ScaleSettings { PortName = "COM7", BaudRate = 4800 }));
        var scale = ScaleSettingsService.Load();
        Assert.Equal(("COM7", 4800), (scale.PortName, scale.BaudRate));
        File.WriteAllText(Path.Combine(TestModeService.ProfileFolder, "scale-settings.json"), "{bozuk");
        // An unreadable file falls back to defaults: no port, 9600 baud.
        Assert.Equal(("", 9600), (ScaleSettingsService.Load().PortName, ScaleSettingsService.Load().BaudRate));

        var picture = Path.Combine(TestProfile.Root, "kampanya-" + Tag() + ".JPG");
        File.WriteAllBytes(picture, new byte[] { 9 });
        var imported = CustomerDisplayMediaService.Import(picture);
        // Import copies the file into the app's folder and lower-cases the extension.
        Assert.NotEqual(picture, imported);
        Assert.EndsWith(".jpg", imported);
        Assert.Throws<InvalidOperationException>(() => CustomerDisplayMediaService.Import(Path.ChangeExtension(picture, ".txt")));

        var media = new CustomerDisplayMediaSettings { CampaignText = "Çorba bedava", SlideSeconds = 1, MediaFiles = { imported, Path.Combine(TestProfile.Root, "silinmis.mp4") } };
        CustomerDisplayMediaService.Save(media);
        // Save raises a SlideSeconds of 1 to 3 on the object it was given.
        Assert.Equal(3, media.SlideSeconds);
        var loaded = CustomerDisplayMediaService.Load();
        Assert.Equal(("Çorba bedava", 3), (loaded.CampaignText, loaded.SlideSeconds));
        // The media file that doesn't exist is dropped on load.
        Assert.Equal(new[] { imported }, loaded.MediaFiles);
    }
}
