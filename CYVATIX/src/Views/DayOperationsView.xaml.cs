/*
 * Shows and controls the working-day session: it reads the newest open DaySession to fill the
 * status card, the figures and the history grid, and it lets the user start or end a day and save
 * end-of-day preferences. Each handler opens its own AppDbContext and calls LoadData afterwards,
 * so the screen shows the saved change. Ending a day closes and saves the session before it tries
 * to write the report.
 */
using CYVATIX.Data;
using CYVATIX.Models;
using CYVATIX.Services;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CYVATIX.Views;

public partial class DayOperationsView : UserControl
{
    /// <summary>
    /// Started on Loaded and stopped on Unloaded, so ticks run only while the control is in the
    /// visual tree.
    /// </summary>
    readonly System.Windows.Threading.DispatcherTimer periodRefreshTimer = new()
    {
        Interval = TimeSpan.FromSeconds(15)
    };

    public DayOperationsView()
    {
        InitializeComponent();
        // Loaded can fire again each time the view returns to the tree, so data is reloaded here
        // as well as at the end of the constructor.
        Loaded += (_,_) =>
        {
            LoadData();
            periodRefreshTimer.Start();
        };
        Unloaded += (_,_) => periodRefreshTimer.Stop();
        periodRefreshTimer.Tick += (_,_) =>
        {
            try
            {
                // Sayfa gerçekten görünürken panel oturum tablosundan otomatik tazelenir.
                if (IsVisible) LoadData();
            }
            catch
            {
                // Otomatik arka plan yenilemede kısa hata geçici olarak atlanır; ekrandaki son veri korunur.
            }
        };
        // These lists must exist before LoadSettings, which selects items by equal string; the
        // two-digit format is what lets a stored 7 match "07".
        AutoEndHourBox.ItemsSource = Enumerable.Range(0,24).Select(x => x.ToString("00")).ToList();
        AutoEndMinuteBox.ItemsSource = Enumerable.Range(0,60).Select(x => x.ToString("00")).ToList();
        LoadSettings();
        LoadData();
    }

    void LoadSettings()
    {
        var s = DayEndSettingsService.Load();
        AutoEndCheck.IsChecked = s.AutoEndEnabled;
        OpenOrderCheck.IsChecked = s.BlockWhenOpenOrders;
        PrintReportCheck.IsChecked = s.PrintReport;
        // Clamping keeps the selection inside the list: a stored Hour of 25 selects "23" instead
        // of matching nothing.
        AutoEndHourBox.SelectedItem = Math.Clamp(s.Hour,0,23).ToString("00");
        AutoEndMinuteBox.SelectedItem = Math.Clamp(s.Minute,0,59).ToString("00");
    }

    void LoadData()
    {
        using var db = new AppDbContext();
        var open = db.DaySessions.Where(x=>x.IsOpen).OrderByDescending(x=>x.StartedAt).FirstOrDefault();
        var start = open?.StartedAt ?? DateTime.Now;

        // Counts every order flagged open, without the positive-quantity filter that EndDay_Click
        // applies, so this can be higher than the figure that blocks day end.
        var openOrders = db.RestaurantOrders.Count(x=>x.IsOpen);
        // This has only a lower bound, so every cash row dated at or after the session start is
        // counted.
        var movements = open is null ? 0 : db.CashTransactions.Count(x=>x.Date >= start);

        // Gün Başı - Gün Sonu aralığı tek yerden okunur.
        var summary = open is null
            ? new CYVATIX.Services.PaymentSummary()
            : CYVATIX.Services.PaymentSummaryService.Calculate(db,start,DateTime.Now.AddTicks(1));

        // With no open day this is an empty summary; otherwise its end bound is one tick past now,
        // so a payment stamped at this instant is not cut off.
        SalesTotalText.Text = summary.Total.ToString("N2") + " ₺";
        SalesTotalText.ToolTip = open is null ? "Açık gün yok" : $"Gün başı {open.StartedAt:dd.MM.yyyy HH:mm:ss} - şimdi\nYalnız bu dönemde tahsil edilen nakit, kart ve yemek çeki.\nTakvim günü raporuyla aynı saat aralığı olmayabilir.";
        OpenOrdersText.Text = openOrders.ToString();
        CashMovementText.Text = movements.ToString();

        if(open is not null)
        {
            DayStatusText.Text = "● GÜN AÇIK";
            DayStatusDetail.Text = $"Gün başı: {open.StartedAt:dd.MM.yyyy HH:mm:ss}";
            StatusBorder.Background = new SolidColorBrush(Color.FromRgb(231,247,248));
            StartDayButton.IsEnabled = false;
            EndDayButton.IsEnabled = true;
        }
        else
        {
            DayStatusText.Text = "● GÜN KAPALI";
            DayStatusDetail.Text = "Yeni satış günü için Gün Başı yapın.";
            StatusBorder.Background = new SolidColorBrush(Color.FromRgb(255,239,239));
            StartDayButton.IsEnabled = true;
            EndDayButton.IsEnabled = false;
        }

        // Take(100) picks the newest sessions in the database; the projection runs in memory after
        // ToList and builds the formatted dates and the "-" and "----" placeholders.
        HistoryGrid.ItemsSource = db.DaySessions.OrderByDescending(x=>x.StartedAt).Take(100).ToList()
            .Select(x => new
            {
                Durum = x.IsOpen ? "AÇIK" : "KAPALI",
                Baslangic = x.StartedAt.ToString("dd.MM.yyyy HH:mm:ss"),
                Bitis = x.EndedAt?.ToString("dd.MM.yyyy HH:mm:ss") ?? "----",
                AcanKisi = string.IsNullOrWhiteSpace(x.StartedBy) ? "-" : x.StartedBy,
                KapatanKisi = string.IsNullOrWhiteSpace(x.EndedBy) ? "-" : x.EndedBy
            })
            .ToList();
    }

    void StartDay_Click(object sender,RoutedEventArgs e)
    {
        using var db = new AppDbContext();
        // Only one open session is allowed here; LoadData and EndDay_Click each take only the
        // newest open one.
        if(db.DaySessions.Any(x=>x.IsOpen))
        {
            MessageBox.Show("Zaten açık bir çalışma günü var.");
            return;
        }

        var startedAt = DateTime.Now;
        db.DaySessions.Add(new DaySession
        {
            StartedAt = startedAt,
            StartedBy = CYVATIX.Services.UserSession.DisplayName,
            IsOpen = true
        });
        db.SaveChanges();
        // Runs only after SaveChanges, with the same timestamp that was stored as StartedAt.
        CYVATIX.Services.DailyOrderNumberService.ResetForNewDay(startedAt);

        MessageBox.Show($"Gün başı yapıldı.\n{startedAt:dd.MM.yyyy HH:mm:ss}\n\nGün başı kaydı Gün Sonu Raporları bölümüne işlendi.","GÜN BAŞI",MessageBoxButton.OK,MessageBoxImage.Information);
        LoadData();
    }

    void EndDay_Click(object sender,RoutedEventArgs e)
    {
        using var db = new AppDbContext();

        // Üç parça salata / aynı çorba vb. gruplanmış temassız satırlarda miktar 0.00 olabilir.
        // Gün sonu da bu sadeleşmiş gerçek açık adisyon sayısını kullanır.
        CYVATIX.Services.RestaurantOrderService.CleanupEmptyOpenOrders(db);

        var open = db.DaySessions.Where(x=>x.IsOpen).OrderByDescending(x=>x.StartedAt).FirstOrDefault();
        if(open is null)
        {
            MessageBox.Show("Açık çalışma günü bulunmuyor.");
            return;
        }

        // These are ids of orders with at least one item whose Quantity is above zero; an order
        // whose items all show 0.00 is not counted as open.
        var realOpenIds = db.RestaurantOrderItems
            .Where(x=>x.Quantity > 0)
            .Select(x=>x.RestaurantOrderId)
            .Distinct()
            .ToList();

        var openOrders = db.RestaurantOrders.Count(x=>x.IsOpen && realOpenIds.Contains(x.Id));
        // Reads the checkbox as it is on screen, not the saved setting, so a tick that was never
        // saved still blocks.
        if(OpenOrderCheck.IsChecked == true && openOrders > 0)
        {
            MessageBox.Show($"Gün sonu yapılamadı. {openOrders} açık adisyon bulunuyor.","GALRELIX Gün Sonu",MessageBoxButton.OK,MessageBoxImage.Warning);
            return;
        }

        // Captured before the prompt, so the stored close time is the one shown there and not the
        // moment Yes is clicked.
        var endedAt = DateTime.Now;
        var answer = MessageBox.Show($"Gün sonu yapılsın mı?\n\nGün Başı: {open.StartedAt:dd.MM.yyyy HH:mm:ss}\nGün Sonu: {endedAt:dd.MM.yyyy HH:mm:ss}\n\nKapanış tarih ve saati Gün Sonu Raporları bölümüne kaydedilecek.","GÜN SONU",MessageBoxButton.YesNo,MessageBoxImage.Question);
        if(answer != MessageBoxResult.Yes) return;

        open.EndedAt = endedAt;
        open.EndedBy = CYVATIX.Services.UserSession.DisplayName;
        open.IsOpen = false;
        db.SaveChanges();

        var autoReportMessage = "";
        // Printing follows the saved setting, loaded fresh here; a failure that returns a blank
        // error adds no message.
        if(DayEndSettingsService.Load().PrintReport)
        {
            if(DayEndReportService.TrySavePdf(open.StartedAt,endedAt,open.StartedBy,open.EndedBy,out var path,out var error)) autoReportMessage = $"\n\nGün sonu raporu otomatik kaydedildi:\n{path}";
            else if(!string.IsNullOrWhiteSpace(error)) autoReportMessage = "\n\nRapor kaydedilemedi: " + error;
        }
        MessageBox.Show($"Gün sonu tamamlandı. Gün başı ve gün sonu tarih/saat bilgileri raporlara kaydedildi.{autoReportMessage}","GÜN SONU",MessageBoxButton.OK,MessageBoxImage.Information);
        LoadData();
    }

    void SaveSettings_Click(object sender,RoutedEventArgs e)
    {
        // Starts from the stored settings and overwrites the five values edited here before
        // saving.
        var s = DayEndSettingsService.Load();
        s.AutoEndEnabled = AutoEndCheck.IsChecked == true;
        s.BlockWhenOpenOrders = OpenOrderCheck.IsChecked == true;
        s.PrintReport = PrintReportCheck.IsChecked == true;
        // With no selection TryParse fails, so the time falls back to 23:59.
        s.Hour = int.TryParse(AutoEndHourBox.SelectedItem?.ToString(),out var h)?h:23;
        s.Minute = int.TryParse(AutoEndMinuteBox.SelectedItem?.ToString(),out var m)?m:59;
        DayEndSettingsService.Save(s);

        MessageBox.Show($"Gün işlemleri tercihleri kaydedildi.\n\nOtomatik Gün Sonu: {(s.AutoEndEnabled ? "AKTİF" : "PASİF")}\nSaat: {s.Hour:00}:{s.Minute:00}","GALRELIX RESTORAN");
    }
}
