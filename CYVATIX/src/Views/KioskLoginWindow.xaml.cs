/*
 * Shows a modal kiosk sign-in dialog: it prefills the saved user name, checks the entered
 * credentials with KioskLocalAuthService.LoginAsync and, on success, keeps the result in
 * LoginResult and closes with DialogResult true. Failures show the service's message and leave the
 * dialog open; Enter and Escape act as login and cancel.
 */
using System.Windows;
using System.Windows.Input;
using CYVATIX.Services;

namespace CYVATIX.Views
{
    public partial class KioskLoginWindow : Window
    {
        /// <summary>
        /// Set only after a successful login; it stays null when the dialog is cancelled or every
        /// attempt fails.
        /// </summary>
        public KioskLocalLoginResult? LoginResult { get; private set; }

        public KioskLoginWindow()
        {
            InitializeComponent();

            var settings = KioskSettingsService.Load();
            UserNameBox.Text = settings.UserName ?? "";
            // Focus waits for Loaded, when the controls can take it: an empty saved name focuses
            // the user name box, otherwise the password box.
            Loaded += (_, _) =>
            {
                if (string.IsNullOrWhiteSpace(UserNameBox.Text))
                    UserNameBox.Focus();
                else
                    PasswordBox.Focus();
            };
        }

        private async void Login_Click(object sender, RoutedEventArgs e)
        {
            // Blocks a second request, such as Enter pressed while an earlier login is still
            // awaiting.
            if (!LoginButton.IsEnabled) return;
            LoginButton.IsEnabled = false;
            StatusText.Foreground = System.Windows.Media.Brushes.DarkOrange;
            StatusText.Text = "KİOSK yetkisi kontrol ediliyor...";

            try
            {
                var result = await KioskLocalAuthService.LoginAsync(UserNameBox.Text, PasswordBox.Password);
                if (!result.Success)
                {
                    StatusText.Foreground = System.Windows.Media.Brushes.Firebrick;
                    StatusText.Text = result.Message;
                    PasswordBox.Clear();
                    PasswordBox.Focus();
                    return;
                }

                LoginResult = result;
                // Closes the modal dialog so that ShowDialog returns true.
                DialogResult = true;
            }
            finally
            {
                // Runs after success, failure or an exception from LoginAsync.
                LoginButton.IsEnabled = true;
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Enter goes through the same handler, so the IsEnabled guard applies here too.
                Login_Click(LoginButton, new RoutedEventArgs());
            }
            else if (e.Key == Key.Escape)
            {
                DialogResult = false;
            }
        }
    }
}
