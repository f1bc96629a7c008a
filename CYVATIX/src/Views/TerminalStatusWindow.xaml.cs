/*
 * Lists the status of connected terminals in a grid, fetched through the REST client on each load
 * and refresh. The window works only on the Main role. On any other role it warns and closes
 * itself, and a failed fetch shows a message while leaving the grid as it was.
 */
using System;
using CYVATIX.Services;
using System.Windows;

namespace CYVATIX.Views
{
    public partial class TerminalStatusWindow : Window
    {
        public TerminalStatusWindow()
        {
            InitializeComponent();
            Loaded += (_, _) => LoadData();
        }

        private void LoadData()
        {
            try
            {
                if (!string.Equals(DatabaseSettingsService.Current.Role, "Main", StringComparison.OrdinalIgnoreCase))
                {
                    MessageBox.Show("Bağlı kasalar ekranı ANA KASA üzerinde açılır.", "GALRELIX");
                    // Closing from inside the Loaded handler dismisses the dialog before any data
                    // is requested.
                    Close();
                    return;
                }
                // Replaces the grid's items wholesale, so each refresh shows only the latest
                // result.
                GridData.ItemsSource = GalrelixRestClient.GetTerminalStatus(null);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Kasa durumları okunamadı.\n\n{ex.Message}", "GALRELIX");
            }
        }

        private void Refresh_Click(object sender, RoutedEventArgs e) => LoadData();

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
