/*
 * A borderless window that lays a welcome panel (slideshow plus campaign text) and a sale panel
 * (order rows plus total) over each other in one grid cell, with visibility deciding which one is
 * seen. The brand text comes from the receipt header in the print settings. The campaign text and
 * media files come from the customer display media settings. Both are read at construction and
 * again whenever the matching Refresh method is called. A dispatcher timer advances the slideshow
 * only when there are two or more media files, and it is stopped when the window closes. On
 * Loaded, the window is moved to the chosen monitor and sized to fill it.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CYVATIX.Services;

namespace CYVATIX.Views;

/// <summary>
/// Borderless customer display on a second monitor. With no sale it shows the brand, the campaign
/// text and the media slideshow; during a sale it shows the order lines and the total.
/// </summary>
public sealed class CustomerDisplayWindow : Window
{
    /// <summary>
    /// Position in the monitor list. An out-of-range value is clamped when the window loads.
    /// </summary>
    private readonly int displayIndex;
    private readonly TextBlock brand = new TextBlock{FontSize=36,FontWeight=FontWeights.ExtraBold,Foreground=Brushes.White,HorizontalAlignment=HorizontalAlignment.Center,Margin=new Thickness(0,16,0,16)};
    private readonly Grid welcome = new Grid();
    private readonly ContentControl slide = new ContentControl();
    private readonly TextBlock campaign = new TextBlock{FontSize=32,FontWeight=FontWeights.Bold,Foreground=Brushes.White,TextWrapping=TextWrapping.Wrap,TextAlignment=TextAlignment.Center,Margin=new Thickness(24)};
    /// <summary>
    /// Starts collapsed, so the welcome panel is what shows until ShowSale is called.
    /// </summary>
    private readonly DockPanel sale = new DockPanel{Margin=new Thickness(24),Visibility=Visibility.Collapsed};
    private readonly StackPanel lines = new StackPanel();
    private readonly TextBlock total = new TextBlock{FontSize=48,FontWeight=FontWeights.ExtraBold,Foreground=Brushes.White,HorizontalAlignment=HorizontalAlignment.Right,Margin=new Thickness(0,16,0,0)};
    private readonly System.Windows.Threading.DispatcherTimer slideTimer = new System.Windows.Threading.DispatcherTimer();
    /// <summary>
    /// File paths of the current slideshow; RefreshMedia replaces this list as a whole.
    /// </summary>
    private List<string> media = new();
    /// <summary>
    /// Position of the slide on screen, or -1 before the first one has been shown.
    /// </summary>
    private int slideIndex;

    public CustomerDisplayWindow(int displayIndex)
    {
        this.displayIndex = displayIndex;
        Title = "GALRELIX MÜŞTERİ EKRANI";
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Background = new SolidColorBrush(Color.FromRgb(15,23,42));
        var root = new DockPanel();
        DockPanel.SetDock(brand, Dock.Top);
        root.Children.Add(brand);
        // The campaign text is docked at the bottom of a DockPanel whose last child does not fill,
        // so it sits at the bottom over the slide instead of taking the whole area.
        DockPanel.SetDock(campaign, Dock.Bottom);
        welcome.Children.Add(slide);
        welcome.Children.Add(new DockPanel{LastChildFill=false,Children={campaign}});
        DockPanel.SetDock(total, Dock.Bottom);
        sale.Children.Add(total);
        sale.Children.Add(new ScrollViewer{VerticalScrollBarVisibility=ScrollBarVisibility.Hidden,Content=lines});
        // welcome and sale share one cell and overlap; ShowWelcome and ShowSale switch which of
        // them is visible.
        root.Children.Add(new Grid{Children={welcome,sale}});
        Content = root;
        Loaded += (_,_)=>MoveToSelectedScreen();
        slideTimer.Tick += (_,_)=>NextSlide();
        // Stopping the timer on close keeps its Tick from calling NextSlide on a closed window.
        Closed += (_,_)=>slideTimer.Stop();
        RefreshBrand();
        RefreshMedia();
    }

    private void MoveToSelectedScreen()
    {
        var monitors = DisplayMonitorService.GetMonitors();
        if (monitors.Count == 0) return;
        // With two monitors, a displayIndex of 3 selects index 1 and a negative index selects 0.
        // When no monitor is returned, the window keeps its default position and size.
        var screen = monitors[Math.Clamp(displayIndex, 0, monitors.Count - 1)];
        Left = screen.Left; Top = screen.Top; Width = screen.Width; Height = screen.Height; WindowState = WindowState.Normal;
    }

    public void RefreshBrand()
    {
        var settings = PrintSettingsService.Load();
        // An empty or whitespace header falls back to the fixed brand name.
        brand.Text = string.IsNullOrWhiteSpace(settings.ReceiptHeader) ? "GALRELIX RESTORAN" : settings.ReceiptHeader;
    }

    public void RefreshMedia()
    {
        var settings = CustomerDisplayMediaService.Load();
        campaign.Text = settings.CampaignText;
        media = settings.MediaFiles;
        // Resetting to -1 makes the NextSlide call below show the first file, at index 0.
        slideIndex = -1;
        slideTimer.Interval = TimeSpan.FromSeconds(settings.SlideSeconds);
        NextSlide();
        // With no files, NextSlide shows the welcome text; with one file, that slide stays on
        // screen. The timer therefore only runs for two or more files.
        if (media.Count > 1) slideTimer.Start(); else slideTimer.Stop();
    }

    private void NextSlide()
    {
        if (media.Count == 0)
        {
            slide.Content = new TextBlock{Text="HOŞ GELDİNİZ",FontSize=64,FontWeight=FontWeights.ExtraBold,Foreground=Brushes.White,HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center};
            return;
        }
        // Wraps around, so with three files the index goes 0, 1, 2, 0.
        slideIndex = (slideIndex + 1) % media.Count;
        var path = media[slideIndex];
        try
        {
            // Videos become muted, auto-playing MediaElements and other files become images; both
            // are scaled uniformly.
            slide.Content = CustomerDisplayMediaService.IsVideo(path)
                ? new MediaElement{Source=new Uri(path),LoadedBehavior=MediaState.Play,IsMuted=true,Stretch=Stretch.Uniform}
                : new Image{Source=new BitmapImage(new Uri(path)),Stretch=Stretch.Uniform};
        }
        catch { slide.Content = null; }
    }

    public void ShowWelcome()
    {
        // Clearing the rows here means an old order is not kept behind the hidden sale panel.
        lines.Children.Clear();
        sale.Visibility = Visibility.Collapsed;
        welcome.Visibility = Visibility.Visible;
    }

    public void ShowSale(List<CustomerDisplayLine> items, decimal amount)
    {
        // Amounts are always formatted in Turkish culture whatever the machine's culture, so
        // 1234.5 shows as "1.234,50 TL".
        var tr = CultureInfo.GetCultureInfo("tr-TR");
        // Rows are rebuilt from scratch on each call, so items must be the full current order, not
        // only the changes.
        lines.Children.Clear();
        foreach (var line in items)
        {
            var row = new Grid{Margin=new Thickness(0,4,0,4)};
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
            // The "0.##" format drops trailing zeros, so a quantity of 2 shows as "2" and 1.5
            // keeps its decimal. The line total is shown as passed and is not recomputed here.
            row.Children.Add(new TextBlock{Text=$"{line.Quantity:0.##} x {line.ProductName}  ({line.UnitPrice.ToString("N2", tr)} TL)",FontSize=28,Foreground=Brushes.White,TextWrapping=TextWrapping.Wrap});
            var lineTotal = new TextBlock{Text=line.LineTotal.ToString("N2", tr) + " TL",FontSize=28,FontWeight=FontWeights.Bold,Foreground=Brushes.White,Margin=new Thickness(16,0,0,0)};
            Grid.SetColumn(lineTotal, 1);
            row.Children.Add(lineTotal);
            lines.Children.Add(row);
        }
        // The total is shown as passed; the window does not add up the line totals.
        total.Text = "TOPLAM: " + amount.ToString("N2", tr) + " TL";
        welcome.Visibility = Visibility.Collapsed;
        sale.Visibility = Visibility.Visible;
    }
}
