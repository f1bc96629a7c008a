using System.Windows;
using System.Windows.Controls;
using CYVATIX.Services;

namespace CYVATIX.Views;

/// <summary>
/// Yerel kasa testi: aynı ağdaki ANA KASA'ları keşif mesajıyla arar ve bulunanları listeler.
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
        panel.Children.Add(new TextBlock{Text="Aynı Wi‑Fi / LAN ağındaki GALRELIX ANA KASA aranır.",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,10)});
        panel.Children.Add(testButton);
        panel.Children.Add(result);
        var close = new Button{Content="KAPAT",Padding=new Thickness(12,6,12,6),Margin=new Thickness(0,12,0,0),HorizontalAlignment=HorizontalAlignment.Right};
        close.Click += (_,_)=>Close();
        panel.Children.Add(close);
        Content = panel;
        testButton.Click += async (_,_)=>
        {
            testButton.IsEnabled = false;
            result.Text = "ANA KASA aranıyor...";
            try
            {
                var offers = await LanDiscoveryService.DiscoverAsync();
                result.Text = offers.Count == 0
                    ? "ANA KASA bulunamadı. ANA KASAYI HAZIRLA yapılmış ve ana ekran açık olmalı."
                    : "Bulunan ANA KASA:\n" + string.Join("\n", offers.Select(o => o.MachineName + " • " + o.Server));
            }
            catch (Exception ex) { result.Text = "Test yapılamadı: " + ex.Message; }
            finally { testButton.IsEnabled = true; }
        };
    }
}
