/*
 * Shows the restaurant menu link as a QR code and lets the user copy it, save it as a PNG or open
 * it. On load and on each sync click, RefreshAsync first asks the cloud service for a standard
 * menu URL. If none comes back, it starts a local host service instead, unless this machine's role
 * is "Client". The copy, save and open handlers all read currentLink, which starts out with a
 * preset link. Errors are written to StatusText rather than thrown.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using System.Diagnostics;   // 🔥 GEREKLİ VAR: Process için
using System.Windows.Controls;
using CYVATIX.Services;


namespace CYVATIX.Views;

public partial class StandardQrMenuWindow : Window
{
    private string currentLink = "https://qrmenu.example/restoranqrmenu";

    public StandardQrMenuWindow()
    {
        InitializeComponent();
        // The refresh waits for Loaded so that the named controls exist. RefreshAsync catches its
        // own exceptions, so this async lambda does not let them escape.
        Loaded += async (_, _) => await RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        try
        {
            StatusText.Text = "Menü qrmenu.example ile eşitleniyor...";
            var result = await CloudQrMenuService.ForceSyncAsync();
            // A null result and a blank URL are treated the same way: there is no usable cloud
            // link, so the code falls back to the local host.
            if (result is null || string.IsNullOrWhiteSpace(result.StandardMenuUrl))
            {
                try
                {
                    // The role check ignores case. Throwing here sends control to the local catch
                    // below, which reports the message together with the cloud error.
                    if (string.Equals(DatabaseSettingsService.Current.Role, "Client", StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("Yerel QR menü ana kasada çalıştırılmalıdır.");

                    // The firewall rule is set on a thread-pool thread so the UI thread stays
                    // responsive while it runs.
                    await Task.Run(() => { WindowsFirewallService.EnsureQrMenuRule(); });
                    await QrMenuHostService.StartAsync();
                    currentLink = QrMenuHostService.StandardMenuUrl;
                    // A loopback host means no Wi-Fi or Ethernet address was found, so phones
                    // could not reach the link. This case is reported as a failure.
                    if (new Uri(currentLink).Host == "127.0.0.1")
                        throw new InvalidOperationException("Telefonların erişebileceği aktif Wi-Fi/Ethernet adresi bulunamadı.");
                    SelectedLinkText.Text = currentLink;
                    QrImage.Source = QrCodeImageService.CreateBitmap(currentLink, 7);
                    // On local success, the status also shows the cloud's last error, or a fixed
                    // message when that error is blank.
                    StatusText.Text = "YEREL QR SERVİSİ BAŞLATILDI • Telefonda aynı Wi-Fi ağından bağlantıyı doğrulayın. Merkezi QR durumu: " +
                        (string.IsNullOrWhiteSpace(CloudQrMenuService.LastError)
                        ? "Merkezi QR adresi alınamadı."
                        : CloudQrMenuService.LastError);
                    return;
                }
                catch (Exception localError)
                {
                    // The message joins the cloud error (or a generic note) with the base message
                    // of the local exception.
                    StatusText.Text = "QR MENÜ BAĞLANTI HATASI: " +
                        (string.IsNullOrWhiteSpace(CloudQrMenuService.LastError)
                        ? "Online sunucuya ulaşılamadı. "
                        : CloudQrMenuService.LastError + " • ") +
                        "Yerel servis: " + localError.GetBaseException().Message;
                    return;
                }
            }
            currentLink = result.StandardMenuUrl;
            SelectedLinkText.Text = currentLink;
            QrImage.Source = QrCodeImageService.CreateBitmap(currentLink, 7);
            StatusText.Text = "AKTİF • Kategori, ürün ve fiyatlar otomatik senkron.";
        }
        catch (Exception ex)
        {
            // This catch covers failures from ForceSyncAsync and from the cloud-path UI updates.
            // GetBaseException unwraps wrapped exceptions to reach the innermost message.
            StatusText.Text = $"Senkron hatası: {ex.GetBaseException().Message}";
        }
    }

    private async void SyncNow_Click(object sender, RoutedEventArgs e) => await RefreshAsync();

    private void CopyLink_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(currentLink)) return;
        Clipboard.SetText(currentLink);
        MessageBox.Show("RESTORAN QR Menü bağlantısı kopyalandı.", "QR MENÜ");
    }

    private void SaveQr_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(currentLink)) return;

        var dialog = new SaveFileDialog
        {
            Title = "RESTORAN QR MENÜ QR Kodunu Kaydet",
            Filter = "PNG Görsel|*.png",
            FileName = "BRATEDOR_QR_MENU.png"
        };

        // ShowDialog returns a nullable bool, so a cancel and a null result both stop here.
        if (dialog.ShowDialog() != true) return;

        QrCodeImageService.SavePng(currentLink, dialog.FileName, 12);
        MessageBox.Show("QR kod PNG olarak kaydedildi.", "QR MENÜ");
    }

    private void OpenLink_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(currentLink)) return;
        try
        {
            // UseShellExecute must be true for a URL to open in the system's default handler
            // rather than being run as an executable.
            Process.Start(new ProcessStartInfo
            {
                FileName = currentLink,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            // Any launch failure is shown to the user instead of propagating.
            MessageBox.Show(ex.Message, "QR MENÜ");
        }
    }
}
