/*
 * Computes how much is still unpaid on open restaurant orders and shows it next to the collected
 * total. CalculateOpenBalance takes the open order ids, sums their item totals and their payments
 * in memory, and adds each order's remainder. RefreshOpenBalance reads the channel filter and
 * fills both balance labels.
 */
using Microsoft.EntityFrameworkCore;
using CYVATIX.Data;
using CYVATIX.Models;
using CYVATIX.Services;
using Microsoft.Win32;
using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace CYVATIX.Views;

public partial class ReportsView : UserControl
{
    private static decimal CalculateOpenBalance(AppDbContext db, string channel)
    {
        // The literal "Tüm Kanallar" disables the channel filter, so open orders from every
        // channel are included.
        var openOrderIds = db.RestaurantOrders
            .Where(x => x.IsOpen && (channel == "Tüm Kanallar" || x.OrderChannel == channel))
            .Select(x => x.Id)
            .ToList();

        // With no open orders, this returns before running the item and payment queries.
        if (openOrderIds.Count == 0)
            return 0m;

        // Orders with no positive-quantity items get no entry here, so they add nothing to the
        // balance.
        var openOrderTotals = db.RestaurantOrderItems
            .Where(x => openOrderIds.Contains(x.RestaurantOrderId) && x.Quantity > 0)
            .Select(x => new
            {
                x.RestaurantOrderId,
                Total = x.Total
            })
            .ToList()
            .GroupBy(x => x.RestaurantOrderId)
            .Select(g => new
            {
                OrderId = g.Key,
                GrossTotal = g.Sum(x => x.Total)
            })
            .ToList();

        var openOrderPayments = db.RestaurantOrderPayments
            .Where(x => openOrderIds.Contains(x.RestaurantOrderId))
            .Select(x => new { x.RestaurantOrderId, x.Amount })
            .ToList()
            .GroupBy(x => x.RestaurantOrderId)
            .ToDictionary(x => x.Key, x => x.Sum(y => y.Amount));

        decimal openBalance = 0m;
        foreach (var openOrder in openOrderTotals)
        {
            // When an order has no payments, TryGetValue leaves paidAmount at 0.
            openOrderPayments.TryGetValue(openOrder.OrderId, out var paidAmount);
            // Overpayment is clamped per order: a total of 100 with 120 paid adds 0 and does not
            // reduce other orders' balances.
            openBalance += Math.Max(0m, openOrder.GrossTotal - paidAmount);
        }

        return openBalance;
    }

    private void RefreshOpenBalance(AppDbContext db, decimal collectedTotal)
    {
        // When no channel is selected, all channels are used.
        var channel = (ChannelFilter.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Tüm Kanallar";
        var openBalance = CalculateOpenBalance(db, channel);
        OpenOrdersBalanceText.Text = $"{openBalance:N2} ₺";
        CombinedSalesBalanceText.Text = $"{collectedTotal + openBalance:N2} ₺";
    }

    private async System.Threading.Tasks.Task RefreshLiveSummaryAsync()
    {
        await LoadLiveTotalsAndRefreshPaymentDetails();
    }

    private void LoadReport_Click(object sender, RoutedEventArgs e)
    {
        ClearSessionScope();
        // This flag is set after ClearSessionScope and before LoadReport runs.
        dayEndCustomDateRange = true;
        LoadReport();
    }
}
