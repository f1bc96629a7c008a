/*
 * Fills report widgets from order and sale data. A static helper binds a grid and its summary line
 * to the sales linked to one channel's orders, newest first. The live-totals refresh reads the
 * payment split and the open balance on a worker thread, using its own database context. It writes
 * them to the total labels only if the view is still loaded and the filter version is unchanged. A
 * running flag keeps refreshes from overlapping.
 */
using CYVATIX.Data;
using CYVATIX.Models;
using CYVATIX.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace CYVATIX.Views
{
    public partial class ReportsView : UserControl
    {
        private static void BindDeliveredPlatformSales(List<RestaurantOrder> allOrders, List<Sale> allSales, string platform, DataGrid grid, TextBlock summary)
        {
            // Channel matching ignores case, so "Web" and "WEB" select the same orders; the hash
            // set gives fast lookups in the sales pass below.
            var orderIds = allOrders
                .Where(x => string.Equals(x.OrderChannel, platform, StringComparison.OrdinalIgnoreCase))
                .Select(x => x.Id)
                .ToHashSet();

            // Sales with no order link (id 0 or less) are skipped, and the paid time is preferred
            // over the sale date both for ordering and for the shown date.
            var rows = allSales
                .Where(x => x.RestaurantOrderId > 0 && orderIds.Contains(x.RestaurantOrderId))
                .OrderByDescending(x => x.PaidAt ?? x.SaleDate)
                .Select(x => new SaleRow
                {
                    Id = x.Id,
                    SaleDate = x.PaidAt ?? x.SaleDate,
                    Channel = platform,
                    UserName = string.IsNullOrWhiteSpace(x.UserName) ? "Online Entegrasyon" : x.UserName,
                    PaymentType = x.PaymentType,
                    TotalAmount = x.TotalAmount
                })
                .ToList();

            grid.ItemsSource = rows;
            // The count and the sum come from the same bound rows, so the summary always agrees
            // with the grid.
            summary.Text = $"{rows.Count} teslim edilen sipariş  •  Toplam gelir: {rows.Sum(x => x.TotalAmount):N2} ₺";
        }

        private async Task LoadLiveTotalsAndRefreshPaymentDetails()
        {
            // Skipped while hidden or while an earlier refresh is still awaiting, so two refreshes
            // never write the labels at once.
            if (!IsVisible || liveSummaryRefreshRunning)
            {
                return;
            }

            var (start, end) = GetReportWindow();
            if (end <= start)
            {
                return;
            }

            var channel = (ChannelFilter.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Tüm Kanallar";
            // The version is captured before the await, and comparing it afterwards drops results
            // computed for filters the user has since changed.
            var version = reportFilterVersion;

            liveSummaryRefreshRunning = true;

            try
            {
                var (paymentSummary, openOrdersTotal) = await Task.Run(() =>
                {
                    using var db = new AppDbContext();
                    // Payment totals depend only on the date window, while the open balance
                    // depends only on the selected channel.
                    return (PaymentSummaryService.Calculate(db, start, end), CalculateOpenBalance(db, channel));
                });

                if (!IsLoaded || version != reportFilterVersion)
                {
                    return;
                }

                lastReportedPaidTotal = paymentSummary.Total;

                TotalSalesText.Text = paymentSummary.Total.ToString("N2") + " ₺";
                CashTotalText.Text = paymentSummary.Cash.ToString("N2") + " ₺";
                CardTotalText.Text = paymentSummary.Card.ToString("N2") + " ₺";
                MealVoucherTotalText.Text = paymentSummary.MealVoucher.ToString("N2") + " ₺";
                OpenOrdersBalanceText.Text = openOrdersTotal.ToString("N2") + " ₺";
                // The combined figure adds unpaid open orders to paid sales, e.g. 1,200.00 paid
                // plus 300.00 open shows 1,500.00.
                CombinedSalesBalanceText.Text = (paymentSummary.Total + openOrdersTotal).ToString("N2") + " ₺";
            }
            catch
            {
                // Canlı satış özeti geçici DB/ödeme okuma hatasında son grid/refresh akışını bozmamalı.
            }
            finally
            {
                // Runs even after the early stale-result return or a swallowed error, so the flag
                // cannot stay set and block later refreshes.
                liveSummaryRefreshRunning = false;
            }
        }
    }
}
