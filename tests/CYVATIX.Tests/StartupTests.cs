/*
 * Checks start-up services against the temporary test profile. It covers binding a registration to
 * the first device fingerprint, the static terminal login password hash, and role-based
 * permissions read through the static UserSession. It also covers the diagnostic zip package and
 * the last logged error. The binding test gets its own SQLite file from TestProfile.NewDatabase,
 * while the permission test writes a user into the profile's default database through the
 * parameterless AppDbContext. Static session and password state is cleared before and after use so
 * that each test starts from the empty state.
 */
using System.IO.Compression;
using CYVATIX.Data;
using CYVATIX.Models;
using CYVATIX.Services;

namespace CYVATIX.Tests;

public class StartupTests
{
    [Fact]
    public void RegistrationIsBoundToTheFirstComputerAndRefusedOnAnother()
    {
        // A fresh database file per run, so the one registration added next is the only row and
        // the Single() calls below cannot meet leftovers.
        using var db = new AppDbContext(TestProfile.NewDatabase("binding"), false);
        db.CustomerRegistrations.Add(new CustomerRegistration { BusinessName = "Test Lokanta", TrialStartDate = DateTime.Now, TrialEndDate = DateTime.Now.AddDays(3) });
        db.SaveChanges();

        // With no fingerprint stored yet, the first call binds PC-A and succeeds; its out message
        // is discarded.
        Assert.True(DeviceBindingService.ValidateOrBindMainRegister(db, "PC-A", out _));
        Assert.Equal("PC-A", db.CustomerRegistrations.Single().DeviceFingerprint);

        // A second device is refused and the stored fingerprint stays PC-A, so the first binding
        // is never overwritten; the repeated PC-A call afterwards shows the bound device still
        // passes.
        Assert.False(DeviceBindingService.ValidateOrBindMainRegister(db, "PC-B", out var refused));
        Assert.Contains("başka bir bilgisayara bağlı", refused);
        Assert.Equal("PC-A", db.CustomerRegistrations.Single().DeviceFingerprint);

        Assert.True(DeviceBindingService.ValidateOrBindMainRegister(db, "PC-A", out _));
    }

    [Fact]
    public void TerminalLoginPasswordOnceSetVerifiesOnlyTheRightPassword()
    {
        // The hash is static and may be left over from another test, so it is cleared first; with
        // no hash, Verify fails even for the password set next.
        TerminalLoginPasswordService.ClearCurrentHash();
        Assert.False(TerminalLoginPasswordService.HasPassword);
        Assert.False(TerminalLoginPasswordService.Verify("4321"));

        TerminalLoginPasswordService.ApplyCurrentHash(PasswordHelper.HashPassword("4321"));
        Assert.True(TerminalLoginPasswordService.HasPassword);
        Assert.True(TerminalLoginPasswordService.Verify("4321"));
        Assert.False(TerminalLoginPasswordService.Verify("1234"));
        // Once a hash is set, an empty entry is refused like any wrong password.
        Assert.False(TerminalLoginPasswordService.Verify(""));

        TerminalLoginPasswordService.ClearCurrentHash();
        Assert.False(TerminalLoginPasswordService.HasPassword);
    }

    [Fact]
    public void PatronAndManagerHaveEveryPermissionOtherRolesOnlyTheirListedOnes()
    {
        int cashierId;
        using (var db = new AppDbContext())
        {
            // The GUID suffix keeps the username unique in the shared profile database. The
            // permission list mixes case and has a space after the comma, yet the test expects
            // both "sales" and "cancel" to pass.
            var cashier = new User { Username = "kasiyer-" + Guid.NewGuid().ToString("N"), Role = "Kasiyer", Permissions = "sales, Cancel", IsActive = true };
            db.Users.Add(cashier);
            db.SaveChanges();
            cashierId = cashier.Id;
        }
        try
        {
            // For these two roles every entry of PermissionService.All passes with no user id set
            // at all.
            foreach (var role in new[] { "Patron", "Yönetici" })
            {
                UserSession.Clear();
                UserSession.Role = role;
                Assert.All(PermissionService.All, p => Assert.True(PermissionService.Has(p)));
            }

            UserSession.Clear();
            UserSession.UserId = cashierId;
            UserSession.Role = "Kasiyer";
            Assert.True(PermissionService.Has("sales"));
            Assert.True(PermissionService.Has("cancel"));
            // Exactly two entries of All pass, so the cashier gets nothing beyond its listed
            // permissions from its role.
            Assert.Equal(2, PermissionService.All.Count(PermissionService.Has));

            // A role that is not Patron/Yönetici with no user behind it gets nothing.
            UserSession.UserId = 0;
            Assert.False(PermissionService.Has("sales"));
        }
        finally
        {
            // Resets the static session even when an assertion fails, so no later test inherits a
            // role or user id.
            UserSession.Clear();
        }
    }

    [Fact]
    public void DiagnosticPackageHoldsTheLogsAndSettingsAndLastErrorIsTheNewestLogEntry()
    {
        Directory.CreateDirectory(TestModeService.ProfileFolder);
        // Two log entries separated by a blank line. The test expects LastError to be built from
        // the newer entry's bracketed header and its first exception line, joined by " - ", with
        // the stack line dropped.
        File.WriteAllText(Path.Combine(TestModeService.MainAppFolder, "startup_error.log"),
            "[2025-01-02 10:00:00] Eski hata\r\nSystem.Exception: birinci\r\n\r\n[2025-01-03 11:00:00] Arka plan görevi\r\nSystem.Exception: ikinci\r\n   at X\r\n\r\n");
        File.WriteAllText(Path.Combine(TestModeService.ProfileFolder, "print-settings.json"), "{}");
        // A file type the package must skip, checked together with the rule that no .db file goes
        // in.
        File.WriteAllText(Path.Combine(TestModeService.ProfileFolder, "not-included.hash"), "x");

        Assert.Equal("[2025-01-03 11:00:00] Arka plan görevi - System.Exception: ikinci", DiagnosticService.LastError);

        // CreatePackage returns the path of a zip; only entry names are compared, not their
        // folders.
        var file = DiagnosticService.CreatePackage();
        using var zip = ZipFile.OpenRead(file);
        var names = zip.Entries.Select(x => x.Name).ToList();
        Assert.Contains("startup_error.log", names);
        Assert.Contains("print-settings.json", names);
        Assert.DoesNotContain("not-included.hash", names);
        Assert.DoesNotContain(names, n => n.EndsWith(".db"));
    }
}
