/*
 * Shows a text file shipped beside the program after stripping a few Markdown marks from it. The
 * file is read once, after the window has loaded. A missing file, or any error while reading it,
 * puts a message in the text box instead of the content.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace CYVATIX.Views;

public partial class AgreementWindow : Window
{
    public AgreementWindow()
    {
        InitializeComponent();
        // Reading is deferred to the Loaded event, so the file is read after the window is shown
        // rather than inside the constructor.
        Loaded += (_, _) => LoadAgreement();
    }

    private void LoadAgreement()
    {
        try
        {
            string path = Path.Combine(AppContext.BaseDirectory, "Agreement", "GALRELIX_KULLANICI_LISANS_SOZLESMESI.md");

            if (!File.Exists(path))
            {
                AgreementText.Text = "GALRELIX Kullanıcı ve Lisans Sözleşmesi dosyası bulunamadı.";
                return;
            }

            string content = File.ReadAllText(path);

            content = content
                .Replace("**", "")
                .Replace("---", "────────────────────────────────────────")
                .Replace("# ", "")
                .Replace("## ", "");

            AgreementText.Text = content;
            AgreementText.ScrollToHome();
        }
        catch (Exception ex)
        {
            AgreementText.Text = "Sözleşme görüntülenirken hata oluştu.\n\n" + ex.Message;
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
