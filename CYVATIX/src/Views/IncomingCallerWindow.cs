/*
 * A fixed-size popup that shows the source in upper case above the phone number, with a close
 * button; it keeps no state and returns no result.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CYVATIX.Views;

/// <summary>
/// The incoming-call popup: the number and where the call came from. The caller-ID settings
/// use it for TEST.
/// </summary>
public sealed class IncomingCallerWindow : Window
{
    public IncomingCallerWindow(string phone, string source)
    {
        Title = "GELEN ARAMA"; Width = 420; Height = 260; ResizeMode = ResizeMode.NoResize; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var panel = new StackPanel { Margin = new Thickness(24) };
        // A null source gives an empty label, so only the symbol and " CALLER ID" are shown.
        panel.Children.Add(new TextBlock { Text = "☎ " + (source ?? "").ToUpperInvariant() + " CALLER ID", FontSize = 14, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Color.FromRgb(22, 163, 74)) });
        panel.Children.Add(new TextBlock { Text = phone, FontSize = 28, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 16, 0, 24) });
        // IsCancel makes the Esc key trigger this same button.
        var close = new Button { Content = "KAPAT", Padding = new Thickness(18, 7, 18, 7), HorizontalAlignment = HorizontalAlignment.Right, IsCancel = true };
        close.Click += (_, _) => Close();
        panel.Children.Add(close);
        Content = panel;
    }
}
