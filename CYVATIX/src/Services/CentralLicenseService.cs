using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using CYVATIX.Models;

[assembly: InternalsVisibleTo("CYVATIX.Tests")]

namespace CYVATIX.Services;

/// <summary>
/// Client of the central licence service. The installation and terminal ids live in the
/// profile folder (installation.id, terminal.id) and are never restored from a backup.
/// The server's answer is the only one that can say "can use"; when it cannot be reached the
/// calls give null and the callers fall back to the last cached answer or the local trial.
/// </summary>
public class CentralLicenseService
{
    private static readonly HttpClient SharedHttp = new()
    {
        BaseAddress = new Uri("https://licensing.example"),
        Timeout = TimeSpan.FromSeconds(8)
    };

    private readonly HttpClient _http;

    public CentralLicenseService() : this(SharedHttp) { }

    /// <summary>Only for tests, which point it at a closed loopback port.</summary>
    internal CentralLicenseService(HttpClient http) => _http = http;

    private static string ProfileFile(string name) => Path.Combine(TestModeService.ProfileFolder, name);

    private static string CacheFile => ProfileFile("license-status-cache.json");

    public string GetInstallationId() => ReadOrCreateId("installation.id");

    public string GetTerminalId() => ReadOrCreateId("terminal.id");

    private static string ReadOrCreateId(string name)
    {
        var path = ProfileFile(name);
        var backup = path + ".backup";
        foreach (var candidate in new[] { path, backup })
        {
            var existing = File.Exists(candidate) ? File.ReadAllText(candidate).Trim() : "";
            if (existing.Length > 0) return existing;
        }
        var id = Guid.NewGuid().ToString("N").ToUpperInvariant();
        Directory.CreateDirectory(TestModeService.ProfileFolder);
        File.WriteAllText(path, id);
        return id;
    }

    /// <summary>Writes the id the server approved, with its backup copy.</summary>
    public void SaveInstallationId(string installationId)
    {
        Directory.CreateDirectory(TestModeService.ProfileFolder);
        File.WriteAllText(ProfileFile("installation.id"), installationId.Trim());
        File.WriteAllText(ProfileFile("installation.id.backup"), installationId.Trim());
    }

    /// <summary>
    /// A new registration starts as a new installation: the old ids and the last known status
    /// are dropped, so nothing of an earlier licence carries over.
    /// </summary>
    public void StartFreshTrialInstallation()
    {
        foreach (var name in new[] { "installation.id", "installation.id.backup", "license-status-cache.json" })
        {
            var path = ProfileFile(name);
            if (File.Exists(path)) File.Delete(path);
        }
        GetInstallationId();
    }

    /// <summary>The live status of this installation, or null when the server cannot be reached or refuses.</summary>
    public async Task<CentralLicenseStatus?> GetStatusAsync(bool forceCheck = false)
    {
        var url = $"/lisans/api/client/{Uri.EscapeDataString(GetInstallationId())}/status" +
                  $"?terminalId={Uri.EscapeDataString(GetTerminalId())}&forceCheck={(forceCheck ? "true" : "false")}";
        return await ReadStatusAsync(() => _http.GetAsync(url)).ConfigureAwait(false);
    }

    /// <summary>
    /// The last status the server gave, or null when none was ever received or the file is not one
    /// WriteCache sealed. Once its end date (a trial's trial end) has passed it no longer grants use.
    /// </summary>
    public CentralLicenseStatus? GetCachedStatus()
    {
        try
        {
            if (!File.Exists(CacheFile)) return null;
            var status = JsonSerializer.Deserialize<CentralLicenseStatus>(PasswordVaultService.Decrypt(File.ReadAllText(CacheFile)), RestJson.Options);
            var end = status != null && !status.LicenseApproved && status.TrialEndDate != default ? status.TrialEndDate : status?.LicenseEndDate;
            if (end < DateTime.Now) status!.CanUse = status.LicenseApproved = false;
            return status;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>The live status; an installation the server does not know yet is registered from the local record.</summary>
    public async Task<CentralLicenseStatus?> GetOrRegisterStatusAsync()
    {
        var status = await GetStatusAsync().ConfigureAwait(false);
        if (status != null) return status;
        var registration = new LicenseService().GetRegistration();
        return registration == null ? null : await RegisterAsync(registration).ConfigureAwait(false);
    }

    public async Task<CentralLicenseStatus?> RegisterAsync(CustomerRegistration registration)
    {
        var payload = new
        {
            InstallationId = GetInstallationId(),
            TerminalId = GetTerminalId(),
            registration.AuthorizedName,
            registration.BusinessName,
            registration.PhoneNumber,
            registration.LicenseKey,
            registration.RequestedRegisterCount,
            Environment.MachineName
        };
        return await ReadStatusAsync(() => _http.PostAsJsonAsync("/lisans/api/client/register", payload)).ConfigureAwait(false);
    }

    /// <summary>The status of a licence number for this installation (used after a restore).</summary>
    public async Task<CentralLicenseStatus?> ResolveLicenseAsync(string licenseNumber)
    {
        var payload = new
        {
            LicenseNumber = (licenseNumber ?? "").Trim(),
            InstallationId = GetInstallationId(),
            TerminalId = GetTerminalId()
        };
        return await ReadStatusAsync(() => _http.PostAsJsonAsync("/lisans/api/client/resolve", payload)).ConfigureAwait(false);
    }

    /// <summary>
    /// Asks the server to hand an existing licence to this device. A new device may have to wait
    /// for the administrator (PendingApproval); the caller asks again with the same arguments.
    /// </summary>
    public async Task<ExistingLicenseClaimResult> ClaimExistingLicenseAsync(string licenseNumber, string phone, bool allowInstallationRebind, string? explicitInstallationId)
    {
        var payload = new
        {
            LicenseNumber = (licenseNumber ?? "").Trim(),
            PhoneNumber = (phone ?? "").Trim(),
            InstallationId = string.IsNullOrWhiteSpace(explicitInstallationId) ? GetInstallationId() : explicitInstallationId.Trim(),
            TerminalId = GetTerminalId(),
            AllowInstallationRebind = allowInstallationRebind,
            Environment.MachineName
        };
        try
        {
            using var response = await _http.PostAsJsonAsync("/lisans/api/client/claim", payload).ConfigureAwait(false);
            ExistingLicenseClaimResult? result = null;
            try { result = await response.Content.ReadFromJsonAsync<ExistingLicenseClaimResult>(RestJson.Options).ConfigureAwait(false); }
            catch { }
            if (result == null)
                return new ExistingLicenseClaimResult { Message = "Lisans sunucusu geçerli bir yanıt vermedi." };
            // Only a 2xx answer can approve.
            if (!response.IsSuccessStatusCode) result.Ok = false;
            return result;
        }
        catch (Exception ex)
        {
            return new ExistingLicenseClaimResult { Message = "Merkez lisans sunucusuna ulaşılamadı: " + ex.GetBaseException().Message };
        }
    }

    /// <summary>
    /// Registers this computer as a register of the licence. Network errors are not caught: the
    /// caller counts them as "server offline".
    /// </summary>
    public async Task<TerminalRegistrationStatus?> RegisterTerminalAsync(string terminalName, bool isMain)
    {
        var payload = new
        {
            TerminalId = GetTerminalId(),
            TerminalName = terminalName,
            IsMain = isMain,
            Environment.MachineName
        };
        using var response = await _http.PostAsJsonAsync($"/lisans/api/client/{Uri.EscapeDataString(GetInstallationId())}/terminal", payload).ConfigureAwait(false);
        return await response.Content.ReadFromJsonAsync<TerminalRegistrationStatus>(RestJson.Options).ConfigureAwait(false);
    }

    public async Task<MobileWaiterAccountsResult> GetMobileWaiterAccountsAsync()
    {
        try
        {
            var licenseKey = GetCachedStatus()?.LicenseKey;
            if (string.IsNullOrWhiteSpace(licenseKey)) licenseKey = new LicenseService().GetRegistration()?.LicenseKey ?? "";
            var url = $"/lisans/api/client/{Uri.EscapeDataString(GetInstallationId())}/mobile-waiters?licenseKey={Uri.EscapeDataString(licenseKey)}";
            using var response = await _http.GetAsync(url).ConfigureAwait(false);
            MobileWaiterAccountsResult? result = null;
            try { result = await response.Content.ReadFromJsonAsync<MobileWaiterAccountsResult>(RestJson.Options).ConfigureAwait(false); }
            catch { }
            if (result == null)
                return new MobileWaiterAccountsResult { Message = "Garson hesapları alınamadı (HTTP " + (int)response.StatusCode + ")." };
            if (!response.IsSuccessStatusCode) result.Success = false;
            return result;
        }
        catch (Exception ex)
        {
            return new MobileWaiterAccountsResult { Message = "Merkez lisans sunucusuna ulaşılamadı: " + ex.GetBaseException().Message };
        }
    }

    /// <summary>
    /// Keeps a waiter seat count that the accounts endpoint confirmed in the cached status, where
    /// the mobile waiter server reads its limit.
    /// </summary>
    public void SaveVerifiedWaiterEntitlement(CentralLicenseStatus status, int maxMobileWaiters)
    {
        status.MobileWaiterEnabled = maxMobileWaiters > 0;
        status.MaxMobileWaiters = maxMobileWaiters;
        WriteCache(status);
    }

    /// <summary>
    /// Copies the server's verdict onto the local registration (newest row), if there is one. Only
    /// a claim the server approved binds the registration to this computer.
    /// </summary>
    public void ApplyToLocalRegistration(CentralLicenseStatus status, bool bindThisComputer = false)
    {
        var licenseService = new LicenseService();
        var registration = licenseService.GetRegistration();
        if (registration == null) return;
        if (!string.IsNullOrWhiteSpace(status.AuthorizedName)) registration.AuthorizedName = status.AuthorizedName;
        if (!string.IsNullOrWhiteSpace(status.BusinessName)) registration.BusinessName = status.BusinessName;
        if (!string.IsNullOrWhiteSpace(status.PhoneNumber)) registration.PhoneNumber = status.PhoneNumber;
        if (!string.IsNullOrWhiteSpace(status.LicenseKey)) registration.LicenseKey = status.LicenseKey;
        if (!string.IsNullOrWhiteSpace(status.LicenseNumber)) registration.LicenseNumber = status.LicenseNumber;
        if (!string.IsNullOrWhiteSpace(status.LicenseStatus)) registration.LicenseStatus = status.LicenseStatus;
        registration.LicenseApproved = status.LicenseApproved;
        if (status.TrialStartDate != default) registration.TrialStartDate = status.TrialStartDate;
        if (status.TrialEndDate != default) registration.TrialEndDate = status.TrialEndDate;
        if (bindThisComputer) registration.DeviceFingerprint = DeviceBindingService.CurrentFingerprint();
        licenseService.SaveRegistration(registration);
    }

    /// <summary>
    /// Sends one request and reads a status from a 2xx answer, which becomes the cached status.
    /// Anything else (no connection, timeout, refusal, unreadable body) gives null.
    /// </summary>
    private static async Task<CentralLicenseStatus?> ReadStatusAsync(Func<Task<HttpResponseMessage>> send)
    {
        try
        {
            using var response = await send().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return null;
            var status = await response.Content.ReadFromJsonAsync<CentralLicenseStatus>(RestJson.Options).ConfigureAwait(false);
            if (status != null) WriteCache(status);
            return status;
        }
        catch
        {
            return null;
        }
    }

    private static void WriteCache(CentralLicenseStatus status)
    {
        status.CachedAt = DateTime.Now;
        Directory.CreateDirectory(TestModeService.ProfileFolder);
        var tmp = CacheFile + ".tmp";
        File.WriteAllText(tmp, PasswordVaultService.Encrypt(JsonSerializer.Serialize(status, RestJson.Options)));
        File.Move(tmp, CacheFile, true);
    }
}
