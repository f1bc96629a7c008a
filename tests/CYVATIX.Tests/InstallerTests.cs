/*
 * Drives the built installer end to end under Mono and a virtual X display, then checks the files,
 * Mono registry values and permission-call log it leaves in a per-test temporary root. Run
 * rebuilds the work, home and bin folders under that root and points HOME, the XDG folders, the
 * Mono registry and PATH there, so the real user environment is left alone. UpdateOverOldInstall
 * seeds an earlier install and updates over it, and both the update and uninstall tests start from
 * it. Dispose deletes the whole root.
 */
using System.Diagnostics;
using Xunit;

namespace CYVATIX.Tests;

/// <summary>
/// Runs the built installer (QuasaNo/bin/&lt;Configuration&gt;/net48/QuasaNo.exe) under Mono as a
/// user would, inside xvfb-run, with a temp HOME, a temp Mono registry and a temp working folder
/// (the installer's fixed C:\ folders land there as plain folder names).
/// </summary>
public sealed class InstallerTests : IDisposable
{
    /// <summary>
    /// Created once per test instance, since xUnit builds a new class instance for each test; every
    /// other path in the class hangs off it.
    /// </summary>
    readonly string root = Directory.CreateTempSubdirectory("galrelix-installer-").FullName;
    string Target => Path.Combine(root, "target");
    string Registry => Path.Combine(root, "registry");
    string IcaclsLog => Path.Combine(root, "icacls.log");

    static string InstallerExe()
    {
        // bin/<Configuration>/<tfm>/ of the test project names the configuration to look for.
        var configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir is not null && dir.GetFiles("*.slnx").Length == 0) dir = dir.Parent;
        Assert.NotNull(dir);
        var exe = Path.Combine(dir!.FullName, "QuasaNo", "bin", configuration, "net48", "QuasaNo.exe");
        Assert.True(File.Exists(exe), "Installer not built: " + exe);
        return exe;
    }

    (int Code, string Error) Run(params string[] args)
    {
        var work = Directory.CreateDirectory(Path.Combine(root, "work")).FullName;
        var home = Directory.CreateDirectory(Path.Combine(root, "home")).FullName;
        var psi = new ProcessStartInfo("xvfb-run") { WorkingDirectory = work, RedirectStandardOutput = true, RedirectStandardError = true };
        // The -a flag lets xvfb-run pick a free display number, so concurrent runs don't collide
        // on one display.
        foreach (var a in new[] { "-a", "mono", InstallerExe() }.Concat(args)) psi.ArgumentList.Add(a);
        psi.Environment.Remove("DISPLAY");
        psi.Environment["HOME"] = home;
        psi.Environment["XDG_DATA_HOME"] = Path.Combine(home, ".local", "share");
        psi.Environment["XDG_CONFIG_HOME"] = Path.Combine(home, ".config");
        psi.Environment["MONO_REGISTRY_PATH"] = Registry;
        psi.Environment["LANG"] = "C.UTF-8";
        // A stand-in icacls.exe on PATH records the folders the installer grants rights on.
        var bin = Directory.CreateDirectory(Path.Combine(root, "bin")).FullName;
        // The script appends its first argument, one line per call, to the log that the update
        // test compares exactly.
        File.WriteAllText(Path.Combine(bin, "icacls.exe"), $"#!/bin/sh\necho \"$1\" >> '{IcaclsLog}'\n");
        File.SetUnixFileMode(Path.Combine(bin, "icacls.exe"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        psi.Environment["PATH"] = bin + ":" + Environment.GetEnvironmentVariable("PATH");
        using var p = Process.Start(psi)!;
        // Both streams are read asynchronously before waiting, so a full pipe buffer cannot stall
        // the installer; the two are joined into the returned message.
        var output = p.StandardOutput.ReadToEndAsync();
        var error = p.StandardError.ReadToEndAsync();
        // 180_000 ms is three minutes; a hung installer fails the test instead of blocking it.
        Assert.True(p.WaitForExit(180_000), "installer timed out");
        return (p.ExitCode, output.Result + error.Result);
    }

    static string[] Launchers => new[] { "ACIL KURTARMA.cmd", "GALRELIX BAGLANTI ONAR.cmd", "GALRELIX_FIREWALL.ps1", "GALRELIX_BAGLANTI_ONAR.ps1", "GALRELIX_SISTEM_ONAR.ps1" };

    /// <summary>
    /// Mono keeps each registry key's values in a values.xml file; this returns the one mentioning
    /// the program, or "" when none exists, and SingleOrDefault throws if several match.
    /// </summary>
    string UninstallEntry => Directory.EnumerateFiles(Registry, "values.xml", SearchOption.AllDirectories)
        .Select(File.ReadAllText).SingleOrDefault(x => x.Contains("GALRELIX RESTORAN")) ?? "";

    void UpdateOverOldInstall()
    {
        Directory.CreateDirectory(Target);
        // Plain text contents let later asserts tell these old files apart from the extracted
        // payload.
        File.WriteAllText(Path.Combine(Target, "GALRELIX_RESTORAN.exe"), "eski program");
        File.WriteAllText(Path.Combine(Target, "GALRELIX_RESTORAN.runtimeconfig.json"), "eski ayar");
        File.WriteAllText(Path.Combine(Target, "cyvatix.db"), "veri");
        var (code, error) = Run("/update", "/target=" + Target);
        Assert.True(code == 0, error);
    }

    [Fact]
    public void Update_ExtractsPayload_KeepsDataFiles_AndRecordsInstall()
    {
        UpdateOverOldInstall();

        var exe = File.ReadAllBytes(Path.Combine(Target, "GALRELIX_RESTORAN.exe"));
        // The MZ header shows the executable was replaced by the real payload, while the
        // runtimeconfig and database keep their seeded text.
        Assert.Equal("MZ", System.Text.Encoding.ASCII.GetString(exe, 0, 2));
        Assert.Equal("eski ayar", File.ReadAllText(Path.Combine(Target, "GALRELIX_RESTORAN.runtimeconfig.json")));
        Assert.Equal("veri", File.ReadAllText(Path.Combine(Target, "cyvatix.db")));
        foreach (var name in Launchers) Assert.True(File.Exists(Path.Combine(Target, name)), name);
        Assert.Contains(Target, UninstallEntry);
        Assert.Contains("/uninstall", UninstallEntry);
        // Users get modify rights on the backup folder only, never on the program folder.
        Assert.Equal(new[] { @"C:\GALRELIX RESTORAN YEDEK" }, File.ReadAllLines(IcaclsLog));
    }

    [Fact]
    public void Uninstall_AfterUpdate_RemovesRecordedFiles_KeepsData()
    {
        UpdateOverOldInstall();

        var (code, error) = Run("/uninstall");

        Assert.True(code == 0, error);
        Assert.False(File.Exists(Path.Combine(Target, "GALRELIX_RESTORAN.exe")));
        foreach (var name in Launchers) Assert.False(File.Exists(Path.Combine(Target, name)), name);
        Assert.Equal("veri", File.ReadAllText(Path.Combine(Target, "cyvatix.db")));
        Assert.Equal("", UninstallEntry);
        // On Linux the fixed C:\ backup path is just a folder name inside work, and it must
        // survive uninstall.
        Assert.True(Directory.Exists(Path.Combine(root, "work", @"C:\GALRELIX RESTORAN YEDEK")));
    }

    [Fact]
    public void Update_WithEmptyTarget_Fails()
    {
        // An empty /target= value must make the installer exit nonzero with its error message.
        var (code, error) = Run("/update", "/target=");

        Assert.NotEqual(0, code);
        Assert.Contains("Güncelleme hedef klasörü belirtilmedi.", error);
    }

    public void Dispose() => Directory.Delete(root, true);
}
