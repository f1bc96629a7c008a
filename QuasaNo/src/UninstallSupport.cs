using System.Diagnostics;
using Microsoft.Win32;

namespace QuasaNo;

/// <summary>
/// Records an install (the file list, a copy of the setup and the Windows "installed programs"
/// entry) and removes it again for /uninstall. Backups and customer profiles are never touched.
/// </summary>
internal static class UninstallSupport
{
    const string KeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\GALRELIX RESTORAN";
    const string ManifestName = "GALRELIX_KURULUM_DOSYALARI.txt";
    const string SetupCopyName = "GALRELIX_KALDIR.exe";

    public static void Register(string target, string[] files)
    {
        // Names from earlier installs stay listed, so files a newer payload dropped are removed too.
        var manifest = Path.Combine(target, ManifestName);
        var recorded = File.Exists(manifest) ? File.ReadAllLines(manifest) : new string[0];
        File.WriteAllLines(manifest, recorded.Concat(files).Distinct(StringComparer.OrdinalIgnoreCase));
        // An update started from the kept copy itself must not copy the file onto itself.
        var setup = Path.GetFullPath(typeof(Program).Assembly.Location); var copy = Path.Combine(target, SetupCopyName);
        if (!setup.Equals(Path.GetFullPath(copy), StringComparison.OrdinalIgnoreCase)) File.Copy(setup, copy, true);
        using var key = Registry.LocalMachine.CreateSubKey(KeyPath);
        key.SetValue("DisplayName", "GALRELIX RESTORAN");
        key.SetValue("Publisher", "GALRELIX");
        key.SetValue("InstallLocation", target);
        key.SetValue("DisplayIcon", Path.Combine(target, "GALRELIX_RESTORAN.exe"));
        key.SetValue("UninstallString", "\"" + copy + "\" /uninstall");
    }

    public static void Uninstall()
    {
        string? target;
        using (var key = Registry.LocalMachine.OpenSubKey(KeyPath)) target = key?.GetValue("InstallLocation") as string;
        target ??= AppDomain.CurrentDomain.BaseDirectory;
        var manifest = Path.Combine(target, ManifestName);
        if (!File.Exists(manifest)) throw new IOException("GALRELIX RESTORAN kurulum kaydı bulunamadı.");
        // A running program would keep its files locked.
        foreach (var p in Process.GetProcessesByName("GALRELIX_RESTORAN")) try { p.Kill(); p.WaitForExit(5000); } catch { }
        var root = target.TrimEnd(Path.DirectorySeparatorChar);
        foreach (var name in File.ReadAllLines(manifest).Where(x => x.Length > 0))
        {
            var file = Path.Combine(root, name.Replace('/', Path.DirectorySeparatorChar));
            if (File.Exists(file)) File.Delete(file);
            // Payload subfolders left empty go too; the install folder itself is handled last.
            for (var dir = Path.GetDirectoryName(file); dir != null && dir.Length > root.Length && Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any(); dir = Path.GetDirectoryName(dir)) Directory.Delete(dir);
        }
        foreach (var desktop in new[] { Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Desktop") }.Where(x => !string.IsNullOrWhiteSpace(x)))
            foreach (var link in new[] { "GALRELIX RESTORAN.lnk", "GALRELIX RESTORAN.url" }.Select(x => Path.Combine(desktop, x)))
                if (File.Exists(link)) File.Delete(link);
        Registry.LocalMachine.DeleteSubKeyTree(KeyPath, false);
        File.Delete(manifest);
        // Windows keeps a running exe locked, so there the setup copy (and with it the folder) may stay.
        try { File.Delete(Path.Combine(root, SetupCopyName)); if (!Directory.EnumerateFileSystemEntries(root).Any()) Directory.Delete(root); } catch { }
    }
}
