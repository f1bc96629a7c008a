using CYVATIX.Data;
using CYVATIX.Models;

namespace CYVATIX.Services;

/// <summary>
/// Reçeteli ürünlerin maliyetini, hammaddeyle çıkabilecek porsiyonu ve satışta / adisyon geri
/// açılışında hammadde stoğunu hesaplar. Reçetesi olmayan ürünün stoğu doğrudan kendisinden düşer.
/// </summary>
public static class RecipeStockService
{
    // Gram ve Ml taban birimdir; Kg ve Lt 1000 katıdır. Ağırlık ile hacim ya da Adet arasında
    // çevrim yapılmaz.
    static (string Kind, decimal Factor) UnitOf(string? unit) => (unit ?? "").Trim().ToUpperInvariant() switch
    {
        "GR" or "G" or "GRAM" => ("AGIRLIK", 1m),
        "KG" or "KILOGRAM" => ("AGIRLIK", 1000m),
        "ML" => ("HACIM", 1m),
        "LT" or "L" or "LITRE" => ("HACIM", 1000m),
        var other => (other, 1m)
    };

    public static decimal ConvertQuantity(decimal qty, string fromUnit, string toUnit)
    {
        var from = UnitOf(fromUnit);
        var to = UnitOf(toUnit);
        // Farklı türdeki birimler (ör. Gr → Adet) olduğu gibi kalır.
        return from.Kind == to.Kind ? qty * from.Factor / to.Factor : qty;
    }

    // Reçete satırları, hammaddesi silinmiş olanlar atlanarak, hammaddenin kendi birimine çevrilmiş
    // bir porsiyonluk miktarla döner.
    static List<(Product Ingredient, decimal PerPortion)> Lines(AppDbContext db, int productId)
    {
        var lines = new List<(Product, decimal)>();
        foreach (var item in db.RecipeItems.Where(x => x.ProductId == productId).ToList())
        {
            var ingredient = db.Products.Find(item.IngredientProductId);
            if (ingredient != null) lines.Add((ingredient, ConvertQuantity(item.Quantity, item.Unit, ingredient.Unit)));
        }
        return lines;
    }

    public static decimal RecipeCost(AppDbContext db, int productId) =>
        Lines(db, productId).Sum(x => x.PerPortion * x.Ingredient.PurchasePrice);

    /// <summary>
    /// Eldeki hammaddeyle çıkabilecek tam porsiyon sayısı; reçete yoksa 0.
    /// </summary>
    public static decimal EstimatedPortions(AppDbContext db, int productId)
    {
        var used = Lines(db, productId).Where(x => x.PerPortion > 0).ToList();
        if (used.Count == 0) return 0;
        return Math.Max(0, used.Min(x => Math.Floor(x.Ingredient.Stock / x.PerPortion)));
    }

    public static void ConsumeForSale(AppDbContext db, Product product, decimal qty, DateTime now) =>
        Move(db, product, -qty, "Çıkış / Satış", now);

    public static void RestoreForReopen(AppDbContext db, Product product, decimal qty, DateTime now) =>
        Move(db, product, qty, "Giriş / İptal", now);

    // Kaydetme çağırana kalır; değişiklikler çağıranın SaveChanges'i ile yazılır.
    static void Move(AppDbContext db, Product product, decimal signedQty, string type, DateTime now)
    {
        var lines = Lines(db, product.Id);
        // Reçetesi yoksa ürünün kendisi, bu bağlamdaki kaydı üzerinden stoktan düşer.
        if (lines.Count == 0 && db.Products.Find(product.Id) is { } self) lines.Add((self, 1m));
        foreach (var (stockProduct, perPortion) in lines)
        {
            var change = perPortion * signedQty;
            stockProduct.Stock += change;
            db.StockMovements.Add(new StockMovement { ProductId = stockProduct.Id, ProductName = stockProduct.Name, Type = type, Quantity = change, Date = now });
        }
    }
}
