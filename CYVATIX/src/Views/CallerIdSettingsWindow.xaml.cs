/*
 * Edits the caller-ID settings record and shows the address a phone should send calls to. LoadData
 * reads the first settings row, or fresh defaults when the table is empty, into the controls.
 * Save_Click checks the port, writes the controls back and inserts the record when it is new.
 * ResolveMainCashIp works out the IPv4 address used in the status text and the Android URL.
 * Activate and Deactivate change only the checkbox and label, so nothing is stored until Save is
 * clicked.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows;
using CYVATIX.Data;
using CYVATIX.Models;
using CYVATIX.Services;

namespace CYVATIX.Views;

public partial class CallerIdSettingsWindow : Window
{
    public CallerIdSettingsWindow()
    {
        InitializeComponent();
        LoadData();
    }

    private static string ResolveMainCashIp()
    {
        var settings = DatabaseSettingsService.Current;
        if (string.Equals(settings.Role, "Client", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(settings.Server))
        {
            var configured = settings.Server.Trim();
            if (IPAddress.TryParse(configured, out var ip) && ip.AddressFamily == AddressFamily.InterNetwork)
                return ip.ToString();

            try
            {
                var resolved = Dns.GetHostAddresses(configured)
                    .FirstOrDefault(x => x.AddressFamily == AddressFamily.InterNetwork);
                return resolved?.ToString() ?? configured;
            }
            catch
            {
                return configured;
            }
        }

        return LocalNetworkInfo.GetLanIp();
    }

    private void LoadData()
    {
        using var db = new AppDbContext();
        // Only the first settings row is read. The default object made for an empty table is not
        // added here, so opening the window writes nothing.
        var cfg = db.CallerIdSettings.FirstOrDefault() ?? new CallerIdSetting();
        var mainCashIp = ResolveMainCashIp();
        MainCashIpBox.Text = mainCashIp;
        // A loopback address counts as not found, because other devices on the network cannot
        // reach it.
        MainCashIpStatus.Text = string.IsNullOrWhiteSpace(mainCashIp) || mainCashIp == "127.0.0.1"
            ? "ANA KASA IP BULUNAMADI"
            : $"BULUNDU • ANA KASA: {mainCashIp}";
        CallerEnabledCheck.IsChecked = cfg.Enabled;
        CallerStatusText.Text = cfg.Enabled ? "AKTİF" : "PASİF";
        // Any mode other than "FIXED_TCP", including empty or null, selects the mobile option.
        MobileCallerRadio.IsChecked = cfg.Mode != "FIXED_TCP";
        FixedCallerRadio.IsChecked = cfg.Mode == "FIXED_TCP";
        CallerIpBox.Text = string.IsNullOrWhiteSpace(cfg.IpAddress) ? "0.0.0.0" : cfg.IpAddress;
        CallerPortBox.Text = cfg.Port.ToString();
        CallerBridgeUrlText.Text = $"Android: http://{mainCashIp}:{cfg.Port}/android/caller?phone=05xxxxxxxxx";
    }

    private void Save_Click(object s, RoutedEventArgs e)
    {
        // The port is checked before the database is opened, so invalid input exits with nothing
        // read or written.
        if (!int.TryParse(CallerPortBox.Text, out var port) || port < 1 || port > 65535)
        { MessageBox.Show("Port numarası geçersiz."); return; }

        using var db = new AppDbContext();
        var cfg = db.CallerIdSettings.FirstOrDefault() ?? new CallerIdSetting();
        cfg.Enabled = CallerEnabledCheck.IsChecked == true;
        cfg.Mode = FixedCallerRadio.IsChecked == true ? "FIXED_TCP" : "MOBILE_HTTP_TCP";
        cfg.IpAddress = string.IsNullOrWhiteSpace(CallerIpBox.Text) ? "0.0.0.0" : CallerIpBox.Text.Trim();
        cfg.Port = port;
        // Id 0 means the object is the unsaved default, so it must be added. A loaded record is
        // already tracked, and SaveChanges updates it.
        if (cfg.Id == 0) db.CallerIdSettings.Add(cfg);
        db.SaveChanges();

        var mainCashIp = ResolveMainCashIp();
        MainCashIpBox.Text = mainCashIp;
        MainCashIpStatus.Text = $"BULUNDU • ANA KASA: {mainCashIp}";
        CallerBridgeUrlText.Text = $"Android: http://{mainCashIp}:{port}/android/caller?phone=05xxxxxxxxx";
        MessageBox.Show("Caller ID ayarları kaydedildi. Program yeniden açıldığında dinleme servisi yeni ayarla başlar.", "GALRELIX RESTORAN");
    }

    private void Test_Click(object s, RoutedEventArgs e)
    {
        // Opens the incoming-call popup modally with a sample number, so its look can be checked
        // without a real call or any change to settings.
        new IncomingCallerWindow("05321234567", "Android") { Owner = this }.ShowDialog();
    }

    private void Close_Click(object s, RoutedEventArgs e) => Close();

    private void Activate_Click(object sender, RoutedEventArgs e)
    {
        // Changes only the controls; the database is written only by Save_Click.
        CallerEnabledCheck.IsChecked = true;
        CallerStatusText.Text = "AKTİF";
    }

    private void Deactivate_Click(object sender, RoutedEventArgs e)
    {
        CallerEnabledCheck.IsChecked = false;
        CallerStatusText.Text = "PASİF";
    }
}
