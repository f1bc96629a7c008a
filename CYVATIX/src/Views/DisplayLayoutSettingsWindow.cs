/*
 * Builds a settings window entirely in code that lets the user pick one of four display layout
 * profiles. Each radio button carries its profile key in Tag and starts checked when that key
 * equals DisplayLayoutProfileService.Profile. The apply button passes the checked key to
 * SetProfile and sets DialogResult to true, which closes the window.
 */
using CYVATIX.Services;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CYVATIX.Views;

public sealed class DisplayLayoutSettingsWindow : Window
{
    public DisplayLayoutSettingsWindow()
    {
        Title = "GALRELIX - EKRAN UYUM AYARLARI";
        Width = 510; Height = 440;
        MinWidth = 340; MinHeight = 350;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Brushes.White;

        var root = new StackPanel { Margin = new Thickness(22) };
        // The ScrollViewer lets the content scroll when the window is shrunk toward its 350
        // minimum height.
        Content = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        root.Children.Add(new TextBlock
        {
            Text = "EKRAN UYUM AYARLARI",
            FontSize = 20,
            FontWeight = FontWeights.Bold,
            Foreground = Brushes.SaddleBrown
        });
        // WorkArea is in device-independent units, so at 150% scaling a 1920 by 1080 area shows as
        // 1280 × 720.
        root.Children.Add(new TextBlock
        {
            Text = $"Kullanılabilir ekran: {SystemParameters.WorkArea.Width:0} × {SystemParameters.WorkArea.Height:0} (Windows ölçek birimi)",
            Margin = new Thickness(0, 8, 0, 15)
        });

        // Each tuple holds the key, the label and the description; the key is what SetProfile
        // receives and what the current profile is compared with.
        var profiles = new[]
        {
            ("auto", "OTOMATİK (ÖNERİLEN)", "Açıldığı bilgisayarın ekranına ve Windows ölçek ayarına göre"),
            ("small", "KÜÇÜK EKRAN", "Buton ve yazıları küçültür, aynı düzeni korur"),
            ("medium", "ORTA EKRAN", "Orta boyutlu ekranlar için"),
            ("large", "BÜYÜK EKRAN", "Orijinal boyutları kullanır")
        };
        var group = new StackPanel();
        root.Children.Add(group);

        foreach (var p in profiles)
        {
            var radio = new RadioButton
            {
                Content = p.Item2,
                Tag = p.Item1,
                FontWeight = FontWeights.Bold,
                GroupName = "display",
                Margin = new Thickness(0, 8, 0, 2),
                IsChecked = DisplayLayoutProfileService.Profile == p.Item1
            };
            group.Children.Add(radio);
            // The descriptions share the panel with the radios, so the apply loop skips children
            // that are not RadioButtons.
            group.Children.Add(new TextBlock
            {
                Text = p.Item3,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(24, 0, 0, 2),
                Foreground = Brushes.DimGray
            });
        }

        var apply = new Button
        {
            Content = "UYGULA VE KAYDET",
            Height = 44,
            Background = Brushes.DarkOrange,
            Foreground = Brushes.White,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 20, 0, 5)
        };
        root.Children.Add(apply);

        apply.Click += (_,_) =>
        {
            // If nothing is checked, the loop ends without setting DialogResult and the window
            // stays open.
            foreach (var child in group.Children)
            {
                if (child is RadioButton radio && radio.IsChecked == true && radio.Tag is string profile)
                {
                    DisplayLayoutProfileService.SetProfile(profile);
                    DialogResult = true;
                    return;
                }
            }
        };
    }
}
