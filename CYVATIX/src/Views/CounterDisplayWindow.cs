/*
 * A borderless, topmost, customer-facing board that lists quick-sale order numbers in two columns:
 * waiting and ready. When loaded, it moves onto the chosen monitor, refreshes once, and starts a
 * two-second timer that re-queries the database. Each refresh discards and rebuilds every card.
 * The timer stops when the window closes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CYVATIX.Data;
using CYVATIX.Models;
using CYVATIX.Services;

namespace CYVATIX.Views;

public sealed class CounterDisplayWindow : Window
{
    private readonly int displayIndex;
    private readonly WrapPanel waiting = new WrapPanel();
    private readonly WrapPanel ready = new WrapPanel();
    /// <summary>
    /// DispatcherTimer ticks on the UI thread, so Refresh can modify the panels directly without
    /// marshalling.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer timer = new System.Windows.Threading.DispatcherTimer{Interval=TimeSpan.FromSeconds(2)};

    public CounterDisplayWindow(int displayIndex = 0)
    {
        this.displayIndex = displayIndex;
        Title = "GALRELIX NUMARATÖR";
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        Background = Brushes.Black;
        Topmost = true;
        ShowInTaskbar = false;
        var grid = new Grid{Background=new SolidColorBrush(Color.FromRgb(15,23,42)),Margin=new Thickness(0)};
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        // Box places each titled border into the grid column given by its last argument.
        grid.Children.Add(Box("BEKLEYEN SİPARİŞ",waiting,Color.FromRgb(127,29,29),0));
        grid.Children.Add(Box("HAZIR SİPARİŞ",ready,Color.FromRgb(30,64,175),1));
        var close=new Button{Content="KAPAT",Width=120,Height=48,Margin=new Thickness(0,16,16,0),HorizontalAlignment=HorizontalAlignment.Right,VerticalAlignment=VerticalAlignment.Top,Background=new SolidColorBrush(Color.FromRgb(220,38,38)),Foreground=Brushes.White,BorderThickness=new Thickness(0),FontSize=16,FontWeight=FontWeights.Bold,Cursor=System.Windows.Input.Cursors.Hand};
        close.Click += (_,_)=>Close();
        // The close button shares cells with both boxes. Spanning both columns and raising the Z
        // index keeps it visible and clickable above them in the top-right corner.
        Grid.SetColumnSpan(close,2);
        Panel.SetZIndex(close,10);
        grid.Children.Add(close);
        Content=grid;
        Loaded += (_,_)=>{MoveToSelectedScreen();Refresh();timer.Start();};
        timer.Tick += (_,_)=>Refresh();
        Closed += (_,_)=>timer.Stop();
    }
    private static Border Box(string title,WrapPanel panel,Color color,int col)
    {
        var p = new StackPanel{Margin=new Thickness(18)};
        p.Children.Add(new TextBlock{Text=title,FontSize=34,FontWeight=FontWeights.ExtraBold,Foreground=Brushes.White,HorizontalAlignment=HorizontalAlignment.Center,Margin=new Thickness(0,8,0,20)});
        p.Children.Add(panel);
        var b = new Border{Child=p,Background=new SolidColorBrush(color),CornerRadius=new CornerRadius(18),Margin=new Thickness(10),Padding=new Thickness(12)};
        Grid.SetColumn(b,col);
        return b;
    }
    private void MoveToSelectedScreen()
    {
        var monitors = DisplayMonitorService.GetMonitors();
        // With no monitors reported, the window keeps its default position and size.
        if (monitors.Count == 0) return;
        // An out-of-range index is clamped. For example, displayIndex 3 with two monitors uses
        // monitors[1], and a negative index uses monitors[0].
        var screen = monitors[Math.Clamp(displayIndex, 0, monitors.Count - 1)];
        // The window is kept in Normal state so the explicit bounds decide its placement and it
        // covers exactly that monitor.
        Left = screen.Left; Top = screen.Top; Width = screen.Width; Height = screen.Height; WindowState = WindowState.Normal;
    }
    private void Refresh()
    {
        // Ready orders stay on the board for two minutes after KitchenReadyAt. For example, an
        // order ready at 12:00:00 is shown at 12:01:30 and dropped at 12:02:01.
        var cutoff = DateTime.Now.AddMinutes(-2);
        using var db=new AppDbContext();
        // The channel, delivery and positive-number filters and the sort run in the database.
        // After ToList, the cutoff filter runs in memory. Orders not yet ready are never removed
        // by the cutoff.
        var list=db.RestaurantOrders.Where(x=>x.DisplayOrderNo>0&&x.OrderChannel=="Hızlı Satış"&&x.DeliveryStatus!="Teslim Alındı").OrderBy(x=>x.DisplayOrderNo).ToList().Where(x=>!x.KitchenReadyAt.HasValue || x.KitchenReadyAt.Value >= cutoff).ToList();
        waiting.Children.Clear(); ready.Children.Clear();
        foreach(var o in list){
            // The "000" format pads to three digits, so 7 shows as "007", while 1234 stays "1234".
            var card=new Border{Background=Brushes.White,CornerRadius=new CornerRadius(14),Margin=new Thickness(8),Padding=new Thickness(18,10,18,10),Child=new TextBlock{Text=o.DisplayOrderNo.ToString("000"),FontSize=54,FontWeight=FontWeights.ExtraBold,Foreground=new SolidColorBrush(Color.FromRgb(15,23,42))}};
            (o.KitchenReadyAt is null?waiting:ready).Children.Add(card);
        }
    }
}
