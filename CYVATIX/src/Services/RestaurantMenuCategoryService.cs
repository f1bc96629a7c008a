/*
 * Maps a typed category name onto a spelling already stored, so names that differ only in case,
 * tr-TR letter casing, non-spacing marks or spacing end up as one name. ResolveCanonicalName
 * searches menu categories first, then product categories, and otherwise keeps the cleaned input.
 * EnsureExists resolves the name and inserts a category row only when no matching name is found.
 */
namespace CYVATIX.Services;

using System.Globalization;
using CYVATIX.Data;
using Microsoft.EntityFrameworkCore;

/// <summary>
/// "Diğer / DİĞER / DIGER" gibi yazımları ayrı sekme üretmesin diye kategori adlarını
/// Türkçe kültürde büyük/küçük harf ve aksan duyarsız karşılaştırarak mevcut tek ada eşler.
/// </summary>
public static class RestaurantMenuCategoryService
{
    private static readonly CompareInfo TrCompare = CultureInfo.GetCultureInfo("tr-TR").CompareInfo;

    public static string ResolveCanonicalName(AppDbContext db, string rawName)
    {
        string requested = Clean(rawName);
        // A blank name falls back to "Diğer".
        if (string.IsNullOrWhiteSpace(requested)) requested = "Diğer";

        string? canonical = db.RestaurantMenuCategories.Select(x => x.Name).AsEnumerable()
                              .FirstOrDefault(x => SameName(x, requested));
        if (!string.IsNullOrWhiteSpace(canonical)) return canonical!.Trim();

        canonical = db.Products.Select(x => x.Category).AsEnumerable()
                      .FirstOrDefault(x => SameName(x, requested));
        return !string.IsNullOrWhiteSpace(canonical) ? canonical!.Trim() : requested;
    }

    public static void EnsureExists(AppDbContext db, string categoryName)
    {
        string category = ResolveCanonicalName(db, categoryName);
        if (db.RestaurantMenuCategories.Select(x => x.Name).AsEnumerable().Any(x => SameName(x, category))) return;
        // The new row goes one past the highest SortOrder, or gets 1 when the table is empty.
        int next = db.RestaurantMenuCategories.Any() ? db.RestaurantMenuCategories.Max(x => x.SortOrder) + 1 : 1;
        // INSERT OR IGNORE skips the row instead of failing if it conflicts with a table
        // constraint.
        db.Database.ExecuteSqlRaw("INSERT OR IGNORE INTO RestaurantMenuCategories(Name,SortOrder,IsActive) VALUES({0},{1},1)", category, next);
    }

    private static bool SameName(string? a, string? b)
        => TrCompare.Compare(Clean(a), Clean(b), CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) == 0;

    /// <summary>
    /// Runs of whitespace collapse to single spaces and null becomes empty, e.g. "  Sıcak   İçecek
    /// " becomes "Sıcak İçecek".
    /// </summary>
    private static string Clean(string? value) => string.Join(" ", (value ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)).Trim();
}
