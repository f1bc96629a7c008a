namespace CYVATIX.Services;

/// <summary>
/// The signed-in user. Filled by the login screen, read by PermissionService and the views;
/// Clear() is the log-out.
/// </summary>
public static class UserSession
{
    public static int UserId { get; set; }
    public static string Username { get; set; } = "";
    public static string Role { get; set; } = "";
    public static string DisplayName { get; set; } = "";
    public static string BusinessName { get; set; } = "";
    public static SessionUser? CurrentUser { get; set; }

    public static void Clear()
    {
        UserId = 0;
        Username = "";
        Role = "";
        DisplayName = "";
        BusinessName = "";
        CurrentUser = null;
    }
}

/// <summary>The signed-in user as the receipts print it: the business it works for.</summary>
public sealed class SessionUser
{
    public string BusinessName { get; set; } = "";
}
