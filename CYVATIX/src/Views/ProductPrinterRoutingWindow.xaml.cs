/*
 * Loads the saved printer routing and the product list, then shows two grids where a printer can
 * be set for each category and for each product. Both printer columns offer the names from
 * PrintSettingsService. Save_Click builds fresh settings from the grid rows and keeps only
 * non-blank printers, so clearing a cell removes that mapping.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using CYVATIX.Data;
using CYVATIX.Services;

namespace CYVATIX.Views;

public partial class ProductPrinterRoutingWindow : Window
{
    private List<Row> cats = new();
    private List<Row> prods = new();

    public ProductPrinterRoutingWindow()
    {
        InitializeComponent();
        var set = ProductPrinterRoutingService.Load();
        var printers = PrintSettingsService.GetPrinterNames();
        CategoryPrinterColumn.ItemsSource = printers;
        ProductPrinterColumn.ItemsSource = printers;

        // The context is disposed when the constructor ends; the grids hold plain Row objects
        // copied out of it. AsEnumerable moves the settings lookups into memory, and categories or
        // products without a saved printer start with "".
        using var db = new AppDbContext();
        cats = db.Products.Select(x => x.Category).Distinct().OrderBy(x => x).AsEnumerable()
            .Select(x => new Row { Name = x, Printer = set.CategoryPrinters.GetValueOrDefault(x, "") }).ToList();
        prods = db.Products.OrderBy(x => x.Category).ThenBy(x => x.Name).AsEnumerable()
            .Select(x => new Row { Id = x.Id, Name = x.Name, Category = x.Category, Printer = set.ProductPrinters.GetValueOrDefault(x.Id, "") }).ToList();
        CategoryGrid.ItemsSource = cats;
        ProductGrid.ItemsSource = prods;
    }

    private void Save_Click(object s, RoutedEventArgs e)
    {
        // Starts empty, so only the rows now shown in the grids are written.
        var set = new PrinterRoutingSettings();
        foreach (var c in cats)
            if (!string.IsNullOrWhiteSpace(c.Printer)) set.CategoryPrinters[c.Name] = c.Printer;
        foreach (var p in prods)
            if (!string.IsNullOrWhiteSpace(p.Printer)) set.ProductPrinters[p.Id] = p.Printer;
        ProductPrinterRoutingService.Save(set);
        MessageBox.Show("Yazıcı yönlendirmeleri kaydedildi.");
    }

    private void Close_Click(object s, RoutedEventArgs e) => Close();

    /// <summary>
    /// Shared by both grids; category rows leave Id at 0 and Category empty.
    /// </summary>
    private class Row
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public string Category { get; set; } = "";
        public string Printer { get; set; } = "";
    }
}
