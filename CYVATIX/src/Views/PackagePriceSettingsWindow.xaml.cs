/*
 * Edits package prices for sale products: one global percentage plus optional fixed prices per
 * product, read from and written back through PackagePriceSettingsService. The constructor builds
 * one row per non-ingredient product, sorted by category then name. A blank price cell means the
 * product uses the percentage. Save and Disable both go through SaveSettings and differ only in
 * the Enabled flag; Cancel closes without saving.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using CYVATIX.Data;
using CYVATIX.Services;

namespace CYVATIX.Views;

/// <summary>
/// PackagePrice is text so a cell can stay blank. Status is set only when loading: "ÖZEL FİYAT" for
/// a stored custom price, otherwise "% ORANI".
/// </summary>
public sealed class PackagePriceRow
{
    public int ProductId { get; set; }
    public string Name { get; set; } = "";
    public decimal BasePrice { get; set; }
    public string PackagePrice { get; set; } = "";
    public string Status { get; set; } = "";
}

public partial class PackagePriceSettingsWindow : Window
{
    private readonly ObservableCollection<PackagePriceRow> rows = new();
    private readonly PackagePriceSettings settings;

    public PackagePriceSettingsWindow()
    {
        InitializeComponent();
        settings = PackagePriceSettingsService.Load();
        EnabledCheck.IsChecked = settings.Enabled;
        // "0.##" shows at most two decimals, so 12.5 appears as "12,5" in a comma-decimal culture.
        PercentBox.Text = settings.GlobalPercent.ToString("0.##", CultureInfo.CurrentCulture);
        using var db = new AppDbContext();
        foreach (var product in db.Products.Where(x => !x.IsIngredient).OrderBy(x => x.Category).ThenBy(x => x.Name).ToList())
        {
            var hasCustom = settings.ProductPrices.TryGetValue(product.Id, out var price);
            rows.Add(new PackagePriceRow
            {
                ProductId = product.Id,
                Name = product.Name,
                BasePrice = product.Price,
                PackagePrice = hasCustom ? price.ToString("0.00", CultureInfo.CurrentCulture) : "",
                Status = hasCustom ? "ÖZEL FİYAT" : "% ORANI"
            });
        }
        ProductGrid.ItemsSource = rows;
    }

    bool TryReadPercent(out decimal percent)
    {
        var txt = (PercentBox.Text ?? "").Trim();
        // A blank box is accepted as 0 percent.
        if (string.IsNullOrWhiteSpace(txt))
        {
            percent = 0;
            return true;
        }
        // Without the current decimal separator, thousands separators are refused. In a
        // comma-decimal culture "12.5" therefore fails the first parse instead of becoming 125,
        // and the invariant retry reads it as 12.5.
        var style = txt.Contains(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator) ? NumberStyles.Number : NumberStyles.Number & ~NumberStyles.AllowThousands;
        if (!decimal.TryParse(txt, style, CultureInfo.CurrentCulture, out percent) &&
            !decimal.TryParse(txt.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out percent))
        {
            MessageBox.Show("Geçerli bir yüzde değeri girin.", "PAKET SERVİS ÜCRETİ", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        // Both limits are inclusive, so -100 and 1000 are accepted.
        if (percent < -100 || percent > 1000)
        {
            MessageBox.Show("Yüzde değeri -100 ile 1000 arasında olmalıdır.", "PAKET SERVİS ÜCRETİ", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        return true;
    }

    bool SaveSettings(bool enabled)
    {
        // Committing the cell and then the row writes a cell still being edited into its row
        // before the rows are read.
        ProductGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        ProductGrid.CommitEdit(DataGridEditingUnit.Row, true);
        if (!TryReadPercent(out var percent)) return false;

        var productPrices = new Dictionary<int, decimal>();
        foreach (var row in rows)
        {
            var raw = (row.PackagePrice ?? "").Trim();
            // Blank rows stay out of the dictionary, so those products fall back to the
            // percentage.
            if (string.IsNullOrWhiteSpace(raw)) continue;
            var style = raw.Contains(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator) ? NumberStyles.Number : NumberStyles.Number & ~NumberStyles.AllowThousands;
            // && binds before ||, so the error appears when both parses fail or when the parsed
            // price is negative.
            if (!decimal.TryParse(raw, style, CultureInfo.CurrentCulture, out var price) &&
                !decimal.TryParse(raw.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out price) ||
                price < 0)
            {
                MessageBox.Show($"{row.Name} için geçerli bir paket fiyatı girin veya alanı boş bırakın.", "PAKET SERVİS ÜCRETİ", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            // Prices are stored to two places, rounding halves away from zero: 12.345 becomes
            // 12.35.
            productPrices[row.ProductId] = decimal.Round(price, 2, MidpointRounding.AwayFromZero);
        }

        // Settings change only after every row has passed validation, and the dictionary is
        // replaced whole, so cleared cells drop their custom price.
        settings.Enabled = enabled;
        settings.GlobalPercent = percent;
        settings.ProductPrices = productPrices;
        PackagePriceSettingsService.Save(settings);
        return true;
    }

    void Save_Click(object sender, RoutedEventArgs e)
    {
        // DialogResult is set only after a successful save, so a validation error leaves the
        // window open.
        if (!SaveSettings(EnabledCheck.IsChecked == true)) return;
        DialogResult = true;
    }

    void Disable_Click(object sender, RoutedEventArgs e)
    {
        if (!SaveSettings(false)) return;
        DialogResult = true;
    }

    void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
