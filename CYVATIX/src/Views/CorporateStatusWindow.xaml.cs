/*
 * Shows the license and installation status fetched from a central license service, alongside this
 * machine's local LAN settings and last backup time. Loading runs when the window loads and again
 * on each Refresh click. A null status produces a reduced offline message. A successful fetch
 * renders the full summary and then sends a system health report. The remaining buttons open
 * backup and technical-service dialogs owned by this window.
 */
using CYVATIX.Services;
using System.Windows;

namespace CYVATIX.Views
{
    public partial class CorporateStatusWindow : Window
    {
        public CorporateStatusWindow(bool healthOnly = false)
        {
            InitializeComponent();
            // Loaded can fire more than once, and each time the whole load repeats. LoadAsync
            // catches its own exceptions, so this async lambda does not let them escape.
            Loaded += async (_, _) => await LoadAsync();
        }

        private async Task LoadAsync()
        {
            try
            {
                var central = new CentralLicenseService();
                var status = await central.GetStatusAsync(false);
                var settings = DatabaseSettingsService.Current;
                // Maps the configured role to a display label: "Main" and anything unrecognised
                // (including null) get fixed labels, and "Client" shows the terminal's own name.
                string localRole = settings.Role switch
                {
                    "Main" => "ANA KASA",
                    "Client" => settings.TerminalName,
                    _ => "TEK KASA"
                };

                // A null status is treated as the server being unreachable. Only local settings
                // are shown, and the method returns before the health report is sent.
                if (status == null)
                {
                    StatusText.Text =
                        "Merkezi sunucuya ulaşılamadı.\n\n" +
                        $"Yerel Rol: {localRole}\n" +
                        $"LAN Modu: {settings.Mode}\n" +
                        $"Sunucu: {settings.Server}:{settings.ServicePort}\n" +
                        "Son yerel lisans bilgileriyle çalışılıyor.";
                    return;
                }

                // Dates use the dd.MM.yyyy HH:mm format. A missing last backup time falls back to
                // a fixed text instead of an empty field.
                StatusText.Text =
                    $"Firma: {status.BusinessName}\n" +
                    $"Lisans No: {status.LicenseNumber}\n" +
                    $"Durum: {status.LicenseStatus}\n" +
                    $"Kullanım: {(status.CanUse ? "AKTİF" : "PASİF")}\n" +
                    $"Demo Bitiş: {status.TrialEndDate:dd.MM.yyyy HH:mm}\n" +
                    $"Kasa Yetkisi: {status.MaxRegisters}\n" +
                    $"Aktif Kasa: {status.ActiveRegisters}\n" +
    $"Yerel Rol: {localRole}\n" +
    $"LAN Veri: {settings.Mode} • {settings.Server}:{settings.ServicePort}\n" +
                    $"Patron Takip: {(status.PatronPwaEnabled ? "AKTİF" : "PASİF")}\n" +
                    $"QR Menü: {(status.QrMenuEnabled ? "AKTİF" : "PASİF")}\n" +
                    $"Online QR Menü: {(status.OnlineQrMenuEnabled ? "AKTİF" : "PASİF")}\n" +
                    $"Kurulum ID: {status.InstallationId}\n" +
                    $"Son Görülme: {status.LastSeenAt:dd.MM.yyyy HH:mm}\n" +
                    $"Son Yedek: {AutoBackupService.LastBackupAt?.ToString("dd.MM.yyyy HH:mm") ?? "YOK"}\n\n" +
                    $"Sistem sağlık bilgileri merkeze düzenli gönderilir.";

                // This runs after the status text is set. If the send throws, the catch below
                // replaces the whole summary with the error message.
                await CYVATIX.Services.SystemHealthService.SendAsync("");
            }
            catch (Exception ex)
            {
                // GetBaseException shows the innermost cause, so a wrapped network or HTTP failure
                // surfaces its own message.
                StatusText.Text =
                    $"Kontrol hatası: {ex.GetBaseException().Message}";
            }
        }

        /// <summary>
        /// Re-runs the full load, including another health report on success.
        /// </summary>
        private async void Refresh_Click(object s, RoutedEventArgs e)
        {
            await LoadAsync();
        }

private void Backup_Click(object s, RoutedEventArgs e)
{
    // Setting Owner keeps the modal dialog on top of this window.
    var w = new BackupUpdateWindow();
    w.Owner = this;
    w.ShowDialog();
}

private void Technical_Click(object s, RoutedEventArgs e)
{
    var w = new TechnicalServiceWindow("");
    w.Owner = this;
    w.ShowDialog();
}

private void Close_Click(object s, RoutedEventArgs e)
{
    Close();
}
    }
}
