using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CYVATIX.Data;
using CYVATIX.Services;

namespace CYVATIX.Views;

/// <summary>
/// Garson uygulaması sayfası: telefonların açacağı adres ve QR kodu, Ek Kasa (/pc) adresi, sunucu
/// durumu, son gelen sipariş ve garson oturumlarını kapatma.
/// </summary>
public sealed class MobileWaiterView : UserControl
{
    private readonly MobileWaiterServer server;
    private readonly TextBlock status = new TextBlock{FontSize=16,Margin=new Thickness(0,0,0,8)};
    private readonly TextBlock lastOrder = new TextBlock{FontSize=14,Margin=new Thickness(0,8,0,8)};
    private readonly Image qr = new Image{Width=240,Height=240,HorizontalAlignment=HorizontalAlignment.Left};
    private readonly StackPanel waiters = new StackPanel();

    public MobileWaiterView(MobileWaiterServer server)
    {
        this.server = server;
        var panel = new StackPanel{Margin=new Thickness(24)};
        panel.Children.Add(new TextBlock{Text="GARSON UYGULAMA",FontSize=28,FontWeight=FontWeights.Bold,Margin=new Thickness(0,0,0,12)});
        panel.Children.Add(status);
        panel.Children.Add(qr);
        panel.Children.Add(lastOrder);
        panel.Children.Add(new TextBlock{Text="GARSONLAR",FontSize=18,FontWeight=FontWeights.Bold,Margin=new Thickness(0,12,0,6)});
        panel.Children.Add(waiters);
        Content = new ScrollViewer{Content=panel,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
        // BeginInvoke queues the update on this view's dispatcher, so the text block is only
        // touched on its own thread. The time is taken when the queued update runs.
        Action onOrder = () => Dispatcher.BeginInvoke(() => lastOrder.Text = "Son mobil sipariş: " + DateTime.Now.ToString("HH:mm:ss"));
        // Loaded subscribes and Unloaded removes the same delegate instance, so there is at most
        // one subscription while the page is shown.
        Loaded += (_,_)=>{ server.OrderReceived += onOrder; Refresh(); };
        // The handler is removed when the page is left, so the server does not keep this view alive.
        Unloaded += (_,_)=> server.OrderReceived -= onOrder;
    }

    private void Refresh()
    {
        var url = server.GetLocalUrl();
        // The Ek Kasa address swaps "/garson" for "/pc" in the same URL. A URL without "/garson"
        // is shown twice, unchanged.
        status.Text = server.IsRunning
            ? "Telefonlar aynı Wi‑Fi ağında şu adresi açar: " + url + "\nEk Kasa (tarayıcı): " + url.Replace("/garson", "/pc")
            : "Garson sunucusu çalışmıyor (port " + server.Port + "). Ana ekran birkaç saniye içinde yeniden başlatmayı dener.";
        // A QR failure leaves the image empty instead of breaking the page.
        try { qr.Source = QrCodeImageService.CreateBitmap(url); } catch { qr.Source = null; }
        // Rows are rebuilt from scratch because Refresh runs on every Loaded.
        waiters.Children.Clear();
        using var db = new AppDbContext();
        // Only active users with the role "Garson" are listed, in Id order.
        foreach (var u in db.Users.Where(x => x.IsActive && x.Role == "Garson").OrderBy(x => x.Id).ToList())
        {
            var row = new StackPanel{Orientation=Orientation.Horizontal,Margin=new Thickness(0,2,0,2)};
            row.Children.Add(new TextBlock{Text=u.FullName + " (" + u.Username + ")",Width=260,VerticalAlignment=VerticalAlignment.Center});
            var revoke = new Button{Content="OTURUMU KAPAT",Padding=new Thickness(10,4,10,4),Background=new SolidColorBrush(Color.FromRgb(220,38,38)),Foreground=Brushes.White};
            // The handler keeps just the id, not the entity from a context that is disposed when
            // Refresh returns.
            var userId = u.Id;
            revoke.Click += (_,_)=>{ server.RevokeUserSessions(userId); MessageBox.Show("Garsonun telefondaki oturumu kapatıldı.", "GALRELIX"); };
            row.Children.Add(revoke);
            waiters.Children.Add(row);
        }
    }
}
