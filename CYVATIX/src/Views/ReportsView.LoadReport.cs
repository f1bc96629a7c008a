/*
 * Builds every figure and grid on the reports screen for one time window, which comes from
 * GetReportWindow, and an optional channel chosen in ChannelFilter. LoadReport first narrows paid
 * sales by window and channel, then turns them into grid rows. It feeds the same sale list and its
 * ids to the payment, discount and sub-report loaders so they all work on one set of sales. It
 * then computes net figures from the manual till movements and fills the day-end session grid. The
 * static helpers below resolve each sale's order details and total one day session.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CYVATIX.Services;
using CYVATIX.Data;
using CYVATIX.Models;
using Microsoft.EntityFrameworkCore;

namespace CYVATIX.Views;

public partial class ReportsView : UserControl
{
    private void LoadReport()
    {
        // Bumped at the start of every load, before any check can return early.
        reportFilterVersion++;
        try
        {
            using var db = new AppDbContext();
            var (start, end) = GetReportWindow();
            var bitisTakvimTarihi = (EndDate.SelectedDate ?? DateTime.Today).Date;
            // The end-before-start check only runs for calendar reports; when scopedSessionStart
            // has a value, the window is taken as given.
            if (!scopedSessionStart.HasValue && bitisTakvimTarihi < start)
            {
                MessageBox.Show("Bitiş tarihi başlangıç tarihinden küçük olamaz.", "CYVATIX");
                return;
            }
            // There are three labels: a single calendar day (for example, start and end both
            // 05.03), a calendar date range, or a scoped period. The scoped label shows end minus
            // one tick because the window excludes its end.
            PeriodText.Text = !scopedSessionStart.HasValue
                ? start.Date == bitisTakvimTarihi
                    ? $"TAKVİM GÜNÜ RAPORU • {start:dd.MM.yyyy} (00:00-24:00)"
                    : $"TAKVİM TARİH RAPORU • {start:dd.MM.yyyy} - {bitisTakvimTarihi:dd.MM.yyyy}"
                : $"GÜN SONU DÖNEMİ • {start:dd.MM.yyyy HH:mm:ss} - {end.AddTicks(-1):dd.MM.yyyy HH:mm:ss}";
            PeriodDifferenceText.Text = !scopedSessionStart.HasValue
                ? "Takvim tarihi bazlı rapor; Gün İşlemleri'ndeki aktif çalışma dönemi farklı saatlerde başlayabilir."
                : "Gün İşlemleri ile aynı gün başı/gün sonu zaman aralığı kullanılıyor.";
            // When nothing is selected, this falls back to "Tüm Kanallar", and that string is
            // treated everywhere below as no channel filter.
            var channel = (ChannelFilter.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Tüm Kanallar";
            // All orders are loaded without a date limit. They serve as the channel id set, the
            // order lookup, the closed-order set and the opened-order count.
            var orders = db.RestaurantOrders.ToList();
            var channelOrderIds = channel == "Tüm Kanallar"
                ? orders.Select(o => o.Id).ToHashSet()
                : orders.Where(o => MatchesChannelFilter(o, channel)).Select(o => o.Id).ToHashSet();

            // Sales are pulled into memory before the date test because the window is checked on
            // PaidAt, falling back to SaleDate when a sale has no PaidAt. The window is
            // half-open, so a sale stamped exactly at end belongs to the next window. Under a
            // channel filter, sales with no RestaurantOrderId (0) are always dropped.
            var allSales = db.Sales.Where(x => x.IsPaid)
                .ToList()
                .Where(x => (x.PaidAt ?? x.SaleDate) >= start && (x.PaidAt ?? x.SaleDate) < end)
                .Where(x => channel == "Tüm Kanallar" || (x.RestaurantOrderId > 0 && channelOrderIds.Contains(x.RestaurantOrderId)))
                .OrderByDescending(x => x.PaidAt ?? x.SaleDate)
                .ToList();
            // The lookup only holds orders that some listed sale points to, so each helper that
            // gets a missing id falls back to its default.
            var orderMap = orders.Where(o => allSales.Any(s => s.RestaurantOrderId == o.Id))
                .ToDictionary(o => o.Id, o => o);
            // The discount of a sale is its İSKONTO line (RestaurantDiscountService marker); the
            // rate is taken against the total before the discount.
            var saleIdsForDiscount = allSales.Select(s => s.Id).ToHashSet();
            // Each discount line adds its negated total, floored at 0 per line. For example, a
            // line of -20 adds 20, while a positive line adds nothing.
            var discountBySale = db.SaleItems.Where(i => saleIdsForDiscount.Contains(i.SaleId)).ToList()
                .Where(RestaurantDiscountService.IsDiscount)
                .GroupBy(i => i.SaleId)
                .ToDictionary(g => g.Key, g => g.Sum(i => Math.Max(0m, -i.Total)));

            // Rows keep the newest-first order of allSales.
            var rows = allSales.Select(s =>
            {
                var customerName = GetSaleCustomerName(s, orderMap);
                var orderType = GetSaleOrderType(s, orderMap);
                var channelDisplay = GetOrderChannelDisplay(s, orderMap);
                // The rate is d over the pre-discount total. For example, TotalAmount 180 and d 20
                // give 20/200*100 = 10, shown as "10% / 20.00 TL". A pre-discount total of 0 shows
                // 0% instead of dividing by zero.
                var discount = discountBySale.TryGetValue(s.Id, out var d) && d > 0 ? $"{(s.TotalAmount + d == 0 ? 0 : d / (s.TotalAmount + d) * 100):N0}% / {d:N2} TL" : "Yok";
                // GetValueOrDefault gives null when the sale's order is not in the lookup, and
                // that null becomes "-" for Garson.
                var waiter = orderMap.GetValueOrDefault(s.RestaurantOrderId)?.LastWaiterName;
                return new SaleRow
                    {
                        Id = s.Id,
                        Adisyon = s.RestaurantOrderId > 0 ? s.RestaurantOrderId.ToString() : "-",
                        Tarih = s.PaidAt ?? s.SaleDate,
                        Musteri = customerName,
                        MusteriInfo = string.IsNullOrWhiteSpace(customerName) ? "-" : customerName,
                        TurType = orderType,
                        Kanal = channelDisplay,
                        Iskonto = discount,
                        IskontoBilgi = discount,
                        // Sales have no cancel flag; only paid sales are listed here.
                        Iptal = "Hayır",
                        Tutar = s.TotalAmount,
                        Odeme = s.PaymentType,
                        Personel = string.IsNullOrWhiteSpace(s.UserName) ? "-" : s.UserName,
                        PersonelBilgi = string.IsNullOrWhiteSpace(s.UserName) ? (string.IsNullOrWhiteSpace(waiter) ? "-" : waiter) : s.UserName,
                        Garson = string.IsNullOrWhiteSpace(waiter) ? "-" : waiter
                    };
            }).ToList();
            ReportGrid.ItemsSource = rows;

            // Same ids as saleIdsForDiscount. They filter the payment summary, the discount total
            // and the sale count.
            var paidSaleIds = allSales.Select(s => s.Id).ToHashSet();
            // Both filters are passed as null when no channel is chosen, so only a channel choice
            // narrows the totals.
            var paymentSummary = PaymentSummaryService.Calculate(
                db,
                start,
                end,
                channel == "Tüm Kanallar" ? null : paidSaleIds,
                channel == "Tüm Kanallar" ? null : channelOrderIds);
            var cash = paymentSummary.Cash;
            var card = paymentSummary.Card;
            var meal = paymentSummary.MealVoucher;

            var paid = paymentSummary.Total;

            // The comparison with the day session only runs for a single-day calendar report with
            // no channel filter, since only then does the whole day line up with one session's
            // totals.
            if (!scopedSessionStart.HasValue && start.Date == bitisTakvimTarihi && channel == "Tüm Kanallar")
            {
                // Among sessions started inside the window, open ones sort first (true before
                // false), then the latest start wins.
                var activeSession = db.DaySessions
                    .Where(x => x.StartedAt >= start && x.StartedAt < end)
                    .OrderByDescending(x => x.IsOpen)
                    .ThenByDescending(x => x.StartedAt)
                    .FirstOrDefault();
                if (activeSession != null)
                {
                    // An open session is measured up to the current time. Its end goes one tick
                    // past sessionEnd, so a record stamped exactly at sessionEnd is counted.
                    var sessionEnd = activeSession.EndedAt ?? DateTime.Now;
                    var sessionSales = PaymentSummaryService.Calculate(
                        db,
                        activeSession.StartedAt,
                        sessionEnd.AddTicks(1),
                        null,
                        null);
                    // A positive value means the calendar day collected more than the session. For
                    // example, paid 1000 and session 850 give 150.
                    var difference = paid - sessionSales.Total;
                    var afterSessionStart = sessionEnd.AddTicks(1);
                    // Cash movements outside the session are split three ways: from day start to
                    // session start, and from just after session end to the window end.
                    var directBeforeStart = CashTransactionSummaryService.Direct(db, start, activeSession.StartedAt);
                    var directAfterSessionSameDay = CashTransactionSummaryService.Direct(db, afterSessionStart, end);
                    // The third range runs from the window end to just after session end. It has
                    // content only when the session runs past the end of the calendar day.
                    var directNextDay = CashTransactionSummaryService.Direct(db, end, afterSessionStart);
                    PeriodDifferenceText.Text = $"Gün İşlemleri dönemi: {activeSession.StartedAt:dd.MM.yyyy HH:mm:ss} - {sessionEnd:dd.MM.yyyy HH:mm:ss}. " +
                        $"Dönem tahsilatı {sessionSales.Total:N2} ₺; fark {difference:N2} ₺. " +
                        $"Gün başından önce {directBeforeStart:N2} ₺; dönem kapandıktan sonra aynı tarihte {directAfterSessionSameDay:N2} ₺; " +
                        $"ertesi güne taşan dönem {directNextDay:N2} ₺. " +
                        "Aynı tutarı karşılaştırmak için 'AKTİF GÜN DÖNEMİNİ RAPORLA' veya geçmiş gün sonu satırını seçin.";
                }
            }

            var closedOrderIds = orders
                .Where(o => !o.IsOpen)
                .Select(o => o.Id).ToHashSet();
            // These payments belong to closed orders that pass the channel filter. With no filter,
            // channelOrderIds holds every order.
            var payments = db.RestaurantOrderPayments.Where(x => x.PaymentDate >= start && x.PaymentDate < end).ToList()
                .Where(x => closedOrderIds.Contains(x.RestaurantOrderId) && channelOrderIds.Contains(x.RestaurantOrderId))
                .ToList();
            if (payments.Count > 0)
            {
                // They are only reported in the note text; paid and the cash and card totals are
                // left unchanged.
                PeriodDifferenceText.Text += $"  DİKKAT: {payments.Count} kapanmış adisyonda geçici ödeme kaydı var " +
                    $"({payments.Sum(x => x.Amount):N2} ₺); çift sayımı önlemek için toplama eklenmedi. " +
                    "Bu kayıtlar kaynak veritabanında ayrıca incelenmeli.";
            }
            // BuildReceivables gets no dates here, and the debt total below is the sum of what it
            // returns.
            var receivables = BuildReceivables(db);
            // Uses the same paid sale ids as the grid, so the discount card matches the listed
            // sales.
            decimal discounts = RestaurantDiscountService.ReportTotal(db, start, end, paidSaleIds);
            var remaining = receivables.Sum(r => r.Debt);
            // The paid total is stored in lastReportedPaidTotal before RefreshOpenBalance runs
            // with the same value.
            lastReportedPaidTotal = paid; RefreshOpenBalance(db, paid);
            TotalSalesText.Text = $"{paid:N2} ₺";
            DiscountTotalText.Text = $"İskonto: {discounts:N2} ₺";
            CashTotalText.Text = $"{cash:N2} ₺";
            CardTotalText.Text = $"{card:N2} ₺";
            MealVoucherTotalText.Text = $"{meal:N2} ₺";
            SaleCountText.Text = paidSaleIds.Count.ToString();
            // Counts orders opened in the window from the full order list, so the channel filter
            // does not apply to this count.
            OrderCountText.Text = orders.Count(o => o.OpenedAt >= start && o.OpenedAt < end).ToString();

            // Sub-reports that receive allSales see the channel-filtered sales. Those given only
            // start and end query their own data.
            LoadProductReport(db, allSales, paid);
            LoadProfitReport(db, allSales);
            LoadComplimentaryReport(db, start, end);
            LoadPartialIncomeReport(db, start, end);
            LoadCategoryReport(db, allSales);
            LoadCourierReport(db, allSales, orders, start, end);
            LoadStaffReport(allSales, orders);
            LoadStockReport(db, allSales);
            LoadOnlinePlatformReports(db, start, end);
            ReceivableGrid.ItemsSource = receivables;

            // Return records are filtered by date only.
            var returnRows = db.RestaurantReturnRecords.Where(x => x.Date >= start && x.Date < end).OrderByDescending(x => x.Date).ToList();
            ReturnReportGrid.ItemsSource = returnRows;
            ReturnCountText.Text = returnRows.Count.ToString();
            ReturnTotalText.Text = $"{returnRows.Sum(x => x.Amount):N2} ₺";
            ReceivableTotalText.Text = $"{remaining:N2} ₺";

            // Only the manual till movements count as extra: "Gelir" rows mirror sale
            // collections already in paid. "Kasa Çıkış" is stored negative.
            var cashDaily = db.CashTransactions.Where(x => x.Date >= start && x.Date < end).ToList()
                .Where(x => x.Type is "Kasa Giriş" or "Kasa Çıkış")
                .ToList();

            // Since "Kasa Çıkış" is stored negative, negating it gives a positive expense. For
            // example, -50 becomes 50.
            _extraIncome = cashDaily.Where(t => t.Type == "Kasa Giriş").Sum(t => t.Amount);
            _extraExpense = cashDaily.Where(t => t.Type == "Kasa Çıkış").Sum(t => -t.Amount);
            // Net General = Total sales + extra income - extra expenses

            _refundTotal = returnRows.Sum(r => r.Amount);

            // For example, paid 1000, extra income 100 and extra expense 50 give a net of 1050.
            _netGeneral = paid + _extraIncome - _extraExpense;
            // Only the cash share of collections enters net cash; card and meal voucher are left
            // out.
            _netCash = paymentSummary.Cash + _extraIncome - _extraExpense;

            NetGeneralText.Text = $"{_netGeneral:N2} TL";
            NetReportSalesText.Text = $"{paid:N2} TL";
            NetCashText.Text = $"{_netCash:N2} ₺";
            ExtraIncomeText.Text = $"{_extraIncome:N2} ₺";
            ExtraExpenseText.Text = $"{_extraExpense:N2} ₺";
            // Each detail pairs an empty first value with a signed amount, for example "- 50.00"
            // for a -50 "Kasa Çıkış".
            _cashDetails = cashDaily.OrderBy(x => x.Date).Select(x =>
                ("", $"{(x.Type == "Kasa Giriş" ? "+" : "-")} {Math.Abs(x.Amount):N2}")).ToList();

            // Last 30 days for Gün Sonu
            var today = DateTime.Today;
            // The default range covers 30 days counting today: today minus 29 days up to midnight
            // of tomorrow. dayEndCustomDateRange switches it to the report window.
            var thirtyDayStart = today.AddDays(-29);
            var dayStart = dayEndCustomDateRange ? start : thirtyDayStart;
            var dayEnd = dayEndCustomDateRange ? end : today.AddDays(1);
            // A closed session is picked by its end time and an open one by its start time, so a
            // session that closed inside the range is listed even if it started before it.
            var sessions = db.DaySessions
                .Where(x => (x.EndedAt != null && x.EndedAt.Value >= dayStart && x.EndedAt.Value < dayEnd)
                         || (x.IsOpen && x.StartedAt >= dayStart && x.StartedAt < dayEnd))
                .OrderByDescending(x => x.StartedAt).ToList();
            DayEndReportGrid.ItemsSource = sessions.Select(s =>
            {
                var disp = CalculateDayEndSessionNetCash(db, s);
                // Equal in and out values show as one number; otherwise both show. Because CashOut
                // comes back as 0, cash 500 shows "+500.00|-0.00" and cash 0 shows "0.00".
                var cashStr = disp.CashIn == disp.CashOut
                    ? disp.CashIn.ToString("N2")
                    : $"+{disp.CashIn:N2}|-{disp.CashOut:N2}";
                var cardStr = disp.CardIn == disp.CardOut
                    ? disp.CardIn.ToString("N2")
                    : $"+{disp.CardIn:N2}|-{disp.CardOut:N2}";
                var extraStr = disp.ExtraIn == disp.ExtraOut
                    ? disp.ExtraIn.ToString("N2")
                    : $"+{disp.ExtraIn:N2}|-{disp.ExtraOut:N2}";

                return new DayEndSessionReportRow
                {
                    SessionId = s.Id,
                    StartedAtTime = s.StartedAt,
                    EndedAtTime = s.EndedAt,
                    Status = s.EndedAt == null ? "Aktif" : "Kapandı",
                    NakitGelir = disp.CashIn,
                    NakitGider = disp.CashOut,
                    KartGelir = disp.CardIn,
                    KartGider = disp.CardOut,
                    Ekstra = disp.ExtraIn,
                    EkstraGider = disp.ExtraOut,
                    Cash = cashStr,
                    Card = cardStr,
                    ExtraDisplay = extraStr,
                    Not = "Seçersen kapanan gunu tekrar goruntuleyebilirsin."
                };
            }).ToList();
        }
        catch (Exception ex)
        {
            // Any failure in the load lands here. Grids and texts assigned before the failure keep
            // their new values.
            MessageBox.Show("Rapor yüklenirken hata oluştu:\n" + ex.Message, "CYVATIX", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// The match is exact but ignores case, so "masa" matches "Masa". An order with a null
    /// OrderChannel never matches.
    /// </summary>
    private static bool MatchesChannelFilter(RestaurantOrder order, string channel)
        => string.Equals(order.OrderChannel, channel, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Gives an empty string when the sale's order is not in the lookup. The row then shows "-" for
    /// MusteriInfo.
    /// </summary>
    private static string GetSaleCustomerName(Sale sale, Dictionary<int, RestaurantOrder> orders)
        => orders.TryGetValue(sale.RestaurantOrderId, out var order) ? order.CustomerName : "";

    private static string GetSaleOrderType(Sale sale, Dictionary<int, RestaurantOrder> orders)
    {
        // A sale with no restaurant order is a direct sale.
        if (!orders.TryGetValue(sale.RestaurantOrderId, out var order)) return "Satış";
        // "Paket Satış" is shortened to "Paket"; any other channel, including "Masa", is shown as
        // stored.
        return order.OrderChannel == "Paket Satış" ? "Paket" : order.OrderChannel == "Masa" ? "Masa" : order.OrderChannel;
    }

    private static string GetOrderChannelDisplay(Sale sale, Dictionary<int, RestaurantOrder> orders)
    {
        // A missing order becomes null, which NormalizeSource turns into "", which this method
        // shows as "-".
        var source = NormalizeSource(orders.GetValueOrDefault(sale.RestaurantOrderId));
        return string.IsNullOrWhiteSpace(source) ? "-" : source;
    }

    /// <summary>
    /// Checks run in the order shown, so a channel containing several platform names takes the
    /// first one found. Anything else comes back trimmed as is.
    /// </summary>
    private static string NormalizeSource(RestaurantOrder? order)
    {
        var channel = order?.OrderChannel?.Trim() ?? "";
        if (channel.Contains("Trendyol", StringComparison.OrdinalIgnoreCase)) return "Trendyol";
        if (channel.Contains("Getir", StringComparison.OrdinalIgnoreCase)) return "Getir";
        if (channel.Contains("Yemeksepeti", StringComparison.OrdinalIgnoreCase)) return "Yemeksepeti";
        return channel;
    }

    /// <summary>
    /// In: the session's cash and card collections. Extra: the manual till movements ("Kasa Giriş",
    /// "Kasa Çıkış" stored negative). No record takes cash or card out by payment type, so those
    /// outs are 0.
    /// </summary>
    private static (decimal CashIn, decimal CashOut, decimal CardIn, decimal CardOut, decimal ExtraIn, decimal ExtraOut) CalculateDayEndSessionNetCash(AppDbContext db, DaySession session)
    {
        // An open session runs to the current time. The end is one tick later because the movement
        // query below excludes its end.
        var end = (session.EndedAt ?? DateTime.Now).AddTicks(1);
        // No sale or order filter is passed, so the session totals ignore the report's channel
        // choice.
        var payments = PaymentSummaryService.Calculate(db, session.StartedAt, end);
        // Every movement type is loaded, but only the two manual types are summed below.
        var movements = db.CashTransactions.Where(x => x.Date >= session.StartedAt && x.Date < end).ToList();
        return (payments.Cash, 0m, payments.Card, 0m,
            movements.Where(x => x.Type == "Kasa Giriş").Sum(x => x.Amount),
            movements.Where(x => x.Type == "Kasa Çıkış").Sum(x => -x.Amount));
    }
}
