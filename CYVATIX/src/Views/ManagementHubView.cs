using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CYVATIX.Services;

namespace CYVATIX.Views;

/// <summary>
/// The management page: one tile a module. A tile hands its key to MainWindow's
/// OpenManagementModule, which checks the permission and opens the module; the system test
/// opens here, with the Plus status MainWindow last read.
/// </summary>
public sealed class ManagementHubView : UserControl
{
    /// <summary>
    /// Array order is tile order. Each key goes unchanged to openModule, including "back", which
    /// gets an ordinary tile like the rest.
    /// </summary>
    private static readonly (string Key, string Title)[] Modules =
    {
        ("users", "KULLANICILAR"), ("tables", "MASA YÖNETİMİ"), ("products", "ÜRÜNLER"),
        ("product_import", "ÜRÜN AKTAR"), ("stock", "STOK"), ("recipe", "REÇETE"),
        ("settings", "AYARLAR"), ("sales_screen_settings", "SATIŞ EKRANI"), ("display_layout", "EKRAN DÜZENİ"),
        ("okc", "ÖKC / YAZAR KASA"), ("callerid", "ARAYAN NUMARA"), ("caller_history", "ARAMA GEÇMİŞİ"),
        ("counter_settings", "NUMARATÖR"), ("kitchen_screen", "MUTFAK EKRANI"), ("printer_routing", "YAZICI YÖNLENDİRME"),
        ("reports", "RAPORLAR"), ("orders", "SİPARİŞLER"), ("day", "GÜN İŞLEMLERİ"),
        ("income", "GELİR / GİDER"), ("cash", "KASA"), ("sube_takip", "ŞUBE TAKİP"),
        ("patron", "PATRON CEBİ"), ("qrmenu", "ONLINE QR MENÜ"), ("qrmenu_standard", "QR MENÜ"),
        ("license", "KURUMSAL DURUM"), ("backup", "YEDEK / GÜNCELLEME"), ("health", "TEKNİK SERVİS"),
        ("db_reset", "VERİ SIFIRLAMA"), ("back", "GERİ")
    };

    public ManagementHubView(Action<string> openModule, Func<CentralLicenseStatus?> plusStatus)
    {
        var tiles = new WrapPanel { Margin = new Thickness(16) };
        // The foreach variable is a fresh copy on each pass, so every tile's lambda keeps its own
        // key.
        foreach (var (key, title) in Modules)
            tiles.Children.Add(Tile(title, () => openModule(key)));
        // Added after the module tiles, so the system test is always the last tile. plusStatus is
        // not called while the page is built; it runs whenever the test window invokes the
        // delegate, and the null-forgiving operator lets a null status through unchanged.
        tiles.Children.Add(Tile("SİSTEM TESTİ", () =>
            new GalrelixSystemTestWindow(() => plusStatus()!) { Owner = Window.GetWindow(this) }.ShowDialog()));

        var root = new DockPanel { Background = new SolidColorBrush(Color.FromRgb(245, 243, 250)) };
        var header = new TextBlock
        {
            Text = "YÖNETİM",
            FontSize = 26,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(20, 16, 20, 0),
            Foreground = new SolidColorBrush(Color.FromRgb(38, 20, 68))
        };
        // The header is docked to the top and added first, so the scroll viewer, as the last
        // child, fills the remaining space.
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        root.Children.Add(new ScrollViewer { Content = tiles, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = root;
    }

    private static Button Tile(string title, Action open)
    {
        var button = new Button
        {
            Content = new TextBlock { Text = title, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center },
            Width = 170,
            Height = 90,
            Margin = new Thickness(6),
            FontSize = 15,
            FontWeight = FontWeights.Bold,
            Foreground = Brushes.White,
            Background = new SolidColorBrush(Color.FromRgb(38, 20, 68)),
            BorderThickness = new Thickness(0),
            Cursor = System.Windows.Input.Cursors.Hand
        };
        button.Click += (_, _) => open();
        return button;
    }
}
