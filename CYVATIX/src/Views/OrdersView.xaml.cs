/*
 * Loads restaurant orders into memory, filters them by search text, status and channel into a grid
 * with summary counts, and lets a manager reopen a closed order. LoadData first clears empty open
 * orders through RestaurantOrderService, then rebuilds allRows from the database and always ends
 * by calling ApplyFilter, so the grid and counters follow the filter controls. Reopening needs a
 * closed row, the password dialog and a Yes answer. It then undoes the sales, payments, account
 * entries, stock and cash rows tied to the order in one SaveChanges, logs the reopen and passes
 * the table id to the openTable callback.
 */
using System.Windows;
using System.Windows.Controls;
using CYVATIX.Data;
using CYVATIX.Models;
using CYVATIX.Services;

namespace CYVATIX.Views;

public partial class OrdersView : UserControl
{
    /// <summary>
    /// Holds every order from the last LoadData, newest first; ApplyFilter only narrows this list
    /// and never queries the database.
    /// </summary>
    List<OrderRow> allRows = new();
    /// <summary>
    /// Supplied by the host and called with a RestaurantTableId after a reopen or on double-click
    /// of an open row.
    /// </summary>
    readonly Action<int> openTable;

    /// <summary>
    /// Status holds "Açık" for open and "Kapalı" for closed orders, and the filters, counters and
    /// click handlers compare against these exact strings.
    /// </summary>
    private sealed class OrderRow
    {
        public int Id { get; set; }
        public int TableId { get; set; }
        public string Place { get; set; } = "";
        public DateTime OpenedAt { get; set; }
        public string Status { get; set; } = "";
        public string Customer { get; set; } = "";
        public decimal Amount { get; set; }
        public string Channel { get; set; } = "Masa";
        public DateTime? ClosedAt { get; set; }
    }

    public OrdersView(Action<int> openTable)
    {
        InitializeComponent();
        // Tile columns are recalculated on load and on every resize: 2 below 1000 pixels of width,
        // otherwise 4, so a width of 950 gives 2.
        Loaded += (_, __) => ApplyResponsiveOrdersTiles();
        SizeChanged += (_, __) => ApplyResponsiveOrdersTiles();
        this.openTable = openTable;
        LoadData();
    }

    private void ApplyResponsiveOrdersTiles()
    {
        if (OrdersSummaryTiles == null) return;
        OrdersSummaryTiles.Columns = ActualWidth < 1000 ? 2 : 4;
    }

    void LoadData()
    {
        using var db = new AppDbContext();
        RestaurantOrderService.CleanupEmptyOpenOrders(db);
        // Table names keyed by Id let each order find its place name without a query per row.
        var tables = db.RestaurantTables.ToDictionary(x => x.Id, x => x.Name);
        // ToList runs the query first, so the dictionary lookup and string building happen in
        // memory. A table named T5 with channel Web gives "T5 • Web"; an unknown table id shows
        // only the channel.
        allRows = db.RestaurantOrders.OrderByDescending(x => x.OpenedAt).ToList()
            .Select(x => new OrderRow
            {
                Id = x.Id,
                TableId = x.RestaurantTableId,
                Place = tables.TryGetValue(x.RestaurantTableId, out var table) ? table + (x.OrderChannel != "Masa" ? " • " + x.OrderChannel : "") : x.OrderChannel,
                OpenedAt = x.OpenedAt,
                Status = x.IsOpen ? "Açık" : "Kapalı",
                Customer = string.IsNullOrWhiteSpace(x.CustomerName) ? "-" : x.CustomerName,
                Amount = x.TotalAmount,
                ClosedAt = x.ClosedAt,
                Channel = x.OrderChannel
            }).ToList();
        ApplyFilter();
    }

    void ApplyFilter()
    {
        var query = allRows.AsEnumerable();
        // Null-conditionals cover controls not yet created. The search matches id digits, place or
        // customer, ignoring case, so "12" matches orders 12, 112 and 120.
        var search = SearchBox?.Text?.Trim() ?? "";
        if (!string.IsNullOrWhiteSpace(search))
            query = query.Where(x => x.Id.ToString().Contains(search, StringComparison.OrdinalIgnoreCase) || x.Place.Contains(search, StringComparison.OrdinalIgnoreCase) || x.Customer.Contains(search, StringComparison.OrdinalIgnoreCase));
        // The selected item's Content text is compared as is; "Tümü", "Tüm Kanallar" or no
        // selection applies no filter.
        var status = (StatusFilter?.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Tümü";
        if (status != "Tümü") query = query.Where(x => x.Status == status);
        var channel = (ChannelFilter?.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Tüm Kanallar";
        if (channel != "Tüm Kanallar") query = query.Where(x => x.Channel == channel);
        var list = query.ToList();
        OrdersGrid.ItemsSource = list;
        TotalText.Text = list.Count.ToString();
        // Only closed rows add to turnover, while open rows still count in the total.
        TurnoverText.Text = list.Where(x=>x.Status=="Kapalı").Sum(x=>x.Amount).ToString("N2")+" ₺";
        OpenText.Text = list.Count(x => x.Status == "Açık").ToString();
        ClosedText.Text = list.Count(x => x.Status == "Kapalı").ToString();
    }
    void ReopenClosedOrder_Click(object sender, RoutedEventArgs e)
    {
        if (OrdersGrid.SelectedItem is not OrderRow row || row.Status != "Kapalı")
        { MessageBox.Show("Önce geri açılacak KAPALI adisyonu seçin.", "ADİSYON GERİ AÇ"); return; }
        var pass = new PatronPasswordWindow { Owner = Window.GetWindow(this) };
        if (pass.ShowDialog() != true) return;
        if (MessageBox.Show($"Adisyon #{row.Id} geri açılsın mı?\n\nBu işlem kapanıştaki satış/tahsilat kayıtlarını geri alır ve masa yeniden açık duruma gelir.", "PATRON ONAYI", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        using var db = new AppDbContext();
        // The order is read again because the grid row may be stale; a missing or already open
        // order only triggers a reload.
        var order = db.RestaurantOrders.Find(row.Id);
        if (order == null || order.IsOpen)
        { MessageBox.Show("Adisyon artık kapalı değil."); LoadData(); return; }
        // A table may hold only one open order, so reopening stops while another is open there.
        if (db.RestaurantOrders.Any(x => x.IsOpen && x.RestaurantTableId == order.RestaurantTableId && x.Id != order.Id))
        { MessageBox.Show("Bu masada şu anda başka bir açık adisyon var. Önce açık adisyonu başka masaya taşıyın veya kapatın.", "MASA DOLU", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        // For each linked sale, stock is restored item by item, then payments, account entries,
        // items and the sale itself are removed.
        foreach (var sale in db.Sales.Where(x => x.RestaurantOrderId == row.Id).ToList())
        {
            var items = db.SaleItems.Where(x => x.SaleId == sale.Id).ToList();
            foreach (var item in items)
            { var product = db.Products.Find(item.ProductId); if (product != null) RecipeStockService.RestoreForReopen(db, product, item.Quantity, DateTime.Now); }
            var payments = db.SalePayments.Where(x => x.SaleId == sale.Id).ToList();
            if (payments.Count > 0) db.SalePayments.RemoveRange(payments);
            var accTx = db.CustomerAccountTransactions.Where(x => x.SaleId == sale.Id).ToList();
            if (accTx.Count > 0) db.CustomerAccountTransactions.RemoveRange(accTx);
            if (items.Count > 0) db.SaleItems.RemoveRange(items);
            db.Sales.Remove(sale);
        }
        // Cash entries are matched by the order number in their description text, not by a key.
        // The number must end there ("Adisyon #1 - Nakit" or a trailing "Adisyon #1"), so order
        // #1 does not take the rows of #12.
        var cashTx = db.CashTransactions.Where(x => x.Description.Contains("Adisyon #" + row.Id + " ") || x.Description.EndsWith("Adisyon #" + row.Id)).ToList();
        if (cashTx.Count > 0) db.CashTransactions.RemoveRange(cashTx);
        order.IsOpen = true;
        order.ClosedAt = null;
        db.OrderReopenLogs.Add(new OrderReopenLog { RestaurantOrderId = order.Id, Date = DateTime.Now, UserName = UserSession.DisplayName });
        // Every removal, the reopen and the log are committed together here; any earlier return
        // leaves the database unchanged.
        db.SaveChanges();
        MessageBox.Show($"Adisyon #{row.Id} patron onayı ile geri açıldı. Masa yeniden düzenlenebilir.", "ADİSYON GERİ AÇ", MessageBoxButton.OK, MessageBoxImage.Information);
        LoadData();
        openTable(order.RestaurantTableId);
    }
    /// <summary>
    /// The IsLoaded check ignores filter events raised before the control has loaded.
    /// </summary>
    void FilterChanged(object sender, EventArgs e){ if(IsLoaded) ApplyFilter(); }
    void Refresh_Click(object sender, RoutedEventArgs e)=>LoadData();
    void OrdersGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Double-clicking a closed row does nothing; closed orders open again only through the
        // reopen button.
        if(OrdersGrid.SelectedItem is OrderRow r && r.Status=="Açık") openTable(r.TableId);
    }
}
