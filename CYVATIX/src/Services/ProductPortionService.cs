/*
 * Stores per-product portion prices as a required single-choice extra group with a fixed name,
 * linked to the product. Save writes each portion as an option whose extra price is its absolute
 * price minus the product price, plus a zero-priced Normal option. Load reverses that by adding
 * the current product price back. An empty portion list removes the group, its options and its
 * product link.
 */
using CYVATIX.Data;
using CYVATIX.Models;
using Microsoft.EntityFrameworkCore;
namespace CYVATIX.Services;
public sealed class ProductPortionPrice
{
    public string Name { get; set; } = "";
    public decimal Price { get; set; }
}
public static class ProductPortionService
{
    public const string GroupName = "PORSİYON SEÇİMİ";
    /// <summary>
    /// A group counts only if it is linked to the product, named exactly GroupName, required and
    /// single-select; other extra groups on the product are ignored.
    /// </summary>
    static MenuExtraGroup? FindGroup(AppDbContext db, int productId)
    {
        var linked = db.ProductExtraGroups.Where(x => x.ProductId == productId).Select(x => x.MenuExtraGroupId).ToList();
        return db.MenuExtraGroups.FirstOrDefault(g => linked.Contains(g.Id) && g.Name == GroupName && g.IsRequired && !g.MultiSelect);
    }
    public static List<ProductPortionPrice> Load(AppDbContext db, Product product)
    {
        var group = FindGroup(db, product.Id);
        if (group is null) return new List<ProductPortionPrice>();
        // Results are ordered by Id, which follows Save's insertion order. Prices use the current
        // product price, so a portion saved at 130 shows 140 after the product moves from 100 to
        // 110.
        return db.MenuExtraOptions
            .Where(x => x.MenuExtraGroupId == group.Id && x.IsActive && x.Name != "Normal")
            .OrderBy(x => x.Id)
            .ToList()
            .Select(x => new ProductPortionPrice { Name = x.Name, Price = product.Price + x.ExtraPrice })
            .ToList();
    }
    public static bool HasPortions(AppDbContext db, int productId) => FindGroup(db, productId) is not null;

    public static void Save(AppDbContext db, Product product, IEnumerable<ProductPortionPrice> variations)
    {
        var clean = variations.Select(x => new ProductPortionPrice { Name = (x.Name ?? "").Trim(), Price = x.Price }).ToList();
        // Normal is reserved for the base option that Save adds itself. Names must be unique
        // ignoring case, prices non-negative, and at most 20 portions are allowed.
        if (clean.Any(x => x.Name.Length == 0 || x.Name.Equals("Normal", StringComparison.OrdinalIgnoreCase) || x.Price < 0)
            || clean.Select(x => x.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() != clean.Count
            || clean.Count > 20)
            throw new InvalidOperationException("Porsiyon adları benzersiz ve fiyatları geçerli olmalıdır.");

        var group = FindGroup(db, product.Id);
        if (clean.Count == 0)
        {
            if (group is not null)
            {
                db.MenuExtraOptions.RemoveRange(db.MenuExtraOptions.Where(x => x.MenuExtraGroupId == group.Id));
                db.ProductExtraGroups.RemoveRange(db.ProductExtraGroups.Where(x => x.ProductId == product.Id && x.MenuExtraGroupId == group.Id));
                db.MenuExtraGroups.Remove(group); db.SaveChanges();
            }
            return;
        }

        if (group is null)
        {
            group = new MenuExtraGroup { Name = GroupName, IsRequired = true, MultiSelect = false };
            // The new group is saved first so its generated Id exists before the product link is
            // added.
            db.MenuExtraGroups.Add(group); db.SaveChanges();
            db.ProductExtraGroups.Add(new ProductExtraGroup { ProductId = product.Id, MenuExtraGroupId = group.Id });
        }
        db.MenuExtraOptions.RemoveRange(db.MenuExtraOptions.Where(x => x.MenuExtraGroupId == group.Id));
        db.MenuExtraOptions.Add(new MenuExtraOption { MenuExtraGroupId = group.Id, Name = "Normal", ExtraPrice = 0, IsActive = true });
        // For example, with a product price of 100, a portion at 130 stores ExtraPrice 30 and a
        // portion at 80 stores -20.
        foreach (var opt in clean) db.MenuExtraOptions.Add(new MenuExtraOption { MenuExtraGroupId = group.Id, Name = opt.Name, ExtraPrice = opt.Price - product.Price, IsActive = true });
        db.SaveChanges();
    }
}
