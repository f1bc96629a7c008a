/*
 * Shows a modal yes/no dialog. The constructor fills the title, message, details and both button
 * captions. ShowConfirm builds the dialog, shows it modally and returns true only when the confirm
 * button set DialogResult to true.
 */
using System.Windows;

namespace CYVATIX.Views
{
    public partial class ModernConfirmWindow : Window
    {
        public ModernConfirmWindow(string title, string message, string details, string confirmText, string cancelText)
        {
            InitializeComponent();

            TitleText.Text = title;
            MessageText.Text = message;
            DetailsText.Text = details;
            ConfirmButtonEx.Content = confirmText;
            CancelButtonEx.Content = cancelText;
        }

        public static bool ShowConfirm(
            string title,
            string message,
            string details = "",
            string confirmText = "ONAYLA",
            string cancelText = "VAZGEÇ")
        {
            var owner = Application.Current?.MainWindow;
            var dlg = new ModernConfirmWindow(title, message, details, confirmText, cancelText);

            // Owner is set only to a main window that is visible; otherwise the dialog opens with
            // no owner.
            if (owner != null && owner.IsVisible)
                dlg.Owner = owner;

            var result = dlg.ShowDialog();
            // Closing the dialog any other way makes ShowDialog return false or null, and both
            // become false here.
            return result == true;
        }

        private void ConfirmButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
