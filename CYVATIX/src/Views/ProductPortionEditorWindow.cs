/*
 * Builds, entirely in code, a modal dialog for editing a product's extra portions, each with a
 * name and a total sale price; the normal price appears only in the top note. Incoming variations
 * are copied into text-only EditRow objects bound to a two-column DataGrid, so prices stay as text
 * while the user edits and are parsed only on save. The add and remove buttons change the bound
 * collection directly. The save button commits pending grid edits and validates every row; only on
 * success does it set Result and DialogResult, which closes the dialog.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using CYVATIX.Services;

namespace CYVATIX.Views;

/// <summary>Normal porsiyon ürünün Fiyat alanıdır; bu diyalogda yalnız ek porsiyonlar girilir.</summary>
public sealed class ProductPortionEditorWindow : Window
{
    /// <summary>
    /// This is the grid's ItemsSource, and being observable, rows added or removed by the button
    /// handlers show up in the grid at once.
    /// </summary>
    private readonly ObservableCollection<EditRow> rows = new();
    /// <summary>
    /// Kept as a field so Save can commit any edit still open in the grid.
    /// </summary>
    private readonly DataGrid grid;

    /// <summary>
    /// Stays null unless Save passes every check, so callers should read it only after ShowDialog
    /// returns true.
    /// </summary>
    public List<ProductPortionPrice> Result { get; private set; }

    public ProductPortionEditorWindow(decimal normalPrice, IEnumerable<ProductPortionPrice> variations)
    {
        Title = "PORSİYON EKLE / DÜZENLE";
        Width = 460;
        Height = 430;
        MinWidth = 355;
        MinHeight = 320;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Brushes.White;

        var root = new DockPanel { Margin = new Thickness(12) };
        var note = new TextBlock
        {
            Text =
                $"Normal porsiyon: {normalPrice:N2} TL (ürünün satış fiyatı).\nDuble gibi ek porsiyonlar için ad ve toplam satış fiyatını girin.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 10)
        };
        DockPanel.SetDock(note, Dock.Top);
        root.Children.Add(note);

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 9, 0, 0)
        };
        var addBtn = new Button { Content = "+ PORSİYON", MinWidth = 105, Height = 36, Margin = new Thickness(0, 0, 8, 0) };
        var removeBtn = new Button { Content = "SEÇİLİYİ SİL", MinWidth = 105, Height = 36, Margin = new Thickness(0, 0, 8, 0) };
        var okBtn = new Button { Content = "KAYDET", MinWidth = 85, Height = 36, Background = Brushes.ForestGreen, Foreground = Brushes.White };
        buttons.Children.Add(addBtn);
        buttons.Children.Add(removeBtn);
        buttons.Children.Add(okBtn);
        DockPanel.SetDock(buttons, Dock.Bottom);
        root.Children.Add(buttons);

        // CanUserAddRows is off, so new rows come only from the add button.
        grid = new DataGrid
        {
            AutoGenerateColumns = false,
            CanUserAddRows = false,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            RowHeight = 35,
            MinColumnWidth = 80
        };
        // PropertyChanged pushes each keystroke into the bound EditRow instead of waiting for the
        // cell to lose focus.
        grid.Columns.Add(new DataGridTextColumn
        {
            Header = "Porsiyon Adı",
            Width = new DataGridLength(1.25, DataGridLengthUnitType.Star),
            Binding = new System.Windows.Data.Binding("Name") { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged }
        });
        grid.Columns.Add(new DataGridTextColumn
        {
            Header = "Satış Fiyatı (TL)",
            Width = new DataGridLength(1, DataGridLengthUnitType.Star),
            Binding = new System.Windows.Data.Binding("PriceText") { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged }
        });

        foreach (var item in variations)
        {
            // Prices are written with the current culture, the same culture Save tries first, so
            // 12.5 appears as "12,5" under a comma-decimal culture.
            rows.Add(new EditRow
            {
                Name = item.Name,
                PriceText = item.Price.ToString("0.##", CultureInfo.CurrentCulture)
            });
        }

        grid.ItemsSource = rows;
        root.Children.Add(grid);
        Content = root;

        addBtn.Click += (_, _) =>
        {
            // A new row starts as "Duble" at the normal price and is selected and scrolled into
            // view; adding twice gives two "Duble" rows, which Save rejects until one is renamed.
            var row = new EditRow { Name = "Duble", PriceText = normalPrice.ToString("0.##", CultureInfo.CurrentCulture) };
            rows.Add(row);
            grid.SelectedItem = row;
            grid.ScrollIntoView(row);
        };
        removeBtn.Click += (_, _) =>
        {
            // Does nothing when no row is selected.
            if (grid.SelectedItem is EditRow row)
                rows.Remove(row);
        };
        okBtn.Click += (_, _) => Save();
    }

    private void Save()
    {
        // Ends the open cell edit and then the row edit, so the grid is out of edit mode before
        // rows is read.
        grid.CommitEdit(DataGridEditingUnit.Cell, true);
        grid.CommitEdit(DataGridEditingUnit.Row, true);
        var list = new List<ProductPortionPrice>();
        foreach (var row in rows)
        {
            // Each check stops at the first bad row, shows a message and returns without setting
            // Result, which leaves the dialog open for correction.
            if (string.IsNullOrWhiteSpace(row.Name))
            {
                MessageBox.Show("Porsiyon adı boş bırakılamaz.");
                return;
            }
            // Tries the current culture first, with group separators only beside its decimal
            // separator, then treats a comma as a decimal point under the invariant culture, so
            // "12,5" still gives 12.5 when the current culture rejects it.
            var style = (row.PriceText ?? "").Contains(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator) ? NumberStyles.Number : NumberStyles.Number & ~NumberStyles.AllowThousands;
            var ok = decimal.TryParse(row.PriceText, style, CultureInfo.CurrentCulture, out var price) ||
                     decimal.TryParse(row.PriceText?.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out price);
            if (!ok)
            {
                MessageBox.Show($"{row.Name} için geçerli fiyat giriniz.");
                return;
            }
            // Zero passes, so a portion can be free.
            if (price < 0)
            {
                MessageBox.Show("Fiyat negatif olamaz.");
                return;
            }
            // Names are trimmed here; the whitespace check above guarantees the trimmed name is
            // never empty.
            list.Add(new ProductPortionPrice { Name = row.Name.Trim(), Price = price });
        }

        // Uniqueness is checked case-insensitively on trimmed names, so "Duble" and " duble "
        // collide. "Normal" in any case is refused because ProductPortionSelectWindow adds that
        // entry itself.
        if (list.Select(x => x.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() != list.Count ||
            list.Any(x => x.Name.Equals("Normal", StringComparison.OrdinalIgnoreCase)))
        {
            MessageBox.Show("Normal porsiyon otomatik gelir. Ek porsiyon adları benzersiz olmalıdır.");
            return;
        }

        Result = list;
        // Setting DialogResult closes the window and makes ShowDialog return true.
        DialogResult = true;
    }

    /// <summary>
    /// Holds the price as a string so invalid input can sit in the grid until Save reports it.
    /// </summary>
    private sealed class EditRow
    {
        public string Name { get; set; } = "";
        public string PriceText { get; set; } = "";
    }
}
