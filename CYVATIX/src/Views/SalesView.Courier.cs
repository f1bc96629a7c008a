/*
 * Handles reserving the current order for a delayed kitchen send and the courier workflow for
 * takeaway orders ("Paket Satış"). Each handler opens its own short-lived AppDbContext, reloads
 * the order by orderId, changes it and saves before returning. Adding or assigning a courier then
 * calls RefreshCourierPanel, which re-reads the database so the courier list and the on-the-road
 * summary show the saved state. Every dialog is a modal window built in code; its button sets
 * DialogResult to true, and any other way of closing counts as cancel.
 */
using CYVATIX.Services;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.EntityFrameworkCore;
using CYVATIX.Data;
using CYVATIX.Models;

namespace CYVATIX.Views
{
    public partial class SalesView : UserControl
    {
        /// <summary>
        /// Returns the trimmed text when KAYDET is pressed and null when the window is closed any
        /// other way. For example, initial "  Ali " saved unchanged returns "Ali".
        /// </summary>
        private static string AskText(string title, string label, string initial)
        {
            var dialog = new Window { Title = title, Width = 420, Height = 190, WindowStartupLocation = WindowStartupLocation.CenterScreen, ResizeMode = ResizeMode.NoResize };
            var grid = new Grid { Margin = new Thickness(16) };
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition());
            var text = new TextBlock { Text = label, Margin = new Thickness(0, 0, 0, 8), FontWeight = FontWeights.SemiBold };
            var box = new TextBox { Text = initial, Height = 34, Padding = new Thickness(6), FontSize = 14 };
            Grid.SetRow(box, 1);
            var save = new Button { Content = "KAYDET", Width = 100, Height = 38, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
            // Setting DialogResult closes the modal window and makes ShowDialog return true.
            save.Click += (_, _) => { dialog.DialogResult = true; };
            Grid.SetRow(save, 2);
            grid.Children.Add(text); grid.Children.Add(box); grid.Children.Add(save);
            dialog.Content = grid;
            // Focus is set only after rendering so the box can take it, and selecting the initial
            // text lets typing replace it.
            dialog.ContentRendered += (_, _) => { box.Focus(); Keyboard.Focus(box); box.SelectAll(); };
            return dialog.ShowDialog() == true ? box.Text.Trim() : null;
        }

        private void ReserveKitchen_Click(object sender, RoutedEventArgs e)
        {
            EnsureActiveOrder();
            using var db = new AppDbContext();
            var order = db.RestaurantOrders.Find(orderId);
            // Only lines with unsent quantity count: Quantity 3 with SentToKitchenQuantity 2
            // qualifies, while 2 with 2 does not. A missing order also ends here, so later lines
            // can use order without a null check.
            if (order == null || !db.RestaurantOrderItems.Any(x => x.RestaurantOrderId == orderId && x.Quantity > x.SentToKitchenQuantity))
            {
                CyvatixDialog.ShowWarning("Bekletilecek yeni ürün yok.", "REZERVE SİPARİŞ");
                return;
            }

            var dialog = new Window { Title = "REZERVE", Width = 390, Height = 305, WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = Window.GetWindow(this), ResizeMode = ResizeMode.NoResize };
            var stack = new StackPanel { Margin = new Thickness(20) };
            stack.Children.Add(new TextBlock { Text = "Sipariş kaç dakika sonra mutfağa gönderilsin?", FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) });
            // The items are boxed ints with 20 preselected, which the int pattern at the dialog
            // result unpacks.
            var combo = new ComboBox { Height = 38, ItemsSource = new[] { 10, 15, 20, 30, 45, 60, 90 }, SelectedItem = 20 };
            stack.Children.Add(combo);
            stack.Children.Add(new TextBlock { Text = "İSİM", FontWeight = FontWeights.Bold, Margin = new Thickness(0, 12, 0, 5) });
            var customer = new TextBox { Height = 38, Padding = new Thickness(8), FontSize = 15, MaxLength = 80, Text = order.ReservationName ?? "" };
            stack.Children.Add(customer);
            var ok = new Button { Content = "REZERVE BEKLET", Height = 42, Margin = new Thickness(0, 15, 0, 0), Background = new SolidColorBrush(Color.FromRgb(180, 83, 9)), Foreground = Brushes.White, BorderThickness = new Thickness(0) };
            ok.Click += (_, _) => { dialog.DialogResult = true; };
            stack.Children.Add(ok);
            dialog.Content = stack;
            // Cancelling, or having no selection, returns before any field changes, so the order
            // stays as it was.
            if (dialog.ShowDialog() != true || combo.SelectedItem is not int minutes) return;

            // With 14:05 now and 20 minutes chosen, ScheduledKitchenAt is 14:25. KitchenSentAt is
            // cleared alongside the new schedule.
            order.ScheduledKitchenAt = DateTime.Now.AddMinutes(minutes);
            order.ReservationName = customer.Text.Trim();
            order.KitchenSentAt = null;
            db.SaveChanges();
            CyvatixDialog.ShowInfo($"Sipariş {minutes} dakika bekletildi.\n{order.ScheduledKitchenAt:HH:mm} saatinde otomatik mutfağa gönderilecek.", "REZERVE SİPARİŞ");
            // Invoked only when a callback is set.
            backToTables?.Invoke();
        }

        private void RefreshCourierPanel()
        {
            using var db = new AppDbContext();
            var order = db.RestaurantOrders.Find(orderId);
            // A missing order gives false here, so the panel stays collapsed. When paket is true,
            // order is known to be non-null for the lines below.
            var paket = order?.OrderChannel == "Paket Satış";
            CourierPanel.Visibility = Visibility.Collapsed;
            if (!paket) return;
            CourierPanel.Visibility = Visibility.Visible;
            CourierBox.ItemsSource = db.Couriers.Where(x => x.IsActive).OrderBy(x => x.Name).ToList();
            // The courier list is freshly loaded, so the saved courier is matched by name rather
            // than by reference. An inactive or renamed courier finds no match and leaves nothing
            // selected.
            if (!string.IsNullOrWhiteSpace(order.CourierName)) CourierBox.SelectedItem = CourierBox.ItemsSource.Cast<Courier>().FirstOrDefault(x => x.Name == order.CourierName);
            // Covers every open takeaway order marked "Yolda", not only this one, oldest
            // assignment first. At most six are listed, with amounts formatted without decimals.
            var onDelivery = db.RestaurantOrders.Where(x => x.IsOpen && x.OrderChannel == "Paket Satış" && x.DeliveryStatus == "Yolda").OrderBy(x => x.CourierAssignedAt).ToList();
            CourierStatusText.Text = onDelivery.Count == 0 ? "Yolda paket yok." : "YOLDA OLAN PAKETLER: " + string.Join("  •  ", onDelivery.Take(6).Select(x => $"#{x.Id} {x.CourierName} {x.TotalAmount:N0}₺"));
        }

        private void AddCourier_Click(object sender, RoutedEventArgs e)
        {
            if (!PermissionService.Demand("courier")) return;
            var dialog = new Window { Title = "KURYE EKLE", Width = 340, Height = 220, WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = Window.GetWindow(this) };
            var stack = new StackPanel { Margin = new Thickness(18) };
            var name = new TextBox { Height = 36, Margin = new Thickness(0, 5, 0, 8) };
            var phone = new TextBox { Height = 36, Margin = new Thickness(0, 5, 0, 8) };
            stack.Children.Add(new TextBlock { Text = "Kurye / Motorcu Adı" }); stack.Children.Add(name);
            stack.Children.Add(new TextBlock { Text = "Telefon" }); stack.Children.Add(phone);
            var save = new Button { Content = "KAYDET", Height = 38 };
            // A blank name keeps the dialog open, because DialogResult is set only when a name is
            // given.
            save.Click += (_, _) => { if (!string.IsNullOrWhiteSpace(name.Text)) dialog.DialogResult = true; };
            stack.Children.Add(save); dialog.Content = stack;
            if (dialog.ShowDialog() != true) return;
            using var db = new AppDbContext();
            // An existing exact trimmed name is skipped without changes, so that courier's phone
            // is not updated.
            if (!db.Couriers.Any(x => x.Name == name.Text.Trim())) { db.Couriers.Add(new Courier { Name = name.Text.Trim(), Phone = phone.Text.Trim(), IsActive = true }); db.SaveChanges(); }
            RefreshCourierPanel();
        }

        private void AssignCourier_Click(object sender, RoutedEventArgs e)
        {
            if (!PermissionService.Demand("courier")) return;
            var courier = CourierBox.SelectedItem as Courier;
            if (courier == null) { CyvatixDialog.ShowWarning("Önce kurye seçin.", "KURYE"); return; }
            using var db = new AppDbContext();
            var order = db.RestaurantOrders.Find(orderId);
            if (order == null) return;
            // The order stores the courier's name rather than a key, which is what the panel
            // matches on when it selects the courier. The assignment time saved next sets the
            // order of the on-the-road list.
            order.CourierName = courier.Name;
            order.DeliveryStatus = "Yolda";
            order.CourierAssignedAt = DateTime.Now;
            db.SaveChanges();
            RefreshCourierPanel();
            CyvatixDialog.ShowSuccess($"Paket {courier.Name} isimli kuryeye verildi ve YOLDA durumuna alındı.", "KURYE");
        }
    }
}
