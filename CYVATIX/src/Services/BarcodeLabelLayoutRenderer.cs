using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace CYVATIX.Services;

/// <summary>
/// Builds a barcode label page at the label size of the print settings, with the customer,
/// product, price and number texts placed by the designer's layout. X is the centre of a text as
/// a fraction of the label width, Y its top as a fraction of the label height.
/// </summary>
public static class BarcodeLabelLayoutRenderer
{
    public static FixedPage CreatePage(PrintSettings settings, string customer, string product, string price, string number)
    {
        var layout = settings.BarcodeLayout ?? new BarcodeLabelLayout();
        var w = PrintSettingsService.MmToDip(settings.BarcodeWidthMm);
        var h = PrintSettingsService.MmToDip(settings.BarcodeHeightMm);
        var page = new FixedPage { Width = w, Height = h, Background = Brushes.White };
        Add(page, customer, layout.CustomerX, layout.CustomerY, layout.CustomerFont, w, h);
        if (settings.BarcodeShowProductName) Add(page, product, layout.ProductX, layout.ProductY, layout.ProductFont, w, h);
        if (settings.BarcodeShowPrice) Add(page, price, layout.PriceX, layout.PriceY, layout.PriceFont, w, h);
        if (settings.BarcodeShowNumber) Add(page, number, layout.NumberX, layout.NumberY, layout.NumberFont, w, h);
        return page;
    }

    static void Add(FixedPage page, string text, double x, double y, double font, double w, double h)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        var block = new TextBlock { Text = text, FontSize = font, FontWeight = FontWeights.Bold, Width = w, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap };
        FixedPage.SetLeft(block, x * w - w / 2);
        FixedPage.SetTop(block, y * h);
        page.Children.Add(block);
    }
}
