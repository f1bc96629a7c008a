using System.Security.Cryptography;
using CYVATIX.Data;
using CYVATIX.Models;

namespace CYVATIX.Services;

/// <summary>
/// The local registration: the newest CustomerRegistrations row. A database's first registration
/// is a 3-day trial; only the central licence server can approve a licence.
/// </summary>
public class LicenseService
{
    /// <summary>
    /// The licence number a local trial holds until the central server gives it one: none. A
    /// register paired with a blank licence field therefore matches a main register that is
    /// still on its local trial.
    /// </summary>
    public const string TrialLicenseNumber = "";

    public CustomerRegistration? GetRegistration()
    {
        using var db = new AppDbContext();
        return db.CustomerRegistrations.OrderByDescending(x => x.Id).FirstOrDefault();
    }

    /// <summary>An approved licence, or a trial whose end date has not passed.</summary>
    public bool IsTrialActive()
    {
        var reg = GetRegistration();
        if (reg == null) return false;
        return reg.LicenseApproved || DateTime.Now < reg.TrialEndDate;
    }

    public CustomerRegistration CreateRegistration(string authorizedName, string businessName, string phone, int extraRegisterCount)
    {
        var now = DateTime.Now;
        // Registering again keeps the earliest trial this database holds that the server never approved.
        using var db = new AppDbContext();
        var earlier = db.CustomerRegistrations.Where(x => !x.LicenseApproved).OrderBy(x => x.TrialStartDate).FirstOrDefault();
        var reg = new CustomerRegistration
        {
            RegistrationDate = now,
            AuthorizedName = authorizedName,
            BusinessName = businessName,
            PhoneNumber = phone,
            LicenseKey = NewLicenseKey(),
            LicenseNumber = TrialLicenseNumber,
            LicenseStatus = "Trial",
            LicenseApproved = false,
            TrialStartDate = earlier?.TrialStartDate ?? now,
            TrialEndDate = earlier?.TrialEndDate ?? now.AddDays(3),
            RequestedRegisterCount = extraRegisterCount
        };
        SaveRegistration(reg);
        return reg;
    }

    public void SaveRegistration(CustomerRegistration registration)
    {
        using var db = new AppDbContext();
        db.CustomerRegistrations.Update(registration);
        db.SaveChanges();
    }

    /// <summary>
    /// The key shown to the customer to quote to support. It identifies the registration only;
    /// nothing accepts it as a licence.
    /// </summary>
    private static string NewLicenseKey()
    {
        var hex = Convert.ToHexString(RandomNumberGenerator.GetBytes(8));
        return string.Join("-", Enumerable.Range(0, 4).Select(i => hex.Substring(i * 4, 4)));
    }
}
