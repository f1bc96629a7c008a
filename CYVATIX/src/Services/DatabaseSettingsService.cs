/*
 * Holds the database and terminal configuration and persists it as JSON in the profile folder.
 * DatabaseSettingsService loads the settings into Current when the type is first used and fixes
 * the terminal name by role on load. Current is replaced only after a successful Save.
 * DatabaseSettings maps terminal names KASA-2 to KASA-6 to separate pairing-code and active-client
 * fields and builds the SQL Server connection string from its own values.
 */
using System.IO;
using System.Text.Json;

namespace CYVATIX.Services;

public sealed class DatabaseSettings
{
    public string Mode { get; set; } = "Local";
    public string Role { get; set; } = "Standalone";
    public string TerminalName { get; set; } = "KASA-1";
    public string Server { get; set; } = @".\CYVATIXSQL";
    public string Database { get; set; } = "CYVATIX";
    public string Username { get; set; } = "cyvatix";
    public string Password { get; set; } = "";
    public string ServiceToken { get; set; } = "";
    public int ServicePort { get; set; } = GalrelixRestDataService.DefaultPort;
    public string PairingCode { get; set; } = "";
    public string PairingCodeKasa2 { get; set; } = "";
    public string PairingCodeKasa3 { get; set; } = "";
    public string PairingCodeKasa4 { get; set; } = "";
    public string PairingCodeKasa5 { get; set; } = "";
    public string PairingCodeKasa6 { get; set; } = "";
    public string ActiveClientIdKasa2 { get; set; } = "";
    public string ActiveClientIdKasa3 { get; set; } = "";
    public string ActiveClientIdKasa4 { get; set; } = "";
    public string ActiveClientIdKasa5 { get; set; } = "";
    public string ActiveClientIdKasa6 { get; set; } = "";
    public string ClientSessionId { get; set; } = "";

    /// <summary>
    /// Matching is case-insensitive because the name is uppercased, and a null name is treated as
    /// empty. KASA-2 falls back to the shared PairingCode when its own field is blank. Other
    /// terminals have no fallback, and any unknown name, KASA-1 included, yields an empty string.
    /// </summary>
    public string GetPairingCode(string terminalName) => (terminalName ?? "").ToUpperInvariant() switch
    {
        "KASA-2" => string.IsNullOrWhiteSpace(PairingCodeKasa2) ? PairingCode : PairingCodeKasa2,
        "KASA-3" => PairingCodeKasa3,
        "KASA-4" => PairingCodeKasa4,
        "KASA-5" => PairingCodeKasa5,
        "KASA-6" => PairingCodeKasa6,
        _ => ""
    };
    public string GetActiveClientId(string terminalName) => (terminalName ?? "").ToUpperInvariant() switch
    {
        "KASA-2" => ActiveClientIdKasa2,
        "KASA-3" => ActiveClientIdKasa3,
        "KASA-4" => ActiveClientIdKasa4,
        "KASA-5" => ActiveClientIdKasa5,
        "KASA-6" => ActiveClientIdKasa6,
        _ => ""
    };
    /// <summary>
    /// Unknown terminal names, KASA-1 among them, are ignored, and nothing is stored for them.
    /// </summary>
    public void SetActiveClientId(string terminalName, string clientId)
    {
        switch ((terminalName ?? "").ToUpperInvariant())
        {
            case "KASA-2": ActiveClientIdKasa2 = clientId; break;
            case "KASA-3": ActiveClientIdKasa3 = clientId; break;
            case "KASA-4": ActiveClientIdKasa4 = clientId; break;
            case "KASA-5": ActiveClientIdKasa5 = clientId; break;
            case "KASA-6": ActiveClientIdKasa6 = clientId; break;
        }
    }
    public void SetPairingCode(string terminalName, string code)
    {
        switch ((terminalName ?? "").ToUpperInvariant())
        {
            // KASA-2 also writes the shared PairingCode, which GetPairingCode uses as its fallback
            // for that terminal.
            case "KASA-2": PairingCodeKasa2 = code; PairingCode = code; break;
            case "KASA-3": PairingCodeKasa3 = code; break;
            case "KASA-4": PairingCodeKasa4 = code; break;
            case "KASA-5": PairingCodeKasa5 = code; break;
            case "KASA-6": PairingCodeKasa6 = code; break;
        }
    }

    /// <summary>
    /// Property values are inserted as they stand into a fixed key list, with a five-second connect
    /// timeout and multiple active result sets enabled.
    /// </summary>
    public string GetSqlServerConnectionString() => $"Server={Server};Database={Database};User Id={Username};Password={Password};TrustServerCertificate=true;Encrypt=false;MultipleActiveResultSets=true;Connect Timeout=5";
    public bool UsesLanDataService => string.Equals(Mode, "Network", StringComparison.OrdinalIgnoreCase);
}

public static class DatabaseSettingsService
{
    private static string Folder => TestModeService.ProfileFolder;
    /// <summary>
    /// The path is computed once when the type is initialized, so unlike Folder it does not follow
    /// later changes to the profile folder.
    /// </summary>
    private static readonly string FilePath = Path.Combine(Folder, "database-settings.json");
    public static DatabaseSettings Current { get; private set; } = Load();
    public static bool IsNetwork => string.Equals(Current.Mode, "Network", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// This becomes true once any settings file has been saved, even if the file holds only the
    /// defaults.
    /// </summary>
    public static bool HasSetupChoice => File.Exists(FilePath);

    public static DatabaseSettings Load()
    {
        try
        {
            Directory.CreateDirectory(Folder);
            // Without a file the defaults apply: Local mode, Standalone role and terminal KASA-1.
            if (!File.Exists(FilePath)) return new DatabaseSettings();
            var settings = JsonSerializer.Deserialize<DatabaseSettings>(File.ReadAllText(FilePath)) ?? new DatabaseSettings();
            var terminal = (settings.TerminalName ?? "").Trim().ToUpperInvariant();
            // The role decides the terminal. A Client whose name is outside KASA-2 to KASA-6 is
            // set to KASA-2, and every other role is forced to KASA-1. Example: a Client with
            // "kasa-4" keeps "kasa-4" as written, because only the comparison uses the uppercased
            // value.
            if (string.Equals(settings.Role, "Client", StringComparison.OrdinalIgnoreCase))
            {
                if (terminal is not ("KASA-2" or "KASA-3" or "KASA-4" or "KASA-5" or "KASA-6"))
                    settings.TerminalName = "KASA-2";
            }
            else
            {
                settings.TerminalName = "KASA-1";
            }
            return settings;
        }
        catch
        {
            // Any read or parse error falls back to default settings instead of throwing.
            return new DatabaseSettings();
        }
    }

    public static void Save(DatabaseSettings settings)
    {
        Directory.CreateDirectory(Folder);
        var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });
        var tmp = FilePath + ".tmp";
        // The temporary file is moved over the target so the settings file is not left
        // half-written, and Current changes only after the move succeeds.
        File.WriteAllText(tmp, json);
        File.Move(tmp, FilePath, true);
        Current = settings;
    }

    public static string LocalSqliteConnectionString()
    {
        Directory.CreateDirectory(Folder);
        return "Data Source=" + Path.Combine(Folder, "cyvatix.db");
    }

    public static string LocalClientMirrorConnectionString()
    {
        Directory.CreateDirectory(Folder);
        // The Client role keeps its data in this separate cache file, and the health check
        // examines this file for clients.
        return "Data Source=" + Path.Combine(Folder, "galrelix-rest-cache.db");
    }

    /// <summary>
    /// Saving the defaults writes a file, so HasSetupChoice stays true after a reset.
    /// </summary>
    public static void ResetToLocalStandalone() => Save(new DatabaseSettings());
}
