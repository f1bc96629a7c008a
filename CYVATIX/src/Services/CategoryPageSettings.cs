using System.IO;
using System.Text.Json;

namespace CYVATIX.Services;

/// <summary>
/// Satış ekranındaki kategorilerin hangi "BÖLÜM" sayfasında durduğunu profil klasöründe saklar.
/// Sayfa numaraları 1'den başlar.
/// </summary>
public static class CategoryPageSettings
{
    // SalesView.CategoriesPerPage ile aynı: sayfası atanmamış kategoriler sıraya göre 10'arlı dağılır.
    private const int CategoriesPerPage = 10;
    private static string FilePath => Path.Combine(TestModeService.ProfileFolder, "category-pages.json");

    static Dictionary<string, int> Load()
    {
        try
        {
            var saved = File.Exists(FilePath) ? JsonSerializer.Deserialize<Dictionary<string, int>>(File.ReadAllText(FilePath)) : null;
            return new Dictionary<string, int>(saved ?? new(), StringComparer.OrdinalIgnoreCase);
        }
        catch { return new(StringComparer.OrdinalIgnoreCase); }
    }

    static void Save(Dictionary<string, int> pages)
    {
        Directory.CreateDirectory(TestModeService.ProfileFolder);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(pages, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Kategorileri verilen sırayla sayfalara dağıtır. Boş listede bile 1. sayfa döner.
    /// </summary>
    public static Dictionary<int, List<string>> Group(List<string> categories)
    {
        var pages = Load();
        var result = new Dictionary<int, List<string>>();
        for (var i = 0; i < categories.Count; i++)
        {
            var page = pages.TryGetValue(categories[i], out var p) ? p : i / CategoriesPerPage + 1;
            if (!result.TryGetValue(page, out var list)) result[page] = list = new List<string>();
            list.Add(categories[i]);
        }
        if (result.Count == 0) result[1] = new List<string>();
        return result;
    }

    /// <summary>
    /// Kategoriyi sayfaya sabitler; artık listede olmayan kategorilerin kayıtları silinir.
    /// </summary>
    public static void Assign(string category, int page, List<string> all)
    {
        var pages = Load();
        foreach (var gone in pages.Keys.Where(x => !all.Contains(x, StringComparer.OrdinalIgnoreCase)).ToList()) pages.Remove(gone);
        pages[category] = page;
        Save(pages);
    }

    public static void Rename(string oldName, string newName)
    {
        var pages = Load();
        if (!pages.Remove(oldName, out var page)) return;
        pages[newName] = page;
        Save(pages);
    }
}
