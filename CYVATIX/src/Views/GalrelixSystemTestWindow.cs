/*
 * Builds a diagnostics window in code that runs a system-wide check and lists each result as a row
 * in a grid. A click on the run button awaits the diagnostics service, which reports results one
 * at a time through a callback. Each result is added to a shared row collection that the grid
 * displays and the export later reads. After the run, the results are summarised and the save
 * button is enabled. The save button writes the rows to a text file.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using CYVATIX.Services;

namespace CYVATIX.Views;

public sealed class GalrelixSystemTestWindow : Window
{
    private readonly Button _runButton;
    private readonly Button _exportButton;
    private readonly TextBlock _summary;
    /// <summary>
    /// The grid's ItemsSource, so adding or clearing items here updates the visible rows directly;
    /// the export also reads from it.
    /// </summary>
    private readonly ObservableCollection<GalrelixSystemDiagnosticsService.Result> _rows = new();
    /// <summary>
    /// Called once per run, not once per window, so each run gets the license status as it is at
    /// that moment.
    /// </summary>
    private readonly Func<CentralLicenseStatus> _readCurrentPlusStatus;
    /// <summary>
    /// Holds DateTime.MinValue until the first run; the summary, report file name and report header
    /// all use the time of the latest run.
    /// </summary>
    private DateTime _lastRun;

    public GalrelixSystemTestWindow(Func<CentralLicenseStatus> readCurrentPlusStatus)
    {
        _readCurrentPlusStatus = readCurrentPlusStatus;
        Title = "GALRELIX SİSTEM TESTİ";
        Width = 1020; Height = 740; MinWidth = 720; MinHeight = 530;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(246, 248, 252));

        var root = new DockPanel { LastChildFill = true };
        Content = root;
        var header = new StackPanel { Margin = new Thickness(24, 22, 24, 12) };
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        header.Children.Add(new TextBlock
        {
            Text = "GALRELIX SİSTEM TESTİ",
            FontSize = 25,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(Color.FromRgb(18, 39, 73))
        });
        header.Children.Add(new TextBlock
        {
            Text = "Canlı lisans • GALRELIX PLUS yetkileri • Web servisleri • Garson • Şube • Kiosk • Yazarkasa • Caller ID",
            Margin = new Thickness(0, 5, 0, 10),
            Foreground = new SolidColorBrush(Color.FromRgb(85, 102, 126)),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13
        });
        header.Children.Add(new TextBlock
        {
            Text = "Güvenli kontrol: Deneme satışı, ödeme, fiş, sipariş gönderimi ve veri silme yapılmaz. Yalnız web sayfasına erişim, uçtan uca veri senkronizasyonu başarısı sayılmaz.",
            FontSize = 12, TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Color.FromRgb(91, 102, 120))
        });
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 15, 0, 0) };
        header.Children.Add(actions);
        _runButton = MakeButton("TÜM MODÜLLERİ TEST ET", Color.FromRgb(232, 102, 0), 210);
        _runButton.Click += Run_Click;
        actions.Children.Add(_runButton);
        _exportButton = MakeButton("RAPORU KAYDET", Color.FromRgb(27, 46, 75), 157);
        // Stays off until a run has produced rows, so the report never comes from an empty grid.
        _exportButton.IsEnabled = false;
        _exportButton.Margin = new Thickness(10, 0, 0, 0);
        _exportButton.Click += Export_Click;
        actions.Children.Add(_exportButton);
        _summary = new TextBlock
        {
            Text = "Henüz test yapılmadı.",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(20, 0, 0, 0),
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(45, 60, 84))
        };
        actions.Children.Add(_summary);

        var grid = new DataGrid
        {
            Margin = new Thickness(24, 0, 24, 22),
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(221, 230, 238)),
            BorderThickness = new Thickness(1),
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            RowBackground = Brushes.White,
            AlternatingRowBackground = new SolidColorBrush(Color.FromRgb(248, 250, 252)),
            IsReadOnly = true,
            AutoGenerateColumns = false,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            SelectionMode = DataGridSelectionMode.Single,
            CanUserAddRows = false,
            CanUserDeleteRows = false,
            MinRowHeight = 45,
            ItemsSource = _rows
        };
        // Columns are declared by hand against Result's property names, so renaming Module, Status
        // or Detail also changes these bindings.
        grid.Columns.Add(new DataGridTextColumn { Header = "MODÜL / SİSTEM", Binding = new Binding(nameof(GalrelixSystemDiagnosticsService.Result.Module)), Width = new DataGridLength(205) });
        grid.Columns.Add(new DataGridTextColumn { Header = "SONUÇ", Binding = new Binding(nameof(GalrelixSystemDiagnosticsService.Result.Status)), Width = new DataGridLength(180) });
        // Without wrapping, long details would stay on one line and widen the star-sized column
        // instead of growing the row.
        var wrapStyle = new Style(typeof(TextBlock));
        wrapStyle.Setters.Add(new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap));
        wrapStyle.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(4, 6, 4, 6)));
        grid.Columns.Add(new DataGridTextColumn
        {
            Header = "GERÇEK TEST AÇIKLAMASI",
            Binding = new Binding(nameof(GalrelixSystemDiagnosticsService.Result.Detail)),
            Width = new DataGridLength(1, DataGridLengthUnitType.Star),
            ElementStyle = wrapStyle
        });
        root.Children.Add(grid);
    }

    private static Button MakeButton(string label, Color color, int width)
    {
        return new Button
        {
            Content = label, Width = width, Height = 43,
            FontWeight = FontWeights.Bold, Cursor = System.Windows.Input.Cursors.Hand,
            BorderThickness = new Thickness(0), Background = new SolidColorBrush(color),
            Foreground = Brushes.White
        };
    }

    private async void Run_Click(object sender, RoutedEventArgs e)
    {
        // Guards against a second run starting while one is still awaited, because the button is
        // re-enabled only in finally.
        if (!_runButton.IsEnabled) return;
        _rows.Clear();
        _exportButton.IsEnabled = false;
        _runButton.IsEnabled = false;
        _summary.Text = "Gerçek bağlantılar sorgulanıyor...";
        try
        {
            _lastRun = DateTime.Now;
            // Dispatcher.Invoke marshals each reported result onto the UI thread before it touches
            // the collection and the TextBlock, which are UI-thread objects; the status delegate
            // is evaluated before RunAsync starts, and if it throws the catch below handles it.
            await GalrelixSystemDiagnosticsService.RunAsync(result => Dispatcher.Invoke(() =>
            {
                _rows.Add(result);
                _summary.Text = _rows.Count + " kontrol tamamlandı...";
            }), _readCurrentPlusStatus());
            // A row counts as a failure if its status contains HATA in any case, or equals FARK
            // VAR or UYUMSUZ exactly; for example, the statuses BAĞLANTI HATASI, FARK VAR, fark
            // var and UYUMLU give 2, because the lowercase fark var fails the exact comparison.
            var failed = _rows.Count(x => x.Status.Contains("HATA", StringComparison.OrdinalIgnoreCase) || x.Status == "FARK VAR" || x.Status == "UYUMSUZ");
            _summary.Text = $"{_rows.Count} kontrol • {failed} hata / uyumsuzluk • {_lastRun:HH:mm:ss}";
            // A run that reports nothing leaves export disabled.
            _exportButton.IsEnabled = _rows.Count > 0;
        }
        catch (Exception ex)
        {
            // The exception becomes an ordinary row, so it appears in the grid next to any partial
            // results and goes into the saved report.
            _rows.Add(new GalrelixSystemDiagnosticsService.Result("Test merkezi", "HATA", ex.GetBaseException().Message));
            _summary.Text = "Test beklenmedik şekilde durdu; raporu inceleyin.";
            // Always safe to enable here, because the row added above means the collection is not
            // empty.
            _exportButton.IsEnabled = true;
        }
        finally { _runButton.IsEnabled = true; }
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        // Backs up the button's disabled state with a check of the rows themselves.
        if (_rows.Count == 0) return;
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "GALRELIX Sistem Test Raporu",
            FileName = "GALRELIX_SISTEM_TESTI_" + _lastRun.ToString("yyyyMMdd_HHmm") + ".txt",
            Filter = "Metin raporu (*.txt)|*.txt"
        };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            var text = new StringBuilder();
            text.AppendLine("GALRELIX SİSTEM TESTİ | " + _lastRun.ToString("dd.MM.yyyy HH:mm:ss"));
            text.AppendLine("Yalnız tanılama; mali işlem ve sipariş oluşturulmadı.");
            // An 85-character dash line separates the header from the rows.
            text.AppendLine(new string('-', 85));
            foreach (var row in _rows)
            {
                // Each result takes two lines: module and status, then the detail indented by two
                // spaces.
                text.AppendLine(row.Module + " | " + row.Status);
                text.AppendLine("  " + row.Detail);
            }
            // UTF8Encoding(true) writes a byte-order mark, so editors that look for one detect the
            // file as UTF-8 and show the Turkish characters correctly.
            File.WriteAllText(dialog.FileName, text.ToString(), new UTF8Encoding(true));
            MessageBox.Show("Test raporu kaydedildi.", "GALRELIX SİSTEM TESTİ", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // Failures to write, such as a locked file or a denied path, are shown to the user
            // instead of escaping the click handler.
            MessageBox.Show("Rapor kaydedilemedi: " + ex.GetBaseException().Message, "GALRELIX SİSTEM TESTİ", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
