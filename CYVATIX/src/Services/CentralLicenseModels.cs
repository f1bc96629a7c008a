/*
 * Plain data classes that carry the results of license, terminal, recovery and mobile-waiter
 * account operations and hold no logic. Every string property starts as an empty string and the
 * account list starts empty, so readers need no null check unless code assigns null.
 */
namespace CYVATIX.Services;

/// <summary>
/// Success and Message describe the outcome. MaxMobileWaiters is a limit reported next to the
/// account list, and this class does not check it against Accounts.Count.
/// </summary>
public sealed class MobileWaiterAccountsResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = "";
    public int MaxMobileWaiters { get; set; }
    public List<MobileWaiterAccountDto> Accounts { get; set; } = new();
}

public sealed class MobileWaiterAccountDto
{
    public int Id { get; set; }
    public string DisplayName { get; set; } = "";
    public string Username { get; set; } = "";
    public bool IsEnabled { get; set; }
    /// <summary>
    /// CreatedAt and UpdatedAt are kept as strings rather than DateTime, so the code that reads
    /// them does any parsing.
    /// </summary>
    public string CreatedAt { get; set; } = "";
    public string UpdatedAt { get; set; } = "";
}

public sealed class SimpleOperationResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = "";
}

/// <summary>
/// Ok, PendingApproval and Rejected are separate flags, and nothing here stops more than one from
/// being true. Status stays null unless it is set.
/// </summary>
public sealed class ExistingLicenseClaimResult
{
    public bool Ok { get; set; }
    public bool PendingApproval { get; set; }
    public bool Rejected { get; set; }
    public int RequestId { get; set; }
    public string Message { get; set; } = "";
    public CentralLicenseStatus? Status { get; set; }
}

public sealed class CentralLicenseStatus
{
    public int CustomerId { get; set; }
    public string AuthorizedName { get; set; } = "";
    public string BusinessName { get; set; } = "";
    public string PhoneNumber { get; set; } = "";
    public bool LicenseApproved { get; set; }
    public string LicenseStatus { get; set; } = "";
    public string LicenseKey { get; set; } = "";
    public string LicenseNumber { get; set; } = "";
    public string LicenseType { get; set; } = "";
    public string InstallationId { get; set; } = "";
    /// <summary>
    /// The trial dates are non-nullable and read as DateTime.MinValue when unset. The license,
    /// last-seen, demo-end and cache dates are nullable.
    /// </summary>
    public DateTime TrialStartDate { get; set; }
    public DateTime TrialEndDate { get; set; }
    public DateTime? LicenseStartDate { get; set; }
    public DateTime? LicenseEndDate { get; set; }
    public DateTime? LastSeenAt { get; set; }
    /// <summary>
    /// This defaults to 1 rather than 0, so a status built without setting it still reports one
    /// register.
    /// </summary>
    public int MaxRegisters { get; set; } = 1;
    public int ActiveRegisters { get; set; }
    public bool IsTerminalDemo { get; set; }
    public DateTime? TerminalDemoEndDate { get; set; }
    public bool PatronPwaEnabled { get; set; }
    public bool QrMenuEnabled { get; set; }
    public bool OnlineQrMenuEnabled { get; set; }
    public bool MobileWaiterEnabled { get; set; }
    public bool MobileWaiterEntitlementExplicit { get; set; }
    public int MaxMobileWaiters { get; set; }
    public bool CanUse { get; set; }
    public bool ReportResetAllowed { get; set; }
    public long ReportResetCommandVersion { get; set; }
    public long AdminNotificationVersion { get; set; }
    public DateTime? AdminNotificationAt { get; set; }
    public string AdminNotificationText { get; set; } = "";
    public DateTime? CachedAt { get; set; }
}

public sealed class TerminalRegistrationStatus
{
    public bool Allowed { get; set; }
    public string Message { get; set; } = "";
    public int MaxRegisters { get; set; }
    public int ActiveRegisters { get; set; }
    public bool IsDemo { get; set; }
    public DateTime? DemoEndDate { get; set; }
}

public sealed class RecoveryResult
{
    public bool Ok { get; set; }
    public string LicenseNumber { get; set; } = "";
    public string BusinessName { get; set; } = "";
    public string Message { get; set; } = "";
}
