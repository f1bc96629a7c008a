/*
 * Edits the stored ÖKC settings: the device list, up to eight VAT-rate-to-section rows, TSM login
 * and device pairing, and which payment buttons the table and quick-sale screens show. cfg holds
 * the last loaded or saved settings, and the devices collection is the grid's live list. Most save
 * paths reload the stored settings, copy the window's state onto that fresh copy, save it, then
 * replace cfg with it. The licence answer fetched after Loaded gates adding devices, turning the
 * mode on, saving a TSM device and the real sale test. Section lists read from a device are cached
 * in cfg.DeviceSections, keyed by the trimmed upper-case serial, and drive both the section combos
 * and the checks in TrySaveSettings.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using CYVATIX.Data;
using CYVATIX.Models;
using CYVATIX.Services;
using System.Windows.Media;

namespace CYVATIX.Views
{
    public partial class OkcSettingsWindow : Window
    {
        /// <summary>
        /// Filled from cfg.Devices in the constructor and bound to the grid and to
        /// SectionDeviceBox. Adds and deletes stay in memory until a save path copies the list into
        /// the settings with ToList.
        /// </summary>
        private readonly ObservableCollection<OkcDevice> devices = new();
        private OkcSettings cfg;
        /// <summary>
        /// Blocks a second section read from starting while one is still running on the thread
        /// pool.
        /// </summary>
        private bool fetchingSections;
        /// <summary>
        /// The eight VAT rows built by BuildVat. Index i pairs vatBoxes[i] with sectionBoxes[i]
        /// throughout.
        /// </summary>
        private readonly TextBox[] vatBoxes = new TextBox[8];
        private readonly ComboBox[] sectionBoxes = new ComboBox[8];
        /// <summary>
        /// These stay false and 0 until RefreshLicenseStatus gets a server answer, so adding a
        /// device, turning the mode on and saving a TSM device are refused until then. If the
        /// server can't be reached they keep these values.
        /// </summary>
        private bool okcLicenseActive = false;
        private int okcMaxDevices = 0;
        public OkcSettingsWindow()
        {
            InitializeComponent();
            // cfg must be loaded before BuildVat and BuildVatSections, which read its rates, maps
            // and cached sections.
            cfg = OkcSettingsService.Load();
            foreach (var d in cfg.Devices) devices.Add(d);
            DeviceGrid.ItemsSource = devices;
            UpdateModeUi();
            SdkText.Text = $"İNPOS SDK: {InposOkcService.SdkStatus()}  •  BU KASA: {OkcSettingsService.CurrentTerminalLabel}  •  GMP3 YEREL";
            // BuildVat runs first because RefreshSectionChoices, reached through BuildVatSections,
            // reads the vatBoxes and sectionBoxes it creates.
            BuildVat();
            BuildVatSections();
            LoadCategories();
            TsmServerBox.Text = cfg.Tsm.Server;
            TsmEmailBox.Text = cfg.Tsm.Email;
            TsmVknBox.Text = cfg.Tsm.Vkn;
            // This box is reset to unchecked here and in PaymentScreenSave_Click. The TSM save,
            // the payment-screen save and both settings saves also write HideInposPaymentButtons
            // as false.
            HideInposPaymentsCheck.IsChecked = false;
            // A null profile falls back to a new PaymentButtonProfile, so the boxes show that
            // type's defaults. Only the quick-sale profile has a split button box.
            var table = cfg.TablePaymentButtons ?? new PaymentButtonProfile();
            TableCashCheck.IsChecked = table.ShowCash;
            TableCardCheck.IsChecked = table.ShowCard;
            TableVoucherCheck.IsChecked = table.ShowVoucher;
            TableOpenAccountCheck.IsChecked = table.ShowOpenAccount;
            TableAllCashCheck.IsChecked = table.ShowAllCash;
            TableAllCardCheck.IsChecked = table.ShowAllCard;
            TableInposCashCheck.IsChecked = table.ShowInposCash;
            TableInposCardCheck.IsChecked = table.ShowInposCard;
            TableInposPartialCheck.IsChecked = table.ShowInposPartial;
            var quick = cfg.QuickPaymentButtons ?? new PaymentButtonProfile();
            QuickCashCheck.IsChecked = quick.ShowCash;
            QuickCardCheck.IsChecked = quick.ShowCard;
            QuickVoucherCheck.IsChecked = quick.ShowVoucher;
            QuickOpenAccountCheck.IsChecked = quick.ShowOpenAccount;
            QuickAllCashCheck.IsChecked = quick.ShowAllCash;
            QuickAllCardCheck.IsChecked = quick.ShowAllCard;
            QuickInposCashCheck.IsChecked = quick.ShowInposCash;
            QuickInposCardCheck.IsChecked = quick.ShowInposCard;
            QuickInposPartialCheck.IsChecked = quick.ShowInposPartial;
            QuickSplitCheck.IsChecked = quick.ShowSplit;
            // The text depends only on whether the TSM service already holds an automatic session;
            // no login is attempted here.
            TsmStatusText.Text = InposTsmService.HasAutomaticSession
                ? "TSM otomatik giriş hazır. Açık masalar arka planda senkronlanır."
                : "R59 ilk kullanım: TSM şifresini girip bir kez CİHAZLARI GETİR ve seçili cihazı KAYDET yapın.";
            // The licence check runs after the window has loaded and is awaited, so the add and
            // mode buttons keep their XAML state until the server answers. Until the ÖKC agreement
            // is accepted it opens first, since the TSM tab's business details come from it.
            Loaded += async (_, __) =>
            {
                // The licence check is awaited first. ShowDialog then blocks until the agreement
                // window closes, so LoadTsmBusinessInfo reads an agreement that may have just been
                // accepted.
                await RefreshLicenseStatus();
                if (!OkcAgreementService.IsAccepted(OkcAgreementService.Load())) new OkcAgreementWindow { Owner = this }.ShowDialog();
                LoadTsmBusinessInfo();
            };
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// The business name comes from the agreement, or else from the newest customer
        /// registration (highest Id). The tax office comes only from the agreement. The tax number
        /// comes from the agreement, or else from the stored TSM VKN. Blank values show as "-".
        /// </summary>
        private void LoadTsmBusinessInfo()
        {
            try
            {
                var agreement = OkcAgreementService.Load();
                using var db = new AppDbContext();
                var reg = db.CustomerRegistrations.OrderByDescending(x => x.Id).FirstOrDefault();

                var businessName = (agreement?.BusinessName ?? "").Trim();
                if (string.IsNullOrWhiteSpace(businessName))
                    businessName = (reg?.BusinessName ?? "").Trim();

                var taxOffice = (agreement?.TaxOffice ?? "").Trim();

                var taxNumber = (agreement?.TaxNumber ?? "").Trim();
                if (string.IsNullOrWhiteSpace(taxNumber))
                    taxNumber = (cfg.Tsm.Vkn ?? "").Trim();

                TsmBusinessNameText.Text = string.IsNullOrWhiteSpace(businessName) ? "-" : businessName;
                TsmTaxOfficeText.Text = string.IsNullOrWhiteSpace(taxOffice) ? "-" : taxOffice;
                TsmTaxNumberText.Text = string.IsNullOrWhiteSpace(taxNumber) ? "-" : taxNumber;
            }
            catch
            {
                // Any exception, from loading the agreement or from the database, leaves dashes
                // except for the VKN already held in cfg.
                TsmBusinessNameText.Text = "-";
                TsmTaxOfficeText.Text = "-";
                TsmTaxNumberText.Text = string.IsNullOrWhiteSpace(cfg.Tsm.Vkn) ? "-" : cfg.Tsm.Vkn;
            }
        }

        /// <summary>
        /// Sets text, text colour, badge background and detail together, so the badge never shows
        /// mixed connected and disconnected styling.
        /// </summary>
        private void SetTsmConnectionState(bool connected, string detail)
        {
            TsmConnectionText.Text = connected ? "BAĞLI" : "BAĞLI DEĞİL";
            TsmConnectionText.Foreground = connected ? Brushes.DarkGreen : Brushes.Firebrick;
            TsmConnectionBadge.Background = connected
                ? new SolidColorBrush(Color.FromRgb(220, 252, 231))
                : new SolidColorBrush(Color.FromRgb(254, 226, 226));
            TsmConnectionDetailText.Text = detail;
            TsmConnectionDetailText.Foreground = connected ? Brushes.DarkGreen : Brushes.Firebrick;
        }

        /// <summary>
        /// The check uses the stored settings, not the text boxes. It takes the first enabled
        /// device whose connection type is TSM and which has a match id. It requires an existing
        /// session and never logs in.
        /// </summary>
        private async void TsmTab_GotFocus(object sender, RoutedEventArgs e)
        {
            LoadTsmBusinessInfo();
            SetTsmConnectionState(false, "TSM bağlantısı kontrol ediliyor...");

            try
            {
                var latest = OkcSettingsService.Load();
                var tsmDevice = latest.Devices.FirstOrDefault(x => x.Enabled && x.ConnectionType.Equals("TSM", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(x.TsmMatchId));
                if (tsmDevice == null)
                {
                    SetTsmConnectionState(false, "Kayıtlı ve aktif TSM cihazı bulunamadı.");
                    return;
                }
                if (!InposTsmService.HasAutomaticSession)
                {
                    SetTsmConnectionState(false, "TSM oturumu bulunamadı. TSM girişini yeniden yapın.");
                    return;
                }
                var choices = await InposTsmService.GetDevicesAsync(latest.Tsm);
                // A device counts as connected when its serial or its match id appears among the
                // returned choices, compared case-insensitively.
                var connected = choices.Any(x => x.SerialNo.Equals(tsmDevice.SerialNo, StringComparison.OrdinalIgnoreCase) || x.MatchId.Equals(tsmDevice.TsmMatchId, StringComparison.OrdinalIgnoreCase));
                SetTsmConnectionState(connected, connected
                    ? $"TSM bağlantısı sağlıklı • {tsmDevice.SerialNo}"
                    : "TSM oturumu açık ancak kayıtlı cihaz bu VKN altında bulunamadı.");
            }
            catch (Exception ex)
            {
                // A failed query is shown as disconnected with the exception message rather than
                // being rethrown.
                SetTsmConnectionState(false, "TSM bağlantı hatası: " + ex.Message);
            }
        }

        /// <summary>
        /// Builds trimmed options from the text boxes. The password isn't part of them and is
        /// passed to LoginAsync separately.
        /// </summary>
        private TsmOptions TsmInputs() => new() { Server=TsmServerBox.Text.Trim(), Email=TsmEmailBox.Text.Trim(), Vkn=TsmVknBox.Text.Trim() };
        private async void TsmGetDevices_Click(object sender, RoutedEventArgs e)
        {
            // The button stays disabled through both awaits so a second click can't start an
            // overlapping login. The finally block re-enables it even after an error.
            TsmGetDevicesButton.IsEnabled = false; TsmStatusText.Text = "TSM giriş ve cihaz sorgusu...";
            try
            {
                var tsmInput = TsmInputs();
                await InposTsmService.LoginAsync(tsmInput, TsmPasswordBox.Password);
                var choices = await InposTsmService.GetDevicesAsync(tsmInput);
                TsmDeviceChoiceBox.ItemsSource = choices;
                if (choices.Count > 0) TsmDeviceChoiceBox.SelectedIndex = 0;

                // The options are stored only after the login and the device query both succeed,
                // so a failed attempt leaves the stored server, email and VKN unchanged. Both the
                // fresh copy and cfg get the same options.
                var latest = OkcSettingsService.Load();
                latest.Tsm = tsmInput;
                OkcSettingsService.Save(latest);
                cfg.Tsm = tsmInput;

                TsmStatusText.Text = choices.Count > 0
                    ? $"TSM bağlantısı başarılı. {choices.Count} cihaz bulundu. Cihazı seçip kaydedin. Açık masalar otomatik senkronlanacak."
                    : "Giriş başarılı; bu VKN için cihaz bulunamadı. Hesap/cihaz eşleşmesini kontrol edin.";

                // A successful login with zero devices still shows as not connected.
                SetTsmConnectionState(choices.Count > 0, choices.Count > 0
                    ? $"TSM bağlantısı sağlıklı • {choices.Count} cihaz bulundu."
                    : "Bu VKN için TSM cihazı bulunamadı.");
                LoadTsmBusinessInfo();
                TsmAutoSyncService.Kick();
            }
            catch (Exception x) { TsmStatusText.Text="TSM: "+x.Message; SetTsmConnectionState(false, "TSM bağlantı hatası: "+x.Message); }
            finally { TsmGetDevicesButton.IsEnabled=true; }
        }
        /// <summary>
        /// Needs a chosen device and an active licence. An existing device with the same serial
        /// (case-insensitive) is reused and turned into TSM whatever its previous type. Otherwise a
        /// new one is added only below the licence limit. For example, with a limit of 1 and one
        /// GMP3 device, the save is refused unless the chosen serial matches that device.
        /// </summary>
        private void TsmSaveDevice_Click(object sender, RoutedEventArgs e)
        {
            if (TsmDeviceChoiceBox.SelectedItem is not TsmDeviceChoice choice) { MessageBox.Show("Önce TSM cihazlarını getirin ve cihaz seçin."); return; }
            if (!okcLicenseActive) { MessageBox.Show("GALRELIX ÖKC lisansı aktif olmalıdır."); return; }

            var d = devices.FirstOrDefault(x=>x.SerialNo.Equals(choice.SerialNo,StringComparison.OrdinalIgnoreCase));
            if (d == null)
            {
                if (devices.Count >= okcMaxDevices) { MessageBox.Show("ÖKC cihaz lisansı sınırına ulaşıldı."); return; }
                d = new OkcDevice{Name="INPOS TSM",SerialNo=choice.SerialNo,ConnectionType="TSM"};
                devices.Add(d);
            }
            d.ConnectionType="TSM"; d.TsmMatchId=choice.MatchId; d.Enabled=true; d.LastStatus="TSM EŞLEŞTİ";
            var latest = OkcSettingsService.Load();
            latest.Devices = devices.ToList(); latest.Tsm=cfg.Tsm; latest.HideInposPaymentButtons=false;
            // Saving a TSM device also turns the ÖKC mode on in the stored settings.
            latest.OkcMode = true;

            // Hedef TSM cihazının KDV-KISIM eşleştirmesi yoksa veya boşsa, genel eşleştirme (1–8 arası kısımlar)
            // TSM cihaz adresine taşınır.
            latest.DeviceVatSectionMap ??= new();
            // This uses the same key form as DeviceSections and TrySaveSettings: " ab12 " becomes
            // "AB12". A blank serial skips the map copy.
            var tsmSerial = (choice.SerialNo ?? "").Trim().ToUpperInvariant();
            if (!string.IsNullOrWhiteSpace(tsmSerial))
            {
                if (!latest.DeviceVatSectionMap.TryGetValue(tsmSerial, out var tsmMap) || tsmMap is null || tsmMap.Count == 0)
                {
                    // Only entries with sections 1 to 8 are copied. A general map {20→3, 10→9}
                    // gives the device map {20→3}.
                    if (latest.VatSectionMap is not null && latest.VatSectionMap.Count > 0)
                        latest.DeviceVatSectionMap[tsmSerial] = new Dictionary<decimal, int>(latest.VatSectionMap.Where(x => x.Value >= 1 && x.Value <= 8).ToDictionary(x => x.Key, x => x.Value));
                }
            }

            OkcSettingsService.Save(latest);
            // cfg takes the saved copy. Items.Refresh redraws grid rows whose properties were set
            // in place above.
            cfg=latest;
            UpdateModeUi();
            DeviceGrid.Items.Refresh();
            TsmStatusText.Text="KAYDEDİLDİ: "+choice.Label+". ÖKC modu otomatik AÇIK yapıldı. Açık masalar otomatik olarak TSM cihazında görünecek.";
            TsmAutoSyncService.Kick();
        }

        /// <summary>
        /// The section device selector shares the devices collection and starts on the first device
        /// when none is selected.
        /// </summary>
        private void BuildVatSections()
        {
            SectionDeviceBox.ItemsSource = devices;
            if (SectionDeviceBox.SelectedItem == null && devices.Count > 0) SectionDeviceBox.SelectedIndex = 0;
            RefreshSectionChoices();
        }

        private void SectionDevice_Changed(object s, SelectionChangedEventArgs e)
        {
            // SelectionChanged can fire before BuildVat has created the combos, for example during
            // InitializeComponent; nothing is refreshed until they exist.
            if (sectionBoxes[0] is null) return;
            RefreshSectionChoices();
        }

        /// <summary>
        /// With no device selected the key is empty, so the lookups normally find nothing and the
        /// combos fall back to the stored map.
        /// </summary>
        private void RefreshSectionChoices()
        {
            var selected = (SectionDeviceBox.SelectedItem as OkcDevice)?.SerialNo.Trim().ToUpperInvariant() ?? "";
            var sections = cfg.DeviceSections != null && cfg.DeviceSections.TryGetValue(selected, out var data) ? data : new List<OkcSectionInfo>();
            var currentMap = cfg.DeviceVatSectionMap != null && cfg.DeviceVatSectionMap.TryGetValue(selected, out var m) ? m : new Dictionary<decimal, int>();
            for (var i=0;i<8;i++)
            {
                var combo = sectionBoxes[i];
                if (combo is null) continue;
                // Keeps the row's current section number before the combo is reset: a selected
                // item gives its Number, and typed text gives the integer before the first '•'. "3
                // • ..." gives 3, and unparsable text gives 0.
                var previous = combo.SelectedItem is OkcSectionInfo os ? os.Number : int.TryParse(combo.Text.Split('•')[0].Trim(), out var n) ? n : 0;
                combo.ItemsSource = sections;
                combo.SelectedIndex = -1;
                combo.Text = "";
                // Rows whose rate doesn't parse are left blank. A comma is turned into a dot
                // first, so "18,5" reads as 18.5.
                if (!decimal.TryParse(vatBoxes[i].Text.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var vat)) continue;
                // Prefers the previous section if it still has the row's rate, and otherwise takes
                // the first section with that rate. With sections {1:20%, 2:10%, 3:20%}, a row at
                // 20% that had 3 keeps 3, and a row at 20% that had 2 gets 1.
                var restored = sections.FirstOrDefault(x => x.Number == previous && x.VatRate == vat)
                    ?? sections.FirstOrDefault(x => x.VatRate == vat);
                if (restored != null) combo.SelectedItem = restored;
                else if (sections.Count == 0 && currentMap.TryGetValue(vat, out var oldNumber)) combo.Text = oldNumber.ToString();
                else if (sections.Count == 0 && previous > 0) combo.Text = previous.ToString();
            }
            // When there are no sections, the earlier status text is left as it was.
            if (sections.Count > 0)
                SectionReadStatus.Text = "CİHAZDAN OKUNAN KISIMLAR: " + string.Join(" | ", sections.Select(x => x.Label)) + "\nAynı KDV oranları eşleştirildi. Eşleşmeyen oranlar boş bırakılır; diğer oranların kaydını engellemez.";
        }

        /// <summary>
        /// DeviceGrid.CommitEdit is called twice so that both a pending cell edit and its row edit
        /// are committed before d is read. The whole window is disabled while ReadSections runs on
        /// the thread pool.
        /// </summary>
        private async void FetchSections_Click(object s, RoutedEventArgs e)
        {
            if (fetchingSections) return;
            if (SectionDeviceBox.SelectedItem is not OkcDevice d) { MessageBox.Show("İNPOS cihazı seçin."); return; }
            DeviceGrid.CommitEdit(); DeviceGrid.CommitEdit(); fetchingSections=true; IsEnabled=false; FetchSectionsButton.IsEnabled=false; SectionReadStatus.Text="ÖKC kısım bilgileri okunuyor...";
            try
            {
                var result = await System.Threading.Tasks.Task.Run(() => InposOkcService.ReadSections(d));
                SectionReadStatus.Text = result.log;
                if (result.ok)
                {
                    cfg.DeviceSections ??= new();
                    // The cache is updated under the normalized serial and the combos are
                    // refreshed before saving. Only DeviceSections is written onto a fresh copy of
                    // the settings, so other unsaved edits in the window aren't stored.
                    cfg.DeviceSections[d.SerialNo.Trim().ToUpperInvariant()] = result.sections;
                    RefreshSectionChoices();
                    var latest = OkcSettingsService.Load();
                    latest.DeviceSections = cfg.DeviceSections;
                    OkcSettingsService.Save(latest);
                }
                else MessageBox.Show(result.log, "KISIM OKUMA HATASI");
            }
            finally { fetchingSections=false; IsEnabled=true; FetchSectionsButton.IsEnabled=true; }
        }

        private void SaveVatSection_Click(object s, RoutedEventArgs e)
        {
            if (TrySaveSettings()) MessageBox.Show("KDV oranları ve kısım eşleştirmeleri kaydedildi.");
        }

        private async Task RefreshLicenseStatus()
        {
            try
            {
                using var db = new AppDbContext();
                // Uses the license number of the newest registration, or an empty string when
                // there is none.
                var regNo = db.CustomerRegistrations.OrderByDescending(x => x.Id).Select(x => x.LicenseNumber).FirstOrDefault() ?? "";
                var (ok, active, expiry, maxInpos) = await KioskCloudService.GetOkcLicenseAsync(regNo);
                // When the server can't be reached, the method returns before touching the licence
                // flags or the buttons.
                if (!ok)
                {
                    LicenseStatusText.Text = "ÖKC LİSANSI: SUNUCUYA ULAŞILAMADI";
                    LicenseStatusText.Foreground = Brushes.DarkOrange;
                    return;
                }
                LicenseStatusText.Text = active ? $"ÖKC LİSANSI: AKTİF  •  İNPOS: {maxInpos}  •  BİTİŞ: {expiry?.ToString("dd.MM.yyyy") ?? "SÜRESİZ"}" : "ÖKC LİSANSI: PASİF";
                LicenseStatusText.Foreground = active ? Brushes.Green : Brushes.Firebrick;
                okcLicenseActive = active;
                // A negative device limit is clamped to 0. The add button is enabled only below
                // the limit: with a limit of 2 and two devices it is disabled.
                okcMaxDevices = Math.Max(0, maxInpos);
                AddInposButton.IsEnabled = okcLicenseActive && devices.Count < okcMaxDevices;
                ModeOnButton.IsEnabled = okcLicenseActive;
                // An inactive licence forces the mode off and saves cfg directly, without
                // reloading the stored settings first.
                if (!active && cfg.OkcMode)
                {
                    cfg.OkcMode = false;
                    OkcSettingsService.Save(cfg);
                    UpdateModeUi();
                }
            }
            catch { LicenseStatusText.Text = "ÖKC LİSANSI: KONTROL EDİLEMEDİ"; }
        }

        /// <summary>
        /// Builds eight rows from cfg. Rates are shown with format "0.##", so 20 becomes "20" and
        /// 1.5 becomes "1.5". Each section combo starts with the general map's number as text, and
        /// rows beyond the stored rates stay empty.
        /// </summary>
        private void BuildVat()
        {
            for(var i=0;i<8;i++)
            {
                var row = new StackPanel{Width=480,Orientation=Orientation.Horizontal,Margin=new Thickness(0,3,8,3)};
                row.Children.Add(new TextBlock{Text="KDV %",Width=52,VerticalAlignment=VerticalAlignment.Center});
                var tb = new TextBox{Width=65,Height=32,VerticalContentAlignment=VerticalAlignment.Center};
                tb.Text = i < cfg.VatRates.Count ? cfg.VatRates[i].ToString("0.##") : "";
                vatBoxes[i]=tb; row.Children.Add(tb);
                row.Children.Add(new TextBlock{Text="KISIM",Margin=new Thickness(8,0,6,0),VerticalAlignment=VerticalAlignment.Center});
                var combo = new ComboBox{Width=290,Height=32,IsEditable=true,IsTextSearchEnabled=true,DisplayMemberPath="Label",SelectedValuePath="Number"};
                sectionBoxes[i]=combo;
                if (i < cfg.VatRates.Count && cfg.VatSectionMap.TryGetValue(cfg.VatRates[i],out var old)) combo.Text=old.ToString();
                row.Children.Add(combo);
                VatPanel.Children.Add(row);
            }
            // The handlers are attached only after all boxes are filled, so building the rows
            // triggers no refreshes. Each edit then rebuilds the rate list and the section
            // choices.
            foreach(var tb in vatBoxes) tb.TextChanged += (_,__)=>{Refresh(); RefreshSectionChoices();};
            Refresh();
        }
        /// <summary>
        /// Returns the distinct parsed rates between 0 and 100 in row order. Empty or invalid boxes
        /// are skipped, so "20", "x", "20", "10" gives [20, 10].
        /// </summary>
        private List<decimal> Rates()
        {
            var rows=new List<decimal>();
            foreach(var tb in vatBoxes)
                if (decimal.TryParse(tb.Text.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var v) && v>=0 && v<=100 && !rows.Contains(v)) rows.Add(v);
            return rows.Take(8).ToList();
        }

        /// <summary>
        /// Rebuilds the rate list used for bulk VAT assignment and selects its first entry, if any.
        /// </summary>
        private void Refresh()
        {
            VatAssignBox.ItemsSource = Rates();
            if (VatAssignBox.Items.Count > 0) VatAssignBox.SelectedIndex = 0;
        }

        private void LoadCategories()
        {
            // Lists each distinct product category, sorted, for the category assignment.
            using var db=new AppDbContext();
            CategoryBox.ItemsSource=db.Products.Select(x=>x.Category).Distinct().OrderBy(x=>x).ToList();
            if (CategoryBox.Items.Count > 0) CategoryBox.SelectedIndex = 0;
        }

        private void Gmp3Pair_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The pairing tool is expected in a fixed subfolder of the application's base
                // directory. It is started through the shell with its own folder as the working
                // directory, and the window doesn't wait for it.
                var toolRoot = Path.Combine(AppContext.BaseDirectory, "GMP3_ESLEME");
                var exePath = Path.Combine(toolRoot, "inposgmp3.exe");

                if (!File.Exists(exePath))
                {
                    MessageBox.Show(
                        "GMP3 eşleme aracı bulunamadı.\n\nBeklenen klasör: " + toolRoot,
                        "GMP3 EŞLEME");
                    return;
                }

                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = exePath,
                    WorkingDirectory = Path.GetDirectoryName(exePath)!,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "GMP3 eşleme aracı açılamadı.\n\n" + ex.Message,
                    "GMP3 EŞLEME");
            }
        }

        /// <summary>
        /// Both the licence flag and the limit are checked here, because the button state alone
        /// only reflects the last refresh.
        /// </summary>
        private void Add_Click(object s,RoutedEventArgs e)
        {
            if (!okcLicenseActive) { MessageBox.Show("ÖKC / İNPOS lisansı pasif. Lisans panelinden aktif edilmeden İNPOS eklenemez."); return; }
            if (okcMaxDevices <= 0 || devices.Count >= okcMaxDevices) { MessageBox.Show($"Lisansınız en fazla {okcMaxDevices} İNPOS cihazına izin veriyor."); return; }
            // The new device's name number comes from the current count: with two devices it
            // becomes "INPOS-3", even if that name already exists after deletions. It is stored
            // only by a later save.
            devices.Add(new OkcDevice {Name=$"INPOS-{devices.Count+1}",Port=59000,ApplicationNo=1,ConnectionType="GMP3",Usage=OkcSettingsService.CurrentTerminalLabel,ListenIp=OkcSettingsService.PreferredLocalIpv4()});
            AddInposButton.IsEnabled = devices.Count < okcMaxDevices;
        }

        private void Delete_Click(object s,RoutedEventArgs e)
        {
            // Removal is in memory only; it is stored by a later save.
            if(DeviceGrid.SelectedItem is OkcDevice d) devices.Remove(d);
            AddInposButton.IsEnabled = okcLicenseActive && devices.Count < okcMaxDevices;
        }

        private void UpdateModeUi()
        {
            ModeStatusText.Text = cfg.OkcMode ? "AÇIK" : "KAPALI";
            ModeStatusText.Foreground = cfg.OkcMode ? Brushes.Green : Brushes.Firebrick;
        }

        /// <summary>
        /// Saves cfg as the window holds it, not a freshly loaded copy. Turning the mode off needs
        /// no licence.
        /// </summary>
        private void ModeOn_Click(object s, RoutedEventArgs e)
        {
            if (!okcLicenseActive) { MessageBox.Show("ÖKC lisansı pasif. Lisans panelinden aktif edilmeden ÖKC modu açılamaz."); return; }
            cfg.OkcMode = true;
            OkcSettingsService.Save(cfg);
            UpdateModeUi();
        }

        private void ModeOff_Click(object s, RoutedEventArgs e)
        {
            cfg.OkcMode = false;
            OkcSettingsService.Save(cfg);
            UpdateModeUi();
        }

        /// <summary>
        /// Fills the settings passed in without saving them; callers save. IsChecked == true counts
        /// an indeterminate box as unchecked. The flat Show*Payment fields mirror the table profile
        /// only, not the quick-sale one.
        /// </summary>
        private void SavePaymentScreenSettings(OkcSettings latest)
        {
            latest.TablePaymentButtons = new PaymentButtonProfile
            {
                ShowCash = TableCashCheck.IsChecked == true,
                ShowCard = TableCardCheck.IsChecked == true,
                ShowVoucher = TableVoucherCheck.IsChecked == true,
                ShowOpenAccount = TableOpenAccountCheck.IsChecked == true,
                ShowAllCash = TableAllCashCheck.IsChecked == true,
                ShowAllCard = TableAllCardCheck.IsChecked == true,
                ShowInposCash = TableInposCashCheck.IsChecked == true,
                ShowInposCard = TableInposCardCheck.IsChecked == true,
                ShowInposPartial = TableInposPartialCheck.IsChecked == true
            };

            latest.QuickPaymentButtons = new PaymentButtonProfile
            {
                ShowCash = QuickCashCheck.IsChecked == true,
                ShowCard = QuickCardCheck.IsChecked == true,
                ShowVoucher = QuickVoucherCheck.IsChecked == true,
                ShowOpenAccount = QuickOpenAccountCheck.IsChecked == true,
                ShowAllCash = QuickAllCashCheck.IsChecked == true,
                ShowAllCard = QuickAllCardCheck.IsChecked == true,
                ShowInposCash = QuickInposCashCheck.IsChecked == true,
                ShowInposCard = QuickInposCardCheck.IsChecked == true,
                ShowInposPartial = QuickInposPartialCheck.IsChecked == true,
                ShowSplit = QuickSplitCheck.IsChecked == true
            };

            latest.ShowCashPayment = latest.TablePaymentButtons.ShowCash;
            latest.ShowCardPayment = latest.TablePaymentButtons.ShowCard;
            latest.ShowVoucherPayment = latest.TablePaymentButtons.ShowVoucher;
            latest.ShowOpenAccountPayment = latest.TablePaymentButtons.ShowOpenAccount;
            latest.ShowAllCashPayment = latest.TablePaymentButtons.ShowAllCash;
            latest.ShowAllCardPayment = latest.TablePaymentButtons.ShowAllCard;
            latest.ShowInposCashPayment = latest.TablePaymentButtons.ShowInposCash;
            latest.ShowInposCardPayment = latest.TablePaymentButtons.ShowInposCard;
            latest.ShowInposPartialPayment = latest.TablePaymentButtons.ShowInposPartial;
        }

        /// <summary>
        /// Writes only the button profiles and the hide flag onto fresh settings. Grid edits and
        /// VAT rows aren't stored here.
        /// </summary>
        private void PaymentScreenSave_Click(object sender, RoutedEventArgs e)
        {
            var latest = OkcSettingsService.Load();
            SavePaymentScreenSettings(latest);
            latest.HideInposPaymentButtons = false;
            OkcSettingsService.Save(latest);
            cfg = latest;
            HideInposPaymentsCheck.IsChecked = false;
            MessageBox.Show("MASA ve HIZLI SATIŞ ödeme butonları kaydedildi.");
        }

        /// <summary>
        /// Validates every row before anything is written. The first failing row shows a message
        /// and returns false, and nothing is saved. Rows with an empty rate are skipped even if a
        /// section is filled.
        /// </summary>
        private bool TrySaveSettings()
        {
            var rates=new List<decimal>(); var map=new Dictionary<decimal,int>();
            for(var i=0;i<8;i++)
            {
                if(string.IsNullOrWhiteSpace(vatBoxes[i].Text)) continue;
                if(!decimal.TryParse(vatBoxes[i].Text.Replace(',', '.'),NumberStyles.Number,CultureInfo.InvariantCulture,out var r)||r<0||r>100) { MessageBox.Show($"Satır {i+1}: 0–100 arasında KDV oranı girin."); return false; }
                if(!rates.Contains(r)) rates.Add(r);
                var sectionCombo = sectionBoxes[i]; int section;
                // A section picked from the list is used as is. Typed text must begin with a
                // number from 1 to 8, otherwise the save fails. A row with a rate but no section
                // keeps the rate, gets no map entry and is reported as missing after saving.
                if (sectionCombo.SelectedItem is OkcSectionInfo selected) section = selected.Number;
                else
                {
                    if (string.IsNullOrWhiteSpace(sectionCombo.Text)) continue;
                    if(!int.TryParse(sectionCombo.Text.Split('•')[0].Trim(),out section)||section<1||section>8) { MessageBox.Show($"Satır {i+1}, KDV %{r}: 1–8 arasında kısım numarası girin."); return false; }
                }
                // When sections were read for the selected device, the number must exist on it and
                // have the same rate. A row at 20% pointing to a section with 10% is rejected.
                if ((SectionDeviceBox.SelectedItem is OkcDevice selectedDevice) && cfg.DeviceSections != null && cfg.DeviceSections.TryGetValue(selectedDevice.SerialNo.Trim().ToUpperInvariant(), out var secs) && secs.Count > 0)
                {
                    var matchedSection = secs.FirstOrDefault(x => x.Number == section);
                    if (matchedSection == null) { MessageBox.Show($"Satır {i+1}: KISIM {section} cihazdan okunamadı. Listeden cihazın tanımlı kısmını seçin."); return false; }
                    if (matchedSection.VatRate != r)
                    {
                        MessageBox.Show($"Satır {i+1}: Program KDV %{r}; cihaz KISIM {section} ({matchedSection.Name}) KDV %{matchedSection.VatRate}. Aynı oranlı kısım seçin.\nCihaz kısımları: " + string.Join(" | ", secs.Select(x=>x.Label)));
                        return false;
                    }
                }
                // Duplicate rates may repeat the same section: 20→1 twice passes, but 20→1 and
                // 20→2 is rejected.
                if(map.TryGetValue(r,out var old)&&old!=section) { MessageBox.Show($"KDV %{r} iki farklı kısma atanmış ({old}, {section}). Tek kısım seçin."); return false; }
                map[r]=section;
            }
            DeviceGrid.CommitEdit(); DeviceGrid.CommitEdit();
            // Every GMP3 device is marked as used by this terminal before saving.
            foreach(var d in devices.Where(x=>x.ConnectionType.Equals("GMP3",StringComparison.OrdinalIgnoreCase))) d.Usage = OkcSettingsService.CurrentTerminalLabel;
            var latest=OkcSettingsService.Load();
            latest.Devices=devices.ToList();
            latest.VatRates=rates; latest.VatSectionMap=map; latest.DeviceSections=cfg.DeviceSections;
            latest.DeviceVatSectionMap ??= new();
            // The same map is stored both as the general map and as the selected device's map
            // under its normalized serial.
            if (SectionDeviceBox.SelectedItem is OkcDevice selectedSave && !string.IsNullOrWhiteSpace(selectedSave.SerialNo))
                latest.DeviceVatSectionMap[selectedSave.SerialNo.Trim().ToUpperInvariant()] = new Dictionary<decimal,int>(map);
            latest.HideInposPaymentButtons = false;
            SavePaymentScreenSettings(latest);
            // If the save throws, cfg and the status text stay unchanged and the caller gets
            // false.
            try { OkcSettingsService.Save(latest); }
            catch (Exception ex)
            {
                MessageBox.Show("Ayarlar kaydedilemedi: " + ex.Message);
                return false;
            }
            cfg=latest; Refresh();
            SectionReadStatus.Text = "KAYDEDİLDİ: " + string.Join(" | ", map.Select(x=>$"KDV %{x.Key} → KISIM {x.Value}"));
            // Rates that passed validation but had no section are listed so the user can complete
            // them.
            var missingRates = rates.Where(x => !map.ContainsKey(x)).ToList();
            if (missingRates.Count > 0)
                SectionReadStatus.Text += "\nKısım seçilmemiş oranlar: " + string.Join(", ", missingRates.Select(x=>$"%{x}")) + ". Bu oranlarla satış için kısım seçmelisiniz.";
            return true;
        }

        /// <summary>
        /// Like TrySaveSettings, but without the VAT rows. There is no try/catch here, so a save
        /// error reaches the caller.
        /// </summary>
        private void SaveDeviceSettings()
        {
            DeviceGrid.CommitEdit(); DeviceGrid.CommitEdit();
            foreach(var d in devices.Where(x=>x.ConnectionType.Equals("GMP3",StringComparison.OrdinalIgnoreCase))) d.Usage = OkcSettingsService.CurrentTerminalLabel;
            var latest=OkcSettingsService.Load();
            latest.Devices=devices.ToList();
            latest.HideInposPaymentButtons=false;
            SavePaymentScreenSettings(latest);
            OkcSettingsService.Save(latest);
            cfg=latest;
        }

        private void Save_Click(object s,RoutedEventArgs e){if(TrySaveSettings())MessageBox.Show("ÖKC / İNPOS ayarları kaydedildi.");}

        private void Test_Click(object s,RoutedEventArgs e)
        {
            if(DeviceGrid.SelectedItem is not OkcDevice d){MessageBox.Show("İNPOS cihazı seçin.");return;}
            // Saving first stores the current grid values and replaces cfg, so the later Save(cfg)
            // writes the test result together with the grid's device list.
            SaveDeviceSettings();
            // The test runs synchronously on the UI thread, so the window doesn't respond until it
            // returns.
            var result=InposOkcService.Test(d);
            d.LastStatus=result.Message;
            d.LastTestAt=DateTime.Now;
            OkcSettingsService.Save(cfg);
            DeviceGrid.Items.Refresh();
            MessageBox.Show(result.Message);
        }

        private void RealSaleTest_Click(object s,RoutedEventArgs e)
        {
            if(DeviceGrid.SelectedItem is not OkcDevice d){MessageBox.Show("İNPOS cihazı seçin.");return;}
            // Because the confirmation warns that a real fiscal cash sale is started on the
            // device, both the licence and the mode are required first, and a Yes answer is needed
            // before anything is saved or sent.
            if(!okcLicenseActive || !cfg.OkcMode){MessageBox.Show("ÖKC lisansı ve ÖKC modu AKTİF olmalıdır.");return;}
            if(MessageBox.Show("Bu işlem gerçek İNPOS cihazında 1,00 TL mali NAKİT satış başlatır ve mali fiş oluşturabilir. Devam edilsin mi?","GERÇEK MALİ TEST",MessageBoxButton.YesNo,MessageBoxImage.Warning)!=MessageBoxResult.Yes)return;
            SaveDeviceSettings();
            var result=InposOkcService.RealCashTest1Tl(d);
            d.LastStatus=result.Message;
            d.LastTestAt=DateTime.Now;
            OkcSettingsService.Save(cfg);
            DeviceGrid.Items.Refresh();
            MessageBox.Show(result.Message,result.Success?"İNPOS TEST BAŞARILI":"İNPOS TEST HATASI");
        }

        private void AssignAll_Click(object s,RoutedEventArgs e)
        {
            // The VAT rows are saved and validated first, and a failure stops the assignment. cfg
            // is reloaded afterwards so it matches what the service stored.
            if(VatAssignBox.SelectedItem is not decimal r)return;
            if(!TrySaveSettings())return;
            OkcSettingsService.AssignVatToAll(r);cfg=OkcSettingsService.Load();MessageBox.Show($"Tüm ürünlere %{r:0.##} KDV atandı.");
        }

        private void AssignCategory_Click(object s,RoutedEventArgs e)
        {
            // Needs both a rate and a category. As with assigning to all products, nothing is
            // assigned if TrySaveSettings fails.
            if(VatAssignBox.SelectedItem is not decimal r||CategoryBox.SelectedItem is not string cat)return;
            if(!TrySaveSettings())return;
            OkcSettingsService.AssignVatToCategory(cat,r);cfg=OkcSettingsService.Load();MessageBox.Show($"{cat} kategorisine %{r:0.##} KDV atandı.");
        }
    }
}
