/*
 * A test dialog that runs three checks one after another on each click: a LAN search for main
 * tills, a probe of this machine's own UDP discovery port, and an HTTP GET of this machine's
 * /health endpoint. The two local probes turn their own errors into a "yanıt yok" text, so a
 * failing probe does not hide the search result. An exception from the LAN search skips both
 * probes and shows "Test yapılamadı" instead. The button is disabled while a run is in progress.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using CYVATIX.Services;

namespace CYVATIX.Views;

/// <summary>
/// Yerel kasa testi: aynı ağdaki ANA KASA'ları keşif mesajıyla arar ve bulunanları listeler; bu
/// kasanın kendi keşif servisini ve REST veri servisini de 127.0.0.1 üzerinden sorar.
/// </summary>
public sealed class LocalCashTestWindow : Window
{
    private readonly TextBlock result = new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,10,0,0)};
    private readonly Button testButton = new Button{Content="TEST ET",Padding=new Thickness(12,6,12,6),HorizontalAlignment=HorizontalAlignment.Left};

    public LocalCashTestWindow()
    {
        Title = "Yerel Kasa Testi";
        Width = 480;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var panel = new StackPanel{Margin=new Thickness(20)};
        panel.Children.Add(new TextBlock{Text="Aynı Wi‑Fi / LAN ağındaki GALRELIX ANA KASA aranır; bu kasanın keşif ve REST servisleri de sorulur.",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,10)});
        panel.Children.Add(testButton);
        panel.Children.Add(result);
        var close = new Button{Content="KAPAT",Padding=new Thickness(12,6,12,6),Margin=new Thickness(0,12,0,0),HorizontalAlignment=HorizontalAlignment.Right};
        close.Click += (_,_)=>Close();
        panel.Children.Add(close);
        Content = panel;
        testButton.Click += async (_,_)=>
        {
            // Disabling the button keeps a second click from starting an overlapping run, and the
            // finally block enables it again even after an error.
            testButton.IsEnabled = false;
            result.Text = "ANA KASA aranıyor...";
            try
            {
                var offers = await LanDiscoveryService.DiscoverAsync();
                result.Text = offers.Count == 0
                    ? "ANA KASA bulunamadı. ANA KASAYI HAZIRLA yapılmış ve ana ekran açık olmalı."
                    : "Bulunan ANA KASA:\n" + string.Join("\n", offers.Select(o => o.MachineName + " • " + o.Server));
                // The expression is evaluated left to right, so the health request starts only
                // after the discovery probe has answered or timed out.
                result.Text += "\n\nBU KASA keşif servisi: " + await AskDiscoveryAsync() + "\nBU KASA REST veri servisi: " + await AskHealthAsync();
            }
            catch (Exception ex) { result.Text = "Test yapılamadı: " + ex.Message; }
            finally { testButton.IsEnabled = true; }
        };
    }

    /// <summary>
    /// Sends the discovery message to this machine's own discovery port and returns the answer.
    /// </summary>
    private static async Task<string> AskDiscoveryAsync()
    {
        try
        {
            // Port 0 lets the operating system pick a free local port, and the reply comes back to
            // this same socket.
            using var udp = new UdpClient(0);
            var msg = Encoding.UTF8.GetBytes("CYVATIX_DISCOVER_V1");
            await udp.SendAsync(msg, msg.Length, new IPEndPoint(IPAddress.Loopback, LanDiscoveryService.Port));
            // Waits at most 1.8 seconds for a reply. On timeout the cancelled receive throws, and
            // the catch below turns that into "yanıt yok".
            using var cts = new CancellationTokenSource(1800);
            // Only the first datagram received is decoded, as UTF-8.
            return Encoding.UTF8.GetString((await udp.ReceiveAsync(cts.Token)).Buffer);
        }
        catch (Exception ex) { return "yanıt yok (" + ex.Message + ")"; }
    }

    /// <summary>
    /// Asks this machine's REST data service for /health on the saved service port.
    /// </summary>
    private static async Task<string> AskHealthAsync()
    {
        // Uses the saved service port when it is positive; a port of 0 falls back to DefaultPort.
        var port = DatabaseSettingsService.Current.ServicePort > 0 ? DatabaseSettingsService.Current.ServicePort : GalrelixRestDataService.DefaultPort;
        try
        {
            // Uses a fresh client per call with a 3-second timeout, disposed when the call
            // returns.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
            return await http.GetStringAsync($"http://127.0.0.1:{port}/health");
        }
        catch (Exception ex) { return "yanıt yok (" + ex.Message + ")"; }
    }
}
