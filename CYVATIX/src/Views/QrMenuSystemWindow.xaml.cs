/*
 * Shows one QR code card per table, built from the cloud menu sync, and lists pending waiter calls
 * read from the local database. When the window loads it runs one forced sync. A 4-second timer
 * then runs a lighter sync and re-renders only when the set of table links changed, and it reloads
 * waiter calls on every tick. The two dictionaries keyed by table id are the shared state.
 * ApplyResult rebuilds them together, and card rendering, the per-card buttons and the bulk
 * exports all read from them. Each card button carries its table id in Tag, and its link is looked
 * up again at click time.
 */
using CYVATIX.Data;
using CYVATIX.Models;
using CYVATIX.Services;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace CYVATIX.Views
{
    public partial class QrMenuSystemWindow : Window
    {
        /// <summary>
        /// Maps table id to its QR URL. Its Count is also the displayed table count and the basis
        /// for change detection on each timer tick.
        /// </summary>
        private readonly Dictionary<int, string> tableLinks = new();
        private readonly Dictionary<int, string> tableNames = new();
        /// <summary>
        /// A DispatcherTimer, so Tick runs on the UI thread and can update controls directly.
        /// </summary>
        private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(4) };

        public QrMenuSystemWindow()
        {
            InitializeComponent();
            // The forced sync waits until the window is loaded, but waiter calls are read right
            // away from the local database.
            Loaded += async (_, _) => await RefreshCloudAsync();
            LoadWaiterCalls();
            timer.Tick += async (_, _) =>
            {
                // While the window is hidden, the tick skips both the sync and the waiter call
                // reload.
                if (!IsVisible)
                    return;

                try
                {
                    // The old count is captured before the await so the comparison uses the links
                    // as they were before the sync.
                    var oldCount = tableLinks.Count;
                    var result = await CloudQrMenuService.SyncAndPullAsync(false);
                    // A sync error wins: the status shows the error and the existing cards are
                    // left untouched.
                    if (!string.IsNullOrWhiteSpace(CloudQrMenuService.LastError))
                        ServiceStatusText.Text = "ONLINE QR BAĞLANTI/SENKRON HATASI: " + CloudQrMenuService.LastError;
                    else if (result != null && (oldCount != result.TableLinks.Count || result.TableLinks.Any(x => !tableLinks.TryGetValue(x.Id, out var oldUrl) || oldUrl != x.Url)))
                        ApplyResult(result);
                }
                catch
                {
                }

                LoadWaiterCalls();
            };
            timer.Start();
            // Stopping on Unloaded keeps the timer from syncing for a window that is gone.
            Unloaded += (_, _) => timer.Stop();
        }

        /// <summary>
        /// Forced full sync. A null result shows LastError, or a generic message if it is empty,
        /// and keeps the current cards.
        /// </summary>
        private async System.Threading.Tasks.Task RefreshCloudAsync()
        {
            try
            {
                ServiceStatusText.Text = "Tüm kategori, ürün, fiyat ve masalar galrelix.com ile eşitleniyor...";
                var result = await CloudQrMenuService.ForceSyncAsync();
                if (result == null)
                {
                    ServiceStatusText.Text = string.IsNullOrWhiteSpace(CloudQrMenuService.LastError)
                        ? "Sunucuya bağlanılamadı."
                        : CloudQrMenuService.LastError;
                    return;
                }

                ApplyResult(result);
            }
            catch (Exception ex)
            {
                // GetBaseException reports the innermost exception's message rather than a
                // wrapper's.
                ServiceStatusText.Text = "Senkron hatası: " + ex.GetBaseException().Message;
            }
        }

        /// <summary>
        /// Both dictionaries are cleared and refilled from the result. If an id is duplicated, the
        /// last entry wins because of the indexer assignment.
        /// </summary>
        private void ApplyResult(CloudQrSyncResult result)
        {
            tableLinks.Clear();
            tableNames.Clear();
            foreach (var link in result.TableLinks)
            {
                tableLinks[link.Id] = link.Url;
                tableNames[link.Id] = link.Name;
            }

            RenderQrCards();

            using var db = new AppDbContext();
            // AsEnumerable loads the tables into memory, so the trimmed, case-insensitive area
            // check runs in .NET. Tables in area "SERVİS" and inactive tables are not counted.
            var activeLocalTables = db.RestaurantTables
                .AsEnumerable()
                .Count(x => x.IsActive && !string.Equals((x.Area ?? "").Trim(), "SERVİS", StringComparison.OrdinalIgnoreCase));

            TableCountText.Text = $"{tableLinks.Count} masa";
            // Three cases. With links, the status reports them. With no links but active local
            // tables (for example 0 links and 5 tables), it asks the user to sync again. Otherwise
            // it says no active table exists.
            ServiceStatusText.Text = tableLinks.Count > 0
                ? $"AKTİF • {tableLinks.Count} masanın birbirinden bağımsız özel QR kodu hazır."
                : activeLocalTables > 0
                    ? $"{activeLocalTables} yerel masa bulundu; sunucu QR bağlantıları yenileniyor. ŞİMDİ SENKRONLA düğmesine tekrar basın."
                    : "Aktif masa bulunamadı.";
        }

        private void RenderQrCards()
        {
            QrCardsPanel.Children.Clear();
            // Cards are ordered by stored name, falling back to the id as text, compared
            // case-insensitively in the current culture.
            foreach (var id in tableLinks.Keys.OrderBy(x => tableNames.TryGetValue(x, out var n) ? n : x.ToString(), StringComparer.CurrentCultureIgnoreCase))
            {
                var link = tableLinks[id];
                var tableName = tableNames.TryGetValue(id, out var name) && !string.IsNullOrWhiteSpace(name) ? name : "Masa " + id;

                // The card also stores its table id in Tag.
                var card = new Border
                {
                    Width = 245,
                    Margin = new Thickness(8),
                    Padding = new Thickness(14),
                    Background = Brushes.White,
                    BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(14),
                    Tag = id
                };

                var panel = new StackPanel();
                panel.Children.Add(new TextBlock { Text = tableName, FontSize = 19, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Color.FromRgb(23, 32, 51)), HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap });
                panel.Children.Add(new TextBlock { Text = "Masa Kodu: " + id, FontSize = 11, Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 2, 0, 7) });

                var image = new Image { Width = 180, Height = 180, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Center };
                // If QR generation throws, the card is still shown with an empty image. Size
                // factor 7 is used on screen, 12 for saved PNGs.
                try
                {
                    image.Source = QrCodeImageService.CreateBitmap(link, 7);
                    image.ToolTip = link;
                }
                catch
                {
                }

                panel.Children.Add(image);
                panel.Children.Add(new TextBlock { Text = "Bu QR yalnızca " + tableName + " içindir.", FontSize = 11, Foreground = new SolidColorBrush(Color.FromRgb(37, 99, 235)), TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 7) });

                var actionPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
                // Each button's Tag holds the table id. TryGetButtonTable resolves the link from
                // tableLinks when clicked.
                var copyButton = new Button { Content = "KOPYALA", Tag = id, Padding = new Thickness(10, 5, 10, 5), Margin = new Thickness(3), MinWidth = 82 };
                copyButton.Click += CopyCardLink_Click;
                var saveButton = new Button { Content = "PNG", Tag = id, Padding = new Thickness(10, 5, 10, 5), Margin = new Thickness(3), MinWidth = 60 };
                saveButton.Click += SaveCardQr_Click;
                var openButton = new Button { Content = "AÇ", Tag = id, Padding = new Thickness(10, 5, 10, 5), Margin = new Thickness(3), MinWidth = 55 };
                openButton.Click += OpenCardLink_Click;
                actionPanel.Children.Add(copyButton);
                actionPanel.Children.Add(saveButton);
                actionPanel.Children.Add(openButton);
                panel.Children.Add(actionPanel);

                card.Child = panel;
                QrCardsPanel.Children.Add(card);
            }

            // An empty placeholder message replaces the cards when there are no links.
            if (tableLinks.Count == 0)
            {
                QrCardsPanel.Children.Add(new TextBlock
                {
                    Text = "Henüz aktif masa bulunamadı. Önce Yönetim → Masa İşlemleri bölümünden masaları oluşturun.",
                    Margin = new Thickness(12),
                    Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
                    TextWrapping = TextWrapping.Wrap
                });
            }
        }

        /// <summary>
        /// Uses a fresh context per call. Lists calls whose Status is not "Tamamlandı", newest
        /// first. Each item's Tag is the call Id that ResolveCall_Click reads.
        /// </summary>
        private void LoadWaiterCalls()
        {
            using var db = new AppDbContext();
            WaiterCallsList.Items.Clear();
            foreach (var call in db.QrWaiterCalls
                .Where(x => x.Status != "Tamamlandı")
                .OrderByDescending(x => x.RequestedAt)
                .ToList())
            {
                WaiterCallsList.Items.Add(new ListBoxItem
                {
                    Content = $"{call.TableName} • {call.RequestedAt:HH:mm} • {call.CustomerNote}",
                    Tag = call.Id
                });
            }
            if (WaiterCallsList.Items.Count == 0)
                WaiterCallsList.Items.Add(new ListBoxItem { Content = "Bekleyen garson çağrısı yok.", IsEnabled = false });
        }

        private async void SyncNow_Click(object sender, RoutedEventArgs e)
        {
            await RefreshCloudAsync();
        }

        private void CopyCardLink_Click(object sender, RoutedEventArgs e)
        {
            if (!TryGetButtonTable(sender, out var id, out var link))
                return;
            Clipboard.SetText(link);
            MessageBox.Show(GetTableName(id) + " bağlantısı kopyalandı.", "ONLINE QR MENÜ");
        }

        private void SaveCardQr_Click(object sender, RoutedEventArgs e)
        {
            if (!TryGetButtonTable(sender, out var id, out var link))
                return;

            var tableName = GetTableName(id);
            // The default file name passes through SafeName so table names become usable file
            // names.
            var dialog = new SaveFileDialog
            {
                Title = tableName + " QR Kodunu Kaydet",
                Filter = "PNG Görsel|*.png",
                FileName = SafeName(tableName) + "_ONLINE_QR.png"
            };
            if (dialog.ShowDialog() != true)
                return;

            QrCodeImageService.SavePng(link, dialog.FileName, 12);
            MessageBox.Show(tableName + " QR kodu kaydedildi.", "ONLINE QR MENÜ");
        }

        private void OpenCardLink_Click(object sender, RoutedEventArgs e)
        {
            if (!TryGetButtonTable(sender, out var id, out var link))
                return;
            try
            {
                // UseShellExecute hands the URL to the system's default handler. Failures are
                // shown in a message box.
                Process.Start(new ProcessStartInfo(link) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "ONLINE QR MENÜ");
            }
        }

        private void SaveAllQr_Click(object sender, RoutedEventArgs e)
        {
            if (tableLinks.Count == 0)
            {
                MessageBox.Show("Kaydedilecek masa QR kodu yok.", "ONLINE QR MENÜ");
                return;
            }

            // Files go to a fixed folder on the desktop. CreateDirectory does nothing if it
            // already exists. Tables whose names sanitize to the same text get the same file path.
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "GALRELIX_ONLINE_QR_MASALAR");
            Directory.CreateDirectory(folder);
            foreach (var item in tableLinks)
            {
                var tableName = GetTableName(item.Key);
                QrCodeImageService.SavePng(item.Value, Path.Combine(folder, SafeName(tableName) + "_ONLINE_QR.png"), 12);
            }

            MessageBox.Show($"{tableLinks.Count} masanın özel QR kodu masa isimleriyle kaydedildi.\n\n{folder}", "ONLINE QR MENÜ");
            // Failing to open the folder is ignored because the files are already saved.
            try { Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true }); } catch { }
        }

        private void SaveAllPdf_Click(object sender, RoutedEventArgs e)
        {
            if (tableLinks.Count == 0)
            {
                MessageBox.Show("PDF oluşturmak için aktif masa bulunamadı.", "ONLINE QR MENÜ");
                return;
            }

            var dialog = new SaveFileDialog
            {
                Title = "Tüm Masa QR Kodlarını PDF Olarak Kaydet",
                Filter = "PDF Belgesi|*.pdf",
                FileName = "GALRELIX_ONLINE_QR_TUM_MASALAR.pdf"
            };

            if (dialog.ShowDialog() != true)
                return;

            try
            {
                string restaurantName;
                using (var db = new AppDbContext())
                {
                    // Takes the business name from the registration with the highest Id. The
                    // fallback covers both no rows and a null name.
                    restaurantName = db.CustomerRegistrations
                        .OrderByDescending(x => x.Id)
                        .Select(x => x.BusinessName)
                        .FirstOrDefault() ?? "GALRELIX RESTORAN";
                }

                // PDF pages follow table name order, using the same name fallback as the cards.
                var items = tableLinks
                    .Select(x => new TableQrPdfItem(GetTableName(x.Key), x.Value))
                    .OrderBy(x => x.TableName, StringComparer.CurrentCultureIgnoreCase)
                    .ToList();

                QrPdfService.Save(dialog.FileName, restaurantName, items);

                MessageBox.Show($"{items.Count} masanın QR kodu tek PDF içinde, masa isimleri yazılı olarak kaydedildi.\n\n{dialog.FileName}", "ONLINE QR MENÜ");
                try { Process.Start(new ProcessStartInfo(dialog.FileName) { UseShellExecute = true }); } catch { }
            }
            catch (Exception ex)
            {
                MessageBox.Show("PDF oluşturulamadı.\n\n" + ex.Message, "ONLINE QR MENÜ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ResolveCall_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing with no selection or with the placeholder item.
            if (WaiterCallsList.SelectedItem is not ListBoxItem item || item.Tag is not int id)
                return;
            using var db = new AppDbContext();
            var call = db.QrWaiterCalls.Find(id);
            if (call == null)
                return;
            // Marking the call "Tamamlandı" makes LoadWaiterCalls filter it out on reload.
            call.Status = "Tamamlandı";
            db.SaveChanges();
            LoadWaiterCalls();
        }

        /// <summary>
        /// Succeeds only for a Button whose Tag is an int id still present in tableLinks. On
        /// failure it returns id 0 and an empty link.
        /// </summary>
        private bool TryGetButtonTable(object sender, out int id, out string link)
        {
            id = 0;
            link = "";
            if (sender is Button { Tag: int tableId } && tableLinks.TryGetValue(tableId, out var tableLink))
            {
                id = tableId;
                link = tableLink;
                return true;
            }
            return false;
        }

        private string GetTableName(int id)
        {
            // Same name fallback as RenderQrCards, so messages and file names match the card
            // titles.
            return tableNames.TryGetValue(id, out var name) && !string.IsNullOrWhiteSpace(name) ? name : "Masa " + id;
        }

        private static string SafeName(string value)
        {
            // Each run of characters outside ASCII letters, digits, Turkish letters, '_' and '-'
            // becomes a single '_', then edge underscores are trimmed. For example, "Bahçe 1 /
            // Sol" becomes "Bahçe_1_Sol", and a null value becomes "Masa".
            return Regex.Replace(value ?? "Masa", "[^a-zA-Z0-9ğüşöçıİĞÜŞÖÇ_-]+", "_").Trim('_');
        }
    }
}
