/*
 * Lets a user claim an existing license on this computer with a four-digit license number and a
 * registered phone, checked by a central license service, then restore a backup, keep the current
 * local data, or start a separate empty profile. Match_Click validates the input and calls
 * ClaimExistingLicenseAsync. A pending new-device answer starts a five-second timer that repeats
 * the same claim until a final answer arrives. Every success goes through CompleteApprovedClaim,
 * which fills _status and may set _requiresIsolatedProfile. The restore and continue handlers read
 * that shared state and do nothing until _status.CanUse is true.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using CYVATIX.Data;
using CYVATIX.Services;

namespace CYVATIX.Views;

public partial class ExistingLicenseWindow : Window
{
    /// <summary>
    /// Set only in CompleteApprovedClaim. It stays null until a claim succeeds, which
    /// ExistingBackup_Click checks before forwarding to the restore handler.
    /// </summary>
    private CentralLicenseStatus? _status;
    private readonly bool _managementSwitch;
    /// <summary>
    /// Created once per window, so the first claim and every approval poll in isolated mode send
    /// the same installation id. It is also the fallback id for the new profile when the server
    /// status has none.
    /// </summary>
    private readonly string _switchInstallationId = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Polls while a new-device claim waits for approval. It is stopped when the window closes,
    /// when a final answer arrives, and in CompleteApprovedClaim.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _approvalTimer = new()
    {
        Interval = TimeSpan.FromSeconds(5)
    };
    /// <summary>
    /// Tick can fire again while an awaited claim is still running; this flag makes those
    /// overlapping ticks return at once.
    /// </summary>
    private bool _approvalCheckBusy;
    /// <summary>
    /// Non-empty only while an approval is pending; the tick handler returns early when it is
    /// blank, which ends polling after a failure.
    /// </summary>
    private string _pendingLicenseNo = "";
    private string _pendingPhone = "";
    /// <summary>
    /// True when the local registration belongs to a different license. Claims then forbid
    /// installation rebinding and pass this window's own installation id, and a backup must match
    /// the verified license.
    /// </summary>
    private bool _requiresIsolatedProfile;

    public ExistingLicenseWindow(bool managementSwitch = false, string? suggestedLicenseNumber = null)
    {
        _managementSwitch = managementSwitch;
        InitializeComponent();
        if (!string.IsNullOrWhiteSpace(suggestedLicenseNumber))
            LicenseNumberBox.Text = suggestedLicenseNumber;
        if (_managementSwitch)
            Title = "GALRELIX RESTORAN - Başka Lisansla Aç";
        // Focus is requested once the window has loaded, so the license box is ready for typing.
        Loaded += (_, _) => LicenseNumberBox.Focus();
        // Stops polling so no claim is sent after the window is gone.
        Closed += (_, _) => _approvalTimer.Stop();
        _approvalTimer.Tick += ApprovalTimer_Tick;
    }

    private void DigitsOnly_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Marking the event handled drops the typed text, so "7" is accepted and "a" is rejected.
        e.Handled = !Regex.IsMatch(e.Text, "^[0-9]+$");
    }

    private void Phone_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Accepts digits, plus, parentheses, hyphen and whitespace, so a space or "(" gets through
        // but a letter does not.
        e.Handled = !Regex.IsMatch(e.Text, "^[0-9+()\\-\\s]+$");
    }

    private async void Match_Click(object sender, RoutedEventArgs e)
    {
        var licenseNo = LicenseNumberBox.Text.Trim();
        var phone = PhoneBox.Text.Trim();

        // Exactly four digits after trimming: "0421" passes, while "421" and "04a1" show the
        // warning.
        if (licenseNo.Length != 4 || !licenseNo.All(char.IsDigit))
        {
            MessageBox.Show("4 haneli lisans numaranızı girin.", "GALRELIX Lisans", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Only digits are counted, so a number written with spaces and parentheses passes as long
        // as it holds at least ten digits.
        if (phone.Count(char.IsDigit) < 10)
        {
            MessageBox.Show("Lisans kaydındaki cep telefonunuzu girin.", "GALRELIX Lisans", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        MatchButton.IsEnabled = false;
        MatchButton.Content = "KONTROL EDİLİYOR...";
        ResultText.Text = "Lisans, cep telefonu ve cihaz bilgisi kontrol ediliyor...";

        // Isolation is needed only when a local license exists and differs from the entered one.
        // Local "1234" with entered "5678" gives true; no local registration gives false.
        var localLicenseNo = new LicenseService().GetRegistration()?.LicenseNumber;
        _requiresIsolatedProfile =
            !string.IsNullOrWhiteSpace(localLicenseNo) &&
            !string.Equals(localLicenseNo, licenseNo, StringComparison.OrdinalIgnoreCase);

        // In isolated mode the claim uses this window's installation id and may not rebind, so the
        // other license's binding on this computer is left alone.
        var result = await new CentralLicenseService().ClaimExistingLicenseAsync(
            licenseNo,
            phone,
            allowInstallationRebind: !_requiresIsolatedProfile,
            explicitInstallationId: _requiresIsolatedProfile ? _switchInstallationId : null);

        // The button is restored before branching, so every outcome leaves it usable. The pending
        // branch then hides it.
        MatchButton.IsEnabled = true;
        MatchButton.Content = "LİSANSI EŞLEŞTİR";
        if (result.PendingApproval)
        {
            BeginApprovalWait(licenseNo, phone, result.Message);
            return;
        }

        // An Ok result that carries no Status is treated as a failure as well.
        if (!result.Ok || result.Status == null)
        {
            ResultText.Text = string.IsNullOrWhiteSpace(result.Message)
                ? "Lisans eşleştirmesi tamamlanamadı. Lisans numarası, kayıtlı telefon ve sunucu durumunu kontrol edin."
                : result.Message;
            BackupPanel.Visibility = Visibility.Collapsed;
            return;
        }

        CompleteApprovedClaim(result.Status);
    }

    /// <summary>
    /// Stores the entered values so each timer tick can repeat the identical claim, and locks the
    /// inputs so they cannot drift from what is being polled.
    /// </summary>
    private void BeginApprovalWait(string licenseNo, string phone, string message)
    {
        _pendingLicenseNo = licenseNo;
        _pendingPhone = phone;
        LicenseNumberBox.IsEnabled = false;
        PhoneBox.IsEnabled = false;
        MatchButton.Visibility = Visibility.Collapsed;
        BackupPanel.Visibility = Visibility.Collapsed;
        ResultText.Foreground = System.Windows.Media.Brushes.DarkOrange;
        ResultText.Text = string.IsNullOrWhiteSpace(message)
            ? "YENİ CİHAZ TESPİT EDİLDİ • Yönetici onayı bekleniyor..."
            : message + "\n\nOnay durumu otomatik kontrol ediliyor...";

        // Starts polling only if it is not already running.
        if (!_approvalTimer.IsEnabled)
            _approvalTimer.Start();
    }

    private async void ApprovalTimer_Tick(object? sender, EventArgs e)
    {
        // Skips the tick while a previous check is still in flight or after the pending values
        // were cleared.
        if (_approvalCheckBusy || string.IsNullOrWhiteSpace(_pendingLicenseNo))
            return;

        _approvalCheckBusy = true;
        try
        {
            var result = await new CentralLicenseService().ClaimExistingLicenseAsync(
                _pendingLicenseNo,
                _pendingPhone,
                allowInstallationRebind: !_requiresIsolatedProfile,
                explicitInstallationId: _requiresIsolatedProfile ? _switchInstallationId : null);
            // Still waiting: the timer keeps running and the text is refreshed.
            if (result.PendingApproval)
            {
                ResultText.Text = "YENİ CİHAZ TESPİT EDİLDİ • Yönetici onayı bekleniyor...\n\nOnay durumu otomatik kontrol ediliyor.";
                return;
            }

            // Any answer that is not pending ends polling, whether it succeeded or failed.
            _approvalTimer.Stop();
            if (result.Ok && result.Status != null)
            {
                ResultText.Foreground = System.Windows.Media.Brushes.DarkGreen;
                CompleteApprovedClaim(result.Status);
                return;
            }

            // Failure unlocks the inputs and clears the pending values, so the user can edit and
            // match again.
            ResultText.Foreground = System.Windows.Media.Brushes.DarkRed;
            ResultText.Text = result.Message;
            LicenseNumberBox.IsEnabled = true;
            PhoneBox.IsEnabled = true;
            MatchButton.Visibility = Visibility.Visible;
            _pendingLicenseNo = "";
            _pendingPhone = "";
        }
        finally
        {
            // Reset even when the claim throws, so later ticks are not blocked for good.
            _approvalCheckBusy = false;
        }
    }

    /// <summary>
    /// Picks one of three paths from the local registration. A different license backs up current
    /// data and switches to isolated mode. A matching registration is updated from the server
    /// status. No registration builds a fresh standalone setup.
    /// </summary>
    private void CompleteApprovedClaim(CentralLicenseStatus status)
    {
        _approvalTimer.Stop();
        _status = status;
        // An unusable license is still stored in _status, but the restore and continue handlers
        // refuse it because they require CanUse.
        if (!_status.CanUse)
        {
            ResultText.Text = "Lisans bulundu ancak kullanım süresi/panel durumu aktif değil. GALRELIX yönetiminden lisansı kontrol edin.";
            BackupPanel.Visibility = Visibility.Collapsed;
            return;
        }

        var localRegistration = new LicenseService().GetRegistration();
        // Compares against the license number returned by the server, so isolation can be switched
        // on here even when the check in Match_Click left it false.
        if (localRegistration != null && !string.Equals(localRegistration.LicenseNumber, _status.LicenseNumber, StringComparison.OrdinalIgnoreCase))
        {
            _requiresIsolatedProfile = true;
            var note = "";
            try
            {
                // Backs up the current customer's data before anything else happens. A failure is
                // only reported, and nothing local is removed on this path.
                var path = BackupService.CreateManualBackup();
                note = "Mevcut müşterinin güvenlik yedeği: " + System.IO.Path.GetFileName(path);
            }
            catch (Exception backupError)
            {
                note = "Güvenlik yedeği alınamadı: " + backupError.Message + ". Eski müşterinin dosyaları korunacak.";
            }
            ResultText.Text = note + "\n\nYeni lisans AKTİF. Yedeğiniz yoksa YEDEKSİZ BAŞLAT ile ayrı, boş bir müşteri profili açın. Mevcut ürün/satış verileri aktarılmayacak.";
            BackupPanel.Visibility = Visibility.Visible;
            ContinueWithoutBackupButton.Visibility = Visibility.Visible;
            return;
        }

        if (localRegistration != null)
        {
            var central = new CentralLicenseService();
            // Binds this computer to the status while keeping the existing local records.
            central.ApplyToLocalRegistration(_status, bindThisComputer: true);
            if (!string.IsNullOrWhiteSpace(_status.InstallationId))
                central.SaveInstallationId(_status.InstallationId);
            ResultText.Text = "Lisans onaylandı. YEDEKSİZ BAŞLAT ile mevcut kayıtlarınızla devam edebilirsiniz.";
            BackupPanel.Visibility = Visibility.Visible;
            ContinueWithoutBackupButton.Visibility = Visibility.Visible;
            return;
        }

        // No local registration exists, so a new local setup is built from the server data.
        try
        {
            using (var db = new AppDbContext())
            {
                db.Database.EnsureCreated();
                // Deletes every existing registration row first, so the registration created next
                // is the only one.
                db.CustomerRegistrations.RemoveRange(db.CustomerRegistrations);
                db.SaveChanges();
            }

            var license = new LicenseService();
            license.CreateRegistration(_status.AuthorizedName, _status.BusinessName, _status.PhoneNumber, 1);
            var central = new CentralLicenseService();
            // The server status is applied after the registration row has been created.
            central.ApplyToLocalRegistration(_status);
            if (!string.IsNullOrWhiteSpace(_status.InstallationId))
                central.SaveInstallationId(_status.InstallationId);

            // Writes a fixed standalone local database configuration; the restore path writes the
            // same settings on a management switch.
            DatabaseSettingsService.Save(new DatabaseSettings
            {
                Mode = "Local",
                Role = "Standalone",
                TerminalName = "KASA-1",
                Server = @".\CYVATIXSQL",
                Database = "CYVATIX",
                Username = "cyvatix",
                Password = ""
            });

            FirstUseOnboardingService.ClearClientSetupPending();
            FirstUseOnboardingService.MarkCompleted();

            // The default user is ensured after the registration and settings are written.
            using var ensureDb = new AppDbContext();
            ensureDb.EnsureDefaultUser();
        }
        catch (Exception ex)
        {
            // Steps that already ran are not undone; the inputs stay enabled so the user can
            // retry.
            ResultText.Text = "Lisans onaylandı ancak yerel RESTORAN kaydı hazırlanamadı: " + ex.Message;
            return;
        }

        // Success locks the inputs and offers the backup and start-without-backup choices.
        LicenseNumberBox.IsEnabled = false;
        PhoneBox.IsEnabled = false;
        MatchButton.Visibility = Visibility.Collapsed;
        ResultText.Foreground = System.Windows.Media.Brushes.DarkGreen;
        ResultText.Text = _status.BusinessName + " • Lisans No: " + _status.LicenseNumber + " ONAYLANDI. Yedeğiniz olmasa da YEDEKSİZ BAŞLAT ile boş programı açabilirsiniz.";
        ContinueWithoutBackupButton.Visibility = Visibility.Visible;
        BackupPanel.Visibility = Visibility.Visible;
    }


    private void ExistingBackup_Click(object sender, RoutedEventArgs e)
    {
        // Only null is checked here; RestoreBackup_Click also rejects a status whose CanUse is
        // false.
        if (_status == null)
        {
            MessageBox.Show(
                "Önce 4 haneli lisans numaranızı ve kayıtlı cep telefonunuzu girip LİSANSI EŞLEŞTİR butonuna basın.\n\n" +
                "Lisans onaylandıktan sonra mevcut yedeğinizi yükleyebilirsiniz.",
                "GALRELIX RESTORAN - YEDEK",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            LicenseNumberBox.Focus();
            return;
        }

        RestoreBackup_Click(sender, e);
    }

    private void RestoreBackup_Click(object sender, RoutedEventArgs e)
    {
        // Rejects both a null status and one whose CanUse is false.
        if (_status?.CanUse != true)
        {
            MessageBox.Show("Yedek yüklemeden önce lisansın sunucuda aktif olduğu doğrulanmalıdır.", "GALRELIX LİSANS");
            return;
        }

        try
        {
            string? path = null;

            // The automatic search for the latest backup runs only outside isolated mode. Isolated
            // mode goes straight to the file dialog, and the chosen file's license is checked
            // afterwards.
            if (!_requiresIsolatedProfile)
            {
                path = BackupService.FindLatestBackupAnywhere();
                if (!string.IsNullOrWhiteSpace(path))
                {
                    var summary = BackupService.GetBackupSummary(path);
                    var confirmAuto = MessageBox.Show(
                        "Bulunan yedek:\n\n" + summary + "\n\nBu yedek yüklensin mi?",
                        "GALRELIX RESTORAN YEDEK",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question);

                    // Declining the backup that was found falls back to the file dialog.
                    if (confirmAuto != MessageBoxResult.Yes)
                        path = null;
                }
            }

            if (string.IsNullOrWhiteSpace(path))
            {
                var dialog = new Microsoft.Win32.OpenFileDialog
                {
                    Title = _requiresIsolatedProfile ? "YENİ LİSANSA AİT RESTORAN YEDEĞİNİ SEÇİN" : "GALRELIX RESTORAN YEDEĞİNİZİ SEÇİN",
                    Filter = "GALRELIX Restoran Yedek (*.zip)|BRATEDOR_YEDEK_*.zip|ZIP Dosyası (*.zip)|*.zip",
                    CheckFileExists = true
                };

                // The dialog opens in the backup folder only when that folder exists.
                if (System.IO.Directory.Exists(BackupService.BackupFolder))
                    dialog.InitialDirectory = BackupService.BackupFolder;

                // Cancelling the dialog leaves everything unchanged.
                if (dialog.ShowDialog(this) != true)
                    return;

                path = dialog.FileName;
            }

            // In isolated mode the backup must carry the verified license number. An unreadable or
            // different number stops before any data changes.
            if (_requiresIsolatedProfile)
            {
                var backupLicense = BackupService.GetBackupLicenseNumber(path);
                if (string.IsNullOrWhiteSpace(backupLicense) ||
                    !string.Equals(backupLicense, _status.LicenseNumber, StringComparison.OrdinalIgnoreCase))
                {
                    MessageBox.Show(
                        "Seçilen yedek doğrulanan lisansa ait değil veya lisans numarası yedekten okunamadı.\n\n" +
                        $"Lisans: {_status.LicenseNumber}\nYedek lisansı: {(string.IsNullOrWhiteSpace(backupLicense) ? "BİLİNMİYOR" : backupLicense)}\n\n" +
                        "Hiçbir veri değiştirilmedi.",
                        "GALRELIX YEDEK / LİSANS UYUŞMAZLIĞI",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }
            }

            var summaryForManual = BackupService.GetBackupSummary(path);

            var confirm = MessageBox.Show(
                "Yüklenecek RESTORAN yedeği:\n\n" + summaryForManual +
                "\n\nMasa/adisyon, ürün, stok, satış, kullanıcı ve ayarlar geri yüklenecek. Devam edilsin mi?",
                "GALRELIX RESTORAN YEDEK YÜKLE",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (confirm != MessageBoxResult.Yes)
                return;

            // On a management switch, the current data is backed up first whenever the local
            // license differs from the one being restored.
            if (_managementSwitch)
            {
                var currentLicense = new LicenseService().GetRegistration();

                if (!string.Equals(currentLicense?.LicenseNumber, _status.LicenseNumber, StringComparison.OrdinalIgnoreCase))
                    BackupService.CreateManualBackup();
            }

            BackupService.RestoreBackup(path);

            // The installation id and the verified status are applied after the restore, so they
            // are written last.
            var central = new CentralLicenseService();
            if (!string.IsNullOrWhiteSpace(_status.InstallationId))
                central.SaveInstallationId(_status.InstallationId);
            central.ApplyToLocalRegistration(_status, bindThisComputer: true);

            if (_managementSwitch)
            {
                DatabaseSettingsService.Save(new DatabaseSettings
                {
                    Mode = "Local",
                    Role = "Standalone",
                    TerminalName = "KASA-1",
                    Server = @".\CYVATIXSQL",
                    Database = "CYVATIX",
                    Username = "cyvatix",
                    Password = ""
                });
            }

            FirstUseOnboardingService.ClearClientSetupPending();
            FirstUseOnboardingService.MarkCompleted();

            MessageBox.Show(
                "RESTORAN yedeği başarıyla yüklendi. GALRELIX şimdi yeniden açılacak.",
                "GALRELIX RESTORAN HAZIR",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            // The application restarts so the restored data is loaded.
            ApplicationRestartService.RestartAfterRestore();
        }
        catch (Exception ex)
        {
            // Any failure is only reported; steps that already ran are not rolled back.
            MessageBox.Show(
                "Yedek yüklenemedi.\n\n" + ex.Message,
                "GALRELIX RESTORAN YEDEK",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }


    private void ContinueWithoutBackup_Click(object sender, RoutedEventArgs e)
    {
        if (_status?.CanUse != true)
        {
            MessageBox.Show("YEDEKSİZ BAŞLAT için önce lisans numarası ve cep telefonu ile AKTİF lisans doğrulanmalıdır.", "GALRELIX LİSANS", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Isolated mode opens a separate empty profile under the verified license, preferring the
        // server's installation id, and then shuts the application down.
        if (_requiresIsolatedProfile)
        {
            var confirm = MessageBox.Show(
                "Bu bilgisayarda başka bir lisansa ait kayıtlar var.\n\nYeni lisans için AYRI ve BOŞ bir müşteri profili oluşturulacak. Eski müşterinin ürünleri, satışları ve yedekleri silinmeyecek.\n\nYeni pencerede cep telefonunuzu tekrar girerek lisansı doğrulayın. Devam edilsin mi?",
                "GALRELIX - YEDEKSİZ BAŞLAT",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes) return;

            try
            {
                TestModeService.StartNewExistingLicenseProfile(
                    string.IsNullOrWhiteSpace(_status.InstallationId) ? _switchInstallationId : _status.InstallationId,
                    _status.LicenseNumber);
                // Shutdown happens only after the profile was started, so a failure keeps the
                // application open with the old data.
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                ResultText.Text = "Boş müşteri profili açılamadı. Eski veriler korundu: " + ex.Message;
            }
            return;
        }

        // Outside isolated mode, the local registration must already match the verified license
        // before the login opens; otherwise nothing is changed.
        var currentLicense = new LicenseService().GetRegistration();
        if (!string.Equals(currentLicense?.LicenseNumber, _status.LicenseNumber, StringComparison.OrdinalIgnoreCase))
        {
            ResultText.Text = "Yerel lisans kaydı eşleşmiyor. Eski veriler değiştirilmedi; lisansı yeniden eşleştirin.";
            return;
        }
        // The owner is captured before this window closes. The login window becomes the main
        // window before this window and its owner close.
        var owner = Owner;
        var login = new LoginWindow(showDemoLoginButton: false);
        Application.Current.MainWindow = login;
        login.Show();
        Close();
        owner?.Close();
    }
}
