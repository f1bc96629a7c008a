/*
 * Shows a WPF window with up to three of the most recent closed "Paket Satış" orders whose
 * customer phone matches the given phone, skipping one order id. Phones are compared by their last
 * ten digits, so spaces, punctuation and leading digits beyond ten don't affect the match. Orders
 * are loaded when the window raises Loaded. Each order becomes a bordered card with a header, an
 * optional address and item lines, and a single placeholder card is shown when nothing matches.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CYVATIX.Data;
using CYVATIX.Models;

namespace CYVATIX.Views
{
    public partial class CustomerOrderHistoryWindow : Window
    {
        private readonly string phone;
        private readonly string customerName;
        /// <summary>
        /// Id of an order to leave out of the list; the default 0 excludes nothing unless some
        /// order has Id 0.
        /// </summary>
        private readonly int excludedOrderId;

        public CustomerOrderHistoryWindow(string phone, string customerName, int excludedOrderId = 0)
        {
            InitializeComponent();
            this.phone = phone ?? "";
            this.customerName = customerName ?? "";
            this.excludedOrderId = excludedOrderId;

            // A blank name falls back to "Müşteri"; the phone is shown as given, not normalized.
            CustomerText.Text = (string.IsNullOrWhiteSpace(this.customerName) ? "Müşteri" : this.customerName) + " • " + this.phone;

            Loaded += (_, _) => LoadHistory();
        }

        static string Digits(string value) => new string((value ?? "").Where(char.IsDigit).ToArray());
        /// <summary>
        /// Example: "+90 555 000 11 22" has the digits "905550001122" (12 digits), so the key is
        /// the last ten, "5550001122"; numbers of ten or fewer digits are kept whole.
        /// </summary>
        static string PhoneKey(string value)
        {
            var d = Digits(value);
            return d.Length <= 10 ? d : d[^10..];
        }

        void LoadHistory()
        {
            HistoryPanel.Children.Clear();
            var key = PhoneKey(phone);

            using var db = new AppDbContext();
            // The database applies the channel, closed-state and exclusion filters and the
            // newest-first sort, with ClosedAt falling back to OpenedAt. PhoneKey runs in memory
            // after AsEnumerable, so Take(3) counts only phone matches. The key != "" guard
            // returns nothing for a phone with no digits.
            var orders = db.RestaurantOrders
                .Where(x => key != "" && x.Id != excludedOrderId && !x.IsOpen && x.OrderChannel == "Paket Satış")
                .OrderByDescending(x => x.ClosedAt ?? x.OpenedAt)
                .AsEnumerable()
                .Where(x => PhoneKey(x.CustomerPhone) == key)
                .Take(3)
                .ToList();

            if (orders.Count == 0)
            {
                HistoryPanel.Children.Add(new Border
                {
                    Background = Brushes.White,
                    CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(20),
                    Child = new TextBlock
                    {
                        Text = "Bu kayıtlı müşteri için önceki paket siparişi bulunamadı.",
                        Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
                        FontSize = 15
                    }
                });
                return;
            }

            foreach (var order in orders)
            {
                // One query per listed order, so at most three. Lines with a zero or negative
                // quantity are dropped.
                var items = db.RestaurantOrderItems.Where(x => x.RestaurantOrderId == order.Id && x.Quantity > 0).OrderBy(x => x.Id).ToList();
                // The total is the sum of the remaining lines, or the stored TotalAmount when no
                // lines remain.
                var total = items.Count > 0 ? items.Sum(x => x.Total) : order.TotalAmount;

                var stack = new StackPanel();
                stack.Children.Add(new TextBlock
                {
                    Text = $"#{order.Id} • {(order.ClosedAt ?? order.OpenedAt):dd.MM.yyyy HH:mm} • {total:N2} TL",
                    FontSize = 16,
                    FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush(Color.FromRgb(23, 32, 51))
                });

                if (!string.IsNullOrWhiteSpace(order.CustomerAddress))
                {
                    stack.Children.Add(new TextBlock
                    {
                        Text = order.CustomerAddress,
                        TextWrapping = TextWrapping.Wrap,
                        Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
                        Margin = new Thickness(0, 4, 0, 8)
                    });
                }

                if (items.Count == 0)
                {
                    stack.Children.Add(new TextBlock { Text = "Ürün detayı bulunamadı.", Foreground = Brushes.Gray, Margin = new Thickness(0, 6, 0, 0) });
                }
                else
                {
                    foreach (var item in items)
                    {
                        // The "0.###" format drops trailing zeros, so 2 shows as "2" and 1.5 as
                        // "1.5". The note is appended in parentheses only when it isn't blank.
                        stack.Children.Add(new TextBlock
                        {
                            Text = $"• {item.Quantity:0.###} x {item.ProductName}   " + $"{item.Total:N2} TL" + (string.IsNullOrWhiteSpace(item.Note) ? "" : $"   ({item.Note})"),
                            Margin = new Thickness(0, 3, 0, 0),
                            TextWrapping = TextWrapping.Wrap
                        });
                    }
                }

                HistoryPanel.Children.Add(new Border
                {
                    Background = Brushes.White,
                    CornerRadius = new CornerRadius(10),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(16),
                    Margin = new Thickness(0, 0, 0, 10),
                    Child = stack
                });
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
