/*
 * Recognises the license number 67 and a terminal named KASA-2; IsLocalMain0067 reads the newest
 * customer registration from the local database and returns false on any database error.
 */
using System;
using System.Linq;
using CYVATIX.Data;

namespace CYVATIX.Services;

internal static class Kasa0067Exception
{
    internal const int AllowedRegisters = 2;

    /// <summary>
    /// Whitespace and then leading zeros are stripped before the exact comparison, so "0067" and "
    /// 67 " match but "670" and "6 7" do not.
    /// </summary>
    internal static bool IsLicense0067(string licenseNumber)
        => string.Equals((licenseNumber ?? string.Empty).Trim().TrimStart('0'), "67", StringComparison.Ordinal);

    internal static bool IsExtraRegister1(string terminalName)
        => string.Equals((terminalName ?? string.Empty).Trim(), "KASA-2", StringComparison.OrdinalIgnoreCase);

    internal static bool IsLocalMain0067()
    {
        try
        {
            using var db = new AppDbContext();
            return IsLicense0067(db.CustomerRegistrations.OrderByDescending(x => x.Id).Select(x => x.LicenseNumber).FirstOrDefault());
        }
        catch { return false; }
    }
}
