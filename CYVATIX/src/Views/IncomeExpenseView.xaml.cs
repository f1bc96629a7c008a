/*
 * Loads the till movements of the two entry types that fall inside the picked day range into the
 * grid. The summary texts are computed from those movements plus the payment summary for the same
 * range. Adding an entry stores one CashTransaction with its sign applied, then reloads
 * everything. Both dates start at today.
 */
using CYVATIX.Data;
using CYVATIX.Models;
using CYVATIX.Services;
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace CYVATIX.Views
{
    /// <summary>
    /// Income and expense entries of the till with the net result for a date range. Entries use the
    /// same till movement types as CashView and the reports: "Kasa Giriş" (positive) and
    /// "Kasa Çıkış" (stored negative). Net general = sale collections + income - expense; net cash
    /// counts only cash collections.
    /// </summary>
    public partial class IncomeExpenseView : UserControl
    {
        public IncomeExpenseView()
        {
            InitializeComponent();
            StartDate.SelectedDate = DateTime.Today;
            EndDate.SelectedDate = DateTime.Today;
            LoadData();
        }

        private void LoadData()
        {
            var start = (StartDate.SelectedDate ?? DateTime.Today).Date;
            // The end is the day after the end date and is compared with <, so the range includes
            // both picked days. With both dates on the 5th, the query covers the 5th from 00:00 up
            // to the 6th at 00:00. If the end date is before the start date, nothing matches.
            var end = (EndDate.SelectedDate ?? DateTime.Today).Date.AddDays(1);
            using var db = new AppDbContext();
            var movements = db.CashTransactions
                .Where(x => x.Date >= start && x.Date < end && (x.Type == "Kasa Giriş" || x.Type == "Kasa Çıkış"))
                .OrderByDescending(x => x.Date)
                .ToList();
            MovementGrid.ItemsSource = movements;

            // Sale collections use the same start and end, so every figure covers the same period.
            var payments = PaymentSummaryService.Calculate(db, start, end);
            var income = movements.Where(x => x.Type == "Kasa Giriş").Sum(x => x.Amount);
            // Expenses are stored negative, so negating them gives a positive total: stored
            // amounts of -150 and -50 give 200.
            var expense = movements.Where(x => x.Type == "Kasa Çıkış").Sum(x => -x.Amount);
            SalesText.Text = $"{payments.Total:N2} TL";
            IncomeText.Text = $"{income:N2} TL";
            ExpenseText.Text = $"{expense:N2} TL";
            NetGeneralText.Text = $"{payments.Total + income - expense:N2} TL";
            NetCashText.Text = $"{payments.Cash + income - expense:N2} TL";
        }

        private void Refresh_Click(object sender, RoutedEventArgs e) => LoadData();

        private void Income_Click(object sender, RoutedEventArgs e) => AddMovement("Kasa Giriş", 1);

        private void Expense_Click(object sender, RoutedEventArgs e) => AddMovement("Kasa Çıkış", -1);

        private void AddMovement(string type, int sign)
        {
            // Commas are turned into dots before the invariant parse, so "12,5" gives 12.5. Text
            // that cannot be parsed, or an amount of zero or less, only shows the message.
            if (!decimal.TryParse(AmountBox.Text.Trim().Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out var amount) || amount <= 0)
            {
                MessageBox.Show("Lütfen geçerli bir tutar girin.", "GELİR GİDER");
                return;
            }
            using var db = new AppDbContext();
            db.CashTransactions.Add(new CashTransaction
            {
                Type = type,
                Description = DescriptionBox.Text.Trim(),
                Amount = sign * amount,
                Date = DateTime.Now
            });
            db.SaveChanges();
            DescriptionBox.Clear();
            AmountBox.Clear();
            LoadData();
        }
    }
}
