/*
 * Shows one day's incoming-call log in a read-only grid whose layout is built entirely in code.
 * The constructor places a date picker and a refresh button above four bound columns. Load runs
 * when the window loads, when the date changes and when refresh is clicked. Each run opens its own
 * database context, reads that day's calls newest first and turns them into private Row objects
 * for the grid. Each row's background colour is set from its answered flag as the row is loaded.
 */
using CYVATIX.Data;
using CYVATIX.Models;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace CYVATIX.Views;

public sealed class CallerHistoryWindow : Window
{
    /// <summary>
    /// AutoGenerateColumns is off, so only the four columns added in the constructor appear, even
    /// though Row also exposes Id and Answered.
    /// </summary>
    private readonly DataGrid grid = new() { AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false };
    private readonly DatePicker date = new() { SelectedDate = DateTime.Today };
    public CallerHistoryWindow()
    {
        Title = "ARAYAN MÜŞTERİLER"; Width = 980; Height = 680; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var panel = new DockPanel { Margin = new Thickness(16) };
        var top = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
        top.Children.Add(new TextBlock { Text = "Gün:", VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeights.Bold });
        date.Margin = new Thickness(8, 0, 8, 0);
        top.Children.Add(date);
        var refresh = new Button { Content = "YENİLE", Padding = new Thickness(18, 7, 18, 7) };
        refresh.Click += (_, _) => Load();
        top.Children.Add(refresh);
        DockPanel.SetDock(top, Dock.Top);
        panel.Children.Add(top);
        grid.Columns.Add(new DataGridTextColumn { Header = "SAAT", Binding = new Binding("CalledAt") { StringFormat = "HH:mm:ss" }, Width = 100 });
        grid.Columns.Add(new DataGridTextColumn { Header = "MÜŞTERİ", Binding = new Binding("CustomerName"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        grid.Columns.Add(new DataGridTextColumn { Header = "TELEFON", Binding = new Binding("Phone"), Width = 180 });
        grid.Columns.Add(new DataGridTextColumn { Header = "DURUM", Binding = new Binding("StatusText"), Width = 150 });
        // LoadingRow fires whenever a row is prepared for display, including reused rows, so the
        // brush is set again on every pass and always follows the row's current item.
        grid.LoadingRow += (_, e) => { if (e.Row.Item is Row r) e.Row.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(r.Answered ? "#DCFCE7" : "#FEE2E2")!); };
        panel.Children.Add(grid);
        Content = panel;
        date.SelectedDateChanged += (_, _) => Load();
        Loaded += (_, _) => Load();
    }

    private void Load()
    {
        using var db = new AppDbContext();
        var day = date.SelectedDate ?? DateTime.Today;
        // The half-open range [day, day + 1 day) keeps a call at exactly midnight out of the
        // previous day. Filtering and ordering run in the database, while AsEnumerable moves the
        // name fallback into memory.
        grid.ItemsSource = db.CallerCallLogs
            .Where(x => x.CalledAt >= day && x.CalledAt < day.AddDays(1))
            .OrderByDescending(x => x.CalledAt)
            .AsEnumerable()
            .Select(x => new Row
            {
                Id = x.Id,
                CalledAt = x.CalledAt,
                Phone = x.Phone,
                CustomerName = string.IsNullOrWhiteSpace(x.CustomerName) ? "KAYITSIZ MÜŞTERİ" : x.CustomerName,
                Answered = x.Answered
            })
            .ToList();
    }

    /// <summary>
    /// Grid-only projection of a call log entry; StatusText is worked out from Answered, so the two
    /// can never disagree.
    /// </summary>
    private sealed class Row
    {
        public int Id { get; set; }
        public DateTime CalledAt { get; set; }
        public string Phone { get; set; } = "";
        public string CustomerName { get; set; } = "";
        public bool Answered { get; set; }
        public string StatusText => Answered ? "CEVAP VERİLDİ" : "CEVAPSIZ";
    }
}
