/*
 * A staff-side view of the same quick-sale orders shown on the customer board. It uses the same
 * query and the same two-second polling. It adds a button that marks ready orders as delivered,
 * and a header button that hands control to a callback from the host. Polling starts on Loaded and
 * stops on Unloaded, so removing and re-adding the control resumes it.
 */
using System.Windows;
using System.Windows.Controls;
using CYVATIX.Data;
using CYVATIX.Models;
using CYVATIX.Services;
using System.Windows.Media;

namespace CYVATIX.Views;

public sealed class CounterOrdersView : UserControl
{
    /// <summary>
    /// Invoked without a null check when the take-order button is clicked.
    /// </summary>
    private readonly Action takeOrder;
    private readonly WrapPanel waiting = new WrapPanel();
    private readonly WrapPanel ready = new WrapPanel();
    private readonly System.Windows.Threading.DispatcherTimer timer = new System.Windows.Threading.DispatcherTimer{Interval=TimeSpan.FromSeconds(2)};
    public CounterOrdersView(Action takeOrder)
    {
        this.takeOrder=takeOrder;
        var grid=new Grid{Margin=new Thickness(18)};
        grid.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
        grid.RowDefinitions.Add(new RowDefinition{Height=new GridLength(1,GridUnitType.Star)});
        var header=new Grid{Margin=new Thickness(0,0,0,14)};
        header.ColumnDefinitions.Add(new ColumnDefinition());header.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
        header.Children.Add(new TextBlock{Text="NUMARATÖR SİPARİŞLER",FontSize=27,FontWeight=FontWeights.Bold,VerticalAlignment=VerticalAlignment.Center});
        var take=new Button{Content="+ SİPARİŞ AL",Width=180,Height=52,Background=new SolidColorBrush(Color.FromRgb(124,58,237)),Foreground=Brushes.White,BorderThickness=new Thickness(0),FontWeight=FontWeights.Bold,FontSize=16}; take.Click+=(_,_)=>this.takeOrder(); Grid.SetColumn(take,1); header.Children.Add(take); grid.Children.Add(header);
        var content=new Grid(); Grid.SetRow(content,1);
        content.ColumnDefinitions.Add(new ColumnDefinition());
        content.ColumnDefinitions.Add(new ColumnDefinition());
        content.Children.Add(BuildPanel("BEKLEYEN SİPARİŞ",waiting,"#FEE2E2",0));
        content.Children.Add(BuildPanel("HAZIR SİPARİŞ",ready,"#DBEAFE",1));
        grid.Children.Add(content);
        Content=grid;
        Loaded += (_,_)=>{Refresh();timer.Start();}; Unloaded += (_,_)=>timer.Stop(); timer.Tick += (_,_)=>Refresh();
    }
    /// <summary>
    /// Parses a hex colour string through BrushConverter. An unparseable string would throw here
    /// during construction.
    /// </summary>
    private static Border BuildPanel(string title,WrapPanel content,string background,int column)
    {var p=new StackPanel();p.Children.Add(new TextBlock{Text=title,FontSize=22,FontWeight=FontWeights.Bold,Margin=new Thickness(0,0,0,12)});p.Children.Add(content);var b=new Border{Background=(Brush)new BrushConverter().ConvertFromString(background)!,CornerRadius=new CornerRadius(14),Padding=new Thickness(14),Child=p,Margin=new Thickness(6)};Grid.SetColumn(b,column);return b;}
    private void Refresh()
    {using var db=new AppDbContext();
        // The same two-minute window as the customer board, so both screens drop ready orders at
        // the same moment.
        var cutoff = DateTime.Now.AddMinutes(-2);
        var list=db.RestaurantOrders.Where(x=>x.DisplayOrderNo>0 && x.OrderChannel=="Hızlı Satış" && x.DeliveryStatus!="Teslim Alındı").OrderBy(x=>x.DisplayOrderNo).ToList().Where(x=>!x.KitchenReadyAt.HasValue || x.KitchenReadyAt.Value >= cutoff).ToList();
        waiting.Children.Clear();ready.Children.Clear();
        foreach(var o in list)
        {
            // An order counts as ready exactly when KitchenReadyAt has a value. This decides both
            // its column and whether it gets a delivery button.
            bool isReady=o.KitchenReadyAt.HasValue;
            var card=new Border{Background=Brushes.White,CornerRadius=new CornerRadius(10),Padding=new Thickness(10),Margin=new Thickness(6),BorderBrush=new SolidColorBrush(Color.FromRgb(226,232,240)),BorderThickness=new Thickness(1)};
            var body=new StackPanel{Width=150};
            body.Children.Add(new TextBlock{Text=o.DisplayOrderNo.ToString("000"),FontSize=38,FontWeight=FontWeights.Bold,HorizontalAlignment=HorizontalAlignment.Center});
            body.Children.Add(new TextBlock{Text=isReady?"HAZIR":"BEKLİYOR",FontSize=12,FontWeight=FontWeights.Bold,HorizontalAlignment=HorizontalAlignment.Center,Margin=new Thickness(0,2,0,8)});
            // The Tag carries the order Id, which Delivered_Click reads back to find the row.
            if(isReady){var b=new Button{Content="TESLİM ALINDI",Tag=o.Id,Height=36,Background=new SolidColorBrush(Color.FromRgb(22,163,74)),Foreground=Brushes.White,BorderThickness=new Thickness(0),FontWeight=FontWeights.Bold};b.Click+=Delivered_Click;body.Children.Add(b);}
            card.Child=body;
            (isReady?ready:waiting).Children.Add(card);
        }
    }
    /// <summary>
    /// Ignores senders whose Tag is not an int, and silently returns if the order no longer exists.
    /// It sets the delivery status that the query excludes, so the order leaves both screens. It
    /// then refreshes immediately instead of waiting up to two seconds for the timer.
    /// </summary>
    private void Delivered_Click(object sender,RoutedEventArgs e)
    {if(sender is Button b && b.Tag is int id){using var db=new AppDbContext();var order=db.RestaurantOrders.Find(id);if(order is null)return;order.DeliveryStatus="Teslim Alındı";order.DeliveredAt=DateTime.Now;db.SaveChanges();Refresh();}}
}
