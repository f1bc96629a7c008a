/*
 * Checks whether the signed-in user holds a permission code, with a variant that warns on refusal.
 */
using CYVATIX.Data;

namespace CYVATIX.Services;

public static class PermissionService
{
    public static readonly string[] All =
    [
        "sales","cancel","return","complimentary","payment","openaccount","package","courier",
        "products","stock","reports","dayend","users","tables","settings","patron","license","income","orders"
    ];

    public static bool Has(string permission)
    {
        // These two roles pass without a lookup; other users are reloaded on each call.
        if (UserSession.Role is "Patron" or "Yönetici") return true;
        using var db = new AppDbContext();
        var user = db.Users.Find(UserSession.UserId);
        if (user == null) return false;
        // For example, "sales, Reports" grants "reports" because entries are trimmed and compared
        // ignoring case.
        var codes = (user.Permissions ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return codes.Contains(permission, StringComparer.OrdinalIgnoreCase);
    }

    public static bool Demand(string permission)
    {
        if (Has(permission)) return true;
        System.Windows.MessageBox.Show("Bu işlem için yetkiniz bulunmuyor.", "GALRELIX RESTORAN - YETKİ", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        return false;
    }
}
