/*
 * Lets the user prepare this machine as the main register on the local network, issue fixed
 * six-digit pairing codes for extra registers, or pair this machine to a main register found by
 * LAN discovery. The register limit comes from one of three sources: the local Kasa0067Exception
 * case, CentralLicenseService when it answers, or the local registration read through
 * LicenseService. Each of these paths sets _maxRegisters, which limits which extra register can
 * get a code and is written into the registration on pairing. GeneratePairingCode_Click refuses to
 * run until saved settings are in network mode with role Main, which Prepare_Click writes.
 * Prepare_Click and Connect_Click both replace the saved DatabaseSettings with a new object and
 * copy the pairing codes and active client ids into it.
 */
using CYVATIX.Data;
using CYVATIX.Models;
using CYVATIX.Services;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace CYVATIX.Views
{
    public partial class NetworkSettingsWindow : Window
    {
        private readonly bool _forceClient;
        /// <summary>
        /// Register limit from the last licence check here, clamped to 1..6, or fixed at 2 in the
        /// Kasa0067Exception case. It starts at 1, so pairing without a prior check records one
        /// register.
        /// </summary>
        private int _maxRegisters = 1;

        /// <summary>
        /// LoadSettings first fills the licence texts from the local database. The role is then
        /// fixed to the first item and the client-only controls are hidden before UpdateUi runs.
        /// The central status is fetched after the window loads, so it can overwrite the texts
        /// LoadSettings set.
        /// </summary>
        public NetworkSettingsWindow(bool forceClient = false)
        {
            _forceClient = false;
            InitializeComponent();
            LoadSettings();
            RoleBox.SelectedIndex = 0;
            RoleBox.IsEnabled = false;
            ClientLoginPanel.Visibility = Visibility.Collapsed;
            ConnectButton.Visibility = Visibility.Collapsed;
            UpdateUi();
            Loaded += async (_, _) => await LoadStatusAsync();
        }

        private void LocalCashTest_Click(object sender, RoutedEventArgs e)
        {
            // Opened as a modal child, so this window stays blocked until the test window closes.
            var win = new LocalCashTestWindow
            {
                Owner = this
            };

            win.ShowDialog();
        }

        private void GoRegistration_Click(object sender, RoutedEventArgs e)
        {
            var win = new CustomerRegistrationWindow();
            // The new window becomes Application.MainWindow before this one closes, so code that
            // reads MainWindow later (such as ModernConfirmWindow.ShowConfirm) finds a live
            // window.
            Application.Current.MainWindow = win;
            win.Show();
            Close();
        }

        private void GoMainLogin_Click(object sender, RoutedEventArgs e)
        {
            Window win;

            // Until first-use onboarding is completed, the user is sent to registration instead of
            // login.
            if (!FirstUseOnboardingService.IsCompleted)
                win = new CustomerRegistrationWindow();
            else
                win = new LoginWindow(false);

            Application.Current.MainWindow = win;
            win.Show();
            Close();
        }

        private string SelectedRole
        {
            get
            {
                // Reads the Tag of the selected ComboBoxItem. Any tag starting with "Client", in
                // any case, gives "Client"; everything else gives "Main", including no selection
                // or no tag. Example: a tag of "ClientX" gives "Client".
                var raw = (RoleBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Main";
                return raw.StartsWith("Client", StringComparison.OrdinalIgnoreCase) ? "Client" : "Main";
            }
        }

        private void LoadSettings()
        {
            var s = DatabaseSettingsService.Current;
            RoleBox.SelectedIndex = 0;

            try
            {
                // Takes the newest CustomerRegistrations row (highest Id). Any failure, such as an
                // unreachable database, is swallowed, so the window still opens with empty licence
                // fields.
                using var central = new AppDbContext();
                var reg = central.CustomerRegistrations.OrderByDescending(x => x.Id).FirstOrDefault();
                if (reg != null && !string.IsNullOrWhiteSpace(reg.LicenseNumber))
                {
                    LicenseNumberBox.Text = reg.LicenseNumber.Trim();
                    MainLicenseNumberText.Text = "Lisans No: " + reg.LicenseNumber.Trim();
                }
            }
            catch { }

            UpdateUi();
        }

        private async Task LoadStatusAsync()
        {
            // In the Kasa0067Exception local case the central server is not contacted, and the
            // limit is fixed at two registers.
            if (Kasa0067Exception.IsLocalMain0067())
            {
                _maxRegisters = 2;
                LicenseText.Text = "Lisans: 0067 • Toplam 2 kasa hakkı • Yerel kasa istisnası";
                MainLicenseNumberText.Text = "Lisans No: 0067";
                return;
            }

            var central = new CentralLicenseService();
            try
            {
                var s = await central.GetOrRegisterStatusAsync();
                if (s != null)
                {
                    // The server's value is clamped, so 8 becomes 6 and 0 becomes 1. Six is the
                    // main register plus the five KASA-2..KASA-6 slots held in DatabaseSettings.
                    _maxRegisters = Math.Clamp(s.MaxRegisters, 1, 6);
                    LicenseText.Text = $"Lisans: {s.LicenseNumber} • Toplam {_maxRegisters} kasa hakkı • Aktif cihaz: {s.ActiveRegisters}";
                    MainLicenseNumberText.Text = "Lisans No: " + s.LicenseNumber;
                    return;
                }
            }
            catch { }

            // Reached when the status is null or the call throws; _maxRegisters keeps its previous
            // value.
            LicenseText.Text = "Merkez lisans bilgisi alınamadı.";
        }

        private async void RefreshLicense_Click(object sender, RoutedEventArgs e)
        {
            if (_forceClient)
            {
                LicenseText.Text = "EK KASA bağlantısı lisans no + bağlantı kodu ile doğrulanır.";
                return;
            }

            // LoadStatusAsync replaces this progress text with the result or with a failure
            // message.
            LicenseText.Text = "Lisans bilgisi yenileniyor...";
            await LoadStatusAsync();
        }

        private void RoleBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateUi();
        }

        private void UpdateUi()
        {
            // The null checks let this run before the named panels exist, for example when
            // selection changes while the XAML is loading, or when nothing is selected.
            if (RoleBox.SelectedItem == null || MainInfoPanel == null)
                return;

            var role = SelectedRole;
            bool isMain = role == "Main";

            // ANA KASA hazırla / kaydet yalnız ana kasa modundaysa tıklanabilir.
            PrepareButton.IsEnabled = isMain;
            // Connect is enabled only in client role, the mirror of the Prepare rule above.
            ConnectButton.IsEnabled = !isMain;

            MainInfoPanel.Visibility = isMain ? Visibility.Visible : Visibility.Collapsed;
            ClientLoginPanel.Visibility = isMain ? Visibility.Collapsed : Visibility.Visible;

            // The help text is the same for both roles.
            HelpText.Text =
                "ANA KASA: Yerel ag servisi hazirlanir. Ek kasa ve garson cihazlari tarayici uzerinden baglanir.";
        }

        private static string NewServiceToken()
        {
            // 18 bytes from a cryptographic RNG, hex-encoded into a 36-character uppercase string.
            return Convert.ToHexString(RandomNumberGenerator.GetBytes(18));
        }

        /// <summary>
        /// The licence source is chosen in priority order: first the Kasa0067Exception case, then
        /// the central status, then the local registration with an active trial. It then creates
        /// the local SQLite database, saves main-role network settings, adds firewall rules and
        /// starts the data and discovery services. The button stays disabled for the whole run and
        /// is re-enabled in finally, so a second click cannot start a parallel preparation.
        /// </summary>
        private async void Prepare_Click(object sender, RoutedEventArgs e)
        {
            PrepareButton.IsEnabled = false;
            try
            {
                StatusText.Text = "Durum: lisans ve ANA KASA kontrol ediliyor...";
                // Yielding at background priority lets WPF render the new status text before the
                // awaited work that follows.
                await Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);

                var central = new CentralLicenseService();
                var licenseService = new LicenseService();
                var localRegistration = licenseService.GetRegistration();

                var is0067 =
                    Kasa0067Exception.IsLicense0067(localRegistration?.LicenseNumber)
                    || Kasa0067Exception.IsLocalMain0067();
                // In the Kasa0067Exception case centralStatus stays null, so centralOnline is
                // false and the final texts use the offline wording.
                var centralStatus = is0067
                    ? null
                    : await central.GetOrRegisterStatusAsync();
                bool centralOnline = centralStatus != null;

                string effectiveLicenseNo;

                if (is0067)
                {
                    _maxRegisters = 2;
                    effectiveLicenseNo = "0067";

                    MainLicenseNumberText.Text = "Lisans No: 0067";
                    StatusText.Text = "Durum: 0067 yerel kasa izni ile ANA KASA hazırlanıyor...";
                }
                else if (centralStatus != null)
                {
                    // A reachable server that reports the licence unusable stops preparation; it
                    // does not fall back to the local registration.
                    if (!centralStatus.CanUse)
                        throw new InvalidOperationException("Lisans aktif değil veya demo süresi dolmuş.");

                    _maxRegisters = Math.Clamp(centralStatus.MaxRegisters, 1, 6);
                    effectiveLicenseNo = centralStatus.LicenseNumber ?? "";
                    MainLicenseNumberText.Text = "Lisans No: " + effectiveLicenseNo;

                    // The central status is copied into the local registration before the terminal
                    // is registered.
                    central.ApplyToLocalRegistration(centralStatus);

                    try
                    {
                        // This machine registers as KASA-1. A refusal (Allowed false) is thrown as
                        // InvalidOperationException, rethrown and aborts preparation. Any other
                        // exception, such as a network error, only marks the server offline and
                        // preparation continues. A null terminal status is accepted.
                        var terminalStatus = await central.RegisterTerminalAsync("KASA-1", true);
                        if (terminalStatus != null && !terminalStatus.Allowed)
                            throw new InvalidOperationException(terminalStatus.Message ?? "ANA KASA lisans kaydı yapılamadı.");
                    }
                    catch (InvalidOperationException)
                    {
                        throw;
                    }
                    catch
                    {
                        centralOnline = false;
                    }
                }
                else
                {
                    // Used when no central status came back. A local registration and an active
                    // trial are required. The limit is the requested register count clamped to
                    // 1..6, for example 0 becomes 1, and a blank licence number is shown as "YEREL
                    // DEMO".
                    if (localRegistration == null)
                        throw new InvalidOperationException("Yerel müşteri/lisans kaydı bulunamadı. Önce YENİ KAYIT oluşturun.");

                    if (!licenseService.IsTrialActive())
                        throw new InvalidOperationException("Yerel lisans veya demo aktif değil.");

                    _maxRegisters = Math.Clamp(localRegistration.RequestedRegisterCount, 1, 6);
                    effectiveLicenseNo = string.IsNullOrWhiteSpace(localRegistration.LicenseNumber)
                        ? "YEREL DEMO"
                        : localRegistration.LicenseNumber.Trim();

                    MainLicenseNumberText.Text = "Lisans No: " + effectiveLicenseNo;
                    StatusText.Text = "Durum: merkez çevrimdışı • geçerli yerel kayıtla ANA KASA hazırlanıyor...";
                    await Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);
                }

                StatusText.Text = "Durum: GALRELIX yerel ağ veri servisi hazırlanıyor...";
                await Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);

                // EnsureCreated creates the local SQLite schema only if the database is missing
                // and leaves an existing database unchanged.
                using (var localDb = new AppDbContext(
                           DatabaseSettingsService.LocalSqliteConnectionString(),
                           false,
                           true))
                {
                    localDb.Database.EnsureCreated();
                }

                // The previous settings are read so that the service token, pairing codes and
                // active client ids carry over. A new token is generated only when none exists, so
                // preparing again keeps the same token and codes.
                var old = DatabaseSettingsService.Current;

                // Server is this machine's name, and the username and password are blanked,
                // because the main register serves its own data.
                var s = new DatabaseSettings
                {
                    Mode = "Network",
                    Role = "Main",
                    TerminalName = "KASA-1",
                    Server = Environment.MachineName,
                    Database = "GALRELIX-LAN",
                    Username = "",
                    Password = "",
                    ServicePort = GalrelixRestDataService.DefaultPort,
                    ServiceToken = string.IsNullOrWhiteSpace(old.ServiceToken) ? NewServiceToken() : old.ServiceToken,
                    PairingCodeKasa2 = old.PairingCodeKasa2,
                    PairingCodeKasa3 = old.PairingCodeKasa3,
                    PairingCodeKasa4 = old.PairingCodeKasa4,
                    PairingCodeKasa5 = old.PairingCodeKasa5,
                    PairingCodeKasa6 = old.PairingCodeKasa6,
                    ActiveClientIdKasa2 = old.ActiveClientIdKasa2,
                    ActiveClientIdKasa3 = old.ActiveClientIdKasa3,
                    ActiveClientIdKasa4 = old.ActiveClientIdKasa4,
                    ActiveClientIdKasa5 = old.ActiveClientIdKasa5,
                    ActiveClientIdKasa6 = old.ActiveClientIdKasa6
                };

                // Settings are saved and firewall rules added before the data and discovery
                // services start with the same settings object.
                DatabaseSettingsService.Save(s);
                WindowsFirewallService.EnsureMainRegisterRules();

                GalrelixRestDataService.Start(s);

                // ANA KASA yerel ağ keşif servisini başlat.
                LanDiscoveryService.StartMain(s);

                // Either Start call can return without the service running; this check sends that
                // case to the error path, which reports failure and re-enables the button.
                if (!GalrelixRestDataService.IsRunning || !LanDiscoveryService.IsRunning)
                    throw new InvalidOperationException("ANA KASA keşif veya veri servisi çalışmıyor.");

                // centralOnline picks the wording. It is false in the Kasa0067Exception case, when
                // the central status was null, or when terminal registration failed with a
                // non-refusal error.
                LicenseText.Text = centralOnline
                    ? $"Lisans: {effectiveLicenseNo} • SQL Server'sız GALRELIX LAN aktif • Toplam {_maxRegisters} kasa yetkisi."
                    : $"Yerel lisans: {effectiveLicenseNo} • ANA KASA LAN aktif • Merkez sunucu şu an çevrimdışı.";

                StatusText.Text = centralOnline
                    ? "Durum: ANA KASA HAZIR • tarayıcıdan ek kasa ve garson bağlantısı kullanılabilir."
                    : "Durum: ANA KASA HAZIR • YEREL LAN AKTİF • merkez bağlantısı gelince lisans senkronu devam eder.";

                MessageBox.Show(
                    centralOnline
                        ? "ANA KASA hazır.\n\nLisans No: " + effectiveLicenseNo + "\n\nSQL Server kurulmadı. GALRELIX yerel ağ veri servisi aktif.\nEk kasa ve garson uygulamalarını tarayıcı üzerinden kullanabilirsiniz."
                        : "ANA KASA hazır.\n\n" + effectiveLicenseNo + "\n\nMerkez lisans sunucusuna şu an ulaşılamıyor; ancak geçerli yerel lisans/demo ile ANA KASA LAN servisi başlatıldı.\nMerkez bağlantısı geri geldiğinde lisans senkronu otomatik devam eder.",
                    "GALRELIX Çoklu Kasa");
            }
            catch (Exception ex)
            {
                // Any exception from the steps above ends here and its message is shown.
                StatusText.Text = "Durum: ANA KASA hazırlanamadı.";
                MessageBox.Show("ANA KASA hazırlanamadı.\n\n" + ex.Message, "GALRELIX");
            }
            finally
            {
                PrepareButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Requires saved network settings in Main role. The target is the Tag of the selected
        /// extra-register item, KASA-2 if none. It is turned into a number from the text after
        /// "KASA-", so "KASA-4" gives 4; text that cannot be parsed gives 99, which exceeds any
        /// clamped limit.
        /// </summary>
        private async void GeneratePairingCode_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var s = DatabaseSettingsService.Current;

                if (!DatabaseSettingsService.IsNetwork || !string.Equals(s.Role, "Main", StringComparison.OrdinalIgnoreCase))
                {
                    MessageBox.Show("Önce ANA KASAYI HAZIRLA butonuna basın.", "GALRELIX");
                    return;
                }

                var tagged = MainExtraRegisterBox.SelectedItem as ComboBoxItem;
                var target = tagged?.Tag?.ToString() ?? "KASA-2";
                int requestedNo = int.TryParse(target.Replace("KASA-", ""), out int n) ? n : 99;

                // In the Kasa0067Exception case only the target accepted by IsExtraRegister1 can
                // get a code, and the limit is fixed at two.
                if (Kasa0067Exception.IsLocalMain0067())
                {
                    if (!Kasa0067Exception.IsExtraRegister1(target))
                        throw new InvalidOperationException("0067 için yalnız EK KASA 1 (toplam 2 kasa) açıktır.");

                    _maxRegisters = 2;
                }
                else
                {
                    var central = new CentralLicenseService();
                    // Unlike Prepare_Click, a null status is an error here: no code is issued
                    // without a central check.
                    var status = await central.GetStatusAsync(false);
                    if (status == null)
                        throw new InvalidOperationException("Merkez lisans sunucusuna ulaşılamadı. EK KASA yetkisi doğrulanmadan bağlantı kodu oluşturulamaz.");

                    central.ApplyToLocalRegistration(status);
                    if (!status.CanUse)
                        throw new InvalidOperationException("Lisans/demo aktif değil. EK KASA açılamaz.");

                    int maxRegisters = Math.Clamp(status.MaxRegisters, 1, 6);
                    _maxRegisters = maxRegisters;

                    // Example: a limit of 3 allows KASA-2 and KASA-3, while KASA-4 gives 4 > 3 and
                    // is refused.
                    if (requestedNo > maxRegisters)
                        throw new InvalidOperationException(Friendly(target) + " lisans panelinde açık değil. Önce galrelix.com/lisans yönetiminden toplam kasa sayısını en az " + requestedNo + " yapın.");
                }

                // An existing code is reused, so repeated clicks show the same code. A new one is
                // made only for an empty slot, after a backup whose failure is ignored.
                var code = s.GetPairingCode(target);

                // Kod yoksa üret; sonrasında sabit kalır.
                if (string.IsNullOrWhiteSpace(code))
                {
                    try { BackupService.CreateBackup(); } catch { }

                    // The upper bound of GetInt32 is exclusive, so the range is 100000..999999 and
                    // the code always has six digits, which Connect_Click's length check expects.
                    code = RandomNumberGenerator.GetInt32(100000, 1000000).ToString();
                    s.SetPairingCode(target, code);
                    DatabaseSettingsService.Save(s);
                }

                PairingCodeText.Text = code;
                // If nothing is selected, Content is null and the register name in the status text
                // is empty.
                StatusText.Text = $"Durum: {tagged?.Content} için SABİT bağlantı kodu: {code}";
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Bağlantı Kodu");
            }
        }

        /// <summary>
        /// Finds main registers by LAN discovery, checks the code's length and tries to pair with
        /// each candidate until one accepts. It then rewrites the local registration, runs
        /// discovery again to choose the address to store, and saves client settings whose role is
        /// the target register. Finally it opens MainWindow. Every failure shows its message and
        /// re-enables the button.
        /// </summary>
        private async void Connect_Click(object sender, RoutedEventArgs e)
        {
            ConnectButton.IsEnabled = false;
            try
            {
                var s = DatabaseSettingsService.Current;
                if (!string.Equals(SelectedRole, "Client", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Ek kasa/garson bağlantı ayarı buraya girilmez. Ana kasada bağlantı kodu üretip o cihazda kendi bağlantı ekranını kullanın.");

                StatusText.Text = "Durum: ANA KASA aranıyor...";
                await Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);

                var offers = new System.Collections.Generic.List<LanMainOffer>();
                // Discovery errors are swallowed and count as no offers, which leads to the
                // not-found message below.
                try
                {
                    offers = await LanDiscoveryService.DiscoverAsync();
                }
                catch { }

                if (offers.Count == 0)
                    throw new InvalidOperationException("Aynı Wi‑Fi ağında GALRELIX ANA KASA kurulum bilgisi bulunamadı. ANA KASAYI HAZIRLA yapılmış ve ana ekran açık olmalı.");

                var code = PairingCodeBox.Text.Trim();
                // Only the length is checked here; any six characters pass.
                if (code.Length != 6)
                    throw new InvalidOperationException("Bağlantı kodu 6 haneli olmalı (örn. 451203).");

                var target = (ClientExtraRegisterBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "KASA-2";
                // A blank licence box falls back to LicenseService.TrialLicenseNumber.
                var license = string.IsNullOrWhiteSpace(LicenseNumberBox.Text) ? LicenseService.TrialLicenseNumber : LicenseNumberBox.Text.Trim();

                StatusText.Text = "Durum: " + Friendly(target) + " bağlantı kodu üretiliyor...";
                await Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);

                var isKnownMain = !string.IsNullOrWhiteSpace(s.Server)
                                  && string.Equals(s.Server.Trim(), "192.168.1.100", StringComparison.OrdinalIgnoreCase);

                // If the saved server equals the fixed address, an offer at that address sorts
                // first. Offers that IsLikelyLanIp accepts then come before the rest, and LINQ
                // ordering is stable, so discovery order is otherwise kept. Example: the saved
                // server is that address and offers are [A (LAN), fixed, B (not LAN)]; the result
                // is fixed, A, B.
                var candidates = offers
                    .OrderBy(o => isKnownMain && string.Equals(o.MainAddress, "192.168.1.100", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                    .ThenByDescending(o => LanDiscoveryService.IsLikelyLanIp(o.MainAddress) ? 1 : 0)
                    .ToList();

                LanPairResult? last = null;
                string? lastTried = null;
                string? gotCodeFrom = null;
                var paired = false;

                // Stops at the first success. A null result leaves last unchanged, while lastTried
                // always holds the final address attempted.
                foreach (var offer in candidates)
                {
                    lastTried = offer.MainAddress;

                    // Sends this machine's own saved ServiceToken, or an empty string when it has
                    // none.
                    var result = await LanDiscoveryService.PairRegisterAsync(
                        license,
                        target,
                        code,
                        offer.MainAddress,
                        s.ServiceToken ?? "");

                    if (result != null && result.Success)
                    {
                        gotCodeFrom = offer.MainAddress;
                        paired = true;
                        break;
                    }

                    if (result != null)
                        last = result;
                }

                if (!paired)
                {
                    // With at least one non-null failure its message is shown; otherwise every
                    // attempt returned null and the generic message is used.
                    if (last != null)
                        throw new InvalidOperationException(last.Message + " (Denenen: " + (lastTried ?? "?") + "). PC'nizin Wi-Fi IP'si (örn. 192.168.1.x) değilse her ağ adaptörünü tarar; kod ANA KASA'daki bağlantı koduyla aynı olmalı.");

                    throw new InvalidOperationException("Bağlantı kodu/lisansı henüz onaylanmadı veya ANA KASA'da üretilmedi. Lütfen ANA KASA ekranında bu kasanın kodunu üretin, 6 hanelik kodu aynen yazın.");
                }

                // Every successful pairing restarts the local trial at now plus one month.
                // RequestedRegisterCount takes this window's current limit, which is 1 unless a
                // licence check here raised it.
                var reg = new LicenseService().GetRegistration() ?? new CustomerRegistration();
                // Existing names are kept; blank ones take the display name, so KASA-3 gives "EK
                // KASA 2".
                reg.AuthorizedName = string.IsNullOrWhiteSpace(reg.AuthorizedName) ? Friendly(target) : reg.AuthorizedName;
                reg.BusinessName = string.IsNullOrWhiteSpace(reg.BusinessName) ? Friendly(target) : reg.BusinessName;
                reg.LicenseNumber = string.IsNullOrWhiteSpace(license) ? LicenseService.TrialLicenseNumber : license.Trim();
                reg.TrialStartDate = DateTime.Now;
                reg.TrialEndDate = DateTime.Now.AddMonths(1);
                reg.RequestedRegisterCount = _maxRegisters > 0 ? _maxRegisters : Math.Max(1, reg.RequestedRegisterCount);
                new LicenseService().SaveRegistration(reg);

                // Discovery runs again to pick the address to store. The main register that
                // accepted the code is preferred, then any found (an offer names no register).
                var localCandidates = await LanDiscoveryService.DiscoverAsync();
                var selected = localCandidates.FirstOrDefault(x =>
                    string.Equals(x.MainAddress, gotCodeFrom, StringComparison.OrdinalIgnoreCase))
                    ?? localCandidates.FirstOrDefault();

                // selected is null only if the second discovery finds no offers at all.
                if (selected == null)
                    throw new InvalidOperationException("Kod alındı ancak ANA KASA hedefi yeniden bulunamadı. Aynı Wi‑Fi ağını ve ANA KASA açık mı kontrol edin.");

                // Role and TerminalName are both the target, such as "KASA-2", not "Client".
                // Server is the chosen address, Username falls back to the Windows user name, and
                // the token, codes and ClientSessionId are copied from the current settings.
                DatabaseSettingsService.Save(new DatabaseSettings
                {
                    Mode = "Network",
                    Role = target,
                    TerminalName = target,
                    Server = selected.MainAddress,
                    Database = "GALRELIX-LAN",
                    Username = string.IsNullOrWhiteSpace(s.Username) ? Environment.UserName : s.Username,
                    Password = s.Password,
                    ServicePort = GalrelixRestDataService.DefaultPort,
                    ServiceToken = s.ServiceToken ?? "",
                    PairingCodeKasa2 = s.PairingCodeKasa2,
                    PairingCodeKasa3 = s.PairingCodeKasa3,
                    PairingCodeKasa4 = s.PairingCodeKasa4,
                    PairingCodeKasa5 = s.PairingCodeKasa5,
                    PairingCodeKasa6 = s.PairingCodeKasa6,
                    ActiveClientIdKasa2 = s.ActiveClientIdKasa2,
                    ActiveClientIdKasa3 = s.ActiveClientIdKasa3,
                    ActiveClientIdKasa4 = s.ActiveClientIdKasa4,
                    ActiveClientIdKasa5 = s.ActiveClientIdKasa5,
                    ActiveClientIdKasa6 = s.ActiveClientIdKasa6,
                    ClientSessionId = s.ClientSessionId
                });

                MessageBox.Show(
                    Friendly(target) + " bağlantısı kuruldu.\n\nArtık bu cihaz 1. ana kasanın ürün, kullanıcı, cari/müşteri ve masa bilgilerini gösterir ve kaydedilen tüm satışlar 1. ana kasaya kaydedilir.\n\nBağlantı kodu SABİT kalır; ANA KASA'da tekrar görüntülemek kodu değiştirmez.",
                    "GALRELIX Çoklu Kasa");

                // The new window becomes Application.MainWindow before anything closes. Then the
                // first other window listed in Application.Current.Windows is closed.
                var mainWin = new MainWindow();
                Application.Current.MainWindow = mainWin;
                mainWin.Show();
                var previous = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => !ReferenceEquals(w, mainWin));
                previous?.Close();
            }
            catch (Exception ex)
            {
                StatusText.Text = "Durum: bağlantı kuramadı.";
                MessageBox.Show(ex.Message, "Bağlantı");
            }
            finally
            {
                // Re-enabled even after success, by which time MainWindow is already shown.
                ConnectButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Maps terminal ids to display names one lower, because KASA-1 is the main register:
        /// KASA-2 becomes "EK KASA 1" and KASA-6 becomes "EK KASA 5". Any other value is returned
        /// unchanged.
        /// </summary>
        private static string Friendly(string terminal)
        {
            return terminal switch
            {
                "KASA-2" => "EK KASA 1",
                "KASA-3" => "EK KASA 2",
                "KASA-4" => "EK KASA 3",
                "KASA-5" => "EK KASA 4",
                "KASA-6" => "EK KASA 5",
                _ => terminal
            };
        }

        private void TestKasa2_Click(object sender, RoutedEventArgs e)
        {
        }
    }
}
