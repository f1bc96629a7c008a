/*
 * Builds the receivables list and fills the per-report grids of ReportsView. BuildReceivables nets
 * each customer's "Borç" entries against "Tahsilat" entries. CollectDebt_Click takes the selected
 * receivable row and asks SplitPaymentWindow for an amount. It spreads that amount over the
 * customer's unpaid sales, oldest first, and records one account collection and one cash income
 * entry in the same context. Everything is saved with a single SaveChanges before the report
 * reloads. The Load* methods take an open context and/or already chosen sales and bind a grid, and
 * some also fill a summary text.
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

namespace CYVATIX.Views
{
    public partial class ReportsView : UserControl
    {
        /// <summary>
        /// Returns "-" when end is before start; otherwise, for example, 1 day 3 h 5 min gives "1
        /// gün 03:05" and 2 h 5 min gives "02:05".
        /// </summary>
        private static string FormatDuration(DateTime start, DateTime end)
        {
            TimeSpan d = end - start;
            if (d.TotalSeconds < 0) return "-";
            if (d.TotalDays >= 1)
                return $"{(int)d.TotalDays} gün {d.Hours:D2}:{d.Minutes:D2}";
            return $"{(int)d.TotalHours:D2}:{d.Minutes:D2}";
        }

        /// <summary>
        /// Loads every customer and every account transaction, then matches them in memory per
        /// customer. Types other than the two named ones are ignored. For example, Borç 500 and 200
        /// with Tahsilat 300 gives a debt of 400. Customers at or below 0.001 (settled or overpaid)
        /// are dropped. Largest debt comes first, with name breaking ties.
        /// </summary>
        private static List<ReceivableRow> BuildReceivables(AppDbContext db)
        {
            var customers = db.RestaurantCustomers.OrderBy(x => x.Name).ToList();
            var tx = db.CustomerAccountTransactions.ToList();
            return customers.Select(c =>
            {
                var rows = tx.Where(x => x.RestaurantCustomerId == c.Id).ToList();
                decimal debt = rows.Where(x => x.Type == "Borç").Sum(x => x.Amount) -
                               rows.Where(x => x.Type == "Tahsilat").Sum(x => x.Amount);
                return new ReceivableRow
                {
                    CustomerId = c.Id,
                    Name = c.Name,
                    Phone = c.Phone,
                    Debt = debt,
                    LastMovement = rows.Count == 0 ? c.CreatedAt : rows.Max(x => x.Date)
                };
            }).Where(x => x.Debt > 0.001m).OrderByDescending(x => x.Debt).ThenBy(x => x.Name).ToList();
        }

        private void CollectDebt_Click(object sender, RoutedEventArgs e)
        {
            // Without a selected receivable row nothing is opened or written.
            if (ReceivableGrid.SelectedItem is not ReceivableRow row)
            {
                MessageBox.Show("Önce tahsilat yapılacak müşteriyi seçin.", "CARİ TAHSİLAT");
                return;
            }
            var dialog = new SplitPaymentWindow(row.Debt)
            {
                Owner = Window.GetWindow(this),
                Title = "CARİ TAHSİLAT"
            };
            // Only an explicit true result from the dialog continues; cancelling changes nothing.
            if (dialog.ShowDialog() != true) return;

            var amount = dialog.Amount;
            var paymentType = dialog.PaymentType;
            using var db = new AppDbContext();
            var now = DateTime.Now;
            var remaining = amount;
            // Applies the amount first-in-first-out across this customer's unpaid sales, ordered
            // by sale date.
            foreach (var sale in db.Sales.Where(x => !x.IsPaid && x.RestaurantCustomerId == row.CustomerId).OrderBy(x => x.SaleDate).ToList())
            {
                if (remaining <= 0.001m) break;
                // Earlier payments are loaded and summed in memory; saleRemaining is floored at
                // zero.
                var previousPayments = db.SalePayments.Where(x => x.SaleId == sale.Id).Select(x => x.Amount).ToList().Sum();
                var saleRemaining = Math.Max(0, sale.TotalAmount - previousPayments);
                // A sale that earlier payments already cover is only marked paid, keeping any
                // existing PaidAt, and receives no new payment row.
                if (saleRemaining <= 0.001m)
                {
                    sale.IsPaid = true;
                    sale.PaidAt ??= now;
                    continue;
                }

                // Example: 150 entered against sales still owing 100 and 80; the first gets 100
                // and is closed, the second gets 50 and stays unpaid, owing 30.
                var application = Math.Min(saleRemaining, remaining);
                db.SalePayments.Add(new SalePayment
                {
                    SaleId = sale.Id,
                    PaymentDate = now,
                    PaymentType = paymentType,
                    Amount = application
                });
                remaining -= application;
                if (saleRemaining - application <= 0.001m)
                {
                    sale.IsPaid = true;
                    sale.PaidAt = now;
                    // The label depends on whether the sale already had payments before this
                    // collection.
                    sale.PaymentType = previousPayments > 0 ? "Cari Parçalı Tahsilat" : "Cari Tahsilat - " + paymentType;
                }
            }

            // Records the whole entered amount, not only the part applied to sales, so
            // BuildReceivables lowers the debt by the full sum; SaleId 0 ties it to no single
            // sale.
            db.CustomerAccountTransactions.Add(new CustomerAccountTransaction
            {
                RestaurantCustomerId = row.CustomerId,
                Date = now,
                Type = "Tahsilat",
                Amount = amount,
                Description = "Cari müşteri tahsilatı - " + paymentType,
                SaleId = 0
            });
            db.CashTransactions.Add(new CashTransaction
            {
                Type = "Gelir",
                Amount = amount,
                Description = "Cari Tahsilat - " + row.Name + " - " + paymentType,
                Date = now
            });
            // One save persists the payments, sale flags, ledger entry and cash entry together.
            db.SaveChanges();
            // Computed from the row's debt as loaded before this collection, floored at zero.
            var remainingDebt = Math.Max(0, row.Debt - amount);
            MessageBox.Show($"Tahsilat tamamlandı.\nAlınan: {amount:N2} TL ({paymentType})\nKalan cari borç: {remainingDebt:N2} TL", "CARİ TAHSİLAT", MessageBoxButton.OK, MessageBoxImage.Information);
            // Both date pickers are set to today before LoadReport runs again.
            StartDate.SelectedDate = DateTime.Today;
            EndDate.SelectedDate = DateTime.Today;
            LoadReport();
        }

        /// <summary>
        /// Does not use start or end; it loads all orders and all paid sales.
        /// </summary>
        private void LoadOnlinePlatformReports(AppDbContext db, DateTime start, DateTime end)
        {
            var allOrders = db.RestaurantOrders.ToList();
            // Keeps a sale only when its order's normalized source is one of the three platform
            // names and the sale's trimmed payment type equals that same name. The order lookup
            // scans allOrders once per sale.
            var allSales = db.Sales.Where(x => x.IsPaid).ToList().Where(s =>
            {
                var order = allOrders.FirstOrDefault(o => o.Id == s.RestaurantOrderId);
                var source = NormalizeSource(order);
                var payType = s.PaymentType?.Trim() ?? "";
                return source is "Trendyol" or "Getir" or "Yemeksepeti" && payType == source;
            }).ToList();
            void LoadPlatform(string platform, DataGrid grid, TextBlock summary) => BindDeliveredPlatformSales(allOrders, allSales, platform, grid, summary);
            LoadPlatform("Trendyol", TrendyolReportGrid, TrendyolSummaryText);
            LoadPlatform("Getir", GetirReportGrid, GetirSummaryText);
            LoadPlatform("Yemeksepeti", YemeksepetiReportGrid, YemeksepetiSummaryText);
        }

        private void LoadProfitReport(AppDbContext db, List<Models.Sale> sales)
        {
            var ids = sales.Select(x => x.Id).ToHashSet();
            // Groups by product and by whether a purchase cost was stored at sale time, so one
            // product can appear as two rows when only some of its items carry a cost.
            var rows = db.SaleItems.Where(x => ids.Contains(x.SaleId)).ToList()
                .GroupBy(x => new { x.ProductId, x.ProductName, HasCost = x.PurchaseCostAtSale.HasValue })
                .Select(g =>
                {
                    // A group counts as a discount only if every item in it is one; such a row
                    // shows quantity 0 and cost 0.
                    bool isDiscount = g.All(RestaurantDiscountService.IsDiscount);
                    bool hasCost = isDiscount || g.Key.HasCost;
                    decimal revenue = g.Sum(x => x.Total);
                    // Cost is the stored unit cost times quantity. For example, 3 items at 10 with
                    // a total of 45 give a cost of 30 and a profit of 15.
                    decimal? cost = isDiscount ? 0m : (hasCost ? g.Sum(x => x.PurchaseCostAtSale!.Value * x.Quantity) : null);
                    return new ProfitReportRow
                    {
                        ProductName = g.Key.ProductName,
                        Quantity = isDiscount ? 0m : g.Sum(x => x.Quantity),
                        Revenue = revenue,
                        Cost = cost,
                        Profit = cost == null ? null : revenue - cost,
                        Status = isDiscount ? "İskonto" : (hasCost ? "Hesaplandı" : "Maliyet eksik")
                    };
                })
                .OrderByDescending(x => x.Revenue).ThenBy(x => x.ProductName).ToList();

            ProfitReportGrid.ItemsSource = rows;
            // Total sales covers all rows, but cost and profit sum only rows with a known cost;
            // discount rows count as known because their cost is 0.
            var known = rows.Where(x => x.Cost.HasValue).ToList();
            var missing = rows.Where(x => !x.Cost.HasValue).ToList();
            ProfitSummaryText.Text =
                $"Toplam satış: {rows.Sum(x => x.Revenue):N2} TL   •   " +
                $"Maliyeti bilinen satış: {known.Sum(x => x.Revenue):N2} TL   •   " +
                $"Alış maliyeti: {known.Sum(x => x.Cost ?? 0):N2} TL   •   " +
                $"Ürün kârı/zararı: {known.Sum(x => x.Profit ?? 0):N2} TL   •   " +
                $"Maliyeti eksik ürün: {missing.Count}";
        }

        /// <summary>
        /// totalSales is not read here; shares are computed against gross product sales after
        /// discount items are removed.
        /// </summary>
        private void LoadProductReport(AppDbContext db, List<Models.Sale> sales, decimal totalSales)
        {
            var ids = sales.Select(x => x.Id).ToHashSet();
            var items = db.SaleItems.Where(x => ids.Contains(x.SaleId)).ToList()
                .Where(x => !RestaurantDiscountService.IsDiscount(x)).ToList();
            var grossProductSales = items.Sum(x => x.Total);
            ProductReportGrid.ItemsSource = items.GroupBy(x => new { x.ProductId, x.ProductName, x.Barcode })
                .Select(g =>
                {
                    var qty = g.Sum(x => x.Quantity);
                    var rev = g.Sum(x => x.Total);
                    return new ProductReportRow
                    {
                        ProductName = g.Key.ProductName,
                        Barcode = g.Key.Barcode,
                        Quantity = qty,
                        Revenue = rev,
                        AveragePrice = qty == 0 ? 0 : rev / qty,
                        Share = grossProductSales == 0 ? 0 : rev / grossProductSales * 100
                    };
                })
                .OrderByDescending(x => x.Revenue).ThenBy(x => x.ProductName).ToList();
        }

        private void LoadStaffReport(List<Models.Sale> sales, List<Models.RestaurantOrder> orders)
        {
            var saleOrderIds = sales.Select(x => x.RestaurantOrderId).ToHashSet();
            var relevantOrders = orders.Where(x => saleOrderIds.Contains(x.Id)).ToList();
            // Sales with a blank user name are grouped together under "Eski Kayıt".
            var users = sales.Select(x => string.IsNullOrWhiteSpace(x.UserName) ? "Eski Kayıt" : x.UserName).Distinct().OrderBy(x => x).ToList();
            StaffReportGrid.ItemsSource = users.Select(name =>
            {
                var userSales = sales.Where(x => (string.IsNullOrWhiteSpace(x.UserName) ? "Eski Kayıt" : x.UserName) == name).ToList();
                var userOrderIds = userSales.Select(x => x.RestaurantOrderId).ToHashSet();
                var rev = userSales.Sum(x => x.TotalAmount);
                return new StaffReportRow
                {
                    Name = name,
                    OrderCount = relevantOrders.Count(x => userOrderIds.Contains(x.Id)),
                    SaleCount = userSales.Count,
                    Revenue = rev,
                    AverageTicket = userSales.Count == 0 ? 0 : rev / userSales.Count
                };
            }).OrderByDescending(x => x.Revenue).ToList();
        }
    }
}
