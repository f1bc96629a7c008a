namespace CYVATIX.Services;

/// <summary>
/// Varsayılan restoran menü kategorileri; garson uygulaması kategorileri bu sırayla, kalanları
/// alfabetik olarak listeler.
/// </summary>
public static class CategoryService
{
    public static readonly string[] DefaultNames = { "Çorbalar", "Salatalar", "Ana Yemekler", "Tatlılar", "İçecekler" };
}
