/*
 * Holds printer configuration as plain data with default values. PrintSettings groups the receipt,
 * kitchen, bar, barcode-label and shelf-label options, uses NamedPrinterTemplate for lists of
 * extra receipt and kitchen templates, and uses BarcodeLabelLayout for label element positions and
 * font sizes. The only behaviour beyond defaults is that a template's Name never stores null and
 * raises PropertyChanged.
 */
using System.ComponentModel;

namespace CYVATIX.Services;

/// <summary>
/// Only Name raises PropertyChanged. The other properties change without notification, so a bound
/// view is not refreshed when they change.
/// </summary>
public sealed class NamedPrinterTemplate : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// A null value is stored as an empty string. The event fires on every set, even when the value
    /// is unchanged.
    /// </summary>
    public string Name { get => name; set { name = value ?? ""; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Name))); } }
    public string PrinterName { get; set; } = "";
    public double WidthMm { get; set; } = 80;
    public string Header { get; set; } = "";
    public string SubHeader { get; set; } = "";
    public string Footer { get; set; } = "";
    public string BrandFooter { get; set; } = "";
    public double FontSize { get; set; } = 10;
    /// <summary>
    /// Stored as a number. Its default, 13, is the same as PrintSettings.ReceiptTurkishCodePage.
    /// </summary>
    public int TurkishCodePage { get; set; } = 13;
    public bool ConvertTurkishToAscii { get; set; }
    /// <summary>
    /// The backing field is initialised so that a new template starts with a default name before
    /// Name is ever set.
    /// </summary>
    private string name = "Yeni Şablon";
}

/// <summary>
/// Each element has an X/Y pair and a font size. The default coordinates all lie between 0 and 1,
/// with every X at .5 and Y rising from .02 for the customer line to .83 for the number line.
/// </summary>
public sealed class BarcodeLabelLayout
{
    public double CustomerX { get; set; } = .5;
    public double CustomerY { get; set; } = .02;
    public double ProductX { get; set; } = .5;
    public double ProductY { get; set; } = .34;
    public double PriceX { get; set; } = .5;
    public double PriceY { get; set; } = .65;
    public double NumberX { get; set; } = .5;
    public double NumberY { get; set; } = .83;

    public double CustomerFont { get; set; } = 16;
    public double ProductFont { get; set; } = 14;
    public double PriceFont { get; set; } = 12;
    public double NumberFont { get; set; } = 11;
}

/// <summary>
/// A new instance has non-null lists (initialised empty) and a fresh BarcodeLayout, so callers can
/// add to them directly unless something later assigns null.
/// </summary>
public sealed class PrintSettings
{
    public string ReceiptPrinter { get; set; } = "";
    public bool UseMainReceiptPrinter { get; set; } = true;
    public List<string> AdditionalReceiptPrinters { get; set; } = [];
    public List<NamedPrinterTemplate> ReceiptTemplates { get; set; } = [];
    public double ReceiptWidthMm { get; set; } = 80;
    public string ReceiptHeader { get; set; } = "GALRELIX RESTORAN";
    public string ReceiptSubHeader { get; set; } = "SATIŞ FİŞİ";
    public string ReceiptFooter { get; set; } = "Bizi tercih ettiğiniz için teşekkür ederiz.";
    public string ReceiptBrandFooter { get; set; } = "GALRELIX RESTORAN";
    public double ReceiptFontSize { get; set; } = 10;
    public int ReceiptTurkishCodePage { get; set; } = 13;
    public bool OpenCashDrawerAfterReceipt { get; set; }
    public bool ReceiptConvertTurkishToAscii { get; set; }
    public bool ReceiptShowExchangeRates { get; set; } = true;
    /// <summary>
    /// The manual rates default to 0 and are not range-checked here.
    /// </summary>
    public decimal ReceiptManualUsdRate { get; set; }
    public decimal ReceiptManualEurRate { get; set; }
    public decimal ReceiptManualSarRate { get; set; }
    public bool ReceiptShowUsd { get; set; } = true;
    public bool ReceiptShowEur { get; set; } = true;
    public bool ReceiptShowSar { get; set; } = true;
    public bool ReceiptExchangeRateAuto { get; set; } = true;

    public string KitchenPrinter { get; set; } = "";
    public List<string> AdditionalKitchenPrinters { get; set; } = [];
    public List<NamedPrinterTemplate> KitchenTemplates { get; set; } = [];
    public double KitchenWidthMm { get; set; } = 80;
    public string KitchenTitle { get; set; } = "MUTFAK";
    public string KitchenFooter { get; set; } = "YENI SIPARIS";
    public bool KitchenBarConvertTurkishToAscii { get; set; }

    public string BarPrinter { get; set; } = "";
    /// <summary>
    /// The bar template defaults to "MUTFAK", the same text as the KitchenTitle default.
    /// </summary>
    public string BarTemplate { get; set; } = "MUTFAK";
    public string BarTitle { get; set; } = "BAR";
    public string BarFooter { get; set; } = "YENI SIPARIS";

    public string BarcodePrinter { get; set; } = "";
    public double BarcodeWidthMm { get; set; } = 50;
    public double BarcodeHeightMm { get; set; } = 30;
    public bool BarcodeShowProductName { get; set; } = true;
    public bool BarcodeShowPrice { get; set; } = true;
    public bool BarcodeShowNumber { get; set; } = true;
    public bool BarcodePrintWithBill { get; set; }
    public bool BarcodeCustomLayoutEnabled { get; set; }
    public BarcodeLabelLayout BarcodeLayout { get; set; } = new();
    public string ShelfPrinter { get; set; } = "";
    public double ShelfWidthMm { get; set; } = 80;
    public double ShelfHeightMm { get; set; } = 30;
    public bool ShelfShowBarcode { get; set; } = true;
    public bool ShelfShowOrigin { get; set; } = true;
    public bool ShelfShowDate { get; set; } = true;
}
