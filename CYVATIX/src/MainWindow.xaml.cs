/*
 * Runs the main restaurant shell: a left menu, a header with license and connection badges, and a
 * content area. Views are swapped into that area through NavigateTo, which keeps a capped back
 * history. The constructor starts timers that push branch data, process scheduled kitchen jobs,
 * poll waiter calls from the database, check the automatic day end, keep the mobile waiter server
 * on port 8787 alive and refresh license and module status; Closed handlers stop them. A
 * timer-driven pass rewrites visible labels into the chosen language from a fixed phrase table.
 * Caller ID events and waiter calls appear as clickable cards that lead into sales views, and each
 * sale path first requires an open day session.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using CYVATIX.Data;
using CYVATIX.Models;
using CYVATIX.Services;
using CYVATIX.Views;
using Microsoft.EntityFrameworkCore;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using Clipboard = System.Windows.Clipboard;
using ComboBox = System.Windows.Controls.ComboBox;
using DragEventArgs = System.Windows.DragEventArgs;
using MessageBox = System.Windows.MessageBox;
using Process = System.Diagnostics.Process;
using ProcessStartInfo = System.Diagnostics.ProcessStartInfo;

namespace CYVATIX
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Win32 keyboard-input function used by Desktop_Click to synthesize key presses; a dwFlags
        /// value of 2 marks a key release and 0 a press.
        /// </summary>
        [DllImport("user32.dll")]
        static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, UIntPtr dwExtraInfo);

        /// <summary>
        /// Fires every 2 seconds; each tick starts a thread-pool task that sends today's branch
        /// data only when SubeTakipService.Read returns a pairing, and swallows any error so a
        /// failed send never reaches the UI thread.
        /// </summary>
        readonly DispatcherTimer subeTakipTimer = new() { Interval = TimeSpan.FromSeconds(2) };
        /// <summary>
        /// The constructor replaces this interval: 5 seconds when the app runs as a client of a
        /// main register, otherwise 1 minute, so client connection state is refreshed faster.
        /// </summary>
        readonly DispatcherTimer licenseBadgeTimer = new() { Interval = TimeSpan.FromMinutes(1) };
        /// <summary>
        /// Drives RefreshGalrelixPlusStatusAsync once a minute, which forces a live license fetch
        /// and repaints the module status labels in the menu.
        /// </summary>
        readonly DispatcherTimer plusStatusTimer = new() { Interval = TimeSpan.FromSeconds(60) };
        private readonly CallerIdService callerIdService = new();
        /// <summary>
        /// Every 15 seconds asks ScheduledKitchenService to process the jobs that have come due.
        /// </summary>
        private readonly DispatcherTimer scheduledKitchenTimer = new() { Interval = TimeSpan.FromSeconds(15) };
        /// <summary>
        /// Polls the database for open waiter calls every 2 seconds through RefreshWaiterCalls.
        /// </summary>
        private readonly DispatcherTimer waiterCallTimer = new() { Interval = TimeSpan.FromSeconds(2) };
        /// <summary>
        /// Every 30 seconds checks whether the automatic day end should run.
        /// </summary>
        private readonly DispatcherTimer dayEndTimer = new() { Interval = TimeSpan.FromSeconds(30) };
        /// <summary>
        /// Ids of waiter calls that already have a card in WaiterCallStack. RefreshWaiterCalls and
        /// ResolveWaiterCall keep this set in step with the cards, so each call is drawn once and
        /// only new calls trigger the alert sound.
        /// </summary>
        private readonly HashSet<int> renderedWaiterCallIds = new();
        /// <summary>
        /// One server instance for the window's lifetime; it is shared with every MobileWaiterView
        /// this window opens and is disposed in the Closed handler.
        /// </summary>
        private readonly MobileWaiterServer mobileWaiterServer = new();
        /// <summary>
        /// Every 20 seconds restarts the mobile waiter server if it is not running.
        /// </summary>
        private readonly DispatcherTimer mobileWaiterHealthTimer = new() { Interval = TimeSpan.FromSeconds(20) };
        /// <summary>
        /// Views shown before the current one, oldest first. NavigateTo caps the list at 12 entries
        /// and NavigateBack pops from the end.
        /// </summary>
        private readonly List<object> pageHistory = new();

        /// <summary>
        /// Most recently created sales hub; ShowTables and OpenPackageFromCaller replace it with a
        /// new instance each time.
        /// </summary>
        private SalesHubView salesHub;
        /// <summary>
        /// Set only while NavigateBack calls NavigateTo, so the page being left is not pushed back
        /// onto the history.
        /// </summary>
        private bool navigatingBack;
        private bool navigationCollapsed;
        /// <summary>
        /// Records the collapse state chosen by the user while the window was narrower than 1280
        /// pixels; null until that happens.
        /// </summary>
        private bool? manualCompactNavigation;
        /// <summary>
        /// Last value applied to the module button rows; starting as null forces
        /// ApplyNavigationVisibility to lay the rows out on its first call.
        /// </summary>
        private bool? appliedGenerousNavigation;

        /// <summary>
        /// Stays false until InitializeDesktopLanguage has set the selector, so the
        /// SelectionChanged raised by that setup, and any earlier translation pass, is ignored.
        /// </summary>
        private bool desktopLanguageReady;
        /// <summary>
        /// Position in this array selects the translation column: DesktopTranslate uses the index
        /// minus one, so "tr" at index 0 gives -1, which keeps the untranslated text, and "en"
        /// gives column 0.
        /// </summary>
        private static readonly string[] DesktopLanguageCodes = ["tr", "en", "de", "fr", "ar", "ru"];

        /// <summary>
        /// Untranslated text per translated element. It lets a later language switch translate from
        /// the original, and it shows when the app itself has replaced an element's text.
        /// </summary>
        private readonly Dictionary<DependencyObject, string> desktopOriginalLabels = new();
        /// <summary>
        /// Re-runs the translation pass every 850 ms, so text set later by views, badges and cards
        /// is translated without each view taking part.
        /// </summary>
        private readonly DispatcherTimer desktopTranslationTimer = new() { Interval = TimeSpan.FromMilliseconds(850) };
        private string desktopLanguage = "tr";

        /// <summary>
        /// Per-user file under LocalApplicationData holding the chosen language code; read at
        /// start-up and rewritten on every valid selection.
        /// </summary>
        private static string DesktopLanguagePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GALRELIX", "restoran_language.txt");

        /// <summary>
        /// A missing, unreadable or unknown saved code leaves the default "tr". The selector index
        /// is set before desktopLanguageReady becomes true, so that assignment neither saves nor
        /// translates. After that, the timer and a Loaded pass keep the labels translated, and the
        /// timer is stopped when the window closes.
        /// </summary>
        private void InitializeDesktopLanguage()
        {
            try { var code = File.ReadAllText(DesktopLanguagePath).Trim().ToLowerInvariant(); if (DesktopLanguageCodes.Contains(code)) desktopLanguage = code; } catch { }
            DesktopLanguageSelector.SelectedIndex = Array.IndexOf(DesktopLanguageCodes, desktopLanguage);
            desktopLanguageReady = true;
            desktopTranslationTimer.Tick += (_, _) => ApplyDesktopLanguage();
            desktopTranslationTimer.Start();
            Closed += (_, _) => desktopTranslationTimer.Stop();
            Loaded += (_, _) => ApplyDesktopLanguage();
        }

        /// <summary>
        /// The code comes from the selected item's Tag: a null Tag falls back to "tr", and a code
        /// outside DesktopLanguageCodes is ignored. A failure to save the file is swallowed, so the
        /// language still changes for this session.
        /// </summary>
        private void DesktopLanguageChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!desktopLanguageReady || DesktopLanguageSelector.SelectedItem is not System.Windows.Controls.ComboBoxItem item) return;
            var code = item.Tag?.ToString() ?? "tr";
            if (!DesktopLanguageCodes.Contains(code)) return;
            desktopLanguage = code;
            try { Directory.CreateDirectory(Path.GetDirectoryName(DesktopLanguagePath)!); File.WriteAllText(DesktopLanguagePath, code); } catch { }
            ApplyDesktopLanguage();
        }

        /// <summary>
        /// Walks the whole visual tree of the window and translates TextBlock text plus Button or
        /// Label content that is a plain string. Content built from other elements is not skipped:
        /// its own TextBlocks are reached later in the same walk.
        /// </summary>
        private void ApplyDesktopLanguage()
        {
            if (!desktopLanguageReady) return;
            int index = Array.IndexOf(DesktopLanguageCodes, desktopLanguage) - 1;
            foreach (var element in DesktopVisualChildren(this))
            {
                if (element is TextBlock text)
                {
                    TranslateDesktopText(text, text.Text, value => text.Text = value, index);
                    continue;
                }
                if (element is System.Windows.Controls.Button button && button.Content is string label)
                {
                    TranslateDesktopText(button, label, value => button.Content = value, index);
                    continue;
                }
                if (element is System.Windows.Controls.Label caption && caption.Content is string captionLabel)
                    TranslateDesktopText(caption, captionLabel, value => caption.Content = value, index);
            }
        }

        /// <summary>
        /// The first time an element is seen, its current text is stored as the original. Later, if
        /// the text equals neither the stored original nor that original's translation, the app has
        /// written new text, and that text becomes the new original. Example: the badge "BAĞLI"
        /// shown as "CONNECTED" is later set to "SENKRONİZE • 2"; the element is re-based on that
        /// text, which has no table entry and stays as written. The setter runs only when the
        /// result differs, so repeated timer passes leave unchanged elements untouched.
        /// </summary>
        private void TranslateDesktopText(DependencyObject element, string current, Action<string> set, int index)
        {
            if (string.IsNullOrWhiteSpace(current)) return;
            if (!desktopOriginalLabels.TryGetValue(element, out var original))
                desktopOriginalLabels[element] = original = current;
            else
            {
                var previousTranslation = DesktopTranslate(original, index);
                if (current != original && current != previousTranslation)
                    desktopOriginalLabels[element] = original = current;
            }
            var translated = DesktopTranslate(original, index);
            if (current != translated) set(translated);
        }

        /// <summary>
        /// An exact case-insensitive match on the trimmed text is tried first. Otherwise keys are
        /// tried longest first as suffixes, and a match counts only when the part before the key is
        /// 1 to 9 characters with no letters or digits, such as an icon and a space. Example: "🧾
        /// ONLINE QR MENÜ" matches "ONLINE QR MENÜ" before the shorter "QR MENÜ" is tried, and
        /// returns "🧾 Online QR Menu" for English. Leading whitespace of the original is kept in
        /// front.
        /// </summary>
        private static string DesktopTranslate(string original, int index)
        {
            // A negative index means the base language, so the text is returned unchanged.
            if (index < 0) return original;
            var trimmed = original.Trim();
            if (DesktopUiWords.TryGetValue(trimmed, out var replacement)) return replacement[index];
            foreach (var pair in DesktopUiWords.OrderByDescending(x => x.Key.Length))
            {
                if (!trimmed.EndsWith(pair.Key, StringComparison.OrdinalIgnoreCase)) continue;
                var keycap = trimmed[..^pair.Key.Length];
                // The prefix must be non-empty, at most 9 characters and free of letters and
                // digits. A prefix such as "TELEFON " in front of "SATIŞ" fails, so phrases are
                // not translated piece by piece.
                if (keycap.Length > 0 && keycap.Length <= 9 && keycap.All(c => !char.IsLetterOrDigit(c)))
                    return original[..^trimmed.Length] + keycap + pair.Value[index];
            }
            return original;
        }

        /// <summary>
        /// Depth-first pre-order walk that yields the root first. Children are pushed in reverse
        /// order, so the first child is popped and yielded first. A stack replaces recursion, and
        /// the iterator is lazy, so nodes are read only as the caller iterates.
        /// </summary>
        private static IEnumerable<DependencyObject> DesktopVisualChildren(DependencyObject root)
        {
            var stack = new Stack<DependencyObject>();
            stack.Push(root);
            while (stack.Count > 0)
            {
                var node = stack.Pop();
                yield return node;
                for (int i = VisualTreeHelper.GetChildrenCount(node) - 1; i >= 0; i--) stack.Push(VisualTreeHelper.GetChild(node, i));
            }
        }

        /// <summary>
        /// Turkish phrases mapped to five translations in the order en, de, fr, ar, ru, which
        /// matches DesktopLanguageCodes after "tr". Keys compare case-insensitively under ordinal
        /// rules. Each array needs all five entries because DesktopTranslate indexes it directly.
        /// </summary>
        private static readonly Dictionary<string, string[]> DesktopUiWords = new(StringComparer.OrdinalIgnoreCase)
        {
            ["GÖSTERGE PANELİ"] = ["Dashboard", "Übersicht", "Tableau de bord", "لوحة المعلومات", "Панель показателей"],
            ["SATIŞ"] = ["Sales", "Verkauf", "Ventes", "المبيعات", "Продажи"],
            ["TELEFON SATIŞ"] = ["Phone sale", "Telefonverkauf", "Vente par téléphone", "بيع بالهاتف", "Продажа по телефону"],
            ["ONLINE SİPARİŞLER"] = ["Online orders", "Online-Bestellungen", "Commandes en ligne", "الطلبات عبر الإنترنت", "Онлайн-заказы"],
            ["SATIŞ GEÇMİŞİ"] = ["Sales history", "Verkaufsverlauf", "Historique des ventes", "سجل المبيعات", "История продаж"],
            ["GÜN İŞLEMLERİ"] = ["Daily operations", "Tagesgeschäft", "Opérations du jour", "العمليات اليومية", "Операции за день"],
            ["ADİSYONLAR"] = ["Orders", "Bestellungen", "Commandes", "الطلبات", "Заказы"],
            ["GELİR GİDER / NET KASA"] = ["Income / Expenses", "Einnahmen / Ausgaben", "Recettes / Dépenses", "الإيرادات / المصروفات", "Доходы / Расходы"],
            ["RAPORLAR"] = ["Reports", "Berichte", "Rapports", "التقارير", "Отчёты"],
            ["YÖNETİM / AYARLAR"] = ["Management / Settings", "Verwaltung / Einstellungen", "Gestion / Paramètres", "الإدارة / الإعدادات", "Управление / Настройки"],
            ["SIFIRDAN BAŞLAT"] = ["Start from scratch", "Neu beginnen", "Repartir de zéro", "البدء من جديد", "Начать с нуля"],
            ["PATRON TAKİP"] = ["Owner tracking", "Inhaberübersicht", "Suivi propriétaire", "متابعة المالك", "Контроль владельца"],
            ["GARSON UYGULAMA"] = ["Waiter app", "Kellner-App", "Application serveur", "تطبيق النادل", "Приложение официанта"],
            ["QR MENÜ"] = ["QR Menu", "QR-Menü", "Menu QR", "قائمة QR", "QR-меню"],
            ["ONLINE QR MENÜ"] = ["Online QR Menu", "Online-QR-Menü", "Menu QR en ligne", "قائمة QR عبر الإنترنت", "Онлайн QR-меню"],
            ["ŞUBE TAKİP SİSTEMİ"] = ["Branch tracking", "Filialübersicht", "Suivi des succursales", "متابعة الفروع", "Контроль филиалов"],
            ["ÇOKLU KASA"] = ["Multiple registers", "Mehrere Kassen", "Caisses multiples", "صناديق متعددة", "Несколько касс"],
            ["ÇIKIŞ YAP"] = ["Log out", "Abmelden", "Déconnexion", "تسجيل الخروج", "Выйти"],
            ["MENÜ AÇ / KAPAT"] = ["Show / hide menu", "Menü ein-/ausblenden", "Afficher / masquer le menu", "إظهار / إخفاء القائمة", "Показать / скрыть меню"],
            ["MASAÜSTÜNE DÖN"] = ["Back to desktop", "Zum Desktop", "Retour au bureau", "العودة إلى سطح المكتب", "На рабочий стол"],
            ["DESTEK BAĞLAN"] = ["Contact support", "Support kontaktieren", "Contacter le support", "اتصل بالدعم", "Связаться с поддержкой"],
            ["GERİ GEL"] = ["Back", "Zurück", "Retour", "رجوع", "Назад"],
            ["KLAVYE AÇ"] = ["Open keyboard", "Tastatur öffnen", "Ouvrir le clavier", "فتح لوحة المفاتيح", "Открыть клавиатуру"],
            ["MASA PLANI"] = ["Table plan", "Tischplan", "Plan des tables", "مخطط الطاولات", "План столов"],
            ["HIZLI SATIŞ"] = ["Quick sale", "Schnellverkauf", "Vente rapide", "بيع سريع", "Быстрая продажа"],
            ["ÖDEME AL"] = ["Take payment", "Zahlung annehmen", "Encaisser", "تحصيل الدفع", "Принять оплату"],
            ["NAKİT"] = ["Cash", "Bar", "Espèces", "نقداً", "Наличные"],
            ["KART"] = ["Card", "Karte", "Carte", "بطاقة", "Карта"],
            ["İKRAM"] = ["Complimentary", "Gratis", "Offert", "ضيافة", "За счёт заведения"],
            ["KAYDET"] = ["Save", "Speichern", "Enregistrer", "حفظ", "Сохранить"],
            ["İPTAL"] = ["Cancel", "Abbrechen", "Annuler", "إلغاء", "Отмена"],
            ["SİL"] = ["Delete", "Löschen", "Supprimer", "حذف", "Удалить"],
            ["EKLE"] = ["Add", "Hinzufügen", "Ajouter", "إضافة", "Добавить"],
            ["DÜZENLE"] = ["Edit", "Bearbeiten", "Modifier", "تعديل", "Изменить"],
            ["YAZDIR"] = ["Print", "Drucken", "Imprimer", "طباعة", "Печать"],
            ["KONTROL"] = ["CHECK", "PRÜFEN", "VÉRIFIER", "تحقق", "ПРОВЕРКА"],
            ["ÇEVRİMDIŞI"] = ["OFFLINE", "OFFLINE", "HORS LIGNE", "غير متصل", "НЕ В СЕТИ"],
            ["BAĞLI"] = ["CONNECTED", "VERBUNDEN", "CONNECTÉ", "متصل", "ПОДКЛЮЧЕНО"],
            ["BAĞLANTI YOK"] = ["NO CONNECTION", "KEINE VERBINDUNG", "PAS DE CONNEXION", "لا يوجد اتصال", "НЕТ СОЕДИНЕНИЯ"]
        };

        /// <summary>
        /// Called once in the constructor and then every 20 seconds by the health timer; a server
        /// that is already running is left alone. A successful start resets the error time, so the
        /// next failure is logged at once. Failures are appended to a log file at most once per 5
        /// minutes: a failure 3 minutes after the last logged one is skipped, and one 6 minutes
        /// after it is logged.
        /// </summary>
        private void EnsureMobileWaiterServerRunning()
        {
            if (mobileWaiterServer.IsRunning) return;
            try { mobileWaiterServer.Start(8787); lastWaiterStartErrorUtc = DateTime.MinValue; }
            catch (Exception ex)
            {
                var now = DateTime.UtcNow;
                if (now - lastWaiterStartErrorUtc < TimeSpan.FromMinutes(5)) return;
                lastWaiterStartErrorUtc = now;
                // Errors while writing the log are swallowed, so a broken log folder cannot break
                // the health timer; the start is simply tried again on the next tick.
                try
                {
                    var diagnosticDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRATEDOR");
                    Directory.CreateDirectory(diagnosticDirectory);
                    File.AppendAllText(Path.Combine(diagnosticDirectory, "garson_8787_service.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} | 8787 başlatma başarısız | {ex.GetType().Name}: {ex.Message}{Environment.NewLine}");
                }
                catch { }
            }
        }

        /// <summary>
        /// MinValue makes the first failure look far older than 5 minutes, so it is always logged.
        /// </summary>
        private DateTime lastWaiterStartErrorUtc = DateTime.MinValue;

        /// <summary>
        /// Assigning the view that is already shown does nothing and adds no history. Otherwise the
        /// current page is remembered unless a back navigation is in progress; when the list
        /// reaches 13 entries the oldest is dropped, leaving 12. History keeps the view instances
        /// themselves, so going back shows the same object again.
        /// </summary>
        private void NavigateTo(object view)
        {
            if (MainContent.Content == view) return;
            if (!navigatingBack && MainContent.Content is { } current)
            {
                pageHistory.Add(current);
                if (pageHistory.Count > 12) pageHistory.RemoveAt(0);
            }
            MainContent.Content = view;
        }

        /// <summary>
        /// The sales hub first gets a chance to go back within itself, and the window history is
        /// used only when TryGoBack returns false. A SalesView being left is told to prepare before
        /// it is replaced. The target entry is removed first, and navigatingBack stops NavigateTo
        /// from pushing the page being left; the finally clears the flag even if showing the page
        /// throws.
        /// </summary>
        private void NavigateBack()
        {
            if (MainContent.Content is SalesHubView hub && hub.TryGoBack()) return;
            if (pageHistory.Count == 0) return;
            var previous = pageHistory[^1];
            if (MainContent.Content is SalesView sales) sales.PrepareForBackNavigation();
            pageHistory.RemoveAt(pageHistory.Count - 1);
            navigatingBack = true;
            try { NavigateTo(previous); }
            finally { navigatingBack = false; }
        }

        /// <summary>
        /// Posts the warning to the window's dispatcher with BeginInvoke, so the sync service can
        /// raise WarningRaised from any thread without waiting for the dialog to close.
        /// </summary>
        private void TsmSyncWarning(string message)
        {
            Dispatcher.BeginInvoke(new Action(() =>
                CyvatixDialog.ShowWarning(message, "TSM / KDV")));
        }

        /// <summary>
        /// Runs on load, on every size change and after display profile changes. The whole root
        /// gets a uniform scale from DisplayLayoutProfileService, and the transform is replaced
        /// only when the factor moves by more than 0.001. The header is then shrunk separately,
        /// based on the width left beside the menu column in unscaled units. Badge, name and
        /// selector sizes are reset to fixed values on every pass.
        /// </summary>
        private void UpdateResponsiveShell()
        {
            // Named elements are null until InitializeComponent has built them, so calls that come
            // earlier do nothing.
            if (NavigationColumn is null || DesktopHeaderGrid is null) return;
            var physicalWidth = ActualWidth;
            var layoutFactor = DisplayLayoutProfileService.GetFactor(ActualWidth, ActualHeight);
            if (ResponsiveMainRoot is { } scaledRoot)
            {
                if (scaledRoot.LayoutTransform is not ScaleTransform current || Math.Abs(current.ScaleX - layoutFactor) > 0.001)
                    scaledRoot.LayoutTransform = new ScaleTransform(layoutFactor, layoutFactor);
            }

            // Applies the collapse state first, so NavigationColumn.Width read below is already 0
            // or 238 for the current state.
            ApplyNavigationVisibility();
            // Converts the physical width back to the unscaled layout width, and the 0.01 floor
            // prevents division by zero. Example: 1600 wide at factor 1.25 gives 1280.
            var authoredWindowWidth = physicalWidth > 0d ? physicalWidth / Math.Max(0.01d, layoutFactor) : 0d;
            // Width left for the header after the menu column and 32 units of margin, floored at
            // 1.
            var remainingToolbarWidth = Math.Max(1d, authoredWindowWidth - NavigationColumn.Width.Value - 32d);

            // Only reduce the header when the usable width cannot contain its authored
            // controls; never enlarge it beyond the reference.
            var headerFactor = Math.Clamp(remainingToolbarWidth / 1050d, 0.42d, 1d);
            // A factor above 0.999 counts as full size and uses the identity transform. Example:
            // 1024 wide at factor 1 with the menu open leaves 1024 - 238 - 32 = 754, and 754 /
            // 1050 ≈ 0.72. With the menu collapsed, 992 / 1050 ≈ 0.94. Very narrow windows stop at
            // 0.42.
            Transform headerTransform = headerFactor < 0.999 ? new ScaleTransform(headerFactor, headerFactor) : Transform.Identity;
            if (HeaderActionButtonsPanel is not null) HeaderActionButtonsPanel.LayoutTransform = headerTransform;
            if (DesktopHeaderRightPanel is not null) DesktopHeaderRightPanel.LayoutTransform = headerTransform;
            // Header row height and the sizes of the badge, name and selector are fixed values,
            // set on every pass whatever factor was computed.
            if (DesktopHeaderRow is not null) DesktopHeaderRow.Height = new GridLength(58);

            if (HeaderRestaurantBorder is not null)
            {
                HeaderRestaurantBorder.Visibility = Visibility.Visible;
                HeaderRestaurantBorder.Width = 128;
                HeaderRestaurantBorder.Padding = new Thickness(7);
            }
            if (RestaurantNameText is not null) RestaurantNameText.MaxWidth = 112;
            if (LicenseBadgeBorder is not null)
            {
                LicenseBadgeBorder.Visibility = Visibility.Visible;
                LicenseBadgeBorder.Width = 130;
                LicenseBadgeBorder.Padding = new Thickness(6, 7, 6, 7);
            }
            if (LicenseBadgeText is not null) LicenseBadgeText.MaxWidth = 116;
            if (DesktopLanguageSelector is not null) DesktopLanguageSelector.Width = 120;

        }

        /// <summary>
        /// Kept as a separate entry point; it reruns the whole responsive pass.
        /// </summary>
        private void UpdateLegalNoticeFooterLayout() => UpdateResponsiveShell();

        /// <summary>
        /// Flips the menu and records the choice as manual when the window is under 1280 wide. The
        /// header is laid out again because the available width changed. The state is then saved as
        /// "1" for collapsed or "0" for open, the same file the constructor reads at start-up; a
        /// failed write is ignored.
        /// </summary>
        private void ToggleNavigation_Click(object sender, RoutedEventArgs e)
        {
            navigationCollapsed = !navigationCollapsed;
            if (ActualWidth < 1280) manualCompactNavigation = navigationCollapsed;
            ApplyNavigationVisibility();
            UpdateLegalNoticeFooterLayout();
            try
            {
                var dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GALRELIX");
                System.IO.Directory.CreateDirectory(dir);
                System.IO.File.WriteAllText(System.IO.Path.Combine(dir, "restoran_navigation.txt"), navigationCollapsed ? "1" : "0");
            }
            catch { }
        }

        /// <summary>
        /// Sets the menu column to 0 or 238 and shows either the menu border or the reopen button.
        /// generousNavigation is fixed at false here, so the module-row block runs only on the
        /// first call, while appliedGenerousNavigation is still null, and lays each row out at
        /// width 188.
        /// </summary>
        private void ApplyNavigationVisibility()
        {
            if (NavigationColumn is null || NavigationBorder is null) return;
            var generousNavigation = false;
            NavigationColumn.Width = new GridLength(navigationCollapsed ? 0 : 238);
            // Keep the left-menu action text fully readable on smaller
            // monitors/resolutions: do not replace it with three-letter
            // abbreviations when the desktop is compacted.
            if (appliedGenerousNavigation != generousNavigation)
            {
                appliedGenerousNavigation = generousNavigation;
                // For each module button whose content is a Grid, the row is rebuilt as two
                // columns. The first TextBlock takes the star column, trims with an ellipsis and
                // shows its full text as a tooltip; the second TextBlock sits in the auto column.
                // Buttons that are null or hold other content are skipped.
                foreach (var plusButton in new[] { PlusPatronButton, PlusWaiterButton, PlusQrButton, PlusOnlineQrButton, PlusOkcButton, PlusKioskButton, PlusBranchButton })
                {
                    if (plusButton?.Content is not Grid row) continue;
                    row.Width = generousNavigation ? Math.Max(130, 202) : 188;
                    row.ColumnDefinitions.Clear();
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    var texts = row.Children.OfType<TextBlock>().ToArray();
                    if (texts.Length > 0)
                    {
                        Grid.SetColumn(texts[0], 0);
                        texts[0].TextTrimming = TextTrimming.CharacterEllipsis;
                        texts[0].ToolTip = texts[0].Text;
                        texts[0].Margin = new Thickness(0, 0, 4, 0);
                    }
                    if (texts.Length > 1) Grid.SetColumn(texts[1], 1);
                }
            }
            NavigationBorder.Visibility = navigationCollapsed ? Visibility.Collapsed : Visibility.Visible;
            if (OpenNavigationButton is not null) OpenNavigationButton.Visibility = navigationCollapsed ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Deferred with BeginInvoke, so the relayout runs on the UI thread after the
        /// profile-change handler has returned.
        /// </summary>
        private void RefreshDisplayLayoutProfile()
        {
            Dispatcher.BeginInvoke(new Action(UpdateResponsiveShell));
        }

        /// <summary>
        /// Order matters here. InitializeComponent must come before any access to named elements.
        /// The saved collapse state is read before the first ApplyNavigationVisibility.
        /// EnsureCreated runs before LoadRestaurantName and StartCallerIdIfEnabled read the
        /// database. Each timer started here has a matching Stop in a Closed handler, and the
        /// static service events are unsubscribed on close.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            RefreshKeyboardToggleButton();
            TouchKeyboardService.InstallAutoFocusHandlers();
            SizeChanged += (_, _) => UpdateResponsiveShell();
            Loaded += (_, _) => UpdateResponsiveShell();
            DisplayLayoutProfileService.ProfileChanged += RefreshDisplayLayoutProfile;
            Closed += (_, _) => DisplayLayoutProfileService.ProfileChanged -= RefreshDisplayLayoutProfile;
            // A missing or unreadable file leaves the menu open; only the exact text "1", after
            // trimming, collapses it.
            try { navigationCollapsed = System.IO.File.ReadAllText(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GALRELIX", "restoran_navigation.txt")).Trim() == "1"; } catch { }
            ApplyNavigationVisibility();
            InitializeDesktopLanguage();
            // Falls back to a generic label when no user name is in the session.
            ActiveUserNameText.Text = string.IsNullOrWhiteSpace(UserSession.Username) ? "KULLANICI" : UserSession.Username;
            subeTakipTimer.Tick += (_, _) => System.Threading.Tasks.Task.Run(async () => { try { if (SubeTakipService.Read() != null) await SubeTakipService.SendTodayAsync(); } catch { } });
            subeTakipTimer.Start();
            // On load, branch data is sent in two steps on a thread-pool task: first the history
            // if needed, then today. Nothing is sent unless a pairing exists, and errors are
            // dropped.
            Loaded += (_, _) => System.Threading.Tasks.Task.Run(async () => { try { if (SubeTakipService.Read() != null) { await SubeTakipService.SendHistoryIfNeededAsync(); await SubeTakipService.SendTodayAsync(); } } catch { } });
            Closed += (_, _) => subeTakipTimer.Stop();
            // The context is disposed at the end of the constructor; here it only makes sure the
            // database schema exists.
            using var db = new AppDbContext();
            db.Database.EnsureCreated();
            TsmAutoSyncService.WarningRaised += TsmSyncWarning;
            TsmAutoSyncService.Start();
            LoadRestaurantName();
            callerIdService.CallReceived += CallerIdService_CallReceived;
            StartCallerIdIfEnabled();
            scheduledKitchenTimer.Tick += (_, _) => ScheduledKitchenService.ProcessDue();
            scheduledKitchenTimer.Start();
            waiterCallTimer.Tick += (_, _) => RefreshWaiterCalls();
            waiterCallTimer.Start();
            dayEndTimer.Tick += (_, _) => CheckAutomaticDayEnd();
            dayEndTimer.Start();
            EnsureMobileWaiterServerRunning();
            mobileWaiterHealthTimer.Tick += (_, _) => EnsureMobileWaiterServerRunning();
            mobileWaiterHealthTimer.Start();

            Closed += (_, _) =>
            {
                mobileWaiterHealthTimer.Stop();
                scheduledKitchenTimer.Stop();
                waiterCallTimer.Stop();
                dayEndTimer.Stop();
                callerIdService.Dispose();
                mobileWaiterServer.Dispose();
                TsmAutoSyncService.WarningRaised -= TsmSyncWarning;
                TsmAutoSyncService.Stop();
            };
            // The sales hub is the first page, so history starts empty with the hub as the current
            // view.
            ShowTables();
            // The recovery snapshot is taken 15 seconds after load on a thread-pool task, after
            // the start-up work; failures are ignored.
            Loaded += (_, _) => System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(15));
                    await RecoverySnapshotService.EnsureLastKnownGoodAsync();
                }
                catch { }
            });
            // Polls once right away, so pending waiter calls appear without waiting for the first
            // 2-second tick; if any are pending, the alert also plays once.
            RefreshWaiterCalls();
            Loaded += async (_, _) => await RefreshGalrelixPlusStatusAsync();
            plusStatusTimer.Tick += async (_, _) => await RefreshGalrelixPlusStatusAsync();
            plusStatusTimer.Start();
            Closed += (_, _) => plusStatusTimer.Stop();
            licenseBadgeTimer.Tick += async (_, _) => await RefreshLicenseBadgeAsync();
            // Client installations poll the main register every 5 seconds; others check the
            // license once a minute.
            licenseBadgeTimer.Interval = GalrelixRestClient.IsClient ? TimeSpan.FromSeconds(5) : TimeSpan.FromMinutes(1);
            licenseBadgeTimer.Start();
            // CounterOutputService is stopped together with the badge timer when the window
            // closes.
            Closed += (_, _) => { licenseBadgeTimer.Stop(); CounterOutputService.Stop(); };
            Loaded += async (_, _) => await RefreshLicenseBadgeAsync();
            Loaded += (_, _) => CustomerDisplayService.RestoreIfEnabled(this);
        }

        /// <summary>
        /// In client mode the badge shows the link to the main register instead of the license. The
        /// heartbeat runs on the thread pool, any exception counts as disconnected, and the count
        /// of pending offline changes is added to the text. Example: connected with 3 pending shows
        /// "SENKRONİZE • 3", and disconnected with 0 pending shows "BAĞLANTI YOK". The maintenance
        /// notice is hidden in this mode.
        /// </summary>
        private async Task RefreshLicenseBadgeAsync()
        {
            if (GalrelixRestClient.IsClient)
            {
                var connected = false;
                try { connected = await Task.Run(() => GalrelixRestClient.TryHeartbeat(out _)); }
                catch { connected = false; }
                var pending = GalrelixRestClient.PendingOfflineChangeCount;
                LicenseBadgeText.Text = connected
                    ? (GalrelixRestClient.IsOfflineSyncing || pending > 0 ? $"SENKRONİZE • {pending}" : "BAĞLI")
                    : (pending > 0 ? $"ÇEVRİMDIŞI • {pending} BEKLEYEN" : "BAĞLANTI YOK");
                LicenseBadgeText.Foreground = new SolidColorBrush(connected ? Color.FromRgb(21, 128, 61) : Color.FromRgb(185, 28, 28));
                LicenseBadgeBorder.Background = new SolidColorBrush(connected ? Color.FromRgb(240, 253, 244) : Color.FromRgb(254, 242, 242));
                LicenseBadgeBorder.BorderBrush = new SolidColorBrush(connected ? Color.FromRgb(187, 247, 208) : Color.FromRgb(254, 202, 202));
                LicenseBadgeBorder.ToolTip = connected
                    ? "ANA KASA bağlantısı aktif"
                    : "ANA KASA bağlantısı kesildi";
                MaintenanceNotice.Visibility = Visibility.Collapsed;
                return;
            }

            // Outside client mode the live status is fetched first. If that throws or returns
            // null, the cached status is used and flagged, so the badge text gets the last-known
            // suffix.
            var svc = new CentralLicenseService();
            CentralLicenseStatus? status = null;
            var fromCache = false;
            try { status = await svc.GetStatusAsync(); }
            catch { }
            if (status == null)
            {
                status = svc.GetCachedStatus();
                fromCache = status != null;
            }
            string text;
            Color fg, bg, border;
            if (status == null)
            {
                text = "LİSANS KONTROL EDİLİYOR";
                fg = Color.FromRgb(107,114,128);
                bg = Color.FromRgb(243,244,246);
                border = Color.FromRgb(209,213,219);
            }
            else
            {
                var stateText = (status.LicenseStatus ?? "").Trim();
                // Status strings are matched in English and Turkish, ignoring case and surrounding
                // spaces.
                var expired = stateText.Equals("Expired", StringComparison.OrdinalIgnoreCase) || stateText.Equals("Süresi Doldu", StringComparison.OrdinalIgnoreCase) || stateText.Equals("Süresi Bitti", StringComparison.OrdinalIgnoreCase);
                var passive = stateText.Equals("Inactive", StringComparison.OrdinalIgnoreCase) || stateText.Equals("Pasif", StringComparison.OrdinalIgnoreCase);
                // A license that is not approved but has a trial end date counts as a trial even
                // without a trial status string. Trials take their expiry from TrialEndDate; other
                // licenses take it from LicenseEndDate.
                var trial = stateText.Equals("Trial", StringComparison.OrdinalIgnoreCase) || stateText.Equals("Deneme", StringComparison.OrdinalIgnoreCase) || (!status.LicenseApproved && status.TrialEndDate != default);
                var expiry = trial ? status.TrialEndDate : status.LicenseEndDate;
                // An explicit expired status, or a past end date on a license that is not passive,
                // shows the expiry text. A passive or unusable license shows the passive text.
                // Otherwise the badge shows licensed, undetermined or a demo countdown.
                if (expired || (!passive && expiry.HasValue && expiry.Value < DateTime.Now))
                { text = "KULLANIM SÜRESİ SONA ERDİ"; fg=Color.FromRgb(185,28,28); bg=Color.FromRgb(254,242,242); border=Color.FromRgb(254,202,202); }
                else if (passive || !status.CanUse)
                { text = "LİSANS PASİF"; fg=Color.FromRgb(185,28,28); bg=Color.FromRgb(254,242,242); border=Color.FromRgb(254,202,202); }
                else
                {
                    // The demo countdown rounds the remaining time up and does not go below 0, so
                    // 2.3 days left shows 3. A license that is not a trial, or a trial with no end
                    // date, shows as licensed only when it is approved.
                    text = !trial || !expiry.HasValue ? (status.LicenseApproved ? "LİSANSLI" : "LİSANS DURUMU BELİRSİZ") : $"DEMO – {Math.Max(0,(int)Math.Ceiling((expiry.Value-DateTime.Now).TotalDays))} GÜN";
                    fg = trial ? Color.FromRgb(154,52,18) : Color.FromRgb(21,128,61);
                    bg = trial ? Color.FromRgb(255,247,237) : Color.FromRgb(240,253,244);
                    border = trial ? Color.FromRgb(254,215,170) : Color.FromRgb(187,247,208);
                }
                if (fromCache) text += " (SON BİLİNEN)";
            }
            // The maintenance notice appears for an approved license whose end date falls between
            // today and 15 days ahead, inclusive; an end date 16 days out, or one already past,
            // hides it.
            MaintenanceNotice.Visibility = status?.LicenseApproved == true && status.LicenseEndDate != null && status.LicenseEndDate.Value.Date >= DateTime.Today && status.LicenseEndDate.Value.Date <= DateTime.Today.AddDays(15) ? Visibility.Visible : Visibility.Collapsed;
            LicenseBadgeText.Text=text; LicenseBadgeText.Foreground=new SolidColorBrush(fg); LicenseBadgeBorder.Background=new SolidColorBrush(bg); LicenseBadgeBorder.BorderBrush=new SolidColorBrush(border);
        }

        /// <summary>
        /// Last status stored by GetPlusStatusAsync. The management hub reads it through a lambda,
        /// so it sees whatever the latest refresh stored.
        /// </summary>
        private CentralLicenseStatus? _plusStatus;

        /// <summary>
        /// Returns the stored status unless a refresh is forced or nothing is stored yet. A live
        /// fetch is tried first, and the cached status is used if it throws or returns null. Some
        /// statuses show no mobile waiter access: the license is usable but the waiter entitlement
        /// was not set explicitly. For these the account list is asked for a limit, and a positive
        /// limit is written into the status and saved as verified. Any failure in that step leaves
        /// the status as it was fetched.
        /// </summary>
        private async Task<CentralLicenseStatus?> GetPlusStatusAsync(bool force = false)
        {
            if (!force && _plusStatus != null) return _plusStatus;
            var svc = new CentralLicenseService();
            CentralLicenseStatus? live = null;
            try { live = await svc.GetStatusAsync(); } catch { }
            _plusStatus = live ?? svc.GetCachedStatus();
            if (_plusStatus?.CanUse == true && !_plusStatus.MobileWaiterEntitlementExplicit && (!_plusStatus.MobileWaiterEnabled || _plusStatus.MaxMobileWaiters <= 0))
            {
                try
                {
                    var accounts = await svc.GetMobileWaiterAccountsAsync();
                    if (accounts.Success && accounts.MaxMobileWaiters > 0)
                    {
                        _plusStatus.MobileWaiterEnabled = true;
                        _plusStatus.MaxMobileWaiters = accounts.MaxMobileWaiters;
                        svc.SaveVerifiedWaiterEntitlement(_plusStatus, accounts.MaxMobileWaiters);
                    }
                }
                catch { }
            }
            return _plusStatus;
        }

        /// <summary>
        /// Writes activeText or the locked text and colours it light green for active or orange for
        /// locked.
        /// </summary>
        private static void SetPlusState(TextBlock label, bool active, string activeText = "AKTİF")
        {
            label.Text = active ? activeText : "KİLİTLİ";
            label.Foreground = active ? new SolidColorBrush(Color.FromRgb(134, 239, 172)) : new SolidColorBrush(Color.FromRgb(253, 186, 116));
        }

        /// <summary>
        /// Runs on load and every minute with a forced fetch. When no status is available at all,
        /// module labels show a checking placeholder and the kiosk label shows no connection. The
        /// branch label depends only on whether a local pairing exists. Waiter and multi-register
        /// labels include their limits: MaxRegisters 4 shows "AKTİF 4", while 1 shows as locked.
        /// </summary>
        private async Task RefreshGalrelixPlusStatusAsync()
        {
            var status = await GetPlusStatusAsync(force: true);
            if (status == null)
            {
                PlusPatronStatus.Text = PlusWaiterStatus.Text = PlusQrStatus.Text = PlusOnlineQrStatus.Text = PlusMultiRegisterStatus.Text = "KONTROL EDİLİYOR";
                PlusKioskStatus.Text = "BAĞLANTI YOK";
                PlusBranchStatus.Text = SubeTakipService.Read() != null ? "EŞLEŞTİ" : "KOD GİR";
                return;
            }
            SetPlusState(PlusPatronStatus, status.CanUse && status.PatronPwaEnabled);
            SetPlusState(PlusWaiterStatus, status.CanUse && status.MobileWaiterEnabled && status.MaxMobileWaiters > 0, status.MaxMobileWaiters > 0 ? $"AKTİF {status.MaxMobileWaiters}" : "AKTİF");
            SetPlusState(PlusQrStatus, status.CanUse && status.QrMenuEnabled);
            SetPlusState(PlusOnlineQrStatus, status.CanUse && status.OnlineQrMenuEnabled);
            SetPlusState(PlusMultiRegisterStatus, status.CanUse && status.MaxRegisters > 1, status.MaxRegisters > 1 ? $"AKTİF {status.MaxRegisters}" : "AKTİF");
            PlusKioskStatus.Text = "HAZIR";
            PlusKioskStatus.Foreground = new SolidColorBrush(Color.FromRgb(153, 246, 228));
            PlusBranchStatus.Text = SubeTakipService.Read() != null ? "EŞLEŞTİ" : "KOD GİR";
            PlusBranchStatus.Foreground = SubeTakipService.Read() != null ? new SolidColorBrush(Color.FromRgb(134, 239, 172)) : new SolidColorBrush(Color.FromRgb(253, 186, 116));
        }

        /// <summary>
        /// Shown whenever a module's license flag is off at click time.
        /// </summary>
        private void PlusLocked(string module)
        {
            MessageBox.Show(module + " modülü bu işletme için aktif değil. GALRELIX lisans yönetim panelinden satın alınan modül yetkisi açılmalıdır.", "GALRELIX PLUS", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Each module entry forces a fresh status fetch at click time instead of trusting the menu
        /// label. The window opens only when the license is usable and the module's flag is set.
        /// </summary>
        private async void GalrelixPlusPatron(object s, RoutedEventArgs e)
        {
            var status = await GetPlusStatusAsync(force: true);
            if (status?.CanUse != true || !status.PatronPwaEnabled) { PlusLocked("PATRON TAKİP"); return; }
            new PatronPocketWindow { Owner = this }.ShowDialog();
        }

        /// <summary>
        /// Needs a positive waiter limit as well as the flag; the view receives the window's shared
        /// server instance.
        /// </summary>
        private async void GalrelixPlusWaiter(object s, RoutedEventArgs e)
        {
            var status = await GetPlusStatusAsync(force: true);
            if (status?.CanUse != true || !status.MobileWaiterEnabled || status.MaxMobileWaiters <= 0) { PlusLocked("GARSON UYGULAMA"); return; }
            NavigateTo(new MobileWaiterView(mobileWaiterServer));
        }

        private async void GalrelixPlusQrStandard(object s, RoutedEventArgs e)
        {
            var status = await GetPlusStatusAsync(force: true);
            if (status?.CanUse != true || !status.QrMenuEnabled) { PlusLocked("QR MENÜ"); return; }
            new StandardQrMenuWindow { Owner = this }.ShowDialog();
        }

        private async void GalrelixPlusQrOnline(object s, RoutedEventArgs e)
        {
            var status = await GetPlusStatusAsync(force: true);
            if (status?.CanUse != true || !status.OnlineQrMenuEnabled) { PlusLocked("ONLINE QR MENÜ"); return; }
            new QrMenuSystemWindow { Owner = this }.ShowDialog();
        }

        /// <summary>
        /// Guarded only by the settings permission, with no license check.
        /// </summary>
        private void GalrelixPlusOkc(object s, RoutedEventArgs e)
        {
            if (!PermissionService.Demand("settings")) return;
            new OkcSettingsWindow { Owner = this }.ShowDialog();
        }

        /// <summary>
        /// Continues only when the login dialog returns true with a result. The main window is
        /// hidden while the local kiosk runs as a modal dialog, and the finally shows and activates
        /// it again even if the kiosk throws.
        /// </summary>
        private void GalrelixPlusKiosk(object s, RoutedEventArgs e)
        {
            var loginWindow = new KioskLoginWindow { Owner = this };
            if (loginWindow.ShowDialog() != true || loginWindow.LoginResult == null) return;

            PlusKioskStatus.Text = "YEREL";

            var loginResult = loginWindow.LoginResult;
            var localKiosk = new KioskLocalWindow(
                loginResult.BusinessName,
                loginResult.KioskName);

            Hide();
            try
            {
                localKiosk.ShowDialog();
            }
            finally
            {
                Show();
                Activate();
            }
        }

        /// <summary>
        /// Only the two role strings shown may open branch pairing; other roles get a message and
        /// stay on the current page.
        /// </summary>
        private void GalrelixPlusBranch(object s, RoutedEventArgs e)
        {
            var role = CYVATIX.Services.UserSession.Role;
            if (role != "Patron" && role != "Yönetici") { System.Windows.MessageBox.Show("Şube eşleştirme yalnızca Patron/Yönetici içindir.", "ŞUBE TAKİP"); return; }
            NavigateTo(new SubeTakipView());
        }

        /// <summary>
        /// Opens network settings when a status exists and allows more than one register;
        /// MaxRegisters of 0 or 1 shows the locked message.
        /// </summary>
        private async void GalrelixPlusMultiRegister(object s, RoutedEventArgs e)
        {
            var status = await GetPlusStatusAsync(force: true);
            if (status == null || status.MaxRegisters <= 1) { PlusLocked("ÇOKLU KASA"); return; }
            new NetworkSettingsWindow(false) { Owner = this }.ShowDialog();
        }

        /// <summary>
        /// When the service reports that it ran the automatic day end and returns a message, the
        /// message is shown and a new sales hub replaces the current page. Errors are swallowed, so
        /// the 30-second timer keeps running.
        /// </summary>
        private void CheckAutomaticDayEnd()
        {
            try
            {
                if (DayEndSettingsService.TryRunAutomaticEnd(out var message) && !string.IsNullOrWhiteSpace(message))
                {
                    MessageBox.Show(message, "OTOMATİK GÜN SONU", MessageBoxButton.OK, MessageBoxImage.Information);
                    ShowTables();
                }
            }
            catch { }
        }

        /// <summary>
        /// Uses the business name from the registration with the highest Id. A blank name or a
        /// database error shows the default name.
        /// </summary>
        private void LoadRestaurantName()
        {
            try
            {
                using var db = new AppDbContext();
                var businessName = db.CustomerRegistrations
                    .OrderByDescending(x => x.Id)
                    .Select(x => x.BusinessName)
                    .FirstOrDefault();

                RestaurantNameText.Text = string.IsNullOrWhiteSpace(businessName)
                    ? "GALRELIX RESTORAN"
                    : businessName.Trim();
            }
            catch
            {
                RestaurantNameText.Text = "GALRELIX RESTORAN";
            }
        }

        /// <summary>
        /// Most handlers below check a PermissionService key before navigating. Dash and Management
        /// are not gated here and pass callbacks into their views.
        /// </summary>
        private void Dash(object s, RoutedEventArgs e) => NavigateTo(new RestaurantDashboardView(OpenRestaurantTable));
        private void Sales(object s, RoutedEventArgs e) => ShowTables();
        private void DayOperations(object s, RoutedEventArgs e) { if (PermissionService.Demand("dayend")) NavigateTo(new DayOperationsView()); }
        private void Orders(object s, RoutedEventArgs e) { if (PermissionService.Demand("orders")) { NavigateTo(new OrdersView(OpenRestaurantTable)); } }
        private void IncomeExpense(object s, RoutedEventArgs e) { if (PermissionService.Demand("income")) NavigateTo(new IncomeExpenseView()); }
        private void Reports(object s, RoutedEventArgs e) { if (PermissionService.Demand("reports")) NavigateTo(new ReportsView()); }
        private void Management(object s, RoutedEventArgs e) => NavigateTo(new ManagementHubView(OpenManagementModule, () => _plusStatus));
        /// <summary>
        /// Maps the hub's module key to a permission key, and several keys share one: every
        /// settings-style window needs "settings", recipe needs "stock", and both QR menus need
        /// "products". Keys with no mapping, such as "cash", "backup", "health" or "back", get an
        /// empty key and skip the permission check. The method is async void because the QR branch
        /// awaits a license fetch.
        /// </summary>
        private async void OpenManagementModule(string module)
        {
            var permissionModule = module switch
            {
                "users" => "users",
                "tables" => "tables",
                "products" => "products",
                "stock" => "stock",
                "recipe" => "stock",
                "settings" => "settings",
                "sales_screen_settings" => "settings",
                "display_layout" => "settings",
                "callerid" => "settings",
                "caller_history" => "settings",
                "counter_settings" => "settings",
                "okc" => "settings",
                "printer_routing" => "settings",
                "db_reset" => "settings",
                "multi_register" => "settings",
                "reports" => "reports",
                "orders" => "orders",
                "day" => "dayend",
                "income" => "income",
                "patron" => "patron",
                "qrmenu" => "products",
                "qrmenu_standard" => "products",
                "license" => "license",
                _ => ""
            };
            if (!string.IsNullOrWhiteSpace(permissionModule) && !PermissionService.Demand(permissionModule)) return;
            // QR modules also need a license check: "qrmenu" requires the online QR flag and
            // "qrmenu_standard" the standard one. A fetch that throws or returns null falls back
            // to the cached status.
            if (module == "qrmenu" || module == "qrmenu_standard")
            {
                var svc = new CentralLicenseService();
                CentralLicenseStatus? status = null;
                try { status = await svc.GetStatusAsync(); }
                catch { status = svc.GetCachedStatus(); }
                status ??= svc.GetCachedStatus();

                if (status?.CanUse != true || (module == "qrmenu" ? !status.OnlineQrMenuEnabled : !status.QrMenuEnabled))
                {
                    MessageBox.Show(
                        module == "qrmenu"
                            ? "ONLINE QR MENÜ kullanım yetkisi merkez lisans panelinden kapalı. GALRELIX yönetim panelinden izin verilmelidir."
                            : "QR MENÜ kullanım yetkisi merkez lisans panelinden kapalı. GALRELIX yönetim panelinden izin verilmelidir.",
                        "QR MENÜ YETKİSİ",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }
            }
            // Most modules replace the content area. Dialogs open modally over the window, except
            // the kitchen screen, which opens modeless. An unknown key does nothing.
            switch (module)
            {
                case "sube_takip": NavigateTo(new SubeTakipView()); break;
                case "users": NavigateTo(new UserManagementView()); break;
                case "tables": NavigateTo(new TableManagementView()); break;
                case "products": NavigateTo(new ProductsView()); break;
                case "product_import": new ProductImportWindow { Owner = this }.ShowDialog(); break;
                case "stock": NavigateTo(new StockView()); break;
                case "recipe": NavigateTo(new StockView(true)); break;
                case "settings": NavigateTo(new SettingsView()); break;
                case "sales_screen_settings": new SalesScreenSettingsWindow { Owner = this }.ShowDialog(); break;
                case "display_layout": new DisplayLayoutSettingsWindow { Owner = this }.ShowDialog(); break;
                case "okc": new OkcSettingsWindow { Owner = this }.ShowDialog(); break;
                case "callerid": new CallerIdSettingsWindow { Owner = this }.ShowDialog(); break;
                case "caller_history": new CallerHistoryWindow { Owner = this }.ShowDialog(); break;
                case "counter_settings": new CounterSettingsWindow { Owner = this }.ShowDialog(); break;
                case "kitchen_screen": new KitchenDisplayWindow { Owner = this }.Show(); break;
                case "printer_routing": new ProductPrinterRoutingWindow { Owner = this }.ShowDialog(); break;
                case "db_reset": new DatabaseResetWindow { Owner = this }.ShowDialog(); break;
                case "reports": NavigateTo(new ReportsView()); break;
                case "orders": NavigateTo(new OrdersView(OpenRestaurantTable)); break;
                case "day": NavigateTo(new DayOperationsView()); break;
                case "income": NavigateTo(new IncomeExpenseView()); break;
                case "cash": NavigateTo(new CashView()); break;
                case "license": new CorporateStatusWindow(false) { Owner = this }.ShowDialog(); break;
                case "backup": new BackupUpdateWindow { Owner = this }.ShowDialog(); break;
                case "patron": new PatronPocketWindow { Owner = this }.ShowDialog(); break;
                case "qrmenu": new QrMenuSystemWindow { Owner = this }.ShowDialog(); break;
                case "qrmenu_standard": new StandardQrMenuWindow { Owner = this }.ShowDialog(); break;
                case "health": new TechnicalServiceWindow("") { Owner = this }.ShowDialog(); break;
                case "back": NavigateBack(); break;
            }
        }
        /// <summary>
        /// Creates a new sales hub on each call instead of reusing salesHub, so the tables page
        /// starts fresh.
        /// </summary>
        private void ShowTables() { salesHub = new SalesHubView(); NavigateTo(salesHub); }
        /// <summary>
        /// Sales need an open day session. Without one, the user is warned and sent to day
        /// operations, and the false result stops the caller.
        /// </summary>
        private bool EnsureDayOpen()
        {
            using var db = new AppDbContext();
            if (db.DaySessions.Any(x => x.IsOpen)) return true;
            MessageBox.Show("Satış işlemi için önce GÜN BAŞI yapmalısınız.", "GÜN KAPALI", MessageBoxButton.OK, MessageBoxImage.Warning);
            NavigateTo(new DayOperationsView());
            return false;
        }
        /// <summary>
        /// Passed as a callback to dashboard and order views. It checks the day first, then the
        /// sales permission, and opens the table's sales view with ShowTables as its way back.
        /// </summary>
        private void OpenRestaurantTable(int tableId)
        {
            if (!EnsureDayOpen() || !PermissionService.Demand("sales")) return;
            NavigateTo(new SalesView(tableId, ShowTables));
        }
        private void Products(object s, RoutedEventArgs e) { if (PermissionService.Demand("products")) NavigateTo(new ProductsView()); }
        private void Stock(object s, RoutedEventArgs e) { if (PermissionService.Demand("stock")) NavigateTo(new StockView()); }
        private void Cash(object s, RoutedEventArgs e) { if (PermissionService.Demand("income")) NavigateTo(new CashView()); }
        private void History(object s, RoutedEventArgs e) { if (PermissionService.Demand("orders")) NavigateTo(new HistoryView()); }
        private void Settings(object s, RoutedEventArgs e) { if (PermissionService.Demand("settings")) NavigateTo(new SettingsView()); }
        /// <summary>
        /// Clears the session and makes a new login window the application's main window before
        /// showing it. Then it closes this window, which runs the Closed handlers that stop the
        /// timers and services.
        /// </summary>
        private void ExitApp(object s, RoutedEventArgs e)
        {
            UserSession.Clear();

            var loginWindow = new LoginWindow(false);
            System.Windows.Application.Current.MainWindow = loginWindow;
            loginWindow.Show();
            Close();
        }
        /// <summary>
        /// The user must confirm first. On success, a fresh demo profile is scheduled to start
        /// after this process exits, and the application shuts down. If preparing it throws, the
        /// error is shown and the app keeps running.
        /// </summary>
        private void FreshStart(object s, RoutedEventArgs e)
        {
            if (!ModernConfirmWindow.ShowConfirm(
                    "Sıfırdan Başlat",
                    "Temiz ilk kurulum / kayıt ekranı açılsın mı?",
                    "Bu işlem GERÇEK kayıtlı restoran verilerinizi, satışlarınızı, lisansınızı ve canlı profilinizi silmez. Yalnızca ayrı BRATEDOR_DEMO_TEST profili temizlenip ilk kayıt ekranından açılır.",
                    "SIFIRDAN BAŞLAT",
                    "VAZGEÇ"))
                return;
            try { TestModeService.LaunchFreshDemoTestAfterCurrentExit(); Application.Current.Shutdown(); }
            catch (Exception ex) { MessageBox.Show("Sıfırdan başlatma hazırlanamadı.\n\n" + ex.Message, "GALRELIX RESTORAN", MessageBoxButton.OK, MessageBoxImage.Error); }
        }
        /// <summary>
        /// Loads up to 30 of the newest calls that are not completed. Cards whose Tag id is no
        /// longer among them are removed together with their ids, which also drops a call that
        /// falls out of the newest 30. New calls are inserted at the top from oldest to newest, so
        /// the newest ends up first. The alert plays once per poll however many calls arrived.
        /// Errors are swallowed and the next tick tries again.
        /// </summary>
        private void RefreshWaiterCalls()
        {
            try
            {
                using var db = new AppDbContext();
                var calls = db.QrWaiterCalls.Where(x => x.Status != "Tamamlandı")
                    .OrderByDescending(x => x.RequestedAt)
                    .Take(30)
                    .ToList();

                var activeIds = calls.Select(x => x.Id).ToHashSet();
                foreach (var child in WaiterCallStack.Children.OfType<Border>().ToList())
                {
                    if (child.Tag is int id && !activeIds.Contains(id))
                    {
                        WaiterCallStack.Children.Remove(child);
                        renderedWaiterCallIds.Remove(id);
                    }
                }

                bool hasNewCall = false;
                foreach (var call in calls.OrderBy(x => x.RequestedAt))
                {
                    if (renderedWaiterCallIds.Contains(call.Id)) continue;
                    WaiterCallStack.Children.Insert(0, BuildWaiterCallCard(call));
                    renderedWaiterCallIds.Add(call.Id);
                    hasNewCall = true;
                }

                WaiterCallHost.Visibility = WaiterCallStack.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                if (hasNewCall) PlayWaiterAlert();
            }
            catch
            {
            }
        }

        /// <summary>
        /// A note containing the ready marker makes a blue ready card. Otherwise a note starting
        /// with the bill prefix makes a bill card, and anything else makes a waiter call. The Tag
        /// holds the call id that RefreshWaiterCalls matches on, and without a table name the title
        /// uses the table id. Clicking a ready card only dismisses it; other cards also open the
        /// table.
        /// </summary>
        private Border BuildWaiterCallCard(QrWaiterCall call)
        {
            bool isReady = (call.CustomerNote ?? "").Contains("SİPARİŞ HAZIR", StringComparison.OrdinalIgnoreCase);
            bool isBill = !isReady && (call.CustomerNote ?? "").StartsWith("HESAP", StringComparison.OrdinalIgnoreCase);
            var outer = new Border
            {
                Tag = call.Id,
                Background = new SolidColorBrush(Color.FromRgb(255,255,255)),
                BorderBrush = isReady
                    ? new SolidColorBrush(Color.FromRgb(96,165,250))
                    : new SolidColorBrush(Color.FromRgb(251,146,60)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(11),
                Margin = new Thickness(0,0,0,6),
                Padding = new Thickness(10,8,10,8),
                Cursor = System.Windows.Input.Cursors.Hand,
                    MinHeight = 58,
                Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 12, ShadowDepth = 2, Opacity = .16 }
            };

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(42) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var icon = new Border
            {
                Width = 36,
                Height = 36,
                CornerRadius = new CornerRadius(10),
                Background = isReady
                    ? new SolidColorBrush(Color.FromRgb(219,234,254))
                    : new SolidColorBrush(Color.FromRgb(255,237,213)),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = isReady ? "✓" : (isBill ? "🧾" : "🔔"),
                    FontSize = 18,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                }
            };
            grid.Children.Add(icon);

            var info = new StackPanel { Margin = new Thickness(7,0,8,0), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(info, 1);
            info.Children.Add(new TextBlock
            {
                Text = (isReady ? "SİPARİŞ HAZIR" : (isBill ? "HESAP İSTE" : "GARSON ÇAĞRI")) + " • " + (string.IsNullOrWhiteSpace(call.TableName) ? $"Masa #{call.RestaurantTableId}" : call.TableName),
                FontSize = 13,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(23,32,51)),
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            info.Children.Add(new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(call.CustomerNote) ? "Masayı açmak için tıklayın" : call.CustomerNote,
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(100,116,139)),
                Margin=new Thickness(0,2,0,0),
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            grid.Children.Add(info);

            var time = new TextBlock
            {
                Text = call.RequestedAt.ToString("HH:mm"),
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(194,65,12)),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(time, 2);
            grid.Children.Add(time);

            outer.Child = grid;
            outer.MouseLeftButtonUp += (_, _) => ResolveWaiterCall(call.Id, call.RestaurantTableId, outer, isReady);
            return outer;
        }

        /// <summary>
        /// Marks the call completed if the row still exists. The card and its id are then removed
        /// whether or not the row was found, and the panel is hidden when empty. The table opens
        /// only for cards that are not ready cards and have a positive table id, and it still goes
        /// through the day and sales permission checks.
        /// </summary>
        private void ResolveWaiterCall(int callId, int tableId, Border card, bool dismissOnly = false)
        {
            try
            {
                using var db = new AppDbContext();
                var call = db.QrWaiterCalls.Find(callId);
                if (call != null)
                {
                    call.Status = "Tamamlandı";
                    db.SaveChanges();
                }

                WaiterCallStack.Children.Remove(card);
                renderedWaiterCallIds.Remove(callId);
                WaiterCallHost.Visibility = WaiterCallStack.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

                if (!dismissOnly && tableId > 0)
                    OpenRestaurantTable(tableId);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Garson çağrısı kapatılamadı: " + ex.Message, "GARSON ÇAĞRI");
            }
        }

        /// <summary>
        /// Plays on a thread-pool task because PlaySync blocks: three 135 ms beeps at 980 Hz with
        /// 85 ms gaps. Each play gets a new stream over the shared bytes, since the player reads
        /// from its stream. If anything fails, three system exclamation sounds 120 ms apart play
        /// instead.
        /// </summary>
        private static void PlayWaiterAlert()
        {
            Task.Run(() =>
            {
                try
                {
                    var wav = CreateBeepWave(980, 135, 0.48);
                    for (int i = 0; i < 3; i++)
                    {
                        using var stream = new MemoryStream(wav, writable: false);
                        using var player = new SoundPlayer(stream);
                        player.PlaySync();
                        System.Threading.Thread.Sleep(85);
                    }
                }
                catch
                {
                    try
                    {
                        SystemSounds.Exclamation.Play();
                        System.Threading.Thread.Sleep(120);
                        SystemSounds.Exclamation.Play();
                        System.Threading.Thread.Sleep(120);
                        SystemSounds.Exclamation.Play();
                    }
                    catch { }
                }
            });
        }

        /// <summary>
        /// Builds a WAV file in memory: a 44-byte RIFF header for 16-bit mono PCM at 22050 Hz,
        /// followed by the samples. Example: 135 ms gives 22050 × 135 / 1000 = 2976 samples after
        /// integer division, 5952 data bytes and a 5996-byte result, with the RIFF size field set
        /// to 36 + 5952.
        /// </summary>
        private static byte[] CreateBeepWave(double frequency, int durationMs, double volume)
        {
            const int sampleRate = 22050;
            int samples = sampleRate * durationMs / 1000;
            int dataBytes = samples * 2;
            using var stream = new MemoryStream(44 + dataBytes);
            using var writer = new BinaryWriter(stream);
            writer.Write(Encoding.ASCII.GetBytes("RIFF"));
            writer.Write(36 + dataBytes);
            writer.Write(Encoding.ASCII.GetBytes("WAVE"));
            writer.Write(Encoding.ASCII.GetBytes("fmt "));
            // fmt chunk: chunk size 16, format 1 (PCM), 1 channel.
            writer.Write(16); writer.Write((short)1); writer.Write((short)1);
            // Sample rate, byte rate (rate × 2 bytes per sample), block align 2 and 16 bits per
            // sample.
            writer.Write(sampleRate); writer.Write(sampleRate * 2); writer.Write((short)2); writer.Write((short)16);
            writer.Write(Encoding.ASCII.GetBytes("data")); writer.Write(dataBytes);
            // Volume is clamped to 0..1 before scaling to the 16-bit range; 0.48 gives an
            // amplitude of about 15728.
            double amplitude = 32767 * Math.Clamp(volume, 0, 1);
            for (int i = 0; i < samples; i++)
            {
                // Linear ramp over the first and last 120 samples, about 5.4 ms each, so the tone
                // fades in and out instead of starting and stopping at full amplitude.
                var envelope = Math.Min(1, Math.Min(i / 120.0, (samples - i) / 120.0));
                short sample = (short)(amplitude * envelope * Math.Sin(2 * Math.PI * frequency * i / sampleRate));
                writer.Write(sample);
            }
            writer.Flush();
            return stream.ToArray();
        }

        /// <summary>
        /// Reads the first caller ID settings row and starts listening only when it is enabled. A
        /// socket error for an address already in use is ignored silently. Any other failure is
        /// shown, and the app continues without caller ID.
        /// </summary>
        private void StartCallerIdIfEnabled()
        {
            try
            {
                using var db=new AppDbContext();
                var setting=db.CallerIdSettings.FirstOrDefault();
                if(setting?.Enabled==true)callerIdService.Start(setting.IpAddress,setting.Port);
            }
            catch (System.Net.Sockets.SocketException ex) when (ex.SocketErrorCode == System.Net.Sockets.SocketError.AddressAlreadyInUse)
            {
            }
            catch(Exception ex){MessageBox.Show("Caller ID başlatılamadı: "+ex.Message,"GALRELIX RESTORAN CALLER ID");}
        }

        /// <summary>
        /// Dispatcher.Invoke runs the toast on the UI thread whatever thread raised the event, and
        /// blocks that thread until the toast is built.
        /// </summary>
        private void CallerIdService_CallReceived(string phone, string source)
        {
            Dispatcher.Invoke(() => ShowCallerToast(phone, source));
        }

        /// <summary>
        /// Matches the caller to a customer by the last 10 digits. All customers are loaded first
        /// because the digit helper cannot run inside the database query. Example: "+90 555 111 22
        /// 33" and a stored "0555 111 22 33" both reduce to "5551112233". Each call is logged as
        /// unanswered with a fixed source value. The source argument appears only in the message
        /// box shown if anything fails.
        /// </summary>
        private void ShowCallerToast(string phone, string source)
        {
            try
            {
                const string callSource = "Android";
                string key=LastPhoneDigits(phone,10);
                using(Data.AppDbContext db=new Data.AppDbContext())
                {
                    var customer=db.RestaurantCustomers.ToList().FirstOrDefault(x=>LastPhoneDigits(x.Phone,10)==key);
                    bool known=customer!=null;
                    db.CallerCallLogs.Add(new CallerCallLog{CalledAt=DateTime.Now,Phone=phone,CustomerName=customer?.Name??"",Source=callSource,Answered=false});
                    db.SaveChanges();
                    var card=BuildCallerToastCard(phone,callSource,customer?.Name??"YENİ / KAYITSIZ MÜŞTERİ",known);
                    CallerToastStack.Children.Insert(0,card);
                    CallerToastHost.Visibility=Visibility.Visible;
                }
            }
            catch(Exception ex)
            {
                MessageBox.Show($"Gelen arama: {phone}\nKaynak: {source}\n\n{ex.Message}","CALLER ID",MessageBoxButton.OK,MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Uses a green accent and hint for a known customer and orange for an unknown one; the
        /// header shows the source and the time the card was built. A click passes the raw phone
        /// and the known flag to OpenCallerToast.
        /// </summary>
        private Border BuildCallerToastCard(string phone,string source,string displayName,bool isRegistered)
        {
            var outer=new Border
            {
                Background=Brushes.White,
                BorderBrush=new SolidColorBrush(Color.FromRgb(203,213,225)),
                BorderThickness=new Thickness(1),
                CornerRadius=new CornerRadius(18),
                Margin=new Thickness(0,0,0,10),
                Cursor=System.Windows.Input.Cursors.Hand,
                Effect=new System.Windows.Media.Effects.DropShadowEffect{BlurRadius=20,ShadowDepth=4,Opacity=0.20}
            };

            var grid=new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(7)});
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            var accent=new Border
            {
                Background=new SolidColorBrush(isRegistered ? Color.FromRgb(22,163,74) : Color.FromRgb(249,115,22)),
                CornerRadius=new CornerRadius(18,0,0,18)
            };
            grid.Children.Add(accent);

            var content=new Grid{Margin=new Thickness(17,14,17,14)};
            Grid.SetColumn(content,1);
            content.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
            content.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
            content.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
            content.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});

            var top=new Grid();
            top.Children.Add(new TextBlock{Text="☎ "+source.ToUpperInvariant()+" CALLER ID",FontSize=12,FontWeight=FontWeights.Bold,Foreground=new SolidColorBrush(isRegistered ? Color.FromRgb(22,163,74) : Color.FromRgb(249,115,22))});
            top.Children.Add(new TextBlock{Text=$"ARAMA GELDİ • {DateTime.Now:HH:mm:ss}",HorizontalAlignment=System.Windows.HorizontalAlignment.Right,FontSize=11,FontWeight=FontWeights.Bold,Foreground=new SolidColorBrush(Color.FromRgb(148,163,184))});
            content.Children.Add(top);

            var nameText=new TextBlock{Text=displayName,FontSize=20,FontWeight=FontWeights.Bold,Foreground=new SolidColorBrush(Color.FromRgb(23,32,51)),Margin=new Thickness(0,5,0,0),TextTrimming=TextTrimming.CharacterEllipsis};
            Grid.SetRow(nameText,1);
            content.Children.Add(nameText);

            var phoneText=new TextBlock{Text=FormatCallerPhone(phone),FontSize=17,FontWeight=FontWeights.SemiBold,Foreground=new SolidColorBrush(Color.FromRgb(51,65,85)),Margin=new Thickness(0,3,0,0)};
            Grid.SetRow(phoneText,2);
            content.Children.Add(phoneText);

            var hint=new Border
            {
                Background=new SolidColorBrush(isRegistered ? Color.FromRgb(240,253,244) : Color.FromRgb(255,247,237)),
                CornerRadius=new CornerRadius(9),
                Padding=new Thickness(10,7,10,7),
                Margin=new Thickness(0,10,0,0),
                Child=new TextBlock{Text=isRegistered?"KAYITLI MÜŞTERİ • Sipariş ekleme sayfasını açmak için tıklayın":"KAYIT BULUNAMADI • Müşteri bilgilerini girmek için tıklayın",FontSize=13,FontWeight=FontWeights.SemiBold,Foreground=new SolidColorBrush(isRegistered?Color.FromRgb(22,101,52):Color.FromRgb(154,52,18))}
            };
            Grid.SetRow(hint,3);
            content.Children.Add(hint);

            grid.Children.Add(content);
            outer.Child=grid;
            outer.MouseLeftButtonUp+=(_,_)=>OpenCallerToast(phone,isRegistered,outer);
            return outer;
        }

        /// <summary>
        /// Marks the newest unanswered log with the same last 10 digits as answered; errors there
        /// are ignored, so the card still closes. A known caller goes straight to a package sale.
        /// An unknown caller first gets the customer window, and a package opens only if that
        /// dialog returns true with a selected customer, using that customer's phone.
        /// </summary>
        private void OpenCallerToast(string phone,bool isRegistered,Border card)
        {
            try
            {
                using(var db=new Data.AppDbContext())
                {
                    string key=LastPhoneDigits(phone,10);
                    // Logs are filtered in memory through AsEnumerable, because the digit helper
                    // cannot be translated into SQL.
                    var pending=db.CallerCallLogs.AsEnumerable().Where(x=>!x.Answered && LastPhoneDigits(x.Phone,10)==key).OrderByDescending(x=>x.CalledAt).FirstOrDefault();
                    if(pending!=null){pending.Answered=true;pending.AnsweredAt=DateTime.Now;db.SaveChanges();}
                }
            }
            catch{}
            CallerToastStack.Children.Remove(card);
            if(CallerToastStack.Children.Count==0)CallerToastHost.Visibility=Visibility.Collapsed;
            if(isRegistered)
            {
                OpenPackageFromCaller(phone,directRegisteredCustomer:true);
                return;
            }
            var window=new RestaurantCustomerWindow(phone){Owner=this};
            if(window.ShowDialog()==true && window.SelectedCustomer!=null)OpenPackageFromCaller(window.SelectedCustomer.Phone,directRegisteredCustomer:true);
        }

        /// <summary>
        /// Checks the day and the package permission, then creates a new sales hub, navigates to it
        /// and asks it to open the package for this phone.
        /// </summary>
        private void OpenPackageFromCaller(string phone,bool directRegisteredCustomer=false)
        {
            if(!EnsureDayOpen()||!PermissionService.Demand("package"))return;
            salesHub=new SalesHubView();
            NavigateTo(salesHub);
            salesHub.OpenPackage(phone,directRegisteredCustomer);
        }

        /// <summary>
        /// Keeps only the digits and returns the last count of them; shorter input is returned
        /// whole, and null gives an empty string.
        /// </summary>
        private static string LastPhoneDigits(string phone,int count)
        {
            string digits=new string((phone??"").Where(char.IsDigit).ToArray());
            return digits.Length<=count?digits:digits[^count..];
        }

        /// <summary>
        /// Turns a 12-digit number starting with 90 into the 11-digit form with a leading 0, then
        /// groups it 4-3-2-2. Example: "905551112233" becomes "0555 111 22 33". Any other length
        /// returns the input unchanged.
        /// </summary>
        private static string FormatCallerPhone(string phone)
        {
            string digits=new string((phone??"").Where(char.IsDigit).ToArray());
            if(digits.StartsWith("90")&&digits.Length==12)digits="0"+digits[2..];
            if(digits.Length!=11)return phone;
            return $"{digits[..4]} {digits.Substring(4,3)} {digits.Substring(7,2)} {digits.Substring(9,2)}";
        }

        /// <summary>
        /// Finds the service-area table with this name, or creates it. New tables sort after
        /// regular ones at 9990 plus the current table count, so 25 tables give 10015. The Id is
        /// read after SaveChanges, which fills it in for a new row.
        /// </summary>
        private int EnsureServiceTable(string name)
        {
            using var db = new AppDbContext();
            var table = db.RestaurantTables.FirstOrDefault(x => x.Area == "SERVİS" && x.Name == name);
            if (table == null)
            {
                table = new RestaurantTable { Name = name, Area = "SERVİS", SortOrder = 9990 + db.RestaurantTables.Count(), IsActive = true };
                db.RestaurantTables.Add(table); db.SaveChanges();
            }
            return table.Id;
        }

        /// <summary>
        /// Each channel gets its own table, named after the channel plus the order suffix, and
        /// created on first use; "Telefon" uses "Telefon Sipariş". The day must be open, and any
        /// permission check is left to the callers.
        /// </summary>
        private void OpenServiceSale(string channel, string phone = "")
        {
            if (!EnsureDayOpen()) return;
            int tableId = EnsureServiceTable(channel + " Sipariş");
            NavigateTo(new SalesView(tableId, ShowTables, channel, phone));
        }

        /// <summary>
        /// Quick and package sales check their permission first. Phone, online and mobile waiter
        /// entries navigate without a check here.
        /// </summary>
        private void QuickSale(object s, RoutedEventArgs e) { if (PermissionService.Demand("sales")) OpenServiceSale("Hızlı Satış"); }
        private void PackageSale(object s, RoutedEventArgs e) { if (PermissionService.Demand("package")) OpenServiceSale("Paket Satış"); }
        private void OnlineSale(object s, RoutedEventArgs e) => NavigateTo(new OnlineIntegrationView());
        private void MobileWaiter(object s, RoutedEventArgs e) => NavigateTo(new MobileWaiterView(mobileWaiterServer));
        private void PhoneSale(object s, RoutedEventArgs e) => OpenServiceSale("Telefon");
        /// <summary>
        /// Sends two key presses and then releases them in reverse order through keybd_event;
        /// failures are reported in a message box.
        /// </summary>
        private void Desktop_Click(object s, RoutedEventArgs e) {
            try { keybd_event(0x5B,0,0,UIntPtr.Zero); keybd_event(0x44,0,0,UIntPtr.Zero); keybd_event(0x44,0,2,UIntPtr.Zero); keybd_event(0x5B,0,2,UIntPtr.Zero); }
            catch(Exception ex){ System.Windows.MessageBox.Show("Masaüstüne dönülemedi: "+ex.Message); }
        }

        /// <summary>
        /// Looks for the remote-support executable in the two Program Files folders and
        /// LocalApplicationData, then in the temp folder, and downloads it there with a 2-minute
        /// timeout if it is missing. A failed download opens the download page and stops. After
        /// launching, the method waits 1.8 seconds and runs the executable again with --get-id to
        /// read the connection ID from standard output. A non-blank ID is copied to the clipboard;
        /// otherwise the user is told to read it from the screen.
        /// </summary>
        private async void Support_Click(object s,RoutedEventArgs e){
            try{
                string[] paths={System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),"AnyDesk","AnyDesk.exe"),System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"AnyDesk","AnyDesk.exe"),System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"AnyDesk","AnyDesk.exe")};
                string exe=paths.FirstOrDefault(System.IO.File.Exists);
                if(exe==null){
                    exe=System.IO.Path.Combine(System.IO.Path.GetTempPath(),"AnyDesk.exe");
                    if(!System.IO.File.Exists(exe)){
                        try{
                            using var client=new System.Net.Http.HttpClient();client.Timeout=TimeSpan.FromMinutes(2);
                            var data=await client.GetByteArrayAsync("https://download.anydesk.com/AnyDesk.exe");
                            await System.IO.File.WriteAllBytesAsync(exe,data);
                        }catch{
                            Process.Start(new ProcessStartInfo("https://anydesk.com/tr/downloads/windows"){UseShellExecute=true});
                            System.Windows.MessageBox.Show("AnyDesk otomatik indirilemedi. Resmi AnyDesk indirme sayfası açıldı. Kurulumdan sonra DESTEK BAĞLAN'a tekrar basın.","GALRELIX DESTEK");
                            return;
                        }
                    }
                }
                // Checks again that the executable is on disk before launching it.
                if(!System.IO.File.Exists(exe))return;
                Process.Start(new ProcessStartInfo(exe){UseShellExecute=true});
                await System.Threading.Tasks.Task.Delay(1800);
                string id="";
                try{
                    var idProc=new Process{StartInfo=new ProcessStartInfo(exe,"--get-id"){UseShellExecute=false,RedirectStandardOutput=true,CreateNoWindow=true}};
                    idProc.Start();
                    id=(await idProc.StandardOutput.ReadToEndAsync()).Trim();
                    await idProc.WaitForExitAsync();
                }catch{}
                if(!string.IsNullOrWhiteSpace(id)){
                    Clipboard.SetText(id);
                    System.Windows.MessageBox.Show("AnyDesk açıldı.\n\nBAĞLANTI KODU: "+id+"\n\nKod panoya kopyalandı.","GALRELIX DESTEK");
                }else{
                    System.Windows.MessageBox.Show("AnyDesk açıldı. Ekranda görünen bağlantı kodunu destek ekibine iletin.","GALRELIX DESTEK");
                }
            }catch(Exception ex){
                // Any failure in the flow opens the download page, ignoring errors from that step
                // too, and shows the exception message.
                try{Process.Start(new ProcessStartInfo("https://anydesk.com/tr/downloads/windows"){UseShellExecute=true});}catch{}
                System.Windows.MessageBox.Show("AnyDesk başlatılamadı. Resmi indirme sayfası açıldı.\n"+ex.Message,"GALRELIX DESTEK");
            }
        }
        private void Back_Click(object s, RoutedEventArgs e)
        {
            NavigateBack();
        }

        /// <summary>
        /// Toggles the automatic touch keyboard and updates the button. When enabling, it also
        /// shows the keyboard for whatever input has focus right now.
        /// </summary>
        private void Keyboard_Click(object sender, RoutedEventArgs e)
        {
            var enabled = !TouchKeyboardService.AutoEnabled;
            TouchKeyboardService.SetAutoEnabled(enabled);
            RefreshKeyboardToggleButton();

            if (TouchKeyboardService.AutoEnabled)
                TouchKeyboardService.ShowForFocusedInput(System.Windows.Input.Keyboard.FocusedElement);
        }

        /// <summary>
        /// Called from the constructor right after InitializeComponent and after each toggle. The
        /// button is green with the active text when enabled and blue otherwise; the tooltip names
        /// the action a click will take.
        /// </summary>
        private void RefreshKeyboardToggleButton()
        {
            if (AutoKeyboardToggleButton is null) return;
            var enabled = TouchKeyboardService.AutoEnabled;
            AutoKeyboardToggleButton.Content = enabled ? "⌨ KLAVYE AKTİF" : "⌨ KLAVYE PASİF";
            AutoKeyboardToggleButton.Background = enabled
                ? new SolidColorBrush(Color.FromRgb(22,163,74))
                : new SolidColorBrush(Color.FromRgb(37,99,235));
            AutoKeyboardToggleButton.ToolTip = enabled
                ? "Otomatik ekran klavyesini kapat"
                : "Giriş alanlarında otomatik klavyeyi aç";
        }
    }
}
