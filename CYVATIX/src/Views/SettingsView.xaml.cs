/*
 * Loads the stored print settings into the settings screen's controls and, on every save or test
 * print, reads them back into a fresh PrintSettings object. Extra receipt and kitchen printer
 * templates live in two collections that LoadSettings replaces wholesale; the two Rebuild methods
 * turn them into tabs after every add, duplicate or remove. A separate scale section keeps one
 * ScaleService open while testing and will only save a port and baud that are currently connected.
 * The constructor must run InitializeComponent before anything touches named controls, and the
 * Unloaded handler closes the scale connection when the view goes away. Exchange-rate status,
 * customer-display media and barcode, shelf and drawer tests run off the same controls.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CYVATIX.Services;

namespace CYVATIX.Views;

public partial class SettingsView : UserControl
{
    /// <summary>
    /// One scale connection per view instance. The constructor subscribes to its events once, and
    /// the Unloaded handler disconnects it.
    /// </summary>
    private readonly ScaleService settingsScaleService = new();
    /// <summary>
    /// Reset to false before each Connect and on a manual disconnect, and set to true by the first
    /// weight event after that. SaveScaleSettings uses it only to choose the wording and colour of
    /// its message.
    /// </summary>
    private bool settingsScaleReadingReceived;
    /// <summary>
    /// Filled only after Connect returns without throwing and cleared on disconnect or failure.
    /// SaveScaleSettings compares it, case-insensitively, with the port the user has selected now.
    /// </summary>
    private string settingsConnectedPort = "";
    /// <summary>
    /// Set together with settingsConnectedPort after a successful Connect and checked by
    /// SaveScaleSettings against the baud selected now.
    /// </summary>
    private int settingsConnectedBaud;
    /// <summary>
    /// No control shows the barcode layout, so it is held here between LoadSettings, the designer
    /// dialog and ReadSettings, which writes it back unchanged.
    /// </summary>
    private BarcodeLabelLayout barcodeLayoutDraft = new();
    /// <summary>
    /// Set from the stored flag by LoadSettings and forced to true when the designer closes with
    /// OK. TestBarcode reads it through ReadSettings to choose the test path.
    /// </summary>
    private bool barcodeCustomLayoutDraft;
    /// <summary>
    /// LoadSettings replaces this instance, so anything bound to it has to be reassigned after each
    /// load.
    /// </summary>
    private ObservableCollection<NamedPrinterTemplate> receiptCopies = new();
    /// <summary>
    /// Bound to KitchenCopiesList and mirrored as extra tabs in SettingsTabs. Because LoadSettings
    /// swaps the instance, it also resets that binding.
    /// </summary>
    private ObservableCollection<NamedPrinterTemplate> kitchenCopies = new();

    /// <summary>
    /// Null when the first tab is selected, because that tab carries no NamedPrinterTemplate in its
    /// Tag. DuplicateReceiptTemplate_Click relies on this to fall back to the main form fields.
    /// </summary>
    private NamedPrinterTemplate? SelectedReceiptCopy => (ReceiptTemplateTabs.SelectedItem as TabItem)?.Tag as NamedPrinterTemplate;

    /// <summary>
    /// Keeps tab 0 (the main receipt form), drops every other tab and recreates one tab per copy in
    /// collection order. With a copy given, that copy's tab is selected; with none, tab 0 is
    /// selected.
    /// </summary>
    private void RebuildReceiptTabs(NamedPrinterTemplate? selected = null)
    {
        while (ReceiptTemplateTabs.Items.Count > 1) ReceiptTemplateTabs.Items.RemoveAt(1);
        foreach (var copy in receiptCopies)
        {
            // Tag lets SelectedReceiptCopy find the model again. DataContext lets the header
            // binding on the next line resolve Name.
            var copyTab = new TabItem { Tag = copy, DataContext = copy };
            // The header is bound rather than copied, so renaming a copy inside its tab updates
            // the tab title without a rebuild.
            copyTab.SetBinding(HeaderedContentControl.HeaderProperty, new System.Windows.Data.Binding("Name"));
            // FindResource throws if ReceiptCopyTemplate cannot be found, so that resource must
            // stay reachable from ReceiptTemplateTabs.
            copyTab.Content = new ContentControl { Content = copy, ContentTemplate = (DataTemplate)ReceiptTemplateTabs.FindResource("ReceiptCopyTemplate") };
            ReceiptTemplateTabs.Items.Add(copyTab);
            // Reference comparison, so only the exact instance just added or duplicated is
            // selected.
            if (copy == selected) ReceiptTemplateTabs.SelectedItem = copyTab;
        }
        // This runs after a removal or a full load, which leaves the main receipt tab showing.
        if (selected == null) ReceiptTemplateTabs.SelectedIndex = 0;
    }

    private void NewReceiptTemplate_Click(object sender, RoutedEventArgs e)
    {
        // The number comes from the current count plus 2: with no copies the name ends in 2, with
        // three copies in 5. Because it depends on the count, names can repeat after removals.
        var copy = new NamedPrinterTemplate { Name = "Yeni Fiş Şablonu " + (receiptCopies.Count + 2), PrinterName = ReceiptPrinterBox.Text.Trim() };
        receiptCopies.Add(copy); RebuildReceiptTabs(copy);
    }

    /// <summary>
    /// Returns without doing anything if either named tab control is missing. Otherwise it removes
    /// every SettingsTabs entry whose Tag is a NamedPrinterTemplate and reinserts one tab per
    /// kitchen copy right after KitchenPrinterTab.
    /// </summary>
    private void RebuildKitchenCopyTabs(NamedPrinterTemplate? selected = null)
    {
        if (SettingsTabs == null || KitchenPrinterTab == null) return;
        // The loop walks backwards so that RemoveAt does not shift indices it has not yet checked.
        for (var i = SettingsTabs.Items.Count - 1; i >= 0; i--)
            if (SettingsTabs.Items[i] is TabItem tab && tab.Tag is NamedPrinterTemplate) SettingsTabs.Items.RemoveAt(i);
        // If KitchenPrinterTab is not among the items, IndexOf gives -1 and the copies are
        // inserted from position 0.
        var insert = SettingsTabs.Items.IndexOf(KitchenPrinterTab) + 1;
        foreach (var copy in kitchenCopies)
        {
            var tab = new TabItem { Tag = copy, DataContext = copy };
            tab.SetBinding(HeaderedContentControl.HeaderProperty, new System.Windows.Data.Binding("Name"));
            // Each kitchen copy gets a form built in code instead of a DataTemplate. The fields
            // are bound straight to the copy by AddTemplateField.
            var panel = new StackPanel { Margin = new Thickness(24), MaxWidth = 760, HorizontalAlignment = HorizontalAlignment.Left };
            panel.Children.Add(new TextBlock { Text = "BAĞIMSIZ MUTFAK YAZICISI KOPYASI", FontWeight = FontWeights.Bold, FontSize = 17 });
            AddTemplateField(panel, copy, "Yazıcı adı / sekme adı", "Name");
            AddTemplateField(panel, copy, "Windows yazıcısı", "PrinterName");
            AddTemplateField(panel, copy, "Kağıt genişliği (mm)", "WidthMm");
            AddTemplateField(panel, copy, "Fiş başlığı", "Header");
            AddTemplateField(panel, copy, "Fiş alt mesajı", "Footer");
            panel.Children.Add(new TextBlock { Text = "Değişiklikleri kaydetmek için alttaki AYARLARI KAYDET butonuna basın.", Foreground = Brushes.DimGray, Margin = new Thickness(0, 16, 0, 0) });
            tab.Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            var menu = new ContextMenu();
            var duplicate = new MenuItem { Header = "YAZICI KOPYASI OLUŞTUR" };
            duplicate.Click += (_, _) =>
            {
                // Builds a new, independent object with each listed property copied across, so
                // later edits to either tab do not affect the other. The new name is the source
                // name followed by " Kopya".
                var newCopy = new NamedPrinterTemplate { Name = copy.Name + " Kopya", PrinterName = copy.PrinterName, WidthMm = copy.WidthMm, Header = copy.Header, Footer = copy.Footer, SubHeader = copy.SubHeader, BrandFooter = copy.BrandFooter, FontSize = copy.FontSize, ConvertTurkishToAscii = copy.ConvertTurkishToAscii, TurkishCodePage = copy.TurkishCodePage };
                // Adding to the collection also updates KitchenCopiesList through its binding. The
                // rebuild then adds the tab and selects it.
                kitchenCopies.Add(newCopy); RebuildKitchenCopyTabs(newCopy);
            };
            var remove = new MenuItem { Header = "BU YAZICI KOPYASINI KALDIR" };
            // Removes the copy with no confirmation. The rebuild passes no selection, so the
            // selected settings tab is left to WPF.
            remove.Click += (_, _) => { kitchenCopies.Remove(copy); RebuildKitchenCopyTabs(); };
            menu.Items.Add(duplicate); menu.Items.Add(remove); tab.ContextMenu = menu;
            // The post-increment keeps the copies together, in collection order, directly after
            // the kitchen tab.
            SettingsTabs.Items.Insert(insert++, tab);
            if (copy == selected) SettingsTabs.SelectedItem = tab;
        }
    }

    /// <summary>
    /// Adds a caption and a TextBox bound TwoWay to the named property of the model. Because of
    /// LostFocus, the model changes only when the box loses focus, not on each keystroke.
    /// </summary>
    internal static void AddTemplateField(StackPanel host, NamedPrinterTemplate model, string title, string property)
    {
        host.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 10, 0, 4) });
        var box = new TextBox { Height = 34, MinWidth = 400 };
        box.SetBinding(TextBox.TextProperty, new System.Windows.Data.Binding(property) { Source = model, Mode = System.Windows.Data.BindingMode.TwoWay, UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.LostFocus });
        host.Children.Add(box);
    }

    /// <summary>
    /// The editor shows only while a NamedPrinterTemplate is selected in the list. A cleared
    /// selection or a removal collapses it.
    /// </summary>
    private void KitchenCopies_SelectionChanged(object sender, SelectionChangedEventArgs e) => KitchenCopyEditor.Visibility = KitchenCopiesList.SelectedItem is NamedPrinterTemplate ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// If a copy tab is active, its values are copied. On the main tab, SelectedReceiptCopy is
    /// null, so each ?? falls back to the main form controls, parsed the same way ReadSettings
    /// parses them. Example: on the main tab, a width box holding "200" is clamped to 120.
    /// </summary>
    private void DuplicateReceiptTemplate_Click(object sender, RoutedEventArgs e)
    {
        var selected = SelectedReceiptCopy;
        var copy = new NamedPrinterTemplate
        {
            Name = "Fiş Şablonu " + (receiptCopies.Count + 2),
            PrinterName = selected?.PrinterName ?? ReceiptPrinterBox.Text.Trim(),
            WidthMm = selected?.WidthMm ?? Number(ReceiptWidthBox.Text, 80, 40, 120),
            Header = selected?.Header ?? ReceiptHeaderBox.Text.Trim(),
            SubHeader = selected?.SubHeader ?? ReceiptSubHeaderBox.Text.Trim(),
            Footer = selected?.Footer ?? ReceiptFooterBox.Text.Trim(),
            BrandFooter = selected?.BrandFooter ?? ReceiptBrandFooterBox.Text.Trim(),
            FontSize = selected?.FontSize ?? Number(ReceiptFontSizeBox.Text, 10, 7, 20),
            ConvertTurkishToAscii = selected?.ConvertTurkishToAscii ?? ReceiptAsciiTurkishBox.IsChecked == true,
            TurkishCodePage = selected?.TurkishCodePage ?? (ReceiptCodePageBox.SelectedIndex == 1 ? 18 : ReceiptCodePageBox.SelectedIndex == 2 ? 19 : 13)
        };
        // The collection is changed first because RebuildReceiptTabs builds its tabs from it.
        receiptCopies.Add(copy);
        RebuildReceiptTabs(copy);
    }
    /// <summary>
    /// Takes the printer, width and texts from the main kitchen controls. The ASCII flag and code
    /// page come from the settings on disk, and the code page is the stored receipt one, so unsaved
    /// receipt code-page changes are not used here.
    /// </summary>
    private void DuplicateKitchenTemplate_Click(object sender, RoutedEventArgs e)
    {
        var copy = new NamedPrinterTemplate { Name = "Mutfak Şablonu " + (kitchenCopies.Count + 2), PrinterName = KitchenPrinterBox.Text.Trim(), WidthMm = Number(KitchenWidthBox.Text, 80, 40, 120), Header = KitchenTitleBox.Text.Trim(), Footer = KitchenFooterBox.Text.Trim(), ConvertTurkishToAscii = PrintSettingsService.Load().KitchenBarConvertTurkishToAscii, TurkishCodePage = PrintSettingsService.Load().ReceiptTurkishCodePage };
        // Selecting the new copy in the list shows its editor through
        // KitchenCopies_SelectionChanged. The rebuild then adds its tab and selects it.
        kitchenCopies.Add(copy); KitchenCopiesList.SelectedItem = copy; RebuildKitchenCopyTabs(copy);
    }
    private void RemoveReceiptTemplate_Click(object sender, RoutedEventArgs e)
    {
        // The template to remove comes from the clicked button's Tag. Any other sender, or a Tag
        // that is not a template, does nothing.
        if (sender is Button { Tag: NamedPrinterTemplate copy }) { receiptCopies.Remove(copy); RebuildReceiptTabs(); }
    }
    private void RemoveKitchenTemplate_Click(object sender, RoutedEventArgs e)
    {
        // Acts on the list selection only. With nothing selected the click is ignored.
        if (KitchenCopiesList.SelectedItem is NamedPrinterTemplate copy) { kitchenCopies.Remove(copy); RebuildKitchenCopyTabs(); }
    }

    /// <summary>
    /// The printer lists are filled before LoadSettings writes the saved printer names into the
    /// boxes. Scale setup comes last and does not depend on the print settings.
    /// </summary>
    public SettingsView()
    {
        InitializeComponent();
        LoadPrinters();
        LoadSettings(PrintSettingsService.Load());
        InitializeScaleSettings();
        // The port stays open only while the view is loaded. Unloading closes it whatever state
        // the scale section is in.
        Unloaded += (_, _) => settingsScaleService.Disconnect();
    }

    private void InitializeScaleSettings()
    {
        // Fixed baud choices. Saved values outside this list cannot be selected and fall back to
        // 9600 below.
        ScaleSettingsBaudBox.ItemsSource = new[] { 1200, 2400, 4800, 9600, 19200, 38400, 57600, 115200 };
        var saved = ScaleSettingsService.Load();
        RefreshScalePorts(saved.PortName);
        // A stored baud of zero or less becomes 9600. A positive value not in the list leaves
        // SelectedItem null, which the next line also turns into 9600, e.g. a saved 14400.
        ScaleSettingsBaudBox.SelectedItem = saved.BaudRate > 0 ? saved.BaudRate : 9600;
        if (ScaleSettingsBaudBox.SelectedItem == null) ScaleSettingsBaudBox.SelectedItem = 9600;
        // Scale events are marshalled onto the UI thread with BeginInvoke before any control is
        // touched. Negative weights show as 0, and kg 0.25 is displayed as 250 grams.
        settingsScaleService.WeightReceived += (kg, _) => Dispatcher.BeginInvoke(new System.Action(() =>
        {
            settingsScaleReadingReceived = true;
            ScaleSettingsWeightText.Text = $"AĞIRLIK GR: {Math.Max(0, kg) * 1000m:N0}";
            ScaleSettingsStatusText.Text = "TERAZİ BAĞLANDI • " + settingsConnectedPort + " • Geçerli ağırlık verisi alındı.";
            ScaleSettingsStatusText.Foreground = Brushes.SeaGreen;
        }));
        // Errors only change the status text. They do not reset the connection state or the
        // reading flag.
        settingsScaleService.ErrorReceived += error => Dispatcher.BeginInvoke(new System.Action(() =>
        {
            ScaleSettingsStatusText.Text = "Terazi okuma sorunu: " + error; ScaleSettingsStatusText.Foreground = Brushes.Firebrick;
        }));
    }
    /// <summary>
    /// The preferred port is the explicit argument, otherwise the current selection, otherwise "".
    /// It is matched case-insensitively in the sorted list, and if there is no match the first port
    /// is taken. With no ports at all, the selection stays null and a message is shown.
    /// </summary>
    private void RefreshScalePorts(string? selected = null)
    {
        var ports = ScaleService.GetAvailablePorts().OrderBy(x => x).ToList();
        var previous = selected ?? ScaleSettingsPortBox.SelectedItem as string ?? "";
        ScaleSettingsPortBox.ItemsSource = ports;
        ScaleSettingsPortBox.SelectedItem = ports.FirstOrDefault(x => string.Equals(x, previous, StringComparison.OrdinalIgnoreCase));
        if (ScaleSettingsPortBox.SelectedItem == null && ports.Count > 0) ScaleSettingsPortBox.SelectedIndex = 0;
        if (ports.Count == 0) ScaleSettingsStatusText.Text = "COM portu bulunamadı. Terazinin bağlantısını kontrol edin.";
    }
    /// <summary>
    /// Runs a price test without a real scale. The button's Tag supplies grams, and a Tag of
    /// "invalid" feeds an unparseable reading on purpose. A failed parse or a weight of zero or
    /// less ends with the error text and no price check.
    /// </summary>
    private void ScaleDemo_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button) return;
        if (!ScaleService.TryParseWeight(button.Tag?.ToString() == "invalid" ? "HATA" : $"{button.Tag} g", out var kg, out _) || kg <= 0)
        {
            ScaleDemoResultText.Text = "GEÇERSİZ / AĞIRLIK YOK — satışa eklenmez.";
            ScaleDemoResultText.Foreground = Brushes.Firebrick;
            return;
        }
        // The price is always parsed with tr-TR, whatever the current culture: "1.250,5" reads as
        // 1250.5. Negative prices are rejected.
        if (!decimal.TryParse((ScaleDemoPriceBox.Text ?? "").Trim(), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.GetCultureInfo("tr-TR"), out var price) || price < 0)
        {
            ScaleDemoResultText.Text = "Geçerli KG fiyatı girin.";
            ScaleDemoResultText.Foreground = Brushes.Firebrick;
            return;
        }
        // Rounded to 2 places, with midpoints away from zero: 0.125 kg × 1 TL gives 0.13.
        var total = Math.Round(kg * price, 2, MidpointRounding.AwayFromZero);
        ScaleDemoResultText.Text = $"TEST: {kg * 1000m:N0} GR × {price:N2} TL/KG = {total:N2} TL (SATIŞ YOK)";
        ScaleDemoResultText.Foreground = Brushes.SeaGreen;
    }
    private void RefreshScalePorts_Click(object sender, RoutedEventArgs e) => RefreshScalePorts();

    /// <summary>
    /// Acts as a toggle. When connected it disconnects and resets the display. Otherwise it checks
    /// the selected port, uses the selected baud or 9600, and connects.
    /// </summary>
    private void ConnectSettingsScale_Click(object sender, RoutedEventArgs e)
    {
        if (settingsScaleService.IsConnected)
        {
            settingsScaleService.Disconnect();
            settingsConnectedPort = "";
            settingsScaleReadingReceived = false;
            ScaleSettingsConnectButton.Content = "BAĞLAN";
            ScaleSettingsWeightText.Text = "AĞIRLIK GR: 0";
            ScaleSettingsStatusText.Text = "Terazi bağlantısı kapatıldı.";
            ScaleSettingsStatusText.Foreground = Brushes.DimGray;
            return;
        }
        if (ScaleSettingsPortBox.SelectedItem is not string port || string.IsNullOrWhiteSpace(port))
        {
            ScaleSettingsStatusText.Text = "Önce geçerli bir COM portu seçin.";
            ScaleSettingsStatusText.Foreground = Brushes.Firebrick;
            return;
        }
        var baud = ScaleSettingsBaudBox.SelectedItem is int selectedBaud ? selectedBaud : 9600;
        try
        {
            // Cleared before Connect so that a weight seen on an earlier connection cannot count
            // for this one.
            settingsScaleReadingReceived = false;
            settingsScaleService.Connect(port, baud);
            // Port and baud are recorded only after Connect has returned, so a throwing Connect
            // leaves SaveScaleSettings refusing to save.
            settingsConnectedPort = port;
            settingsConnectedBaud = baud;
            ScaleSettingsConnectButton.Content = "BAĞLANTIYI KES";
            ScaleSettingsStatusText.Text = port + " açıldı. Teraziden geçerli ağırlık verisi bekleniyor.";
            // Orange means the port is open but no weight has arrived yet. The WeightReceived
            // handler turns it green.
            ScaleSettingsStatusText.Foreground = Brushes.DarkOrange;
        }
        catch (Exception ex)
        {
            settingsConnectedPort = "";
            ScaleSettingsConnectButton.Content = "BAĞLAN";
            ScaleSettingsStatusText.Text = "COM bağlantısı kurulamadı: " + ex.Message;
            ScaleSettingsStatusText.Foreground = Brushes.Firebrick;
        }
    }
    /// <summary>
    /// Saving requires a live connection on exactly the selected port and baud. Example: connected
    /// on COM3 at 9600, then 19200 picked in the box, is refused until the user reconnects.
    /// </summary>
    private void SaveScaleSettings_Click(object sender, RoutedEventArgs e)
    {
        var port = ScaleSettingsPortBox.SelectedItem as string ?? "";
        var baud = ScaleSettingsBaudBox.SelectedItem is int selectedBaud ? selectedBaud : 9600;
        if (!settingsScaleService.IsConnected || !string.Equals(settingsConnectedPort, port, StringComparison.OrdinalIgnoreCase) || settingsConnectedBaud != baud)
        {
            ScaleSettingsStatusText.Text = "Kaydetmeden önce seçili COM portuna BAĞLAN ile bağlanın.";
            ScaleSettingsStatusText.Foreground = Brushes.Firebrick;
            return;
        }
        // A false result from TrySave stops the method here, and the connection stays open.
        if (!ScaleSettingsService.TrySave(new ScaleSettings { PortName = port, BaudRate = baud }))
        {
            ScaleSettingsStatusText.Text = "Terazi ayarları kaydedilemedi. Profil klasörü yazma iznini kontrol edin.";
            ScaleSettingsStatusText.Foreground = Brushes.Firebrick;
            return;
        }
        // A save counts as verified only if a weight arrived during this connection. Otherwise the
        // port is still saved, with an orange warning.
        ScaleSettingsStatusText.Text = settingsScaleReadingReceived
            ? "KAYDEDİLDİ • " + port + " • Teraziden ağırlık alındı."
            : "COM AYARI KAYDEDİLDİ • " + port + ". Teraziden henüz ağırlık doğrulanmadı.";
        ScaleSettingsStatusText.Foreground = settingsScaleReadingReceived ? Brushes.SeaGreen : Brushes.DarkOrange;
        StatusText.Text = "Terazi COM ayarı kaydedildi.";
        // After a successful save the test connection is closed, and the button and port field are
        // reset to match.
        settingsScaleService.Disconnect();
        ScaleSettingsConnectButton.Content = "BAĞLAN";
        settingsConnectedPort = "";
    }

    /// <summary>
    /// One name list is shared by all seven printer boxes.
    /// </summary>
    private void LoadPrinters()
    {
        var names = PrintSettingsService.GetPrinterNames();
        ReceiptPrinterBox.ItemsSource = names;
        ExtraReceiptPrinterBox.ItemsSource = names;
        KitchenPrinterBox.ItemsSource = names;
        BarPrinterBox.ItemsSource = names;
        ExtraKitchenPrinterBox.ItemsSource = names;
        BarcodePrinterBox.ItemsSource = names;
        ShelfPrinterBox.ItemsSource = names;
    }

    /// <summary>
    /// Replaces both template collections and rebuilds their tabs, then writes every stored value
    /// into its control. Numbers use "0.##" in the current culture, so 57.5 under tr-TR shows as
    /// "57,5" and 80 as "80". Null template lists load as empty.
    /// </summary>
    private void LoadSettings(PrintSettings s)
    {
        receiptCopies = new ObservableCollection<NamedPrinterTemplate>(s.ReceiptTemplates ?? new());
        kitchenCopies = new ObservableCollection<NamedPrinterTemplate>(s.KitchenTemplates ?? new());
        // KitchenCopiesList is given the new collection because the old binding points at the
        // replaced instance.
        RebuildReceiptTabs(); KitchenCopiesList.ItemsSource = kitchenCopies; RebuildKitchenCopyTabs();
        ReceiptPrinterBox.Text = s.ReceiptPrinter;
        MainReceiptMode.IsChecked = s.UseMainReceiptPrinter; LocalReceiptMode.IsChecked = !s.UseMainReceiptPrinter;
        // ToList gives the list box its own list, so adding or removing extra printers does not
        // touch the loaded settings object until ReadSettings runs.
        ExtraReceiptPrintersList.ItemsSource = s.AdditionalReceiptPrinters?.ToList() ?? new();
        CashDrawerBox.IsChecked = s.OpenCashDrawerAfterReceipt;
        ReceiptWidthBox.Text = s.ReceiptWidthMm.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
        ReceiptHeaderBox.Text = s.ReceiptHeader;
        ReceiptSubHeaderBox.Text = s.ReceiptSubHeader;
        ReceiptFooterBox.Text = s.ReceiptFooter;
        ReceiptBrandFooterBox.Text = s.ReceiptBrandFooter;
        ReceiptFontSizeBox.Text = s.ReceiptFontSize.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
        ReceiptAsciiTurkishBox.IsChecked = s.ReceiptConvertTurkishToAscii;
        // The reverse of the mapping in ReadSettings. Any stored value other than 18 or 19 selects
        // index 0, so a stored 17 is written back as 13 on the next save.
        ReceiptCodePageBox.SelectedIndex = s.ReceiptTurkishCodePage == 18 ? 1 : s.ReceiptTurkishCodePage == 19 ? 2 : 0;
        ReceiptExchangeRatesBox.IsChecked = s.ReceiptShowExchangeRates;
        ReceiptUsdBox.IsChecked = s.ReceiptShowUsd;
        ReceiptEurBox.IsChecked = s.ReceiptShowEur;
        ReceiptSarBox.IsChecked = s.ReceiptShowSar;
        ExchangeAutoRadio.IsChecked = s.ReceiptExchangeRateAuto;
        ExchangeManualRadio.IsChecked = !s.ReceiptExchangeRateAuto;
        // A rate of zero or less means no manual rate and shows as an empty box. DecimalNumber
        // turns an empty box back into 0.
        ManualUsdRateBox.Text = s.ReceiptManualUsdRate > 0 ? s.ReceiptManualUsdRate.ToString("0.####", System.Globalization.CultureInfo.CurrentCulture) : "";
        ManualEurRateBox.Text = s.ReceiptManualEurRate > 0 ? s.ReceiptManualEurRate.ToString("0.####", System.Globalization.CultureInfo.CurrentCulture) : "";
        ManualSarRateBox.Text = s.ReceiptManualSarRate > 0 ? s.ReceiptManualSarRate.ToString("0.####", System.Globalization.CultureInfo.CurrentCulture) : "";
        // Sets which exchange controls are enabled from the radios just set, then shows the rates
        // returned by GetRates(false).
        UpdateExchangeModeUi();
        UpdateExchangeStatus(ExchangeRateService.GetRates(false));
        KitchenPrinterBox.Text = s.KitchenPrinter;
        KitchenWidthBox.Text = s.KitchenWidthMm.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
        KitchenTitleBox.Text = s.KitchenTitle;
        KitchenFooterBox.Text = s.KitchenFooter;
        // This flag has no editable control. It is shown as text here, ReadSettings copies it from
        // the stored settings, and only EnableAllPrinterAscii_Click sets it.
        AllPrinterAsciiStatus.Text = s.KitchenBarConvertTurkishToAscii ? "AKTİF • Tüm mutfak / BAR / yönlendirme yazıcılarında karakter düzeltme kalıcı olarak açık." : "Mutfak / BAR / yönlendirme yazıcılarında Türkçe karakter dönüşümü kapalı.";
        BarPrinterBox.Text = s.BarPrinter;
        // Only "HESAP" selects index 1. Any other stored value shows index 0, which ReadSettings
        // saves as "MUTFAK".
        BarTemplateBox.SelectedIndex = s.BarTemplate == "HESAP" ? 1 : 0;
        BarTitleBox.Text = s.BarTitle;
        BarFooterBox.Text = s.BarFooter;
        ExtraKitchenPrintersList.ItemsSource = s.AdditionalKitchenPrinters?.ToList() ?? new();
        BarcodePrinterBox.Text = s.BarcodePrinter;
        BarcodeWidthBox.Text = s.BarcodeWidthMm.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
        BarcodeHeightBox.Text = s.BarcodeHeightMm.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
        BarcodeShowNameBox.IsChecked = s.BarcodeShowProductName;
        BarcodeShowPriceBox.IsChecked = s.BarcodeShowPrice;
        BarcodeShowNumberBox.IsChecked = s.BarcodeShowNumber;
        BarcodePrintWithBillBox.IsChecked = s.BarcodePrintWithBill;
        // A null stored layout is replaced by a new default layout, so barcodeLayoutDraft is never
        // null after a load.
        barcodeLayoutDraft = s.BarcodeLayout ?? new BarcodeLabelLayout();
        barcodeCustomLayoutDraft = s.BarcodeCustomLayoutEnabled;
        ShelfPrinterBox.Text = s.ShelfPrinter;
        ShelfWidthBox.Text = s.ShelfWidthMm.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
        ShelfHeightBox.Text = s.ShelfHeightMm.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
        ShelfShowBarcodeBox.IsChecked = s.ShelfShowBarcode;
        ShelfShowOriginBox.IsChecked = s.ShelfShowOrigin;
        ShelfShowDateBox.IsChecked = s.ShelfShowDate;
    }

    /// <summary>
    /// Tries the current culture first, then retries with commas turned into dots under the
    /// invariant culture. A successful parse is clamped to [min, max]. Examples: "300" with 40–120
    /// gives 120, and "abc" or "" gives the fallback.
    /// </summary>
    private static double Number(string text, double fallback, double min, double max)
    {
        if (!double.TryParse(text, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out var v) &&
            !double.TryParse(text.Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out v)) return fallback;
        return Math.Clamp(v, min, max);
    }

    /// <summary>
    /// Zero means "no manual rate": unparseable, zero or negative text all give 0, which
    /// LoadSettings shows as an empty box. A parse that succeeds but is not positive is retried
    /// with the invariant culture, and "-5" still ends as 0. Group separators are not read, so
    /// "34.5" under tr-TR is 34.5 and not 345.
    /// </summary>
    private static decimal DecimalNumber(string text)
    {
        if (decimal.TryParse(text, System.Globalization.NumberStyles.Any & ~System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.CurrentCulture, out var v) && v > 0) return v;
        return decimal.TryParse(text.Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out v) && v > 0 ? v : 0;
    }

    private void ExchangeMode_Changed(object sender, RoutedEventArgs e) => UpdateExchangeModeUi();

    /// <summary>
    /// The null checks let it run before the named elements exist. Manual rate entry is enabled
    /// only in manual mode, and the refresh button only in automatic mode.
    /// </summary>
    private void UpdateExchangeModeUi()
    {
        if (ManualExchangePanel == null || RefreshExchangeButton == null) return;
        var auto = ExchangeAutoRadio?.IsChecked == true;
        ManualExchangePanel.IsEnabled = !auto;
        RefreshExchangeButton.IsEnabled = auto;
    }

    /// <summary>
    /// Shows the timestamp and the three rates only for a snapshot with IsValid true. A null or
    /// invalid snapshot shows the "no saved rate" text.
    /// </summary>
    private void UpdateExchangeStatus(ExchangeRateSnapshot? rates)
    {
        if (ExchangeRateStatusText == null) return;
        ExchangeRateStatusText.Text = rates is { IsValid: true }
            ? $"Son güncelleme: {rates.UpdatedAt:dd.MM.yyyy HH:mm} • USD {rates.USD:0.####} • EUR {rates.EUR:0.####} • SAR {rates.SAR:0.####}"
            : "Henüz kayıtlı kur bulunmuyor.";
    }

    /// <summary>
    /// Calls GetRates(true). If it throws, the message goes to the status bar and the rate line
    /// falls back to whatever GetRates(false) returns.
    /// </summary>
    private void RefreshExchange_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            ExchangeRateStatusText.Text = "Kurlar güncelleniyor...";
            var rates = ExchangeRateService.GetRates(true);
            UpdateExchangeStatus(rates);
            StatusText.Text = rates is { IsValid: true } ? "Döviz kurları güncellendi." : "Kur alınamadı; varsa son kayıt kullanılacak.";
        }
        catch (Exception ex)
        {
            StatusText.Text = "Kur güncellenemedi: " + ex.Message;
            UpdateExchangeStatus(ExchangeRateService.GetRates(false));
        }
    }

    /// <summary>
    /// Builds a new PrintSettings from the controls on every call and saves nothing. The template
    /// lists are new List objects that hold the same NamedPrinterTemplate instances as the screen.
    /// The kitchen/bar ASCII flag is read from disk. Extra receipt printers are de-duplicated
    /// case-insensitively, while extra kitchen printers use the default case-sensitive comparison.
    /// </summary>
    private PrintSettings ReadSettings() => new()
    {
        ReceiptPrinter = ReceiptPrinterBox.Text.Trim(),
        UseMainReceiptPrinter = MainReceiptMode.IsChecked == true,
        AdditionalReceiptPrinters = ExtraReceiptPrintersList.Items.Cast<string>().Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
        ReceiptTemplates = receiptCopies.ToList(),
        OpenCashDrawerAfterReceipt = CashDrawerBox.IsChecked == true,
        ReceiptWidthMm = Number(ReceiptWidthBox.Text, 80, 40, 120),
        ReceiptHeader = ReceiptHeaderBox.Text.Trim(),
        ReceiptSubHeader = ReceiptSubHeaderBox.Text.Trim(),
        ReceiptFooter = ReceiptFooterBox.Text.Trim(),
        ReceiptBrandFooter = ReceiptBrandFooterBox.Text.Trim(),
        ReceiptFontSize = Number(ReceiptFontSizeBox.Text, 10, 7, 20),
        ReceiptConvertTurkishToAscii = ReceiptAsciiTurkishBox.IsChecked == true,
        ReceiptTurkishCodePage = ReceiptCodePageBox.SelectedIndex == 1 ? 18 : ReceiptCodePageBox.SelectedIndex == 2 ? 19 : 13,
        ReceiptShowExchangeRates = ReceiptExchangeRatesBox.IsChecked == true,
        ReceiptShowUsd = ReceiptUsdBox.IsChecked == true,
        ReceiptShowEur = ReceiptEurBox.IsChecked == true,
        ReceiptShowSar = ReceiptSarBox.IsChecked == true,
        ReceiptExchangeRateAuto = ExchangeAutoRadio.IsChecked == true,
        ReceiptManualUsdRate = DecimalNumber(ManualUsdRateBox.Text),
        ReceiptManualEurRate = DecimalNumber(ManualEurRateBox.Text),
        ReceiptManualSarRate = DecimalNumber(ManualSarRateBox.Text),
        KitchenPrinter = KitchenPrinterBox.Text.Trim(),
        KitchenWidthMm = Number(KitchenWidthBox.Text, 80, 40, 120),
        KitchenTitle = KitchenTitleBox.Text.Trim(),
        KitchenFooter = KitchenFooterBox.Text.Trim(),
        KitchenBarConvertTurkishToAscii = PrintSettingsService.Load().KitchenBarConvertTurkishToAscii,
        BarPrinter = BarPrinterBox.Text.Trim(),
        BarTemplate = BarTemplateBox.SelectedIndex == 1 ? "HESAP" : "MUTFAK",
        BarTitle = BarTitleBox.Text.Trim(),
        BarFooter = BarFooterBox.Text.Trim(),
        AdditionalKitchenPrinters = ExtraKitchenPrintersList.Items.Cast<string>().Distinct().ToList(),
        KitchenTemplates = kitchenCopies.ToList(),
        BarcodePrinter = BarcodePrinterBox.Text.Trim(),
        BarcodeWidthMm = Number(BarcodeWidthBox.Text, 50, 20, 120),
        BarcodeHeightMm = Number(BarcodeHeightBox.Text, 30, 15, 100),
        BarcodeShowProductName = BarcodeShowNameBox.IsChecked == true,
        BarcodeShowPrice = BarcodeShowPriceBox.IsChecked == true,
        BarcodeShowNumber = BarcodeShowNumberBox.IsChecked == true,
        BarcodePrintWithBill = BarcodePrintWithBillBox.IsChecked == true,
        BarcodeCustomLayoutEnabled = barcodeCustomLayoutDraft,
        BarcodeLayout = barcodeLayoutDraft,
        ShelfPrinter = ShelfPrinterBox.Text.Trim(),
        ShelfWidthMm = Number(ShelfWidthBox.Text, 80, 30, 150),
        ShelfHeightMm = Number(ShelfHeightBox.Text, 30, 15, 100),
        ShelfShowBarcode = ShelfShowBarcodeBox.IsChecked == true,
        ShelfShowOrigin = ShelfShowOriginBox.IsChecked == true,
        ShelfShowDate = ShelfShowDateBox.IsChecked == true
    };

    /// <summary>
    /// Ignores empty names and the main receipt printer, compared case-insensitively, e.g. "pos-80"
    /// when the main printer is "POS-80". A name already in the list, in any case, is not added
    /// twice.
    /// </summary>
    private void AddReceiptPrinter_Click(object sender, RoutedEventArgs e)
    {
        var printer = ExtraReceiptPrinterBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(printer) || string.Equals(printer, ReceiptPrinterBox.Text.Trim(), StringComparison.OrdinalIgnoreCase)) return;
        var printers = ExtraReceiptPrintersList.Items.Cast<string>().ToList();
        if (!printers.Contains(printer, StringComparer.OrdinalIgnoreCase)) printers.Add(printer);
        // The list is a plain List<string> with no change notification, so a new list is assigned
        // to refresh the ListBox.
        ExtraReceiptPrintersList.ItemsSource = printers;
    }

    private void RemoveReceiptPrinter_Click(object sender, RoutedEventArgs e)
    {
        if (ExtraReceiptPrintersList.SelectedItem is not string printer) return;
        // Removes every entry equal to the selection with an ordinal, case-sensitive comparison,
        // then reassigns the list so the box refreshes.
        ExtraReceiptPrintersList.ItemsSource = ExtraReceiptPrintersList.Items.Cast<string>().Where(x => x != printer).ToList();
    }

    private void TestDrawer_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Only the receipt printer name is needed. It comes from ReadSettings, so it reflects
            // the unsaved box contents.
            var printer = ReadSettings().ReceiptPrinter;
            if (string.IsNullOrWhiteSpace(printer)) { MessageBox.Show("Önce kasa fiş yazıcısını seçin."); return; }
            EscPosThermalPrinterService.OpenCashDrawer(printer);
            StatusText.Text = "Para çekmecesi açma komutu gönderildi.";
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Para Çekmecesi"); }
    }

    /// <summary>
    /// Unlike the receipt version, this comparison is case-sensitive and the main kitchen printer
    /// is not excluded.
    /// </summary>
    private void AddExtraPrinter_Click(object sender, RoutedEventArgs e)
    {
        var printer = ExtraKitchenPrinterBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(printer)) return;
        var printers = ExtraKitchenPrintersList.Items.Cast<string>().ToList();
        if (!printers.Contains(printer)) printers.Add(printer);
        ExtraKitchenPrintersList.ItemsSource = printers;
    }
    private void RemoveExtraPrinter_Click(object sender, RoutedEventArgs e)
    {
        if (ExtraKitchenPrintersList.SelectedItem is not string printer) return;
        // Same refresh-by-reassignment as the receipt list. Every equal entry is removed.
        ExtraKitchenPrintersList.ItemsSource = ExtraKitchenPrintersList.Items.Cast<string>().Where(x => x != printer).ToList();
    }

    /// <summary>
    /// The bar printer is tested with the receipt test when its template is "HESAP", and with the
    /// kitchen test otherwise, matching the BarTemplate values written by ReadSettings.
    /// </summary>
    private void TestBar_Click(object sender, RoutedEventArgs e)
    {
        var settings = ReadSettings();
        if (string.IsNullOrWhiteSpace(settings.BarPrinter)) { MessageBox.Show("Önce BAR yazıcısını seçin."); return; }
        try
        {
            if (settings.BarTemplate == "HESAP") EscPosThermalPrinterService.PrintReceiptTest(settings.BarPrinter);
            else EscPosThermalPrinterService.PrintKitchenTest(settings.BarPrinter);
            StatusText.Text = "BAR test fişi gönderildi.";
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "BAR Yazıcı Hatası"); }
    }

    /// <summary>
    /// Saves the whole form, refreshes the customer display's brand, and reopens that display only
    /// if it is enabled but not currently open.
    /// </summary>
    private void Save_Click(object sender, RoutedEventArgs e)
    {
        PrintSettingsService.Save(ReadSettings());
        CustomerDisplayService.RefreshBrand();
        if (CustomerDisplayService.IsEnabled && !CustomerDisplayService.IsOpen)
            CustomerDisplayService.RestoreIfEnabled(Window.GetWindow(this));
        StatusText.Text = "Ayarlar kaydedildi. Arka ekran tercihi korunuyor.";
    }
    /// <summary>
    /// Loads a default PrintSettings into every control, which also empties or resets both template
    /// collections, and saves it straight away. Scale settings and display media are not touched.
    /// </summary>
    private void Defaults_Click(object sender, RoutedEventArgs e) { var s = new PrintSettings(); LoadSettings(s); PrintSettingsService.Save(s); StatusText.Text = "Varsayılan ayarlar yüklendi."; }

    /// <summary>
    /// Index 0 maps to code page 13 in ReadSettings, and ASCII conversion is turned off. The save
    /// that follows writes every other unsaved field on the screen as well.
    /// </summary>
    private void FixReceiptTurkish_Click(object sender, RoutedEventArgs e)
    {
        ReceiptCodePageBox.SelectedIndex = 0;
        ReceiptAsciiTurkishBox.IsChecked = false;
        try
        {
            // A failed save here is reported in a message box. The two controls changed above keep
            // their new values.
            PrintSettingsService.Save(ReadSettings());
            StatusText.Text = "Kasa fişinde Türkçe PC857 karakter ayarı kaydedildi. Test fişiyle doğrulayın.";
            MessageBox.Show("Kasa fişi için PC857 Türkçe karakter ayarı kaydedildi. Ç, Ğ, İ, Ö, Ş, Ü harflerini doğrulamak için TEST FİŞİ YAZDIR'a basın. Yazıcı PC857 desteklemiyorsa farklı karakter kodu denemek gerekir.", "GALRELIX RESTORAN");
        }
        catch (Exception ex) { MessageBox.Show("Karakter ayarı kaydedilemedi: " + ex.Message, "GALRELIX RESTORAN"); }
    }

    /// <summary>
    /// Prints the test to the printer name currently in the box, even if it has not been saved.
    /// </summary>
    private void TestReceipt_Click(object sender, RoutedEventArgs e)
    {
        var settings = ReadSettings();
        if (string.IsNullOrWhiteSpace(settings.ReceiptPrinter)) { MessageBox.Show("Önce bir hesap/fiş yazıcısı seçin.", "GALRELIX RESTORAN"); return; }
        try { EscPosThermalPrinterService.PrintReceiptTest(settings.ReceiptPrinter); StatusText.Text = "XPrinter/ESC-POS hesap test fişi yazdırıldı."; }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Yazıcı Hatası"); }
    }

    /// <summary>
    /// The only place in this view that turns on the kitchen/bar ASCII flag. ReadSettings would
    /// otherwise copy the stored value, so the flag is set on the snapshot before saving. The whole
    /// form is saved with it.
    /// </summary>
    private void EnableAllPrinterAscii_Click(object sender, RoutedEventArgs e)
    {
        var settings = ReadSettings();
        settings.KitchenBarConvertTurkishToAscii = true;
        PrintSettingsService.Save(settings);
        AllPrinterAsciiStatus.Text = "AKTİF • Tüm mutfak / BAR / yönlendirme yazıcılarında karakter düzeltme kalıcı olarak açık.";
        StatusText.Text = "Tüm sipariş yazıcılarında karakter düzeltme kalıcı olarak etkinleştirildi.";
        MessageBox.Show("Karakter düzeltme Mutfak, BAR, ek mutfak ve ürün/kategori yönlendirme yazıcılarının tamamında kalıcı olarak etkinleştirildi. Sonradan eklenen yazıcılara da otomatik uygulanacaktır.", "GALRELIX RESTORAN");
    }

    private void TestKitchen_Click(object sender, RoutedEventArgs e)
    {
        var settings = ReadSettings();
        if (string.IsNullOrWhiteSpace(settings.KitchenPrinter)) { MessageBox.Show("Önce bir mutfak yazıcısı seçin.", "GALRELIX RESTORAN"); return; }
        try { EscPosThermalPrinterService.PrintKitchenTest(settings.KitchenPrinter); StatusText.Text = "XPrinter/ESC-POS mutfak test fişi yazdırıldı."; }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Mutfak Yazıcı Hatası"); }
    }

    /// <summary>
    /// Records compare by Path, so two entries for the same file are equal. Name picks its icon
    /// from IsVideo and shows only the file name.
    /// </summary>
    private sealed record DisplayMediaItem(string Path)
    {
        public string Name => (CustomerDisplayMediaService.IsVideo(Path) ? "🎬 " : "🖼 ") + System.IO.Path.GetFileName(Path);
    }

    /// <summary>
    /// Loads the media list on first access. After that it returns the collection that
    /// EnsureDisplayMediaLoaded put into ItemsSource.
    /// </summary>
    private ObservableCollection<DisplayMediaItem> DisplayMediaItems
    {
        get
        {
            EnsureDisplayMediaLoaded();
            return (ObservableCollection<DisplayMediaItem>)DisplayMediaList.ItemsSource;
        }
    }

    private void EnsureDisplayMediaLoaded()
    {
        // The list's Tag marks that loading has already happened, so the stored settings are read
        // only once per view.
        if (DisplayMediaList.Tag is true) return;
        var settings = CustomerDisplayMediaService.Load();
        DisplayMediaList.ItemsSource = new ObservableCollection<DisplayMediaItem>(settings.MediaFiles.Select(x => new DisplayMediaItem(x)));
        DisplayCampaignTextBox.Text = settings.CampaignText;
        // Every item must be a ComboBoxItem or the cast throws. An item is selected when its Tag
        // parses to the stored SlideSeconds, and if several match the last one wins.
        foreach (ComboBoxItem item in DisplaySlideSecondsBox.Items)
        {
            if (int.TryParse(item.Tag?.ToString(), out var seconds) && seconds == settings.SlideSeconds) DisplaySlideSecondsBox.SelectedItem = item;
        }
        DisplayMediaList.Tag = true;
    }

    /// <summary>
    /// Each chosen image is imported through CustomerDisplayMediaService and the returned path is
    /// listed. Nothing is saved until SaveDisplayMedia_Click runs.
    /// </summary>
    private void AddDisplayImages_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Arka ekran resimlerini seç",
            Filter = "Resimler|*.jpg;*.jpeg;*.png;*.bmp;*.webp",
            Multiselect = true
        };
        if (dialog.ShowDialog() != true) return;
        try
        {
            // If an import throws partway through, the files imported before it stay in the list.
            foreach (var file in dialog.FileNames) DisplayMediaItems.Add(new DisplayMediaItem(CustomerDisplayMediaService.Import(file)));
            DisplayMediaStatusText.Text = "Resimler eklendi. REKLAM AYARLARINI KAYDET'e basın.";
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Resim ekleme"); }
    }

    /// <summary>
    /// Only one video is chosen per dialog. It is imported and listed the same way as images and
    /// also waits for SaveDisplayMedia_Click.
    /// </summary>
    private void AddDisplayVideo_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Arka ekran videosunu seç",
            Filter = "Videolar|*.mp4;*.wmv;*.avi"
        };
        if (dialog.ShowDialog() != true) return;
        try
        {
            DisplayMediaItems.Add(new DisplayMediaItem(CustomerDisplayMediaService.Import(dialog.FileName)));
            DisplayMediaStatusText.Text = "Video eklendi. REKLAM AYARLARINI KAYDET'e basın.";
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Video ekleme"); }
    }

    private void RemoveDisplayMedia_Click(object sender, RoutedEventArgs e)
    {
        // Remove uses record equality, so when two entries share a path, the first of them is
        // removed.
        if (DisplayMediaList.SelectedItem is DisplayMediaItem item) DisplayMediaItems.Remove(item);
    }

    private void DisplayMediaUp_Click(object sender, RoutedEventArgs e) => MoveDisplayMedia(-1);
    private void DisplayMediaDown_Click(object sender, RoutedEventArgs e) => MoveDisplayMedia(1);
    /// <summary>
    /// Moves the selected entry one place and keeps it selected. Moving the first item up (next =
    /// -1) or the last item down does nothing.
    /// </summary>
    private void MoveDisplayMedia(int direction)
    {
        var index = DisplayMediaList.SelectedIndex;
        var items = DisplayMediaItems;
        var next = index + direction;
        if (index < 0 || next < 0 || next >= items.Count) return;
        items.Move(index, next);
        DisplayMediaList.SelectedIndex = next;
    }

    /// <summary>
    /// Slide seconds come from the selected item's Tag. With nothing selected or an unparseable
    /// Tag, 5 is used. The media order saved is the list order shown.
    /// </summary>
    private void SaveDisplayMedia_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var slideTag = (DisplaySlideSecondsBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "5";
            var settings = new CustomerDisplayMediaSettings
            {
                CampaignText = DisplayCampaignTextBox.Text.Trim(),
                SlideSeconds = int.TryParse(slideTag, out var seconds) ? seconds : 5,
                MediaFiles = DisplayMediaItems.Select(x => x.Path).ToList()
            };
            CustomerDisplayMediaService.Save(settings);
            // The display is refreshed only after a successful save, so a failed save leaves it
            // showing the old media.
            CustomerDisplayService.RefreshMedia();
            DisplayMediaStatusText.Text = "Reklam ayarları kaydedildi. Satış yokken ikinci ekranda gösterilecek.";
            DisplayMediaStatusText.Foreground = Brushes.SeaGreen;
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Arka ekran ayarları"); }
    }
    /// <summary>
    /// The same message goes to both status lines. On failure it is shown in red and also in a
    /// message box.
    /// </summary>
    private void ShowCustomerDisplay_Click(object sender, RoutedEventArgs e)
    {
        if (CustomerDisplayService.Show(Window.GetWindow(this), out var message))
        {
            CustomerDisplayStatusText.Text = message;
            CustomerDisplayStatusText.Foreground = Brushes.SeaGreen;
            StatusText.Text = message;
        }
        else
        {
            CustomerDisplayStatusText.Text = message;
            CustomerDisplayStatusText.Foreground = Brushes.Firebrick;
            StatusText.Text = message;
            MessageBox.Show(message, "ARKA EKRAN");
        }
    }

    private void CloseCustomerDisplay_Click(object sender, RoutedEventArgs e)
    {
        // Closes the display with the argument true, then updates both status lines.
        CustomerDisplayService.Close(true);
        CustomerDisplayStatusText.Text = "Arka ekran kapalı. Bu tercih kaydedildi.";
        CustomerDisplayStatusText.Foreground = Brushes.DimGray;
        StatusText.Text = "Arka müşteri ekranı kapatıldı.";
    }

    /// <summary>
    /// The designer gets a snapshot of the current, unsaved form. OK stores its Result as the
    /// draft, turns the custom layout on and saves the whole form. Cancel changes nothing.
    /// </summary>
    private void OpenBarcodeDesigner_Click(object sender, RoutedEventArgs e)
    {
        var designer = new BarcodeLabelDesignerWindow(ReadSettings()) { Owner = Window.GetWindow(this) };
        if (designer.ShowDialog() != true) return;
        barcodeLayoutDraft = designer.Result;
        barcodeCustomLayoutDraft = true;
        PrintSettingsService.Save(ReadSettings());
        StatusText.Text = "Barkod etiketi tasarımı ve konumları kaydedildi.";
    }

    private void TestBarcode_Click(object sender, RoutedEventArgs e)
    {
        var s = ReadSettings();
        // Without a custom layout, a plain three-line text label is printed at the configured size
        // through TestLabel.
        if (!s.BarcodeCustomLayoutEnabled) { TestLabel(s.BarcodePrinter, s.BarcodeWidthMm, s.BarcodeHeightMm, "TEST ÜRÜN\n869000000001\n25,00 TL"); return; }
        try
        {
            var queue = PrintSettingsService.GetPrintQueue(s.BarcodePrinter);
            // Renders the designed layout with fixed sample values. The print ticket is then sized
            // from the page this returns.
            var page = BarcodeLabelLayoutRenderer.CreatePage(s, "MÜŞTERİ İSMİ", "TEST ÜRÜN", "25,00 TL", "869000000001");
            var ticket = queue.DefaultPrintTicket.Clone();
            // PageMediaSize is in 1/96-inch units, the same unit as WPF element sizes, so the
            // page's Width and Height can be passed as they are.
            ticket.PageMediaSize = new System.Printing.PageMediaSize(page.Width, page.Height);
            ticket.PageOrientation = System.Printing.PageOrientation.Portrait;
            System.Printing.PrintQueue.CreateXpsDocumentWriter(queue).Write(page, ticket);
            StatusText.Text = "Tasarım konumlarıyla barkod test etiketi yazdırıldı.";
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Barkod Yazıcı Hatası"); }
    }
    /// <summary>
    /// ReadSettings is called three times, and each call builds a new snapshot and reads the stored
    /// settings again.
    /// </summary>
    private void TestShelf_Click(object sender, RoutedEventArgs e)
        => TestLabel(ReadSettings().ShelfPrinter, ReadSettings().ShelfWidthMm, ReadSettings().ShelfHeightMm, "TEST RAF ETİKETİ\n25,00 TL\n869000000001");

    /// <summary>
    /// Prints one centred, bold text block on a single white page of the given size, converted from
    /// millimetres with MmToDip, to the named queue. Any failure, including finding the queue, is
    /// shown in a message box.
    /// </summary>
    private void TestLabel(string printer, double widthMm, double heightMm, string text)
    {
        try
        {
            var queue = PrintSettingsService.GetPrintQueue(printer);
            var w = PrintSettingsService.MmToDip(widthMm); var h = PrintSettingsService.MmToDip(heightMm);
            var page = new System.Windows.Documents.FixedPage { Width = w, Height = h, Background = Brushes.White };
            // The text is inset 6 on every side, so it is 12 smaller than the page, with a floor
            // of 10. A 40-wide page gives a 28-wide block, and a 15-wide page gives 10.
            var label = new TextBlock { Text = text, Width = Math.Max(10, w - 12), Height = Math.Max(10, h - 12), FontSize = 13, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap };
            System.Windows.Documents.FixedPage.SetLeft(label, 6); System.Windows.Documents.FixedPage.SetTop(label, 6); page.Children.Add(label);
            var ticket = queue.DefaultPrintTicket.Clone();
            ticket.PageMediaSize = new System.Printing.PageMediaSize(w, h);
            ticket.PageOrientation = System.Printing.PageOrientation.Portrait;
            // Portrait orientation and the exact page size are set on a clone, so the queue's
            // default ticket is left unchanged.
            System.Printing.PrintQueue.CreateXpsDocumentWriter(queue).Write(page, ticket);
            StatusText.Text = "Test etiketi yazdırıldı.";
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Yazıcı Hatası"); }
    }
}
