using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using CYVATIX.Data;

namespace CYVATIX.Services;

/// <summary>
/// Ties the registration to the computer it is first used on: the first check stores this
/// computer's fingerprint in CustomerRegistration.DeviceFingerprint, and later checks refuse any
/// other computer until a claim the server approves moves it (ApplyToLocalRegistration).
/// </summary>
public static class DeviceBindingService
{
    /// <summary>
    /// A hash of the machine name and the processor architecture.
    /// </summary>
    public static string CurrentFingerprint()
    {
        var source = $"{Environment.MachineName}|{RuntimeInformation.OSArchitecture}".ToUpperInvariant();
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source)));
    }

    public static bool ValidateOrBindMainRegister(out string message)
    {
        using var db = new AppDbContext();
        return ValidateOrBindMainRegister(db, CurrentFingerprint(), out message);
    }

    /// <summary>
    /// Checks the newest registration. With no registration there is nothing to bind.
    /// </summary>
    public static bool ValidateOrBindMainRegister(AppDbContext db, string fingerprint, out string message)
    {
        var registration = db.CustomerRegistrations.OrderByDescending(x => x.Id).FirstOrDefault();
        if (registration == null)
        {
            message = "";
            return true;
        }
        if (string.IsNullOrWhiteSpace(registration.DeviceFingerprint))
        {
            registration.DeviceFingerprint = fingerprint;
            db.SaveChanges();
            message = "Lisans bu bilgisayara bağlandı.";
            return true;
        }
        if (string.Equals(registration.DeviceFingerprint, fingerprint, StringComparison.OrdinalIgnoreCase))
        {
            message = "";
            return true;
        }
        message = "Bu lisans başka bir bilgisayara bağlı ve bu bilgisayarda açılamaz.\n\nLisansı bu bilgisayara taşımak için GALRELIX destek ile iletişime geçin.";
        return false;
    }
}
