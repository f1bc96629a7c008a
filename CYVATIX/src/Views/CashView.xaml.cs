/*
 * Cash-register screen that lists every cash transaction newest first and shows sales totals by
 * payment type. LoadData refreshes both the grid and the four totals. It runs on construction,
 * after each recorded cash in or out, and on Refresh. Cash-in and cash-out share the amount
 * parsing and differ only in the type label and the sign of the stored amount.
 */
using CYVATIX.Data;
using CYVATIX.Models;
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace CYVATIX.Views
{
    public partial class CashView : UserControl
    {
        public CashView()
        {
            InitializeComponent();
            LoadData();
        }

        private void LoadData()
        {
            using var context = new AppDbContext();
            var transactions = context.CashTransactions
                .OrderByDescending(x => x.Date)
                .ToList();

            CashGrid.ItemsSource = transactions;

            // The widest possible date range makes these totals cover all time rather than a
            // single day.
            var summary = Services.PaymentSummaryService.Calculate(context, DateTime.MinValue, DateTime.MaxValue, null, null);
            var cashSales = summary.Cash;
            var cardSales = summary.Card;
            var mealVoucherSales = summary.MealVoucher;
            var totalSales = summary.Total;

            CashSalesText.Text = cashSales.ToString("N2") + " TL";
            CardSalesText.Text = cardSales.ToString("N2") + " TL";
            MealVoucherSalesText.Text = mealVoucherSales.ToString("N2") + " TL";
            TotalSalesText.Text = totalSales.ToString("N2") + " TL";
        }

        private bool TryGetAmount(out decimal amount)
        {
            amount = 0;

            // Commas become periods before an invariant-culture parse, so "12,50" gives 12.50,
            // while "1.234,50" becomes "1.234.50" and fails. Zero and negative values also return
            // false.
            return decimal.TryParse(
                AmountBox.Text.Trim().Replace(",", "."),
                NumberStyles.Any,
                CultureInfo.InvariantCulture,
                out amount) && amount > 0;
        }

        private void CashIn_Click(object sender, RoutedEventArgs e)
        {
            if (!TryGetAmount(out var amount))
            {
                MessageBox.Show("Lütfen geçerli bir tutar girin.", "CYVATIX");
                return;
            }

            using var context = new AppDbContext();

            context.CashTransactions.Add(new CashTransaction
            {
                Type = "Kasa Giriş",
                Description = DescriptionBox.Text.Trim(),
                Amount = amount,
                Date = DateTime.Now
            });

            // Saving before LoadData lets the reload's new context see the new row. The input
            // boxes are cleared only after the save succeeds.
            context.SaveChanges();

            DescriptionBox.Clear();
            AmountBox.Clear();

            LoadData();

            MessageBox.Show("Kasa girişi kaydedildi.", "CYVATIX");
        }

        private void CashOut_Click(object sender, RoutedEventArgs e)
        {
            if (!TryGetAmount(out var amount))
            {
                MessageBox.Show("Lütfen geçerli bir tutar girin.", "CYVATIX");
                return;
            }

            using var context = new AppDbContext();

            context.CashTransactions.Add(new CashTransaction
            {
                Type = "Kasa Çıkış",
                Description = DescriptionBox.Text.Trim(),
                Amount = -amount,
                Date = DateTime.Now
            });

            context.SaveChanges();

            DescriptionBox.Clear();
            AmountBox.Clear();

            LoadData();

            MessageBox.Show("Kasa çıkışı kaydedildi.", "CYVATIX");
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            LoadData();
        }
    }
}
