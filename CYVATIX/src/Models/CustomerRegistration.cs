/*
 * Holds one customer's registration and licensing record: business and contact details, license
 * key and number, device fingerprint, trial start and end dates, and requested register count.
 * Status starts as "Trial", approval as false, and register count as one.
 */
namespace CYVATIX.Models;

public class CustomerRegistration
{
    public int Id { get; set; }
    public DateTime RegistrationDate { get; set; }
    public string AuthorizedName { get; set; } = "";
    public string BusinessName { get; set; } = "";
    public string PhoneNumber { get; set; } = "";
    public string LicenseKey { get; set; } = "";
    public string LicenseNumber { get; set; } = "";
    public string LicenseStatus { get; set; } = "Trial";
    public string DeviceFingerprint { get; set; } = "";
    public DateTime TrialStartDate { get; set; }
    public DateTime TrialEndDate { get; set; }
    public int RequestedRegisterCount { get; set; } = 1;
    public bool LicenseApproved { get; set; }
}
