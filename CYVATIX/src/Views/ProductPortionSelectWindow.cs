/*
 * Shows a modal chooser with one button per portion: a "Normal" entry at normalPrice first, then
 * the given variations in their order. Clicking a button stores that portion in SelectedPortion
 * and sets DialogResult, which closes the window. If the window is closed any other way,
 * SelectedPortion stays null.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CYVATIX.Services;

namespace CYVATIX.Views;

public sealed class ProductPortionSelectWindow : Window
{
    public ProductPortionPrice? SelectedPortion { get; private set; }

    public ProductPortionSelectWindow(string productName, decimal normalPrice, IEnumerable<ProductPortionPrice> variations)
    {
        Title = $"{productName} – PORSİYON SEÇ";
        Width = 380;
        Height = 380;
        MinWidth = 300;
        MinHeight = 250;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Brushes.White;

        var root = new StackPanel { Margin = new Thickness(15) };
        root.Children.Add(new TextBlock { Text = productName, FontWeight = FontWeights.Bold, FontSize = 18, Margin = new Thickness(0, 0, 0, 12) });

        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var list = new StackPanel();
        // The "Normal" choice is built here from normalPrice rather than taken from variations, so
        // a product with no variations still offers one button.
        var choices = new[] { new ProductPortionPrice { Name = "Normal", Price = normalPrice } }.Concat(variations).ToList();
        foreach (var choice in choices)
        {
            var btn = new Button
            {
                Content = $"{choice.Name}    {choice.Price:N2} TL",
                FontSize = 15,
                Height = 48,
                Margin = new Thickness(0, 0, 0, 7),
                Background = new SolidColorBrush(Color.FromRgb(255, 247, 237)),
                BorderBrush = Brushes.OrangeRed
            };
            // Each handler captures its own loop variable, so every button returns the portion it
            // shows.
            btn.Click += (_, _) =>
            {
                SelectedPortion = choice;
                DialogResult = true;
            };
            list.Children.Add(btn);
        }
        scroll.Content = list;
        root.Children.Add(scroll);
        Content = root;
    }
}
