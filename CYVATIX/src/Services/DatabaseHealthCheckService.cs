namespace CYVATIX.Services;

using Microsoft.Data.Sqlite;

public static class DatabaseHealthCheckService
{
    public static (bool ok, string message) QuickCheck()
    {
        try
        {
            // Client terminals check their local mirror file. Every other role checks the main
            // local SQLite file.
            var cs = DatabaseSettingsService.Current.Role.Equals("Client", StringComparison.OrdinalIgnoreCase) ? DatabaseSettingsService.LocalClientMirrorConnectionString() : DatabaseSettingsService.LocalSqliteConnectionString();
            using var c = new SqliteConnection(cs);
            c.Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = "PRAGMA quick_check;";
            var result = Convert.ToString(cmd.ExecuteScalar()) ?? "";
            // quick_check returns the single row "ok" when it finds nothing. Otherwise the first
            // result row is passed back in the message.
            return string.Equals(result.Trim(), "ok", StringComparison.OrdinalIgnoreCase) ? (true, "SQLite quick_check: OK") : (false, "SQLite quick_check: " + result);
        }
        catch (Exception ex)
        {
            return (false, ex.GetBaseException().Message);
        }
    }
}
