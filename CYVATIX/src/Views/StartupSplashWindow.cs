/*
 * Builds a small splash window entirely in code. The window is borderless, fixed in size, centered
 * on screen and kept above other windows, and it shows a title over a loading line.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CYVATIX.Views;

/// <summary>
/// The class is sealed and not partial, so there is no markup; every visual is created in the
/// constructor.
/// </summary>
public sealed class StartupSplashWindow : Window
{
    public StartupSplashWindow()
    {
        Width = 580;
        Height = 205;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // Having no chrome, no resize, no taskbar entry and Topmost keeps the splash a bare,
        // always-visible panel while startup runs.
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        Background = new SolidColorBrush(Color.FromRgb(154, 52, 18));

        var border = new Border
        {
            BorderBrush = new SolidColorBrush(Color.FromRgb(255, 204, 153)),
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(18),
            Padding = new Thickness(24)
        };

        // The stack is centered vertically within the border's 24-unit padding.
        var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        stack.Children.Add(new TextBlock
        {
            Text = "GALRELIX RESTORAN",
            FontSize = 35,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(Color.FromRgb(255, 255, 255)),
            HorizontalAlignment = HorizontalAlignment.Center
        });
        stack.Children.Add(new TextBlock
        {
            Text = "YÜKLENİYOR...",
            FontSize = 20,
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 16, 0, 0)
        });

        border.Child = stack;
        // The single border is the window's whole content, with the stack as its only child.
        Content = border;
    }
}
