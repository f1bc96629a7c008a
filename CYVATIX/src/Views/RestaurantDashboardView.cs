/*
 * Builds the restaurant dashboard from one database context: summary counts and amounts, a grid of
 * open orders, and one colored button per table. The data is read once when the control is built,
 * in LoadData, and nothing refreshes it afterwards. Clicking a table button passes that table's id
 * to the callback supplied by the host.
 */
using CYVATIX.Data;
using CYVATIX.Models;
using CYVATIX.Services;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CYVATIX.Views {
public partial class RestaurantDashboardView : UserControl
{
    /// <summary>
    /// Callback from the host that receives the Id of a clicked table; this view only passes the id
    /// on and does not open anything itself.
    /// </summary>
    private readonly System.Action<int> openTable;
    public RestaurantDashboardView(System.Action<int> openTable)
    {
        InitializeComponent();
        this.openTable=openTable;
        LoadData();
    }
    private void LoadData()
    {
        using var c=new AppDbContext();
        // Tables in the SERVİS area are the service tables made by
        // SalesHubView.EnsureServiceTable, so they are left out of the counts and the buttons.
        var tables=c.RestaurantTables.Where(x=>x.IsActive && x.Area!="SERVİS").OrderBy(x=>x.SortOrder).ToList();
        var open=c.RestaurantOrders.Where(x=>x.IsOpen).OrderByDescending(x=>x.OpenedAt).ToList();
        var today=System.DateTime.Today;
        // The paid filter runs in the database, but the date test runs in memory; PaidAt is used
        // when set, otherwise SaleDate, compared with midnight today.
        var paidToday=c.Sales.Where(x=>x.IsPaid).ToList().Where(x=>(x.PaidAt??x.SaleDate)>=today).ToList();

        TableCountText.Text=tables.Count.ToString();
        OpenOrderCountText.Text=open.Count.ToString();
        var summary = PaymentSummaryService.Calculate(c, today, today.AddDays(1));
        TodayTurnoverText.Text=summary.Total.ToString("N2")+" ₺";
        OpenAmountText.Text=open.Sum(x=>x.TotalAmount).ToString("N2")+" ₺";
        // Open orders on service tables also count as distinct tables here, so the difference can
        // go below zero; for example, 2 tables with orders on both plus one on a service table
        // gives 2-3=-1, shown as 0.
        EmptyTablesText.Text=System.Math.Max(0,tables.Count-open.Select(x=>x.RestaurantTableId).Distinct().Count()).ToString();
        TodaySalesCountText.Text=paidToday.Count.ToString();
        CustomerCountText.Text=c.RestaurantCustomers.Count().ToString();

        var tableNames = tables.ToDictionary(x => x.Id, x => x.Name);
        // Orders whose table is not in the list (such as service-table orders) show their
        // OrderChannel instead of a table name.
        OpenOrdersGrid.ItemsSource = open.Select(x => new {
            Masa = "#" + x.Id,
            Tur = tableNames.TryGetValue(x.RestaurantTableId, out var name) ? name : x.OrderChannel,
            Saat = x.OpenedAt,
            x.TotalAmount
        }).ToList();

        // Open orders are sorted newest first, so First() keeps the latest open order for each
        // table.
        var openByTable = open.GroupBy(x => x.RestaurantTableId)
            .ToDictionary(g => g.Key, g => g.First());
        var openOrderIds = open.Select(x => x.Id).ToList();
        var paid = c.RestaurantOrderPayments
            .Where(x => openOrderIds.Contains(x.RestaurantOrderId))
            .AsEnumerable()
            .GroupBy(x => x.RestaurantOrderId)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.Amount));
        TableStatusPanel.Children.Clear();
        foreach(var t in tables){
            var hasOrder=openByTable.TryGetValue(t.Id,out var order);
            var paidAmount=hasOrder && paid.TryGetValue(order.Id,out var p)?p:0;
            // The .009 margins allow for sub-cent rounding; total 100 and paid 40 is partial
            // (40.00 paid, 60.00 left), but paid 99.995 leaves 0.005 and shows as occupied.
            var partial=hasOrder && paidAmount>.009m && order.TotalAmount-paidAmount>.009m;
            var btn=new Button{
                Tag=t.Id,Width=155,Height=88,Margin=new System.Windows.Thickness(5),BorderThickness=new System.Windows.Thickness(0),
                Foreground=Brushes.White,Background=partial?new SolidColorBrush(System.Windows.Media.Color.FromRgb(249,115,22)):(hasOrder?new SolidColorBrush(System.Windows.Media.Color.FromRgb(244,91,53)):new SolidColorBrush(System.Windows.Media.Color.FromRgb(41,164,105))),
                Cursor=System.Windows.Input.Cursors.Hand,
                Content=new TextBlock{Text=partial?t.Name+"\nKISMİ • Ödenen "+paidAmount.ToString("N2")+" ₺\nKalan "+System.Math.Max(0m,order.TotalAmount-paidAmount).ToString("N2")+" ₺":(hasOrder?t.Name+"\nDOLU • "+order.TotalAmount.ToString("N2")+" ₺":t.Name+"\nBOŞ"),
                    TextAlignment=System.Windows.TextAlignment.Center,FontWeight=System.Windows.FontWeights.Bold,FontSize=14}
            };
            // Tag holds the table Id, which is unboxed here so the handler needs no captured loop
            // variable.
            btn.Click+=(_,_)=>openTable((int)btn.Tag);
            TableStatusPanel.Children.Add(btn);
        }
    }
}
}
