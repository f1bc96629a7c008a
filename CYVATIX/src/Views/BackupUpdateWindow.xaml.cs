/*
 * Settings window for backups and program updates. It shows the last local backup, the installed
 * version and the configured cloud and third backup folders, and lets the user back up, restore,
 * choose those folders and start an update download. LoadInfo rebuilds every text from
 * AutoBackupService, UpdateService and BackupPolicyService, and it runs again after each change so
 * the view follows the stored policy. Backup and restore actions check the "settings" permission
 * first. Each restore confirms with the user, backs up the current data, restores and then
 * restarts, so a failed safety backup stops the restore.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using Microsoft.Win32;
using CYVATIX.Services;

namespace CYVATIX.Views;

public partial class BackupUpdateWindow : Window
{
    public BackupUpdateWindow()
    {
        InitializeComponent();
        LoadInfo();
    }

    private void LoadInfo()
    {
        // A null time means no backup has been recorded; otherwise it is shown as day.month.year
        // hour:minute.
        DateTime? lastBackup = AutoBackupService.LastBackupAt;
        BackupInfoText.Text = lastBackup == null ? "Henüz yerel yedek bulunmuyor." : $"Son yerel yedek: {lastBackup:dd.MM.yyyy HH:mm}";
        VersionText.Text = "Yüklü GALRELIX RESTORAN sürümü: " + UpdateService.CurrentVersion;
        WeeklyCloudCheck.IsChecked = BackupPolicyService.Current.WeeklyCloudEnabled;
        // When a folder is set, the folder and the last copy time go on two lines; a null copy
        // time shows the not-yet text.
        CloudFolderText.Text = string.IsNullOrWhiteSpace(BackupPolicyService.Current.CloudBackupFolder) ? "Bulut klasörü seçilmedi." : "Bulut klasörü: " + BackupPolicyService.Current.CloudBackupFolder + "\nSon bulut kopyası: " + (BackupPolicyService.Current.LastCloudBackupAt?.ToString("dd.MM.yyyy HH:mm") ?? "Henüz yok");
        ThirdBackupFolderText.Text = string.IsNullOrWhiteSpace(BackupPolicyService.Current.ThirdBackupFolder) ? "3. yedek hedefi seçilmedi." : "3. yedek hedefi: " + BackupPolicyService.Current.ThirdBackupFolder;
    }

    private void BackupNow_Click(object sender, RoutedEventArgs e)
    {
        if (!PermissionService.Has("settings"))
        {
            MessageBox.Show("Yedekleme yetkiniz yok.", "Yetki");
            return;
        }

        try
        {
            string path = AutoBackupService.CreateManualBackup();
            // The cloud copy runs only after the local backup has succeeded. Its failure is
            // ignored, so the success message and the refreshed info still appear.
            try { BackupPolicyService.EnsureWeeklyCloudCopy(path); } catch { }
            CyvatixDialog.ShowSuccess("Yedek başarıyla oluşturuldu.\n" + Path.GetFileName(path), "YEDEKLEME");
            LoadInfo();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "YEDEKLEME HATASI");
        }
    }

    private void RestoreLatest_Click(object sender, RoutedEventArgs e)
    {
        if (!PermissionService.Has("settings"))
        {
            MessageBox.Show("Geri yükleme yetkiniz yok.", "Yetki");
            return;
        }

        // The first entry from ListBackups is taken as the latest; an empty list ends here with a
        // message.
        string? latest = BackupService.ListBackups().FirstOrDefault();
        if (latest == null)
        {
            MessageBox.Show("Geri yüklenecek yedek bulunamadı.");
            return;
        }

        if (MessageBox.Show("Mevcut veriler son yedekle değiştirilecek. Devam edilsin mi?", "GERİ YÜKLE", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        try
        {
            // The safety backup comes first, so if it throws, RestoreBackup is never reached and
            // the restore does not run.
            AutoBackupService.CreateManualBackup();
            BackupService.RestoreBackup(latest);
            ApplicationRestartService.RestartAfterRestore();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "GERİ YÜKLEME HATASI");
        }
    }

    private void OpenBackupFolder_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Directory.CreateDirectory(BackupService.BackupFolder);
            // With UseShellExecute, starting a folder path opens it in the shell's default
            // handler; any failure here is silently ignored.
            Process.Start(new ProcessStartInfo { FileName = BackupService.BackupFolder, UseShellExecute = true });
        }
        catch { }
    }

    private void ChooseCloudFolder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "OneDrive / Google Drive yedek klasörünü seçin",
            Multiselect = false
        };

        if (dialog.ShowDialog() == true)
        {
            BackupPolicyService.SetCloudFolder(dialog.FolderName);
            // Choosing a folder also turns the weekly copy on, and LoadInfo then ticks the box to
            // match.
            BackupPolicyService.SetWeeklyCloudEnabled(true);
            LoadInfo();
        }
    }

    private void WeeklyCloudCheck_Changed(object sender, RoutedEventArgs e)
    {
        // LoadInfo sets IsChecked from the constructor, which can raise this handler before the
        // window has loaded. The guard keeps that from writing the value straight back to the
        // policy and re-entering LoadInfo.
        if (!IsLoaded) return;
        BackupPolicyService.SetWeeklyCloudEnabled(WeeklyCloudCheck.IsChecked == true);
        LoadInfo();
    }

    /// <summary>
    /// Because this is an async void event handler, every exception from the awaited download has
    /// to be caught here, since none can reach a caller.
    /// </summary>
    private async void CheckUpdate_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (MessageBox.Show(
                    "galrelix.com üzerindeki RESTORAN programı indirilecek. İndirme tamamlanınca otomatik yedek alınacak, program kapanacak, güncelleme kurulacak ve güncel sürüm yeniden açılacak.\n\nDevam edilsin mi?",
                    "GALRELIX RESTORAN GÜNCELLEME",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            UpdateButton.IsEnabled = false;
            UpdateProgressPanel.Visibility = Visibility.Visible;
            UpdateStatusText.Visibility = Visibility.Visible;
            UpdateProgressBar.Value = 0;
            UpdatePercentText.Text = "0%";
            UpdateStatusText.Text = "PROGRAM GÜNCELLENİYOR • İndiriliyor...";

            // A Progress<T> created here on the UI thread posts its callbacks back to that thread,
            // so the handlers can touch controls directly.
            var progress = new Progress<int>(value =>
            {
                // Out-of-range reports are clamped, so a report of 120 shows as 100% and one of -5
                // shows as 0%.
                value = Math.Max(0, Math.Min(100, value));
                UpdateProgressBar.Value = value;
                UpdatePercentText.Text = value + "%";
            });

            var status = new Progress<string>(message =>
            {
                UpdateStatusText.Text = message;
                VersionText.Text = message;
            });

            // On success the button stays disabled and the returned string replaces the version
            // text; only the failure path below restores the controls.
            VersionText.Text = await UpdateService.DownloadWebsiteRestaurantUpdateAsync(progress, status);
        }
        catch (Exception ex)
        {
            // Re-enabling the button and hiding the progress panel lets the user retry, while the
            // status line stays visible with the failure text.
            UpdateButton.IsEnabled = true;
            UpdateProgressPanel.Visibility = Visibility.Collapsed;
            UpdateStatusText.Text = "Güncelleme indirilemedi veya başlatılamadı.";
            VersionText.Text = "Hata ayrıntısı: " + ex.Message;

            MessageBox.Show(
                "Güncelleme tamamlanamadı. Mevcut program ve müşteri verileri korunuyor.\n\nAyrıntı: " + ex.Message,
                "GALRELIX RESTORAN GÜNCELLEME",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    private void ChooseThirdBackupFolder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "USB / D: / ağ klasörü yedek hedefini seçin",
            Multiselect = false
        };

        if (dialog.ShowDialog() == true)
        {
            BackupPolicyService.SetThirdBackupFolder(dialog.FolderName);
            LoadInfo();
        }
    }

    private void ClearThirdBackupFolder_Click(object sender, RoutedEventArgs e)
    {
        // An empty string clears the target, and LoadInfo then shows the not-selected text because
        // it tests with IsNullOrWhiteSpace.
        BackupPolicyService.SetThirdBackupFolder("");
        LoadInfo();
    }

    private void RestoreSelected_Click(object sender, RoutedEventArgs e)
    {
        if (!PermissionService.Has("settings"))
        {
            MessageBox.Show("Geri yükleme yetkiniz yok.", "Yetki");
            return;
        }

        // The first filter entry matches only zip files whose names carry the backup prefix; the
        // second accepts any zip.
        var dialog = new OpenFileDialog
        {
            Title = "GALRELIX yedek dosyasını seçin",
            Filter = "GALRELIX Restoran Yedek (*.zip)|BRATEDOR_YEDEK_*.zip|ZIP Dosyaları (*.zip)|*.zip"
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        if (MessageBox.Show(
                "Seçilen yedek mevcut verilerin üzerine geri yüklenecek. Önce mevcut verilerin güvenlik yedeği alınacak. Devam edilsin mi?",
                "YEDEKTEN GERİ YÜKLE",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        try
        {
            AutoBackupService.CreateManualBackup();
            BackupService.RestoreBackup(dialog.FileName);
            ApplicationRestartService.RestartAfterRestore();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "GERİ YÜKLEME HATASI");
        }
    }

    /// <summary>
    /// It backs up and restores too, so it needs the same permission as the buttons here.
    /// </summary>
    private void BackupCenter_Click(object sender, RoutedEventArgs e)
    {
        // Demand returns whether the permission is held, and only then is the backup center opened
        // modally with this window as its owner.
        if (PermissionService.Demand("settings")) new BackupCenterWindow { Owner = this }.ShowDialog();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
