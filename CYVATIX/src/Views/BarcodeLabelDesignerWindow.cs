/*
 * Builds, in code, a dialog that shows the current barcode layout as a grid with one row per label
 * text and one column each for X, Y and font size; when the settings have no layout, a new default
 * layout is shown. Result starts as that same layout, so a caller that reads it after the window
 * is closed without saving gets the unchanged values. On KAYDET all twelve boxes are parsed. Only
 * when every box parses does a new layout replace Result and the dialog close with true; a bad
 * entry shows a message naming its row and keeps the dialog open.
 */
using System.Globalization;
using CYVATIX.Services;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CYVATIX.Views;

/// <summary>
/// Edits where the four texts of the barcode label sit (X/Y as fractions of the label, 0-1) and
/// their font sizes. The edited layout is returned in Result.
/// </summary>
public sealed class BarcodeLabelDesignerWindow : Window
{
    public BarcodeLabelLayout Result { get; private set; }

    public BarcodeLabelDesignerWindow(PrintSettings settings)
    {
        var l = settings.BarcodeLayout ?? new BarcodeLabelLayout();
        Result = l;
        Title = "GALRELIX - BARKOD ETİKET TASARIMI";
        Width = 460; Height = 380;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Brushes.White;

        var root = new StackPanel { Margin = new Thickness(18) };
        Content = root;
        root.Children.Add(new TextBlock
        {
            Text = $"BARKOD ETİKET TASARIMI ({settings.BarcodeWidthMm:0.#} × {settings.BarcodeHeightMm:0.#} mm)",
            FontSize = 16,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 0, 0, 10)
        });

        var grid = new Grid();
        foreach (var width in new[] { 120.0, 80, 80, 80 }) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(width) });
        root.Children.Add(grid);
        // Row 0 is the header row. Its zero values are never shown or read; it only keeps the
        // indexes of the grid rows, the boxes array and this array aligned.
        var rows = new (string Label, double X, double Y, double Font)[]
        {
            ("ALAN", 0, 0, 0),
            ("Müşteri", l.CustomerX, l.CustomerY, l.CustomerFont),
            ("Ürün", l.ProductX, l.ProductY, l.ProductFont),
            ("Fiyat", l.PriceX, l.PriceY, l.PriceFont),
            ("Numara", l.NumberX, l.NumberY, l.NumberFont)
        };
        // Indexed as [row, field]. Row 0 stays null because the header row gets no text boxes, and
        // V is only called for rows 1 to 4.
        var boxes = new TextBox[rows.Length, 3];
        for (int r = 0; r < rows.Length; r++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Put(grid, new TextBlock { Text = rows[r].Label, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center }, r, 0);
            if (r == 0)
            {
                Put(grid, new TextBlock { Text = "X (0-1)", FontWeight = FontWeights.Bold }, r, 1);
                Put(grid, new TextBlock { Text = "Y (0-1)", FontWeight = FontWeights.Bold }, r, 2);
                Put(grid, new TextBlock { Text = "Yazı boyu", FontWeight = FontWeights.Bold }, r, 3);
                continue;
            }
            var values = new[] { rows[r].X, rows[r].Y, rows[r].Font };
            for (int c = 0; c < 3; c++)
            {
                // Shown in the current culture with up to three decimals, so 0.25 appears as
                // "0,25" where the culture uses a comma as the decimal separator.
                boxes[r, c] = new TextBox { Text = values[c].ToString("0.###", CultureInfo.CurrentCulture), Tag = "numeric", Margin = new Thickness(0, 4, 6, 4) };
                // Uses c + 1 because column 0 holds the row label.
                Put(grid, boxes[r, c], r, c + 1);
            }
        }

        var save = new Button { Content = "KAYDET", Height = 40, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 16, 0, 0) };
        root.Children.Add(save);
        save.Click += (_, _) =>
        {
            // Parses one box with the current culture first, then retries with commas turned into
            // dots under the invariant culture. This lets "0,5" and "0.5" both give 0.5 whichever
            // culture is active.
            double V(int r, int c)
            {
                var text = boxes[r, c].Text.Trim();
                if (!double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out var v)
                    && !double.TryParse(text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                    throw new FormatException($"{rows[r].Label}: geçerli bir sayı giriniz.");
                return v;
            }
            // The first FormatException stops the object initializer before Result is assigned, so
            // Result keeps its earlier value and the window stays open.
            try
            {
                Result = new BarcodeLabelLayout
                {
                    CustomerX = V(1, 0), CustomerY = V(1, 1), CustomerFont = V(1, 2),
                    ProductX = V(2, 0), ProductY = V(2, 1), ProductFont = V(2, 2),
                    PriceX = V(3, 0), PriceY = V(3, 1), PriceFont = V(3, 2),
                    NumberX = V(4, 0), NumberY = V(4, 1), NumberFont = V(4, 2)
                };
                // Setting DialogResult closes a window that was opened with ShowDialog and makes
                // ShowDialog return true.
                DialogResult = true;
            }
            catch (FormatException ex) { MessageBox.Show(ex.Message, "BARKOD TASARIMI"); }
        };
    }

    /// <summary>
    /// Sets the attached Row and Column properties on the element, then adds it to the grid.
    /// </summary>
    static void Put(Grid grid, UIElement element, int row, int column)
    {
        Grid.SetRow(element, row);
        Grid.SetColumn(element, column);
        grid.Children.Add(element);
    }
}
