/*
 * Lists local backups and lets the user create one, open the backup folder in Explorer, or restore
 * a selected entry. After each successful backup the list is reloaded from BackupService, so it
 * matches the folder. A restore first asks for confirmation, then backs up the current data,
 * restores the chosen entry and restarts the application. An exception at any of these steps stops
 * the steps after it and is shown in a message box.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using CYVATIX.Services;

namespace CYVATIX.Views;

public partial class BackupCenterWindow : Window
{
    public BackupCenterWindow()
    {
        InitializeComponent();
        LoadList();
    }

    private void LoadList()
    {
        var backups = BackupService.ListBackups();
        // ToList copies the sequence, so the list shows a snapshot that changes only when LoadList
        // runs again.
        BackupList.ItemsSource = backups.ToList();
    }

    private void Backup_Click(object s, RoutedEventArgs e)
    {
        try
        {
            string path = BackupService.CreateManualBackup();
            LoadList();
            MessageBox.Show("Yedek oluşturuldu:\n" + path, "GALRELIX RESTORAN");
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Yedek Hatası");
        }
    }

    private void Open_Click(object s, RoutedEventArgs e)
    {
        // Creating the folder first gives Explorer an existing path even before any backup has
        // been made; the call does nothing if the folder already exists.
        Directory.CreateDirectory(BackupService.BackupFolder);
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", BackupService.BackupFolder) { UseShellExecute = true });
    }

    private void Restore_Click(object s, RoutedEventArgs e)
    {
        var item = BackupList.SelectedItem as string;

        if (item == null)
        {
            MessageBox.Show("Önce tarihine göre bir yedek seçin.");
            return;
        }

        if (MessageBox.Show(
            "Seçili yedek geri yüklenecek, program otomatik yeniden açılacak. Önce mevcut verilerin güvenlik yedeği alınacak. Devam edilsin mi?",
            "Geri Yükle",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        try
        {
            // Geri yüklemeden once mevcut canli verinin son hali de alinir.
            // Boylece yanlis yedek secilirse tekrar geri donmek mumkun olur.
            BackupService.CreateManualBackup();
            BackupService.RestoreBackup(item);
            ApplicationRestartService.RestartAfterRestore();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Geri Yükleme Hatası");
        }
    }

    private void Close_Click(object s, RoutedEventArgs e)
    {
        Close();
    }
}
