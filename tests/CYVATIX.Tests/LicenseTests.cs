using System.Net;
using System.Net.Sockets;
using System.Text;
using CYVATIX.Data;
using CYVATIX.Services;

namespace CYVATIX.Tests;

public class LicenseTests
{
    [Fact]
    public void NewRegistrationIsATrialActiveNowAndInactiveOnceItsEndDateHasPassedEvenIfRegisteredAgain()
    {
        using (var db = new AppDbContext())
        {
            // Clears earlier rows in the shared database so GetRegistration returns the
            // registration created here.
            db.CustomerRegistrations.RemoveRange(db.CustomerRegistrations);
            db.SaveChanges();
        }
        var licence = new LicenseService();
        var reg = licence.CreateRegistration("Ayşe Yılmaz", "Test Lokanta", "05321234567", 1);

        var stored = licence.GetRegistration();
        Assert.NotNull(stored);
        Assert.Equal(reg.Id, stored!.Id);
        Assert.Equal("Trial", stored.LicenseStatus);
        Assert.False(stored.LicenseApproved);
        Assert.False(string.IsNullOrWhiteSpace(stored.LicenseKey));
        Assert.Equal(TimeSpan.FromDays(3), stored.TrialEndDate - stored.TrialStartDate);
        Assert.True(licence.IsTrialActive());

        stored.TrialEndDate = DateTime.Now.AddMinutes(-1);
        licence.SaveRegistration(stored);
        Assert.False(licence.IsTrialActive());

        // Registering again keeps the ended trial's end date instead of starting a new three-day
        // trial.
        var again = licence.CreateRegistration("Ayşe Yılmaz", "Test Lokanta", "05321234567", 1);
        Assert.Equal(stored.TrialEndDate, again.TrialEndDate);
        Assert.False(licence.IsTrialActive());
    }

    [Fact]
    public async Task OfflineStartRefusesAHandWrittenStatusFileAndAnEndedCachedLicence()
    {
        var licence = new LicenseService();
        var reg = licence.CreateRegistration("Ayşe Yılmaz", "Test Lokanta", "05321234567", 1);
        reg.TrialEndDate = DateTime.Now.AddMinutes(-1);
        licence.SaveRegistration(reg);
        var central = new CentralLicenseService();
        // The offline part of App.CheckRegistrationAndLicense.
        bool StartPasses()
        {
            var status = central.GetCachedStatus();
            if (status != null) central.ApplyToLocalRegistration(status);
            // A missing cache counts as usable. Both the cached status and the local trial must
            // allow the start.
            return (status?.CanUse ?? true) && licence.IsTrialActive();
        }

        // The file claims canUse and a later trial end, but the start must still fail because the
        // local trial has ended.
        File.WriteAllText(Path.Combine(TestModeService.ProfileFolder, "license-status-cache.json"), """{"canUse":true,"licenseApproved":true,"trialEndDate":"2031-01-01T00:00:00"}""");
        Assert.False(StartPasses());

        // The :s format writes the date as yyyy-MM-ddTHH:mm:ss with no zone, the same form as the
        // other dates.
        var ended = $$"""{"canUse":true,"licenseApproved":true,"licenseEndDate":"{{DateTime.Now.AddDays(-1):s}}"}""";
        // The handler answers every request, so nothing is sent to this address.
        using var answering = new HttpClient(new FixedAnswer(ended)) { BaseAddress = new Uri("http://127.0.0.1/") };
        // The fetched answer still says CanUse. StartPasses reads it back from the cache, and its
        // licence end date of yesterday must still block the start.
        Assert.True((await new CentralLicenseService(answering).GetStatusAsync())!.CanUse);
        Assert.False(StartPasses());
    }

    [Fact]
    public void RestoredBackupBringsBackItsRowsAndKeepsThisInstallationIdAndOnlyAnApprovedClaimMovesTheBinding()
    {
        var licence = new LicenseService();
        var central = new CentralLicenseService();
        var reg = licence.CreateRegistration("Ayşe Yılmaz", "Yedek Lokanta", "05321234567", 1);
        // The backed-up registration is bound to another computer's fingerprint.
        reg.DeviceFingerprint = "BASKA-PC";
        licence.SaveRegistration(reg);
        var zip = BackupService.CreateManualBackup();

        // The installation id is set after the backup; the restore must not overwrite it.
        central.SaveInstallationId("BU-PC");
        licence.CreateRegistration("Ayşe Yılmaz", "Sonraki Lokanta", "05321234567", 1);
        BackupService.RestoreBackup(zip);

        Assert.Equal((reg.Id, "Yedek Lokanta"), (licence.GetRegistration()!.Id, licence.GetRegistration()!.BusinessName));
        Assert.Equal("BU-PC", central.GetInstallationId());
        // The restored binding names another computer. Only an apply with bindThisComputer moves
        // it to this one.
        Assert.False(DeviceBindingService.ValidateOrBindMainRegister(out _));
        central.ApplyToLocalRegistration(new CentralLicenseStatus { CanUse = true });
        Assert.False(DeviceBindingService.ValidateOrBindMainRegister(out _));
        central.ApplyToLocalRegistration(new CentralLicenseStatus { CanUse = true }, bindThisComputer: true);
        Assert.True(DeviceBindingService.ValidateOrBindMainRegister(out _));
    }

    [Fact]
    public async Task UnreachableHostGivesNullAndTheLastAnswerStaysCached()
    {
        // The earlier answer comes from an in-memory handler: no request leaves the process.
        const string answer = """{"licenseNumber":"0042","licenseStatus":"Inactive","canUse":false,"maxRegisters":2}""";
        using var answering = new HttpClient(new FixedAnswer(answer)) { BaseAddress = new Uri("http://127.0.0.1/") };
        var first = await new CentralLicenseService(answering).GetStatusAsync(true);
        Assert.Equal("0042", first?.LicenseNumber);

        // Then the host is a closed loopback port.
        using var unreachable = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{ClosedPort()}/") };
        var central = new CentralLicenseService(unreachable);
        Assert.Null(await central.GetStatusAsync(true));
        Assert.Null(await central.GetOrRegisterStatusAsync());
        var claim = await central.ClaimExistingLicenseAsync("0042", "05321234567", true, null);
        Assert.False(claim.Ok);
        Assert.Null(claim.Status);

        var cached = central.GetCachedStatus();
        Assert.NotNull(cached);
        // The first answer survives the failed calls that follow.
        Assert.Equal(("0042", "Inactive", false, 2), (cached!.LicenseNumber, cached.LicenseStatus, cached.CanUse, cached.MaxRegisters));
        Assert.NotNull(cached.CachedAt);
    }

    /// <summary>
    /// Port 0 makes the system pick a free port. Once Stop runs, connections to it are refused,
    /// unless another process takes the port in the meantime.
    /// </summary>
    private static int ClosedPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Returns the same 200 JSON answer for every request, whatever its path.
    /// </summary>
    private sealed class FixedAnswer(string json) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json, Encoding.UTF8, "application/json") });
    }
}
