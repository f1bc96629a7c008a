using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using CYVATIX.Data;
using CYVATIX.Services;

namespace CYVATIX.Views
{
    /// <summary>
    /// The login screen every start path opens. With showDemoLoginButton the licence was refused:
    /// nobody may log in and the reason is shown. No demo is offered there, since a fresh demo
    /// profile would start a new trial past the refused licence.
    /// </summary>
    public partial class LoginWindow : Window
    {
        private readonly bool _licenseRefused;

        public LoginWindow(bool showDemoLoginButton)
        {
            _licenseRefused = showDemoLoginButton;
            InitializeComponent();

            if (TerminalLoginPasswordService.HasPassword)
                TerminalPasswordPanel.Visibility = Visibility.Visible;

            if (_licenseRefused)
            {
                var registration = new LicenseService().GetRegistration();
                StatusText.Foreground = System.Windows.Media.Brushes.Firebrick;
                StatusText.Text = registration != null && !registration.LicenseApproved && registration.TrialEndDate <= DateTime.Now
                    ? $"Demo süresi {registration.TrialEndDate:dd.MM.yyyy HH:mm} tarihinde doldu. Giriş yapılamaz; lisans için GALRELIX ile iletişime geçin."
                    : "Lisansınız pasif veya süresi dolmuş. Giriş yapılamaz; lisans için GALRELIX ile iletişime geçin.";
                LoginButton.IsEnabled = false;
            }

            Loaded += (_, _) => UserNameBox.Focus();
        }

        private void Login_Click(object sender, RoutedEventArgs e)
        {
            // Enter calls this handler directly, so the refused licence is checked here too.
            if (_licenseRefused) return;

            try
            {
                var username = UserNameBox.Text.Trim();
                using var db = new AppDbContext();
                var user = db.Users.FirstOrDefault(x => x.Username == username && x.IsActive);
                if (user == null || !PasswordHelper.VerifyPassword(PasswordBox.Password, user.PasswordHash))
                {
                    ShowError("Kullanıcı adı veya şifre hatalı.");
                    PasswordBox.Clear();
                    PasswordBox.Focus();
                    return;
                }
                if (TerminalLoginPasswordService.HasPassword && !TerminalLoginPasswordService.Verify(TerminalPasswordBox.Password))
                {
                    ShowError("Kasa giriş şifresi hatalı.");
                    TerminalPasswordBox.Clear();
                    TerminalPasswordBox.Focus();
                    return;
                }

                var businessName = new LicenseService().GetRegistration()?.BusinessName ?? "";
                UserSession.UserId = user.Id;
                UserSession.Username = user.Username;
                UserSession.Role = user.Role;
                UserSession.DisplayName = string.IsNullOrWhiteSpace(user.FullName) ? user.Username : user.FullName;
                UserSession.BusinessName = businessName;
                UserSession.CurrentUser = new SessionUser { BusinessName = businessName };

                // Runs once per process; paths that skipped it at start get their background
                // services here.
                (Application.Current as App)?.StartAfterRoleSelection();

                // The main window becomes the application's main window before this one closes.
                var main = new MainWindow();
                Application.Current.MainWindow = main;
                main.Show();
                Close();
            }
            catch (Exception ex)
            {
                ShowError("Giriş yapılamadı: " + ex.GetBaseException().Message);
            }
        }

        private void Exit_Click(object sender, RoutedEventArgs e) => Application.Current.Shutdown();

        private void ShowError(string message)
        {
            StatusText.Foreground = System.Windows.Media.Brushes.Firebrick;
            StatusText.Text = message;
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
                Login_Click(LoginButton, new RoutedEventArgs());
        }
    }
}
