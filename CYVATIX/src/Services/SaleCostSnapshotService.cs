using CYVATIX.Data;
using CYVATIX.Models;

namespace CYVATIX.Services;

/// <summary>
/// Satış kalemine yazılacak birim maliyeti hesaplar. Alış fiyatı olan üründe
/// alış fiyatı; yoksa reçete maliyeti kullanılır.
/// </summary>
public static class SaleCostSnapshotService
{
    public static decimal? Capture(AppDbContext db, Product? product)
    {
        if (product == null) return null;
        // A purchase price of zero or below falls through to recipe cost. Null means no cost is
        // known, which is not the same as zero.
        if (product.PurchasePrice > 0) return product.PurchasePrice;

        var recipeCost = RecipeStockService.RecipeCost(db, product.Id);
        return recipeCost > 0 ? recipeCost : null;
    }
}
