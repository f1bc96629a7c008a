/*
 * Builds the sales report views over a time window that comes either from the start and end date
 * pickers or from a selected day session. GetReportWindow resolves that window, and the session
 * scope it reads is set by the active-session button and by double-clicking a day-end row. The
 * Today and period buttons clear that scope before reloading. Loaders query AppDbContext within
 * the half-open window and bind the rows to grids and summary texts. Layout adapts to width on
 * every resize, and a timer refreshes the live summary every ten seconds while the view is loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CYVATIX.Data;
using CYVATIX.Models;
using CYVATIX.Services;
using Microsoft.EntityFrameworkCore;

namespace CYVATIX.Views;

public partial class ReportsView : UserControl
{
    decimal _netGeneral, _netCash, _extraIncome, _extraExpense, _refundTotal;
    decimal lastReportedPaidTotal;
    bool liveSummaryRefreshRunning;
    int reportFilterVersion;
    bool dayEndCustomDateRange;
    /// <summary>
    /// When set, this start overrides the date pickers in GetReportWindow. A null end means the
    /// session's end has not been found yet, or the session is still running.
    /// </summary>
    DateTime? scopedSessionStart;
    DateTime? scopedSessionEndInclusive;
    /// <summary>
    /// These cache the last applied layout. They start null so the first
    /// ApplyResponsiveReportsLayout call always applies both the header and the summary
    /// arrangement.
    /// </summary>
    bool? reportCompactHeader;
    int? reportSummaryMode;

    (DateTime Start, DateTime End) GetReportWindow()
    {
        // A session scope wins over the date pickers.
        if (scopedSessionStart is not null)
        {
            // The end time is looked up lazily, taking the highest-Id session with exactly this
            // start. It is cached in the field so later calls skip the query. If the session has
            // no EndedAt, the field stays null and each call queries again.
            if (scopedSessionEndInclusive is null)
            {
                using var db = new AppDbContext();
                var selectedSession = db.DaySessions
                    .Where(x => x.StartedAt == scopedSessionStart.Value)
                    .OrderByDescending(x => x.Id)
                    .FirstOrDefault();
                if (selectedSession?.EndedAt is { } endedAt)
                    scopedSessionEndInclusive = endedAt;
            }
            var end = scopedSessionEndInclusive ?? DateTime.Now;
            // Adding one tick turns the inclusive end into an exclusive bound for the loaders' "<
            // end" filters. For example, a session ending at 18:00:00 still includes a payment
            // stamped exactly 18:00:00.
            return (scopedSessionStart.Value, end.AddTicks(1));
        }
        // Picker path: the window is [start 00:00, day after end 00:00), so picking the 5th to the
        // 5th covers all of the 5th. Empty pickers default to today.
        var start = (StartDate.SelectedDate ?? DateTime.Today).Date;
        var stop = (EndDate.SelectedDate ?? DateTime.Today).Date.AddDays(1);
        return (start, stop);
    }

    /// <summary>
    /// Called by the date-range buttons so that the picker dates decide the window again.
    /// </summary>
    private void ClearSessionScope()
    {
        scopedSessionStart = null;
        scopedSessionEndInclusive = null;
    }

    private void ActiveSessionReport_Click(object sender, RoutedEventArgs e)
    {
        using var db = new AppDbContext();
        // If several sessions are open, the one started most recently is used.
        var activeSession = db.DaySessions.Where(x => x.IsOpen).OrderByDescending(x => x.StartedAt).FirstOrDefault();
        if (activeSession == null)
        {
            MessageBox.Show("Açık gün bulunamadı. Geçmiş gün sonunu raporlamak için Gün Sonu listesindeki satıra çift tıklayın.", "GALRELIX RAPORLAR");
            return;
        }
        scopedSessionStart = activeSession.StartedAt;
        // If this is null, GetReportWindow looks it up later and otherwise uses the current time,
        // so the window keeps growing on each load.
        scopedSessionEndInclusive = activeSession.EndedAt;
        // The pickers only mirror the session here; the window itself comes from the scope fields.
        StartDate.SelectedDate = activeSession.StartedAt.Date;
        EndDate.SelectedDate = DateTime.Today;
        dayEndCustomDateRange = true;
        ChannelFilter.SelectedIndex = 0;
        ReportsTabs.SelectedIndex = 0;
        LoadReport();
    }

    private void DayEndReportGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // A double-click with no row selected is ignored.
        if (DayEndReportGrid.SelectedItem is not DayEndSessionReportRow row) return;
        scopedSessionStart = row.StartedAtTime;
        scopedSessionEndInclusive = row.EndedAtTime;
        StartDate.SelectedDate = row.StartedAtTime.Date;
        // A row with no end time shows today as the end date.
        EndDate.SelectedDate = (row.EndedAtTime ?? DateTime.Today).Date;
        dayEndCustomDateRange = true;
        ChannelFilter.SelectedIndex = 0;
        ReportsTabs.SelectedIndex = 0;
        LoadReport();
    }

    List<(string Name, string Value)> _cashDetails = [];
    /// <summary>
    /// Started on Loaded and stopped on Unloaded, so ticks only occur while the view is in the
    /// visual tree.
    /// </summary>
    readonly System.Windows.Threading.DispatcherTimer openBalanceRefreshTimer = new()
    {
        Interval = TimeSpan.FromSeconds(10)
    };
    List<Sale> categorySales = [];

    public ReportsView()
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            ApplyResponsiveReportsLayout();
            openBalanceRefreshTimer.Start();
        };
        Unloaded += (_, _) => openBalanceRefreshTimer.Stop();
        // Subscribed once in the constructor, so repeated Loaded events do not add handlers.
        openBalanceRefreshTimer.Tick += async (_, _) => await RefreshLiveSummaryAsync();
        SizeChanged += (_, _) => ApplyResponsiveReportsLayout();
        // The report opens on today's range and loads once right away.
        StartDate.SelectedDate = DateTime.Today;
        EndDate.SelectedDate = DateTime.Today;
        LoadReport();
    }

    void ApplyResponsiveReportsLayout()
    {
        // Returns early if named elements are not available yet or the width is still 0 before the
        // first layout pass.
        if (ReportFilterColumn is null || ReportHeaderGrid is null || ReportSummaryGrid is null) return;
        var width = ActualWidth;
        if (width <= 0) return;

        ReportFilterColumn.Width = new GridLength(width < 720 ? 165 : width < 1070 ? 195 : 238);
        ReportBodyGrid.Margin = width < 900 ? new Thickness(10) : new Thickness(20);
        ReportContentScrollViewer.HorizontalScrollBarVisibility = width < 720
            ? ScrollBarVisibility.Auto
            : ScrollBarVisibility.Disabled;

        // The header width is the total width minus the filter column and both side margins.
        // Example: width 1000 gives filter 195 and margins 40, so the header is 765.
        var headerWidth = width - ReportFilterColumn.Width.Value - (width < 900 ? 20 : 40);
        if (ReportHeadingLogo is not null)
            ReportHeadingLogo.Width = headerWidth < 440 ? 110 : headerWidth < 650 ? 142 : 180;
        if (ReportHeadingTitle is not null)
            ReportHeadingTitle.FontSize = headerWidth < 440 ? 15 : headerWidth < 650 ? 18 : 22;

        var compactHeader = headerWidth < 770;
        // The count check avoids index errors when fewer than three buttons exist.
        if (headerWidth < 430 && ReportExportActions.Children.Count >= 3)
        {
            ((Button)ReportExportActions.Children[0]).Width = 90;
            ((Button)ReportExportActions.Children[1]).Width = 100;
            ((Button)ReportExportActions.Children[2]).Width = 70;
        }
        else if (ReportExportActions.Children.Count >= 3)
        {
            ((Button)ReportExportActions.Children[0]).Width = 110;
            ((Button)ReportExportActions.Children[1]).Width = 120;
            ((Button)ReportExportActions.Children[2]).Width = 82;
        }
        // The header is only rearranged when the compact state actually flips.
        if (reportCompactHeader != compactHeader)
        {
            reportCompactHeader = compactHeader;
            ReportHeaderGrid.RowDefinitions[1].Height = compactHeader
                ? GridLength.Auto
                : new GridLength(0);
            Grid.SetRow(ReportExportActions, compactHeader ? 1 : 0);
            Grid.SetColumn(ReportExportActions, compactHeader ? 0 : 1);
            Grid.SetColumnSpan(ReportExportActions, compactHeader ? 2 : 1);
            ReportExportActions.Margin = compactHeader ? new Thickness(0, 8, 0, 0) : new Thickness(0);
        }

        // Every column count divides 6, so each card spans 6/columns cells of a six-column grid.
        // Example: with 3 columns, the span is 2 and card 4 lands in row 1, column 2.
        var columns = headerWidth < 430 ? 1 : headerWidth < 710 ? 2 : headerWidth < 1020 ? 3 : 6;
        if (reportSummaryMode == columns) return;
        reportSummaryMode = columns;
        Border[] cards = [ReportSalesCard, ReportCashCard, ReportCardCard, ReportMealCard, ReportOpenOrdersCard, ReportCombinedCard];
        // Ceiling division, so 6 cards in 1 column need 6 rows. Rows beyond that are collapsed to
        // height 0.
        var rowCount = (cards.Length + columns - 1) / columns;
        for (var rowIndex = 0; rowIndex < ReportSummaryGrid.RowDefinitions.Count; rowIndex++)
            ReportSummaryGrid.RowDefinitions[rowIndex].Height = rowIndex < rowCount
                ? GridLength.Auto
                : new GridLength(0);

        for (var index = 0; index < cards.Length; index++)
        {
            Grid.SetRow(cards[index], index / columns);
            Grid.SetColumn(cards[index], (index % columns) * (6 / columns));
            Grid.SetColumnSpan(cards[index], 6 / columns);
        }
    }

    void LoadComplimentaryReport(AppDbContext db, DateTime start, DateTime end)
    {
        var rows = db.RestaurantComplimentaryRecords
            .Where(x => x.CreatedAt >= start && x.CreatedAt < end)
            .OrderByDescending(x => x.CreatedAt)
            .ToList();

        ComplimentaryReportGrid.ItemsSource = rows;
        ComplimentarySummaryText.Text = $"{rows.Count} ikram kaydı   •   {rows.Sum(x => x.Quantity):N2} adet   •   {rows.Sum(x => x.Amount):N2} TL ikram";
    }

    void LoadPartialIncomeReport(AppDbContext db, DateTime start, DateTime end)
    {
        // Whole tables are pulled into memory as dictionaries for the per-payment lookups below.
        var orders = db.RestaurantOrders.ToList().ToDictionary(x => x.Id);
        var tables = db.RestaurantTables.ToList().ToDictionary(x => x.Id, x => x.Name);
        // Only paid sales go into the lookup.
        var sales = db.Sales.Where(x => x.IsPaid).ToList().ToDictionary(x => x.Id);

        // Payments linked to a paid sale with number 0 or below are dropped. Payments with no
        // paid sale fall back to SaleId for both the filter and the label.
        var rows = db.SalePayments
            .Where(x => x.PaymentDate >= start && x.PaymentDate < end)
            .ToList()
            .Where(x => (sales.ContainsKey(x.SaleId) ? sales[x.SaleId].Id : x.SaleId) > 0)
            .Select(x => new PartialIncomeRow(x.PaymentDate, sales.ContainsKey(x.SaleId) ? $"Satış #{sales[x.SaleId].Id}" : $"Satış #{x.SaleId}", IsCardOrTrendyol(x.PaymentType) ? "Kart Tahsilatı" : "Nakit Tahsilatı", x.Amount, x.PaymentType));
        // Labels use "Paket" for package orders and the display number if it is positive,
        // otherwise the Id. The last column shows the table name, then the order channel, then an
        // empty string.
        var restaurantRows = db.RestaurantOrderPayments
            .Where(x => x.PaymentDate >= start && x.PaymentDate < end)
            .ToList()
            .Select(x =>
            {
                var order = orders.GetValueOrDefault(x.RestaurantOrderId);
                return new PartialIncomeRow(
                    x.PaymentDate,
                    order is null ? $"Sipariş #{x.RestaurantOrderId}" : $"{(order.OrderChannel == "Paket Satış" ? "Paket" : "Sipariş")} #{(order.DisplayOrderNo > 0 ? order.DisplayOrderNo : order.Id)}",
                    IsCardOrTrendyol(x.PaymentType) ? "Kart Tahsilatı" : "Nakit Tahsilatı",
                    x.Amount,
                    order is not null && tables.TryGetValue(order.RestaurantTableId, out var table) ? table : (order?.OrderChannel ?? ""));
            });
        // Sale and restaurant payments are merged and sorted newest first.
        var rowsList = rows.Concat(restaurantRows).OrderByDescending(x => x.Date).ToList();
        PartialIncomeReportGrid.ItemsSource = rowsList;
        // Every row is labelled either card (a card type or TRENDYOL) or cash, so cash plus card
        // equals the sum of all rows.
        var cash = rowsList.Where(x => x.Type.Contains("Nakit", StringComparison.OrdinalIgnoreCase)).Sum(x => x.Amount);
        var card = rowsList.Where(x => x.Type.Contains("Kart", StringComparison.OrdinalIgnoreCase)).Sum(x => x.Amount);
        PartialIncomeSummaryText.Text = $"{rowsList.Count} tahsilat   •   Nakit {cash:N2} TL   •   Kart {card:N2} TL   •   Toplam {cash + card:N2} TL";
    }

    /// <summary>
    /// TRENDYOL payments count as card alongside the service's card types.
    /// </summary>
    static bool IsCardOrTrendyol(string paymentType)
        => PaymentSummaryService.IsCard(paymentType) || paymentType.Equals("TRENDYOL", StringComparison.OrdinalIgnoreCase);

    void Today_Click(object sender, RoutedEventArgs e)
    {
        ClearSessionScope();
        StartDate.SelectedDate = DateTime.Today;
        EndDate.SelectedDate = DateTime.Today;
        LoadReport();
    }

    void Period_Click(object sender, RoutedEventArgs e)
    {
        ClearSessionScope();
        var today = DateTime.Today;
        // The period comes from the button's Tag. "week" means the last seven days including
        // today, and an unknown or missing tag means today only.
        var period = (sender as Button)?.Tag?.ToString();

        StartDate.SelectedDate = period switch
        {
            "week" => today.AddDays(-6),
            "month" => new DateTime(today.Year, today.Month, 1),
            "year" => new DateTime(today.Year, 1, 1),
            _ => today
        };
        EndDate.SelectedDate = today;
        LoadReport();
    }

    void ReportTile_Click(object sender, RoutedEventArgs e)
    {
        // A missing or non-numeric Tag does nothing.
        if (sender is not Button button || !int.TryParse(button.Tag?.ToString(), out var tabIndex)) return;
        ReportsTabs.SelectedIndex = tabIndex;
        // Only tab 10 also resets dayEndCustomDateRange and reloads; other tabs just switch.
        if (tabIndex == 10)
        {
            dayEndCustomDateRange = false;
            LoadReport();
        }
    }
}
