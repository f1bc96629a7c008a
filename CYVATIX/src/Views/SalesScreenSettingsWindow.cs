/*
 * Edit dialog for the sales-screen settings: it loads the saved values into the controls, refuses
 * to save with no sales section enabled, then saves and closes. A running SalesHubView reads these
 * settings in its constructor, so changes apply only when that screen is built again.
 */
using CYVATIX.Services;
using System.Windows;

namespace CYVATIX.Views {

public partial class SalesScreenSettingsWindow : Window
{
    public SalesScreenSettingsWindow()
    {
        InitializeComponent();
        var settings = SalesScreenSettingsService.Load();
        TablesCheck.IsChecked = settings.ShowTables;
        PackageCheck.IsChecked = settings.ShowPackage;
        QuickCheck.IsChecked = settings.ShowQuick;
        OnlineCheck.IsChecked = settings.ShowOnline;
        QuickPrintYes.IsChecked = settings.QuickSalePrintReceipt;
        // The print choice is a Yes/No pair, so both controls are set from the one boolean.
        QuickPrintNo.IsChecked = !settings.QuickSalePrintReceipt;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // The check blocks a save with every section hidden, which would leave the hub with no
        // visible tab.
        if (TablesCheck.IsChecked != true && PackageCheck.IsChecked != true && QuickCheck.IsChecked != true && OnlineCheck.IsChecked != true)
        {
            MessageBox.Show("En az bir satış bölümü açık kalmalıdır.");
            return;
        }
        // IsChecked is nullable; comparing with true treats null as off.
        SalesScreenSettingsService.Save(new SalesScreenSettings
        {
            ShowTables = TablesCheck.IsChecked == true,
            ShowPackage = PackageCheck.IsChecked == true,
            ShowQuick = QuickCheck.IsChecked == true,
            ShowOnline = OnlineCheck.IsChecked == true,
            QuickSalePrintReceipt = QuickPrintYes.IsChecked == true
        });
        MessageBox.Show("Satış ekranı ayarları kaydedildi. Ana satış ekranına döndüğünüzde uygulanacaktır.");
        Close();
    }
    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
}
