/*
 * Reports this installation's state to a remote licensing endpoint and applies the password hashes
 * the server sends back. SendAsync gathers database reachability, product and sale counts, the
 * last backup time, free disk space and the first Patron username. It posts them under the escaped
 * installation id, then reads the reply: a pending admin hash overwrites the first Patron's
 * PasswordHash, and the terminal hash is passed to TerminalLoginPasswordService or cleared there.
 * Failures during the post and reply handling are swallowed. A second small class builds print
 * labels for restaurant tables.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http.Json;
using System.Threading.Tasks;
using CYVATIX.Data;
using CYVATIX.Models;

namespace CYVATIX.Services
{
    public static class SystemHealthService
    {
        public const string AppVersion = "11.11.1";
        /// <summary>
        /// One client is shared by every call. A timeout after five seconds raises an exception
        /// that the empty catch at the end of SendAsync absorbs.
        /// </summary>
        static readonly System.Net.Http.HttpClient Http = new()
        {
            BaseAddress = new("https://licensing.example"),
            Timeout = TimeSpan.FromSeconds(5)
        };

        /// <summary>
        /// Strings default to empty, so fields missing from the reply read as blank.
        /// TerminalPasswordConfigured is nullable so an absent field differs from false: only an
        /// explicit true or false changes the local terminal password.
        /// </summary>
        sealed class HealthResponse
        {
            public string PendingAdminPasswordHash { get; set; } = "";
            public string PendingTerminalPasswordHash { get; set; } = "";
            public string PendingTerminalId { get; set; } = "";
            public string TerminalPasswordHash { get; set; } = "";
            public string TerminalPasswordId { get; set; } = "";
            public bool? TerminalPasswordConfigured { get; set; }
            public bool ForceTerminalPasswordChange { get; set; }
        }

        public static async Task SendAsync(string lastError = "")
        {
            bool conn = false; int products=0,sales=0;
            // One context serves all three reads, and values read before an exception are kept;
            // for example, if Products.Count throws, conn may already be true while both counts
            // stay 0. The exception's base message becomes lastError only when the caller passed
            // none.
            try { using var db=new AppDbContext(); conn=db.Database.CanConnect(); products=db.Products.Count(); sales=db.Sales.Count(); }
            catch(Exception ex) { if (string.IsNullOrWhiteSpace(lastError)) lastError=ex.GetBaseException().Message; }
            var lic = new CentralLicenseService();
            var id = lic.GetInstallationId();
            var backupAt = AutoBackupService.LastBackupAt;
            string admin = "";
            // A separate context, so a failure here leaves the counts alone; with no Patron user
            // or on any error the username stays empty.
            try { using var db=new AppDbContext(); admin=db.Users.Where(x=>x.Role=="Patron").Select(x=>x.Username).FirstOrDefault()??""; }
            catch {}
            var payload = new
            {
                TerminalId = lic.GetTerminalId(),
                TerminalName = DatabaseSettingsService.Current.TerminalName,
                MachineName = Environment.MachineName,
                AppVersion,
                DatabaseConnected = conn,
                DatabaseMode = DatabaseSettingsService.Current.Mode,
                LastBackupAt = backupAt,
                ProductCount = products,
                SaleCount = sales,
                FreeDiskMb = GetFreeDiskMb(),
                LastError = lastError ?? "",
                AdminUsername = admin
            };
            try
            {
                // The installation id is escaped because it becomes a path segment. A non-success
                // status ends the call before any local password is touched.
                var response = await Http.PostAsJsonAsync($"/lisans/api/client/{Uri.EscapeDataString(id)}/health", payload).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode) return;
                var health = await response.Content.ReadFromJsonAsync<HealthResponse>().ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(health?.PendingAdminPasswordHash))
                {
                    using var db = new AppDbContext();
                    // Only the first Patron user receives the hash. The acknowledgement post
                    // follows SaveChanges, and its response is not examined.
                    var patron = db.Users.FirstOrDefault(x => x.Role == "Patron");
                    if (patron != null)
                    {
                        patron.PasswordHash = health.PendingAdminPasswordHash;
                        db.SaveChanges();
                        await Http.PostAsync($"/lisans/api/client/{Uri.EscapeDataString(id)}/admin-password-applied", null).ConfigureAwait(false);
                    }
                }
                // A non-blank TerminalPasswordHash wins; otherwise the pending hash is used, or
                // empty. Example: current blank and pending "h" gives "h".
                var terminalHash = string.IsNullOrWhiteSpace(health?.TerminalPasswordHash)
                    ? health?.PendingTerminalPasswordHash ?? ""
                    : health.TerminalPasswordHash;

                // True with a non-blank hash writes it. True with no hash, or a null flag, leaves
                // the local file as it is; false deletes it.
                if (health?.TerminalPasswordConfigured == true &&
                    !string.IsNullOrWhiteSpace(terminalHash))
                {
                    TerminalLoginPasswordService.ApplyCurrentHash(terminalHash);
                }
                else if (health?.TerminalPasswordConfigured == false)
                {
                    TerminalLoginPasswordService.ClearCurrentHash();
                }
            }
            catch {}
        }
        /// <summary>
        /// Reports free space on the drive holding the app folder in whole megabytes by integer
        /// division, e.g. 1,610,612,736 bytes gives 1536. It returns 0 when there is no root or the
        /// drive can't be read.
        /// </summary>
        static long GetFreeDiskMb()
        {
            try
            {
                var path = Path.GetPathRoot(AppContext.BaseDirectory);
                return string.IsNullOrWhiteSpace(path)
                    ? 0
                    : new DriveInfo(path).AvailableFreeSpace / 1024 / 1024;
            }
            catch { return 0; }
        }
    }

    /// <summary>Kısa Yazdırma / Mutfak fişi alanı; aynı isimli masalar birbirine karışmaz.</summary>
    public static class TableRegionPrintLabel
    {
        /// <summary>
        /// A null table returns the fallback unchanged, and a blank name uses the fallback as its
        /// base. Tables in the "SERVİS" area keep the trimmed name as typed. Other tables are
        /// upper-cased, and positive ids are appended: name " b1 " with Id 7 gives "B1 (#7)", with
        /// Id 0 gives "B1".
        /// </summary>
        public static string ForTable(RestaurantTable? table, string fallback = "MASA")
        {
            if (table == null)
                return fallback;
            var baseName = string.IsNullOrWhiteSpace(table.Name) ? fallback : table.Name.Trim();
            if (string.Equals(table.Area, "SERVİS", StringComparison.OrdinalIgnoreCase))
                return baseName;
            if (table.Id <= 0)
                return baseName.ToUpperInvariant();
            return $"{baseName.ToUpperInvariant()} (#{table.Id})";
        }
    }
}
