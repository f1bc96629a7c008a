/*
 * Keeps a user-chosen order of section ids in a JSON file under the profile folder, and stores the
 * salon's hidden state as a section row named with the marker. DisplayOrder merges the saved order
 * with the current ids, and MoveDisplaySection rewrites the file from that merged list.
 * VisibleSections leaves out the marker row. DefaultSectionId returns 0 for the salon while it is
 * visible.
 */
namespace CYVATIX.Services;

using System.IO;
using System.Text.Json;
using CYVATIX.Data;
using CYVATIX.Models;

/// <summary>
/// Restoran bölümlerinin görüntülenme sırasını profil klasöründe yerel olarak saklar.
/// Salon bölümünün gizliliği, özel adlı bir işaret bölümü kaydıyla tutulur.
/// </summary>
public static class RestaurantSectionService
{
    public const string HiddenSalonMarker = "__GALRELIX_INTERNAL_HIDE_SALON_SECTION__";
    private static string OrderPath => Path.Combine(TestModeService.ProfileFolder, "section-display-order.json");

    public static List<int> DisplayOrder(IEnumerable<int> sectionIds)
    {
        var current = sectionIds.Distinct().ToList();
        // If the file is missing or unreadable, the input order is returned as is.
        try
        {
            var persisted = JsonSerializer.Deserialize<List<int>>(File.ReadAllText(OrderPath)) ?? [];
            // Saved ids still present come first in their saved order, then new ids in input
            // order. For example, saved [3,1] with current [1,2,3] gives [3,1,2].
            return persisted.Distinct().Where(current.Contains).Concat(current.Where(x => !persisted.Contains(x))).ToList();
        }
        catch { return current; }
    }

    public static void MoveDisplaySection(IEnumerable<int> ids, int fromId, int beforeId)
    {
        var sequence = DisplayOrder(ids);
        // Nothing changes if fromId equals beforeId, fromId is unknown, or beforeId is not in the
        // list.
        if (fromId == beforeId || !sequence.Remove(fromId)) return;
        int target = sequence.IndexOf(beforeId);
        if (target < 0) return;
        sequence.Insert(target, fromId);
        Directory.CreateDirectory(TestModeService.ProfileFolder);
        // The list is written to a temporary file and then moved over the target, so the file is
        // replaced as a whole.
        string tmp = OrderPath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(sequence));
        File.Move(tmp, OrderPath, true);
    }

    public static IQueryable<RestaurantSection> VisibleSections(AppDbContext db)
        => db.RestaurantSections.Where(x => x.Name != HiddenSalonMarker);

    public static bool IsSalonVisible(AppDbContext db)
        => !db.RestaurantSections.Any(x => x.Name == HiddenSalonMarker);

    /// <summary>
    /// When the salon is hidden and no other section exists, FirstOrDefault also yields 0.
    /// </summary>
    public static int DefaultSectionId(AppDbContext db)
        => IsSalonVisible(db)
            ? 0
            : VisibleSections(db).OrderBy(x => x.SortOrder).ThenBy(x => x.Id).Select(x => x.Id).FirstOrDefault();

    /// <summary>
    /// Changes are only tracked here, so the caller must call SaveChanges. The marker row gets
    /// SortOrder -1.
    /// </summary>
    public static void SetSalonVisible(AppDbContext db, bool visible)
    {
        var marker = db.RestaurantSections.FirstOrDefault(x => x.Name == HiddenSalonMarker);
        if (visible && marker != null) db.RestaurantSections.Remove(marker);
        if (!visible && marker == null) db.RestaurantSections.Add(new() { Name = HiddenSalonMarker, SortOrder = -1 });
    }
}
