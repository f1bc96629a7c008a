/*
 * Collects a business name, an authorized person's name and a phone number, and once the agreement
 * box is ticked it creates a local trial registration, tries to register it with a central license
 * service, saves standalone local database settings and hands over to the login window. Every
 * text, checkbox and register-setup change calls UpdateStartButtonState, which enables the buttons
 * based on those fields and on the _saving flag. A separate path restores a backup zip, marks
 * onboarding complete, tries to sync the restored license with the central service and restarts
 * the application. Users who already have a license are sent to ExistingLicenseWindow instead.
 */
using CYVATIX.Data;
using CYVATIX.Services;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;

namespace CYVATIX.Views
{
    public partial class CustomerRegistrationWindow : Window
    {
        /// <summary>
        /// Created once in the constructor. StartRegistrationAsync uses it both to create the
        /// registration and to read it back after the central status has been applied.
        /// </summary>
        private readonly LicenseService _licenseService;
        /// <summary>
        /// True while StartRegistrationAsync is saving. It disables the start buttons and makes the
        /// registration, existing-license and client handlers return early, so a second click
        /// cannot start a parallel registration.
        /// </summary>
        private bool _saving;
        /// <summary>
        /// Passed to CreateRegistration as extraRegisterCount. Both register click handlers reset
        /// it to 1 before starting.
        /// </summary>
        private int _requestedRegisterCount = 1;

        public CustomerRegistrationWindow()
        {
            InitializeComponent();
            _licenseService = new LicenseService();

            // Runs before any input, so the buttons and hint start in the empty-form state, with
            // the single register button disabled.
            UpdateStartButtonState();

            // Maximizing and focusing wait for Loaded because the window has not been shown yet
            // while the constructor runs.
            Loaded += (_, _) =>
            {
                WindowState = WindowState.Maximized;
                BusinessNameTextBox.Focus();
            };
        }

        private void RegistrationField_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            UpdateStartButtonState();
        }

        private void AgreementCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            UpdateStartButtonState();
        }

        private void RegisterSetup_Changed(object sender, RoutedEventArgs e)
        {
            // The null checks cover change events that can fire while the XAML is still loading,
            // before every named element has been assigned.
            if (ExtraRegisterPanel != null)
            {
                // The extra-register panel is shown only when MainPlusRadio is checked. An
                // unchecked or null radio button collapses it.
                ExtraRegisterPanel.Visibility = MainPlusRadio?.IsChecked == true
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }

            UpdateStartButtonState();
        }

        private void ExtraRegisterCount_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            UpdateStartButtonState();
        }

        /// <summary>
        /// Returns the field as the click handlers set it. No control is read here.
        /// </summary>
        private int GetRequestedRegisterCount()
        {
            return _requestedRegisterCount;
        }

        private void PhoneNumberTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Blocks any typed text that contains anything other than digits, plus, parentheses,
            // hyphen or whitespace. For example, "5a" is rejected, while "+90 (5" is accepted.
            e.Handled = !Regex.IsMatch(e.Text, @"^[0-9+()\-\s]+$");
        }

        private void UpdateStartButtonState()
        {
            // Returns while the buttons are still unassigned, which happens when a change event
            // fires during InitializeComponent.
            if (SingleRegisterButton == null || MainRegisterButton == null || ClientRegisterButton == null)
                return;

            // The form is ready only when all three fields are non-blank, the phone holds at least
            // ten digits anywhere in it, and the agreement is checked. For example, "0 (555) 123
            // 45 67" has 11 digits and passes, while "555 1234" has 7 and fails. The digit count
            // runs only after the null-safe blank check has succeeded.
            var filled =
                !string.IsNullOrWhiteSpace(BusinessNameTextBox?.Text) &&
                !string.IsNullOrWhiteSpace(AuthorizedNameTextBox?.Text) &&
                !string.IsNullOrWhiteSpace(PhoneNumberTextBox?.Text) &&
                PhoneNumberTextBox.Text.Count(char.IsDigit) >= 10 &&
                AgreementCheckBox?.IsChecked == true;

            SingleRegisterButton.IsEnabled = filled && !_saving;
            // In this method the multi-register button is always left disabled, whatever the state
            // of the form.
            MainRegisterButton.IsEnabled = false;
            // The client button depends only on _saving and not on the form fields, because it
            // opens the existing-license dialog instead of registering.
            ClientRegisterButton.IsEnabled = !_saving;

            if (FormHintText != null)
            {
                // When the form is ready, the hint says the main register can be started.
                // Otherwise it asks the user to fill in the fields and accept the agreement, or to
                // use the existing-license option.
                FormHintText.Text = filled
                    ? "Bilgiler hazır. ANA KASA kaydını başlatabilirsiniz. Ek kasa yetkileri GALRELIX merkez panelinden açılır."
                    : "Yeni ANA KASA için bilgileri doldurup sözleşmeyi kabul edin. Mevcut lisansınız varsa LİSANSIM VAR seçeneğini kullanın.";
            }
        }


        private void RestoreExistingBackup_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // First looks for a backup automatically. An empty result leads straight to the
                // file picker below.
                var backupFile = BackupService.FindLatestBackupAnywhere();

                if (!string.IsNullOrWhiteSpace(backupFile))
                {
                    var summary = BackupService.GetBackupSummary(backupFile);
                    var useFound = MessageBox.Show(
                        "GALRELIX mevcut bir yedek buldu:\n\n" +
                        summary +
                        "\n\nBu yedek geri yüklensin mi?\n\n" +
                        "HAYIR derseniz başka bir yedek dosyası seçebilirsiniz.",
                        "MEVCUT YEDEKTEN KURULUM",
                        MessageBoxButton.YesNoCancel,
                        MessageBoxImage.Question);

                    // Cancel stops the whole restore. No clears the found file so that the picker
                    // opens instead.
                    if (useFound == MessageBoxResult.Cancel)
                        return;

                    if (useFound == MessageBoxResult.No)
                        backupFile = null;
                }

                if (string.IsNullOrWhiteSpace(backupFile))
                {
                    var dialog = new Microsoft.Win32.OpenFileDialog
                    {
                        Title = "GALRELIX YEDEK DOSYASI SEÇ",
                        Filter = "GALRELIX Restoran Yedek Dosyası (*.zip)|GALRELIX_RESTORAN_YEDEK_*.zip;GALRELIX_RESTORAN_YEDEK_*.zip|ZIP Dosyası (*.zip)|*.zip",
                        CheckFileExists = true
                    };

                    try
                    {
                        // Opening the picker in the backup folder is best effort. Any failure
                        // while checking the folder is ignored, and the dialog opens at its
                        // default location.
                        if (System.IO.Directory.Exists(BackupService.BackupFolder))
                            dialog.InitialDirectory = BackupService.BackupFolder;
                    }
                    catch { }

                    if (dialog.ShowDialog(this) != true)
                        return;

                    backupFile = dialog.FileName;

                    var summary = BackupService.GetBackupSummary(backupFile);
                    // A file picked by hand gets its own confirmation. An automatically found file
                    // was already confirmed by the Yes answer above.
                    var confirm = MessageBox.Show(
                        "Seçilen yedek:\n\n" +
                        summary +
                        "\n\nRestoran veritabanı, masa/adisyonlar, ürünler, stok, kullanıcılar, lisans no ve program ayarları geri yüklenecek.\n\nDevam edilsin mi?",
                        "YEDEKTEN GERİ YÜKLE",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning);

                    if (confirm != MessageBoxResult.Yes)
                        return;
                }

                // The restore runs before the pending client setup is cleared and onboarding is
                // marked complete. A failed restore therefore jumps to the catch and leaves the
                // onboarding state unchanged.
                BackupService.RestoreBackup(backupFile);
                FirstUseOnboardingService.ClearClientSetupPending();
                FirstUseOnboardingService.MarkCompleted();

                // Önceki kayıt bu PC'ye gelmişse sadece lisans no alanına lisans/deneme yapmadan yansıtır.
                try
                {
                    var restoredLicenseService = new LicenseService();
                    var restoredRegistration = restoredLicenseService.GetRegistration();
                    if (restoredRegistration != null)
                    {
                        var centralRestoreService = new CentralLicenseService();
                        // These calls block the UI thread until the central service answers. The
                        // cached status is tried first with forceCheck false. Only if that returns
                        // null and the restored registration has a license number is the number
                        // resolved centrally. Any failure in this block is swallowed, so the
                        // restore still reports success.
                        var restoreStatus = centralRestoreService.GetStatusAsync(forceCheck: false).GetAwaiter().GetResult();
                        if (restoreStatus == null && !string.IsNullOrWhiteSpace(restoredRegistration.LicenseNumber))
                            restoreStatus = centralRestoreService.ResolveLicenseAsync(restoredRegistration.LicenseNumber).GetAwaiter().GetResult();
                        if (restoreStatus != null)
                            centralRestoreService.ApplyToLocalRegistration(restoreStatus);
                    }
                }
                catch { }

                System.Windows.MessageBox.Show(
                    "GALRELIX yedeği başarıyla geri yüklendi.\n\n" +
                    "Lisans no, kullanıcılar/şifreler, ürünler, masa/adisyonlar, satışlar, stok ve rapor verileri geri getirildi.\n\n" +
                    "Program şimdi giriş ekranını açacak.",
                    "GALRELIX KURTARMA TAMAMLANDI",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                // The restart happens only after the user dismisses the success message.
                ApplicationRestartService.RestartAfterRestore();
            }
            catch (Exception ex)
            {
                // Any exception from finding, summarizing or restoring the backup ends up here
                // with its message. The license sync above has its own catch, so its failures
                // never reach this block.
                MessageBox.Show(
                    "Yedekten kurulum tamamlanamadı.\n\n" +
                    ex.Message +
                    "\n\nYedek dosyanız silinmedi.",
                    "GALRELIX YEDEKTEN KURULUM",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void ReadAgreement_Click(object sender, RoutedEventArgs e)
        {
            var win = new AgreementWindow
            {
                Owner = this
            };

            win.ShowDialog();
        }

        private void ExistingLicense_Click(object sender, RoutedEventArgs e)
        {
            // Ignored while a registration is being saved.
            if (_saving) return;

            var win = new ExistingLicenseWindow(managementSwitch: false)
            {
                Owner = this
            };

            win.ShowDialog();
        }

        private async void SingleRegister_Click(object sender, RoutedEventArgs e)
        {
            // Both register handlers run the same single-register path with a count of 1.
            _requestedRegisterCount = 1;
            await StartRegistrationAsync(isMultiMain: false);
        }

        private async void MainRegister_Click(object sender, RoutedEventArgs e)
        {
            _requestedRegisterCount = 1;
            await StartRegistrationAsync(isMultiMain: false);
        }

        private void ClientRegister_Click(object sender, RoutedEventArgs e)
        {
            if (_saving) return;

            var win = new ExistingLicenseWindow(managementSwitch: false)
            {
                Owner = this
            };

            win.ShowDialog();
        }

        private async System.Threading.Tasks.Task StartRegistrationAsync(bool isMultiMain)
        {
            if (_saving) return;

            // Values are trimmed before they are checked, so whitespace-only input counts as
            // missing. The digit count is taken from the trimmed phone.
            var authorizedName = AuthorizedNameTextBox.Text.Trim();
            var businessName = BusinessNameTextBox.Text.Trim();
            var phone = PhoneNumberTextBox.Text.Trim();
            var digitCount = phone.Count(char.IsDigit);

            // The rules of UpdateStartButtonState are checked again here. Each failed rule shows
            // its own message and returns before _saving is set.
            if (string.IsNullOrWhiteSpace(authorizedName) ||
                string.IsNullOrWhiteSpace(businessName) ||
                string.IsNullOrWhiteSpace(phone))
            {
                MessageBox.Show(
                    "Demo başlatmak için işletme adı, yetkili adı ve telefon bilgilerini eksiksiz girin.",
                    "Eksik Bilgi",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            if (digitCount < 10)
            {
                MessageBox.Show(
                    "Lütfen geçerli bir cep telefonu numarası girin.",
                    "Telefon Bilgisi",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                PhoneNumberTextBox.Focus();
                return;
            }

            if (AgreementCheckBox.IsChecked != true)
            {
                MessageBox.Show(
                    "3 günlük demoyu başlatmak için kullanım ve demo koşullarını kabul etmelisiniz.",
                    "Onay Gerekli",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            try
            {
                // The flag is set before the buttons are refreshed, so they disable at once. The
                // finally block resets it on every exit from the try.
                _saving = true;
                UpdateStartButtonState();

                if (SingleRegisterButton != null)
                    SingleRegisterButton.Content = "KAYIT OLUŞTURULUYOR...";
                if (MainRegisterButton != null)
                    MainRegisterButton.Content = "KAYIT OLUŞTURULUYOR...";

                // The local registration is created first. If the central calls below fail, the
                // window continues with this local registration.
                var registration = _licenseService.CreateRegistration(
                    authorizedName: authorizedName,
                    businessName: businessName,
                    phone: phone,
                    extraRegisterCount: GetRequestedRegisterCount());

                // Seçili paket merkez sunucuya kaydolur.
                try
                {
                    var centralService = new CentralLicenseService();
                    // StartFreshTrialInstallation runs before RegisterAsync. When the central
                    // service returns a status, it is applied locally and the registration is read
                    // back; if that read gives null, the local object is kept. Any central failure
                    // is swallowed.
                    centralService.StartFreshTrialInstallation();
                    var centralStatus = await centralService.RegisterAsync(registration);
                    if (centralStatus != null)
                    {
                        centralService.ApplyToLocalRegistration(centralStatus);
                        registration = _licenseService.GetRegistration() ?? registration;
                    }
                }
                catch { }

                // Sadece ANA KASA kaydı yapılır.
                FirstUseOnboardingService.MarkCompleted();

                // The context is disposed right after EnsureDefaultUser, before any message is
                // shown.
                using (var db = new AppDbContext())
                {
                    db.EnsureDefaultUser();
                }

                // The trial end date is shown as day.month.year hours:minutes, followed by the
                // license key from whichever registration object is current.
                MessageBox.Show(
                    $"Kayıt tamamlandı.\n\n" +
                    $"3 günlük ücretsiz demo süreniz başladı.\n" +
                    $"Demo bitiş: {registration.TrialEndDate:dd.MM.yyyy HH:mm}\n\n" +
                    $"Kurulum: ANA KASA\n\n" +
                    $"Lisans Anahtarı:\n{registration.LicenseKey}",
                    "GALRELIX Demo Başladı",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                // Settings are saved only after the registration, onboarding and user steps have
                // succeeded. They use local mode, the standalone role, terminal KASA-1 and an
                // empty password.
                DatabaseSettingsService.Save(new DatabaseSettings
                {
                    Mode = "Local",
                    Role = "Standalone",
                    TerminalName = "KASA-1",
                    Server = ".\\MARKAPOSSQL",
                    Database = "CYVATIX",
                    Username = "cyvatix",
                    Password = ""
                });

                MessageBox.Show("GALRELIX ANA KASA olarak açılıyor. Sonraki açılışlarda doğrudan giriş ekranı gösterilecek.", "GALRELIX Hazır", MessageBoxButton.OK, MessageBoxImage.Information);

                // The login window is made the application's MainWindow before this window closes,
                // so MainWindow points at a window that is still open.
                var loginWindow = new LoginWindow(false);
                Application.Current.MainWindow = loginWindow;
                loginWindow.Show();
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Müşteri kaydı oluşturulamadı.\n\n" + ex.Message,
                    "GALRELIX Kayıt",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                // Runs even after a successful Close. It resets the flag and the button captions,
                // then re-evaluates the buttons.
                _saving = false;

                if (SingleRegisterButton != null)
                    SingleRegisterButton.Content = "ANA KASA GİRİŞ";

                if (MainRegisterButton != null)
                    MainRegisterButton.Content = "ÇOKLU KASA YETKİSİ MERKEZDEN";

                UpdateStartButtonState();
            }
        }
    }
}
