using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CYVATIX.Services;

namespace CYVATIX.Views;

/// <summary>
/// Patron Cebi: shows the QR code of the owner's phone page (PatronPocketService.CreateQrAsync)
/// and creates the owner's account on it (CreateAccountAsync).
/// </summary>
public sealed class PatronPocketWindow : Window
{
    private readonly Image _qr = new() { Width = 240, Height = 240, Margin = new Thickness(0, 10, 0, 10) };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
    private readonly TextBox _userName = new() { Height = 34, FontSize = 15, Margin = new Thickness(0, 4, 0, 6) };
    private readonly PasswordBox _password = new() { Height = 34, FontSize = 15, Margin = new Thickness(0, 4, 0, 6) };

    public PatronPocketWindow()
    {
        Title = "PATRON CEBİ";
        Width = 460;
        Height = 640;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        Background = new SolidColorBrush(Color.FromRgb(245, 243, 250));

        var create = new Button { Content = "HESAP OLUŞTUR", Height = 38, FontWeight = FontWeights.Bold };
        create.Click += async (_, _) =>
        {
            create.IsEnabled = false;
            var result = await PatronPocketService.CreateAccountAsync(_userName.Text, _password.Password);
            _status.Text = result.Message;
            create.IsEnabled = true;
        };
        var close = new Button { Content = "KAPAT", Height = 34, Margin = new Thickness(0, 8, 0, 0) };
        close.Click += (_, _) => Close();

        var stack = new StackPanel { Margin = new Thickness(22) };
        stack.Children.Add(new TextBlock { Text = "PATRON CEBİ", FontSize = 24, FontWeight = FontWeights.Bold });
        stack.Children.Add(new TextBlock { Text = "Telefonunuzla QR kodu okutun; satışlarınızı her yerden izleyin.", TextWrapping = TextWrapping.Wrap });
        stack.Children.Add(_qr);
        stack.Children.Add(new TextBlock { Text = "Kullanıcı adı" });
        stack.Children.Add(_userName);
        stack.Children.Add(new TextBlock { Text = "Şifre" });
        stack.Children.Add(_password);
        stack.Children.Add(create);
        stack.Children.Add(_status);
        stack.Children.Add(close);
        Content = stack;

        Loaded += async (_, _) =>
        {
            _status.Text = "Patron Takip hazırlanıyor...";
            var result = await PatronPocketService.CreateQrAsync();
            _status.Text = result.Message;
            if (result.Success && !string.IsNullOrWhiteSpace(result.Url))
                _qr.Source = QrCodeImageService.CreateBitmap(result.Url);
        };
    }
}
