/*
 * Builds the options dialog for one product. Extra groups linked either to the product or to its
 * category are merged without duplicates, sorted by name, and each active option in them gets a
 * toggle. Groups with no active options are left out, so a required group with nothing to pick
 * never blocks adding. The quantity starts at 1 and the minus button cannot take it below 1.
 * SEPETE EKLE checks the required groups, then gathers every checked option from all groups into
 * SelectedExtras and closes with true, while VAZGEÇ closes with false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using CYVATIX.Data;
using CYVATIX.Models;

namespace CYVATIX.Views;

/// <summary>
/// Kiosk ürün seçenekleri: ürüne ve kategorisine bağlı ekstra grupları, adet ve SEPETE EKLE.
/// Tek seçimli gruplar radyo düğmesi, çok seçimli gruplar onay kutusu olarak gelir.
/// </summary>
public sealed class KioskProductOptionsWindow : Window
{
    /// <summary>
    /// Pairs each shown group with its toggles and the selection record each toggle stands for.
    /// Add_Click reads this list both to check required groups and to collect the choices.
    /// </summary>
    private readonly List<(MenuExtraGroup Group, List<(ToggleButton Box, KioskExtraSelection Extra)> Options)> _groups = new();
    private readonly TextBlock _quantityText = new() { FontSize = 24, FontWeight = FontWeights.ExtraBold, MinWidth = 60, TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center };

    public decimal SelectedQuantity { get; private set; } = 1;
    public List<KioskExtraSelection> SelectedExtras { get; private set; } = new();

    public KioskProductOptionsWindow(Product product)
    {
        Title = "SEÇENEKLER"; Width = 620; Height = 720; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(245, 246, 248));
        var root = new DockPanel { Margin = new Thickness(20) }; Content = root;
        var head = new StackPanel { Margin = new Thickness(0, 0, 0, 12) }; DockPanel.SetDock(head, Dock.Top); root.Children.Add(head);
        head.Children.Add(new TextBlock { Text = product.Name, FontSize = 26, FontWeight = FontWeights.ExtraBold, Foreground = new SolidColorBrush(Color.FromRgb(16, 24, 40)), TextWrapping = TextWrapping.Wrap });
        head.Children.Add(new TextBlock { Text = product.Price.ToString("N2") + " TL", FontSize = 20, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Color.FromRgb(234, 88, 12)) });

        var bottom = new StackPanel { Margin = new Thickness(0, 12, 0, 0) }; DockPanel.SetDock(bottom, Dock.Bottom); root.Children.Add(bottom);
        var qty = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 12) }; bottom.Children.Add(qty);
        var minus = new Button { Content = "−", Width = 56, Height = 56, FontSize = 24, FontWeight = FontWeights.Bold };
        // Minus stops at 1 and plus has no upper limit. The text is refreshed after every click,
        // including a minus click that changes nothing.
        minus.Click += (_, _) => { if (SelectedQuantity > 1) SelectedQuantity--; _quantityText.Text = SelectedQuantity.ToString("0.###"); };
        var plus = new Button { Content = "+", Width = 56, Height = 56, FontSize = 24, FontWeight = FontWeights.Bold };
        plus.Click += (_, _) => { SelectedQuantity++; _quantityText.Text = SelectedQuantity.ToString("0.###"); };
        // Matches the default SelectedQuantity of 1.
        _quantityText.Text = "1";
        qty.Children.Add(minus); qty.Children.Add(_quantityText); qty.Children.Add(plus);
        var buttons = new Grid(); bottom.Children.Add(buttons);
        buttons.ColumnDefinitions.Add(new ColumnDefinition());
        buttons.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
        var cancel = new Button { Content = "VAZGEÇ", Height = 60, Margin = new Thickness(0, 0, 10, 0), FontSize = 18, FontWeight = FontWeights.Bold };
        cancel.Click += (_, _) => DialogResult = false;
        var add = new Button { Content = "SEPETE EKLE", Height = 60, FontSize = 20, FontWeight = FontWeights.ExtraBold, Background = new SolidColorBrush(Color.FromRgb(249, 115, 22)), Foreground = Brushes.White, BorderThickness = new Thickness(0) };
        add.Click += Add_Click;
        Grid.SetColumn(add, 1);
        buttons.Children.Add(cancel); buttons.Children.Add(add);

        var list = new StackPanel();
        root.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = list });

        using var db = new AppDbContext();
        var groupIds = db.ProductExtraGroups.Where(x => x.ProductId == product.Id).Select(x => x.MenuExtraGroupId).ToList();
        groupIds.AddRange(db.CategoryExtraGroups.Where(x => x.Category == product.Category).Select(x => x.MenuExtraGroupId).ToList());
        // A group linked both to the product and to its category would appear twice without
        // Distinct.
        groupIds = groupIds.Distinct().ToList();
        foreach (var group in db.MenuExtraGroups.Where(x => groupIds.Contains(x.Id)).OrderBy(x => x.Name).ToList())
        {
            var options = db.MenuExtraOptions.Where(x => x.MenuExtraGroupId == group.Id && x.IsActive).OrderBy(x => x.Name).ToList();
            // Skipping groups that have no active options also keeps them out of _groups, so they
            // are not checked as required.
            if (options.Count == 0) continue;
            list.Children.Add(new TextBlock { Text = group.Name + (group.IsRequired ? " (zorunlu)" : "") + (group.MultiSelect ? " • birden fazla seçilebilir" : ""), FontSize = 18, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 12, 0, 6) });
            var rows = new List<(ToggleButton, KioskExtraSelection)>();
            foreach (var o in options)
            {
                var caption = o.ExtraPrice > 0 ? $"{o.Name} (+{o.ExtraPrice:N2} TL)" : o.Name;
                // Single-select groups use radio buttons named "G" plus the group id, so they
                // exclude each other only inside one group. A radio group starts with nothing
                // checked.
                ToggleButton box = group.MultiSelect
                    ? new CheckBox { Content = caption }
                    : new RadioButton { Content = caption, GroupName = "G" + group.Id };
                box.FontSize = 17; box.Margin = new Thickness(4, 4, 0, 4); box.VerticalContentAlignment = VerticalAlignment.Center;
                list.Children.Add(box);
                // The option's price is copied into the selection record here and passed on
                // unchanged through SelectedExtras.
                rows.Add((box, new KioskExtraSelection(o.Id, group.Id, group.Name, o.Name, o.ExtraPrice)));
            }
            _groups.Add((group, rows));
        }
    }

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        // When every required group has a checked option, FirstOrDefault returns a default tuple
        // whose Group is null, which is what the check below tests.
        var missing = _groups.FirstOrDefault(g => g.Group.IsRequired && !g.Options.Any(x => x.Box.IsChecked == true));
        if (missing.Group != null)
        {
            MessageBox.Show(missing.Group.Name + " seçimi zorunludur.", "SEÇENEKLER", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // The order follows the groups by name, then the options by name within each group.
        SelectedExtras = _groups.SelectMany(g => g.Options).Where(x => x.Box.IsChecked == true).Select(x => x.Extra).ToList();
        DialogResult = true;
    }
}
