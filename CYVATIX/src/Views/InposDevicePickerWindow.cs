/*
 * Shows one button per device. Clicking a button stores that device in SelectedDevice and closes
 * the dialog with true, while closing the window any other way leaves SelectedDevice null. A
 * device is highlighted when its serial number matches the preferred one, ignoring case, so
 * repeated serials can highlight more than one button.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CYVATIX.Services;

namespace CYVATIX.Views;

/// <summary>
/// Birden fazla İNPOS cihazı varken ödeme için birini seçtirir. Tercih edilen cihaz vurgulanır.
/// </summary>
public sealed class InposDevicePickerWindow : Window
{
    public OkcDevice? SelectedDevice { get; private set; }

    public InposDevicePickerWindow(List<OkcDevice> devices, OkcDevice? preferred, string title)
    {
        Title = title;
        Width = 420;
        Height = 400;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Brushes.White;

        var root = new StackPanel { Margin = new Thickness(15) };
        root.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.Bold, FontSize = 18, Margin = new Thickness(0, 0, 0, 12) });
        var list = new StackPanel();
        foreach (var device in devices)
        {
            // The serial number comparison ignores case. A null preferred device highlights no
            // button.
            var isPreferred = preferred != null && string.Equals(device.SerialNo, preferred.SerialNo, StringComparison.OrdinalIgnoreCase);
            var btn = new Button
            {
                Content = $"{device.Name} • {device.SerialNo} • {device.Usage}",
                FontSize = 15,
                Height = 48,
                Margin = new Thickness(0, 0, 0, 7),
                FontWeight = isPreferred ? FontWeights.Bold : FontWeights.Normal,
                Background = new SolidColorBrush(isPreferred ? Color.FromRgb(220, 252, 231) : Color.FromRgb(241, 245, 249))
            };
            // In C#, a foreach variable is new on each iteration, so each handler returns its own
            // device.
            btn.Click += (_, _) =>
            {
                SelectedDevice = device;
                DialogResult = true;
            };
            list.Children.Add(btn);
        }
        root.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = list });
        Content = root;
    }
}
