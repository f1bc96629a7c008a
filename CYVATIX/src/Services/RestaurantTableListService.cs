namespace CYVATIX.Services;

using CYVATIX.Models;

/// <summary>
/// Restoran masa sekmeleri için bellek içi filtre.
/// Yalnız aktif masaları gösterir, Servis alanındaki masaları ve bölümsüz eski masaların
/// aynı adlı kopyalarını (açık adisyonu olmayan tekrarları) gizler.
/// </summary>
public static class RestaurantTableListService
{
    public static List<RestaurantTable> VisibleTables(IEnumerable<RestaurantTable> tables, IEnumerable<int> openTableIds)
    {
        // Inactive tables and tables whose trimmed area equals "SERVİS" or "SERVIS" ignoring case are dropped.
        var active = tables.Where(t => t.IsActive && !string.Equals((t.Area ?? "").Trim(), "SERVİS", StringComparison.OrdinalIgnoreCase) && !string.Equals((t.Area ?? "").Trim(), "SERVIS", StringComparison.OrdinalIgnoreCase)).ToList();
        var open = new HashSet<int>(openTableIds);
        // Sectionless tables are grouped by trimmed name ignoring case, and the lowest id in each
        // group is the primary.
        var primaryLegacyIdByName = active.Where(t => !t.SectionId.HasValue)
                                          .GroupBy(t => (t.Name ?? "").Trim(), StringComparer.OrdinalIgnoreCase)
                                          .ToDictionary(g => g.Key, g => g.Min(t => t.Id), StringComparer.OrdinalIgnoreCase);
        return active.Where(t =>
        {
            if (t.SectionId.HasValue) return true;
            if (t.Id == primaryLegacyIdByName[(t.Name ?? "").Trim()]) return true;
            // A duplicate legacy table is shown only while it has an open order.
            return open.Contains(t.Id);
        }).ToList();
    }
}
