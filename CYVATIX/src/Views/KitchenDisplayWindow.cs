/*
 * Polls the database every two seconds for orders sent to the kitchen but not yet marked ready,
 * and shows them as cards in three columns chosen by order channel. Each refresh rebuilds every
 * card from scratch. It plays a sound when an order id appears that the previous refresh did not
 * see. Each card lists the sent lines plus any returns recorded since sending. A card's HAZIR
 * button stamps the order ready, adds a waiter-call row announcing it, saves, and refreshes at
 * once so the card drops out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using CYVATIX.Data;
using CYVATIX.Models;

namespace CYVATIX.Views
{
    public sealed class KitchenDisplayWindow : Window
    {
        /// <summary>
        /// Refresh clears and refills these column panels on every tick, so they keep no cards
        /// between refreshes.
        /// </summary>
        private readonly StackPanel tablePanel = new();
        private readonly StackPanel quickPanel = new();
        private readonly StackPanel packagePanel = new();
        /// <summary>
        /// Started only after the first refresh on Loaded, and stopped on Closed so ticks stop
        /// hitting the database.
        /// </summary>
        private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(2) };
        /// <summary>
        /// Holds the ids shown by the previous refresh. The flag stays false until the first
        /// refresh, so orders already waiting at startup make no sound.
        /// </summary>
        private readonly HashSet<int> knownKitchenOrderIds = new();
        private bool kitchenSoundPrimed;

        public KitchenDisplayWindow()
        {
            Title = "GALRELIX MUTFAK EKRANI";
            Width = 1280; Height = 800; WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = new SolidColorBrush(Color.FromRgb(245, 247, 250));
            Grid grid = new() { Margin = new Thickness(14) };
            grid.ColumnDefinitions.Add(new());
            grid.ColumnDefinitions.Add(new());
            grid.ColumnDefinitions.Add(new());
            grid.Children.Add(Column("MASA SİPARİŞİ", tablePanel, "#FFF7ED", 0));
            grid.Children.Add(Column("HIZLI SATIŞ", quickPanel, "#ECFDF5", 1));
            grid.Children.Add(Column("PAKET SİPARİŞİ", packagePanel, "#EFF6FF", 2));
            Content = grid;
            timer.Tick += (_, _) => Refresh();
            Loaded += (_, _) => { Refresh(); timer.Start(); };
            Closed += (_, _) => timer.Stop();
        }
        /// <summary>
        /// Wraps a panel in a framed column: the title is docked on top, the panel scrolls below,
        /// and the frame is placed in grid column col. bg must be a colour string BrushConverter
        /// can parse, such as "#FFF7ED".
        /// </summary>
        private static Border Column(string title, StackPanel panel, string bg, int col)
        {
            DockPanel outer = new();
            TextBlock head = new() { Text = title, FontSize = 20, FontWeight = FontWeights.ExtraBold, Margin = new Thickness(4, 2, 4, 12), HorizontalAlignment = HorizontalAlignment.Center };
            DockPanel.SetDock(head, Dock.Top); outer.Children.Add(head);
            outer.Children.Add(new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            Border frame = new()
            {
                Child = outer,
                Background = (Brush)new BrushConverter().ConvertFromString(bg),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(10),
                Margin = new Thickness(5),
                BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
                BorderThickness = new Thickness(1)
            };
            Grid.SetColumn(frame, col);
            return frame;
        }
        private void Refresh()
        {
            using AppDbContext db = new();
            // Orders that were sent to the kitchen but are not yet ready, oldest send first, with
            // ties broken by id.
            var orders = db.RestaurantOrders.Where(x => x.KitchenSentAt != null && x.KitchenReadyAt == null).OrderBy(x => x.KitchenSentAt).ThenBy(x => x.Id).ToList();
            var currentIds = orders.Select(x => x.Id).ToHashSet();
            // For example, previous ids {4,5} and current ids {5,6}: 6 is new, so the sound plays.
            // Current ids {5} play nothing.
            bool hasNewOrder = kitchenSoundPrimed && currentIds.Any(id => !knownKitchenOrderIds.Contains(id));
            // The set is replaced, not merged, so an id that leaves and later reappears counts as
            // new again. A failing sound is swallowed so the refresh still runs.
            if (hasNewOrder) { try { System.Media.SystemSounds.Exclamation.Play(); } catch { } } knownKitchenOrderIds.Clear(); foreach (int id in currentIds) knownKitchenOrderIds.Add(id); kitchenSoundPrimed = true;
            tablePanel.Children.Clear(); quickPanel.Children.Clear(); packagePanel.Children.Clear();
            foreach (RestaurantOrder o in orders)
            {
                // Any channel not listed, including null, falls through to the table column.
                StackPanel targetPanel = o.OrderChannel switch { "Paket Satış" => packagePanel, "Hızlı Satış" or "Numaratör Satış" or "KIOSK" => quickPanel, _ => tablePanel };
                targetPanel.Children.Add(OrderCard(db, o));
            }
            // Adds a placeholder to each column left without cards.
            EmptyIfNeeded(tablePanel); EmptyIfNeeded(quickPanel); EmptyIfNeeded(packagePanel);
        }
        /// <summary>
        /// Builds one card with its own queries for the table, the lines and the returns, all on
        /// the caller's context.
        /// </summary>
        private UIElement OrderCard(AppDbContext db, RestaurantOrder o)
        {
            RestaurantTable? table = db.RestaurantTables.Find(o.RestaurantTableId);
            // Only lines that actually went to the kitchen, meaning a positive sent quantity.
            List<RestaurantOrderItem> lines = db.RestaurantOrderItems.Where(x => x.RestaurantOrderId == o.Id && x.SentToKitchenQuantity > 0).OrderBy(x => x.Id).ToList();
            StackPanel panel = new();
            // The table name is used for other channels; with no table found, the channel text is
            // shown.
            string heading = o.OrderChannel == "Hızlı Satış" ? "HIZLI SATIŞ" : o.OrderChannel == "Paket Satış" ? "PAKET" : table?.Name ?? o.OrderChannel;
            // Display numbers are padded to three digits, so 7 shows as "NO 007". sentAt falls
            // back to OpenedAt when KitchenSentAt is null.
            panel.Children.Add(new TextBlock { Text = (o.DisplayOrderNo > 0 ? $"NO {o.DisplayOrderNo:000} • " : "") + heading + " • #" + o.Id, FontSize = 17, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap }); DateTime sentAt = o.KitchenSentAt ?? o.OpenedAt;
            // Whole minutes, floored: 5m59s shows 5, and a send time in the future shows 0.
            int minutes = Math.Max(0, (int)Math.Floor((DateTime.Now - sentAt).TotalMinutes));
            panel.Children.Add(new TextBlock { Text = $"⏱ {minutes} dk mutfakta", FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Color.FromRgb(180, 83, 9)), Margin = new Thickness(0, 4, 0, 5) });

            // Only returns dated at or after the kitchen send time.
            List<RestaurantReturnRecord> returns = db.RestaurantReturnRecords
                .Where(x => x.RestaurantOrderId == o.Id && x.Date >= sentAt)
                .OrderBy(x => x.Date).ThenBy(x => x.Id).ToList();
            // Sums quantities per trimmed name, ignoring case, so returns "Ayran" 1 and "ayran " 2
            // land under one key as 3.
            var returnedByProduct = returns
                .GroupBy(x => (x.ProductName ?? string.Empty).Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Sum(x => x.Quantity), StringComparer.OrdinalIgnoreCase);
            // Records names already marked on an item line, so the later loop lists only returns
            // without a matching line.
            HashSet<string> shownReturns = new(StringComparer.OrdinalIgnoreCase);

            foreach (RestaurantOrderItem i in lines)
            {
                string productName = (i.ProductName ?? string.Empty).Trim();
                // A missing name leaves returnedQty at 0, so the line renders normally.
                returnedByProduct.TryGetValue(productName, out decimal returnedQty);
                bool isReturned = returnedQty > 0;
                string text = $"{i.SentToKitchenQuantity:0.##} x {i.ProductName}" + (isReturned ? $"  —  İADE EDİLDİ ({returnedQty:0.##})" : "");
                panel.Children.Add(new TextBlock { Text = text, FontSize = 14, Margin = new Thickness(0, 3, 0, 0), TextWrapping = TextWrapping.Wrap, FontWeight = isReturned ? FontWeights.Bold : FontWeights.Normal, Foreground = isReturned ? new SolidColorBrush(Color.FromRgb(185, 28, 28)) : Brushes.Black });
                if (isReturned) shownReturns.Add(productName);
            }
            // Each unmatched return record gets its own line, so repeated records for one name are
            // not summed here.
            foreach (RestaurantReturnRecord r in returns.Where(x => !shownReturns.Contains((x.ProductName ?? string.Empty).Trim())))
                panel.Children.Add(new TextBlock { Text = $"{r.Quantity:0.##} x {r.ProductName} — İADE EDİLDİ", FontSize = 14, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Color.FromRgb(185, 28, 28)), Margin = new Thickness(0, 3, 0, 0), TextWrapping = TextWrapping.Wrap });
            // The customer line appears only for package orders that have a name or a phone.
            if (o.OrderChannel == "Paket Satış" && (!string.IsNullOrWhiteSpace(o.CustomerName) || !string.IsNullOrWhiteSpace(o.CustomerPhone)))
                panel.Children.Add(new TextBlock { Text = o.CustomerName + " • " + o.CustomerPhone, FontSize = 12, Foreground = Brushes.SlateGray, Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap });
            // Tag carries the order id that Ready reads back.
            Button b = new() { Content = "HAZIR", Tag = o.Id, Height = 44, Margin = new Thickness(0, 10, 0, 0), Background = new SolidColorBrush(Color.FromRgb(96, 165, 250)), Foreground = Brushes.White, FontSize = 15, FontWeight = FontWeights.Bold, BorderThickness = new Thickness(0) };
            b.Click += Ready; panel.Children.Add(b);
            return new Border { Child = panel, Background = Brushes.White, BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(12), Margin = new Thickness(0, 0, 0, 9) };
        }
        private static void EmptyIfNeeded(StackPanel p) { if (p.Children.Count == 0) p.Children.Add(new TextBlock { Text = "Bekleyen sipariş yok.", Foreground = Brushes.Gray, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 18, 0, 0) }); }
        private void Ready(object s, RoutedEventArgs e)
        {
            // Ignores senders that are not buttons holding an int Tag.
            if (s is not Button { Tag: int id }) return;
            using AppDbContext db = new();
            RestaurantOrder? o = db.RestaurantOrders.Find(id); if (o == null) return;
            o.KitchenReadyAt = DateTime.Now;
            // Only these channels get a delivery status; other orders keep theirs.
            if (o.OrderChannel == "Paket Satış")
                o.DeliveryStatus = "Hazır";
            else if (o.OrderChannel == "Hızlı Satış" || o.OrderChannel == "Numaratör Satış")
                o.DeliveryStatus = "Hazır";
            RestaurantTable? table = db.RestaurantTables.Find(o.RestaurantTableId);
            // A quick or numbered sale with display number 12 reads "Sipariş No 012". Otherwise
            // the table name is used, or "Sipariş #id" when no table is found.
            string readyArea = o.DisplayOrderNo > 0 && (o.OrderChannel == "Hızlı Satış" || o.OrderChannel == "Numaratör Satış")
                ? $"Sipariş No {o.DisplayOrderNo:000}" : table?.Name ?? $"Sipariş #{o.Id}";
            // Announces readiness through the waiter-call table, as a pending call carrying the
            // ready area as its name.
            db.QrWaiterCalls.Add(new QrWaiterCall { RestaurantTableId = o.RestaurantTableId, TableName = readyArea, CustomerNote = "SİPARİŞ HAZIR", RequestedAt = DateTime.Now, Status = "Bekliyor" });
            // Refreshing right after the save removes the card without waiting for the next tick.
            // The sound failure is swallowed as in Refresh.
            db.SaveChanges(); try { System.Media.SystemSounds.Asterisk.Play(); } catch { } Refresh();
        }
    }
}
