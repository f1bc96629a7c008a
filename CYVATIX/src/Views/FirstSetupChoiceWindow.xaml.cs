/*
 * Offers the first-run setup choices and hands control to the next window for each choice. The
 * new-customer choice starts a fresh profile and shuts the application down; if that fails, it
 * shows an error. The existing-license and client choices both clear the pending client-setup flag
 * and open the existing-license window. The main-register choice checks the stored registration
 * and database role. It may start the REST data and LAN discovery services, then opens
 * registration, login or network settings. Every path ends in Open, which swaps the application's
 * main window.
 */
using System;
using System.Windows;
using CYVATIX.Models;
using CYVATIX.Services;

namespace CYVATIX.Views;

/// <summary>
/// Yeni kurulumda müşterinin gerçek bir seçim yapmasını sağlar.
/// Bu pencere otomatik Ek Kasa yapmaz.
/// </summary>
public partial class FirstSetupChoiceWindow : Window
{
    public FirstSetupChoiceWindow()
    {
        InitializeComponent();
    }

    private void FirstInstall_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The shutdown runs only after the profile call returns, so a thrown exception leaves
            // the application running on this window with the error message.
            TestModeService.StartNewCustomerProfile();
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "Yeni müşteri profili açılamadı. Eski kayıtlar değiştirilmedi.\n\n" + ex.Message,
                "GALRELIX RESTORAN",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private void Existing_Click(object sender, RoutedEventArgs e)
    {
        FirstUseOnboardingService.ClearClientSetupPending();
        Open(new ExistingLicenseWindow());
    }

    private void Main_Click(object sender, RoutedEventArgs e)
    {
        FirstUseOnboardingService.ClearClientSetupPending();

        var registration = new LicenseService().GetRegistration();
        var databaseSettings = DatabaseSettingsService.Current;

        // A registered install goes to network settings unless its role is Main (case-insensitive)
        // and networking is on. For example, a registered install with role "Client" goes to
        // network settings here.
        if (registration is not null &&
            (!string.Equals(databaseSettings.Role, "Main", StringComparison.OrdinalIgnoreCase) ||
             !DatabaseSettingsService.IsNetwork))
        {
            Open(new NetworkSettingsWindow(forceClient: false));
            return;
        }

        if (string.Equals(databaseSettings.Role, "Main", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                GalrelixRestDataService.Start(databaseSettings);
                LanDiscoveryService.StartMain(databaseSettings);

                // Start may return without throwing while a service is still not running, so both
                // flags are checked and turned into an exception for the catch below.
                if (!GalrelixRestDataService.IsRunning || !LanDiscoveryService.IsRunning)
                {
                    throw new InvalidOperationException(
                        "ANA KASA keşif veya veri servisi başlatılamadı.");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "ANA KASA ağ bağlantısı başlatılamadı. EK KASA bu bilgisayarı bulamaz." +
                    "\n\n" + ex.GetBaseException().Message,
                    "GALRELIX RESTORAN - EK KASA",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                Open(new NetworkSettingsWindow(forceClient: false));
                return;
            }
        }

        // Only a registered install gets the post-role startup. An unregistered one goes to
        // customer registration, with role "Client" skipping both branches above.
        if (registration is not null && Application.Current is App app)
        {
            app.StartAfterRoleSelection();
        }

        Window next = registration is null
            ? new CustomerRegistrationWindow()
            : new LoginWindow(showDemoLoginButton: false);

        Open(next);
    }

    private void Client_Click(object sender, RoutedEventArgs e)
    {
        FirstUseOnboardingService.ClearClientSetupPending();
        Open(new ExistingLicenseWindow());
    }

    /// <summary>
    /// MainWindow is reassigned before Close, so that if the shutdown mode is OnMainWindowClose,
    /// closing this window does not end the application.
    /// </summary>
    private void Open(Window window)
    {
        Application.Current.MainWindow = window;
        window.Show();
        Close();
    }
}
