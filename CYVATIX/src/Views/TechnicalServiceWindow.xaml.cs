/*
 * Shows a read-only diagnostic summary for a service technician and offers buttons for further
 * maintenance tools. LoadInfo runs on every Loaded event and on each Refresh click, reading the
 * current settings, print settings, a quick database health check and the REST status, and writing
 * them as one block of text. The other buttons open the connected-terminal window (Main role only)
 * or the backup window as modal children, or build a diagnostic package and open its folder.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using System.IO;
using System.IO.Ports;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using CYVATIX.Services;

namespace CYVATIX.Views
{
    public partial class TechnicalServiceWindow : Window
    {
        /// <summary>
        /// Shown as the last error when non-empty; with the default empty string,
        /// DiagnosticService.LastError is shown instead.
        /// </summary>
        private readonly string _startupError;

        public TechnicalServiceWindow(string startupError = "")
        {
            _startupError = startupError;
            InitializeComponent();
            // LoadInfo is deferred to Loaded, so the summary is first read when the window appears
            // and is re-read only through Refresh.
            Loaded += (_, _) => LoadInfo();
        }

        private void LoadInfo()
        {
            var settings = DatabaseSettingsService.Current;
            var printSettings = PrintSettingsService.Load();
            var health = DatabaseHealthCheckService.QuickCheck();
            // Any role other than "Client" (case-insensitive) reports whether the local REST
            // service is running; a client instead sends a heartbeat and uses only its success
            // flag.
            bool restOk = !string.Equals(settings.Role, "Client", StringComparison.OrdinalIgnoreCase) ? GalrelixRestDataService.IsRunning
                : GalrelixRestClient.TryHeartbeat(out _);
            // The database line repeats the role test: clients show the local mirror connection
            // string, every other role the local SQLite one. COM ports are sorted, only IPv4 host
            // addresses are listed, and a missing last backup time prints "YOK".
            InfoText.Text = $"SÜRÜM              : {SystemHealthService.AppVersion}\n" +
                            $"BİLGİSAYAR          : {Environment.MachineName}\n" +
                            $"KASA                : {settings.TerminalName}\n" +
                            $"ROL                 : {settings.Role}\n" +
                            $"ANA KASA IP         : {settings.Server}\n" +
                            $"REST PORT           : {settings.ServicePort}\n" +
                            $"REST DURUM          : {(restOk ? "BAĞLI / ÇALIŞIYOR" : "BAĞLANTI YOK")}\n" +
                            $"VERİTABANI SAĞLIK   : {(health.ok ? "OK" : "HATA")} - {health.message}\n" +
                            $"VERİTABANI          : {(string.Equals(settings.Role, "Client", StringComparison.OrdinalIgnoreCase) ? DatabaseSettingsService.LocalClientMirrorConnectionString() : DatabaseSettingsService.LocalSqliteConnectionString())}\n" +
                            $"C:\\GALRELIX YEDEK            : {BackupService.BackupFolder}\n" +
                            $"BELGELER YEDEK      : {BackupService.DocumentsBackupFolder}\n" +
                            $"3. YEDEK HEDEFİ     : {BackupPolicyService.Current.ThirdBackupFolder}\n" +
                            $"SON YEDEK           : {(AutoBackupService.LastBackupAt?.ToString("dd.MM.yyyy HH:mm:ss") ?? "YOK")}\n" +
                            $"FİŞ YAZICISI        : {printSettings.ReceiptPrinter}\n" +
                            $"BARKOD YAZICISI     : {printSettings.BarcodePrinter}\n" +
                            $"RAF YAZICISI        : {printSettings.ShelfPrinter}\n" +
                            $"COM PORTLARI        : {string.Join(", ", SerialPort.GetPortNames().OrderBy(x => x))}\n" +
                            $"IP ADRESLERİ        : {string.Join(", ", Dns.GetHostAddresses(Dns.GetHostName()).Where(x => x.AddressFamily == AddressFamily.InterNetwork))}\n" +
                            $"SON HATA            : {(_startupError.Length > 0 ? _startupError : DiagnosticService.LastError)}";
        }

        private void Refresh_Click(object sender, RoutedEventArgs e) => LoadInfo();

        private void Terminals_Click(object sender, RoutedEventArgs e)
        {
            // This requires the role to be exactly "Main" (case-insensitive), so a role that is
            // neither "Main" nor "Client" is refused here. TerminalStatusWindow repeats the same
            // check itself.
            if (!string.Equals(DatabaseSettingsService.Current.Role, "Main", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show("Bağlı kasalar ekranı ANA KASA'da açılır.");
                return;
            }

            new TerminalStatusWindow { Owner = this }.ShowDialog();
        }

        private void Backup_Click(object sender, RoutedEventArgs e)
        {
            new BackupUpdateWindow { Owner = this }.ShowDialog();
        }

        private void Diagnostic_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // CreatePackage returns the package file path, and the shell then opens its
                // containing folder. If opening the folder fails after the success message, the
                // catch shows a second, error message.
                string file = DiagnosticService.CreatePackage();
                MessageBox.Show($"Tanılama paketi hazırlandı:\n\n{file}", "GALRELIX");
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = Path.GetDirectoryName(file)!,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Tanılama Hatası");
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
