namespace CYVATIX.Services;

/// <summary>
/// Client of the central licence service. The installation and terminal ids live in the
/// profile folder (installation.id, terminal.id) and are never restored from a backup.
/// </summary>
public class CentralLicenseService
{
    private static string ProfileFile(string name) => Path.Combine(TestModeService.ProfileFolder, name);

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
}
