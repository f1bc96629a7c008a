/*
 * Decides at startup which first window the point-of-sale app opens, from test-mode flags,
 * command-line switches and saved database settings, and whether a licence check must pass first.
 * Windows open either through OpenWithSplash, which shows a splash for about a second before
 * building the real window, or through OpenAsMainWindow, which also makes closing that window end
 * the app. After a role is chosen, StartAfterRoleSelection starts, once only, fire-and-forget
 * syncs and a set of DispatcherTimers for licence refresh, summaries, health, backups and cloud
 * menu sync. Network change events queue a throttled licence refresh, and OnExit detaches them and
 * stops the LAN and REST services. Failures at every stage are appended to a startup log instead
 * of being thrown.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CYVATIX.Data;
using CYVATIX.Models;
using CYVATIX.Services;
using CYVATIX.Views;

namespace CYVATIX;

public partial class App : Application {
    /// <summary>
    /// Ticks every 60 seconds and refreshes the central licence cache on a pool thread.
    /// </summary>
    private DispatcherTimer? _syncTimer;
    /// <summary>
    /// Holds 0 or 1 and is used with Interlocked.Exchange as a gate, so only one network-triggered
    /// licence refresh runs at a time; it is reset to 0 when that refresh ends.
    /// </summary>
    private int _networkRefreshPending;
    /// <summary>
    /// Lets StartBackgroundInfrastructure attach the NetworkChange handlers only once, and lets
    /// OnExit detach only handlers that were attached.
    /// </summary>
    private bool _licenseNetworkEventsAttached;
    /// <summary>
    /// Ticks every 2 seconds; PatronSummaryService decides on each tick whether a sync is actually
    /// due.
    /// </summary>
    private DispatcherTimer? _patronTimer;
    private DispatcherTimer? _healthTimer;
    private DispatcherTimer? _backupTimer;
    private DispatcherTimer? _qrCloudTimer;
    /// <summary>
    /// Created only on client registers, where it asks the REST client for a background refresh
    /// every second.
    /// </summary>
    private DispatcherTimer? _restMirrorTimer;
    /// <summary>
    /// Non-null only while a 15-second retry of the main register's LAN services is pending;
    /// ScheduleMainLanRetry checks it so that no second timer is created.
    /// </summary>
    private DispatcherTimer? _mainLanRetryTimer;
    /// <summary>
    /// Guards StartAfterRoleSelection so the background services and timers are created once per
    /// process.
    /// </summary>
    private bool _backgroundStarted;
    /// <summary>
    /// MinValue means the first runtime error after launch always passes the 10-second throttle in
    /// App_DispatcherUnhandledException.
    /// </summary>
    private DateTime _lastRuntimeErrorSignal = DateTime.MinValue;

    /// <summary>
    /// Each stop runs in its own try block, so a failing service cannot keep the later ones from
    /// stopping or keep base.OnExit from running.
    /// </summary>
    protected override void OnExit(ExitEventArgs e) {
        if (_licenseNetworkEventsAttached) {
            NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
            NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
            _licenseNetworkEventsAttached = false;
        }
        try {
            _restMirrorTimer?.Stop();
        } catch {
        }
        try {
            _mainLanRetryTimer?.Stop();
        } catch {
        }
        try {
            LanDiscoveryService.StopMain();
        } catch {
        }
        try {
            GalrelixRestDataService.Stop();
        } catch {
        }
        base.OnExit(e);
    }

    protected override void OnStartup(StartupEventArgs e) {
        // Error handlers are registered before base.OnStartup and before any window is built, so
        // faults during window creation are already logged.
        DispatcherUnhandledException += App_DispatcherUnhandledException;
        // Runs on every Window's Loaded event. A window that isn't maximized gets the dialog
        // scale, and then its minimum and explicit sizes are clamped to the work area minus a 24
        // px margin, with a floor of 450 by 390. For example, a 1366x728 work area gives limits of
        // 1342x704, so a Width of 1400 becomes 1342.
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler((sender, _) => {
            if (sender is not Window window || window.WindowState == WindowState.Maximized) return;
            DisplayLayoutProfileService.ApplyDialogScale(window);
            var workArea = SystemParameters.WorkArea;
            var maxWidth = Math.Max(450d, workArea.Width - 24d);
            var maxHeight = Math.Max(390d, workArea.Height - 24d);
            if (window.MinWidth > maxWidth) window.MinWidth = maxWidth;
            if (window.MinHeight > maxHeight) window.MinHeight = maxHeight;
            // An auto-sized window has NaN for Width or Height, and that value is left as it is.
            if (!double.IsNaN(window.Width) && window.Width > maxWidth) window.Width = maxWidth;
            if (!double.IsNaN(window.Height) && window.Height > maxHeight) window.Height = maxHeight;
        }));
        TaskScheduler.UnobservedTaskException += (_, args) => {
            try {
                WriteStartupLog("Arka plan görevi", args.Exception);
            } catch {
            }
            // Marks the exception as observed once it has been logged, so the task scheduler
            // doesn't escalate it.
            args.SetObserved();
        };
        // This handler can only log the exception; it does not stop the process from ending.
        AppDomain.CurrentDomain.UnhandledException += (_, args) => {
            if (args.ExceptionObject is Exception ex) {
                try {
                    WriteStartupLog("İşlem alanı", ex);
                } catch {
                }
            }
        };
        base.OnStartup(e);
        TouchInputBehavior.Attach();
        try {
            // A test-mode launch for a specific licence whose local profile is absent shows a
            // warning and shuts down before any database or licence data is touched.
            if (TestModeService.IsBribeno0105Launch && !TestModeService.IsBribeno0105ProfileAvailable) {
                MessageBox.Show("Bu bilgisayarda 0105 numarali RESTPOS lisansinin mevcut yerel profili bulunamadi.\n\nOnceki lisans ACILMADI, veri veya lisans kaydi degistirilmedi.\n0105 lisansini bu bilgisayarda kendi onayli lisans eslestirme ekranindan bir kez kaydedin.", "GALRELIX RESTORAN - RESTPOS 0105", MessageBoxButton.OK, MessageBoxImage.Warning);
                Shutdown();
                return;
            }

            // The recovery health check runs before any mode branch. Its outcome is logged even on
            // success, wrapped in an Exception so that it can go through WriteStartupLog.
            if (Environment.GetCommandLineArgs().Any(x => string.Equals(x, "--emergency-recovery", StringComparison.OrdinalIgnoreCase))) {
                try {
                    EmergencyRecoveryService.EnsureDatabaseHealthy(out var recoveryMessage);
                    WriteStartupLog("ACIL KURTARMA: " + recoveryMessage, new Exception(recoveryMessage));
                } catch (Exception ex) {
                    WriteStartupLog("ACIL KURTARMA", ex);
                }
            }

            // Preview modes open a single window directly, with no splash, settings repair or
            // licence check.
            if (TestModeService.IsRegistrationPreview) {
                OpenAsMainWindow(new CustomerRegistrationWindow());
                return;
            }
            if (TestModeService.IsLoginPreview) {
                OpenAsMainWindow(new LoginWindow(false));
                return;
            }
            // Direct test mode prepares its own profile: database, default user, caller ID enabled
            // on all interfaces at port 5055 in Android HTTP/TCP mode, and one sample customer
            // that is added only if its phone is not stored yet. It then opens the main window.
            if (TestModeService.IsDirectTest) {
                Directory.CreateDirectory(TestModeService.ProfileFolder);
                using (var db = new AppDbContext()) {
                    db.Database.EnsureCreated();
                    db.EnsureDefaultUser();
                    var callerId = db.CallerIdSettings.FirstOrDefault();
                    if (callerId == null) {
                        callerId = new CallerIdSetting();
                        db.CallerIdSettings.Add(callerId);
                    }
                    callerId.Enabled = true;
                    callerId.IpAddress = "0.0.0.0";
                    callerId.Port = 5055;
                    callerId.Mode = "ANDROID_HTTP_TCP";
                    if (!db.RestaurantCustomers.Any(x => x.Phone == "05321234567")) {
                        db.RestaurantCustomers.Add(new RestaurantCustomer {
                            Name = "ANDROID TEST MÜŞTERİ",
                            Phone = "05321234567",
                            Address = "Caller ID test müşterisi"
                        });
                    }
                    db.SaveChanges();
                }
                OpenAsMainWindow(new MainWindow());
                return;
            }
            // Test profiles for the existing-licence and fresh-registration flows go through the
            // splash but skip settings repair and the licence check.
            if (TestModeService.IsExistingLicenseProfile) {
                var suggestedNumber = TestModeService.TakePendingExistingLicenseNumber();
                OpenWithSplash(() => new ExistingLicenseWindow(false, suggestedNumber));
                return;
            }
            if (TestModeService.IsFreshRegistration) {
                OpenWithSplash(() => new CustomerRegistrationWindow());
                return;
            }

            // Legacy profile migration runs only when the app folder is the default
            // LocalApplicationData profile folder, compared case-insensitively, so custom or test
            // folders never receive migrated files.
            if (string.Equals(TestModeService.MainAppFolder, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRATEDOR"), StringComparison.OrdinalIgnoreCase)) {
                TryMigrateLegacyBrarevelProfile();
            }
            // The repair must come before the settings are read below, because it can save default
            // Standalone settings that the role checks depend on.
            RepairFirstUseStateFromExistingInstallation();

            var savedRegister = DatabaseSettingsService.Current;
            // Main and Client roles need network mode and a non-blank service token; any other
            // settings take the standalone path.
            var isClient = string.Equals(savedRegister.Role, "Client", StringComparison.OrdinalIgnoreCase) && DatabaseSettingsService.IsNetwork && !string.IsNullOrWhiteSpace(savedRegister.ServiceToken);
            var isMain = string.Equals(savedRegister.Role, "Main", StringComparison.OrdinalIgnoreCase) && DatabaseSettingsService.IsNetwork && !string.IsNullOrWhiteSpace(savedRegister.ServiceToken);
            // Client registers go straight to the existing-licence window, with no licence check
            // at this point.
            if (isClient) {
                OpenWithSplash(() => new ExistingLicenseWindow(false, null));
                return;
            }
            // A registered main or standalone register passes the licence check before its login
            // opens; a refused licence opens the blocked login instead.
            if ((isMain || new LicenseService().GetRegistration() != null) && !CheckRegistrationAndLicense()) return;
            // Inside the splash callback the main register tries to start its LAN services, starts
            // the retry timer if either one is not running, and starts the background
            // infrastructure before the login window is built.
            if (isMain) {
                OpenWithSplash(() => {
                    if (!TryStartMainLanServices(savedRegister, true)) {
                        ScheduleMainLanRetry(savedRegister);
                    }
                    StartAfterRoleSelection();
                    return new LoginWindow(false);
                });
                return;
            }
            if (new LicenseService().GetRegistration() != null) {
                OpenWithSplash(() => {
                    StartAfterRoleSelection();
                    return new LoginWindow(false);
                });
                return;
            }

            // Reached only with no saved role and no registration: a splash shows for 1050 ms and
            // is then replaced by the first-setup choice. The choice window is shown before the
            // splash closes, so a window stays open the whole time.
            var splash = new StartupSplashWindow();
            MainWindow = splash;
            splash.Show();
            var startupTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1050d) };
            startupTimer.Tick += (_, _) => {
                startupTimer.Stop();
                var choice = new FirstSetupChoiceWindow();
                MainWindow = choice;
                choice.Show();
                splash.Close();
            };
            startupTimer.Start();
        } catch (Exception ex) {
            WriteStartupLog("Program başlangıcı", ex);
            MessageBox.Show("GALRELIX RESTORAN açılırken bir hata oluştu.\n\n" + ex.GetBaseException().Message + "\n\nHata kaydı: %LocalAppData%\\BRATEDOR\\startup_error.log", "GALRELIX RESTORAN - Başlangıç Hatası", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown();
        }
    }

    /// <summary>
    /// Each service starts only if it is not already running, so repeated calls from the retry
    /// timer never restart a running service. Returns true only when both services are running. The
    /// retry path passes logErrors false so that a failure every 15 seconds doesn't fill the log.
    /// </summary>
    private bool TryStartMainLanServices(DatabaseSettings settings, bool logErrors = true) {
        if (!GalrelixRestDataService.IsRunning) {
            try {
                GalrelixRestDataService.Start(settings);
            } catch (Exception ex) {
                if (logErrors) WriteStartupLog("ANA KASA REST servisi", ex);
            }
        }
        if (!LanDiscoveryService.IsRunning) {
            try {
                LanDiscoveryService.StartMain(settings);
            } catch (Exception ex) {
                if (logErrors) WriteStartupLog("ANA KASA LAN kesif servisi", ex);
            }
        }
        return GalrelixRestDataService.IsRunning && LanDiscoveryService.IsRunning;
    }

    private void ScheduleMainLanRetry(DatabaseSettings settings) {
        // The timer keeps retrying every 15 seconds until both services run; it then stops itself
        // and clears the field.
        if (_mainLanRetryTimer != null) return;
        _mainLanRetryTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15d) };
        _mainLanRetryTimer.Tick += (_, _) => {
            if (!TryStartMainLanServices(settings, false)) return;
            _mainLanRetryTimer?.Stop();
            _mainLanRetryTimer = null;
        };
        _mainLanRetryTimer.Start();
    }

    /// <summary>
    /// Returns true when startup may go on to the login window. On false it has already opened
    /// another window or called Shutdown, so callers just return. Client registers need a
    /// registration and an active trial. Main and standalone registers first pass device binding,
    /// then check the central licence status, then the local registration and trial.
    /// </summary>
    private bool CheckRegistrationAndLicense() {
        var licenseService = new LicenseService();
        var registration = licenseService.GetRegistration();
        if (string.Equals(DatabaseSettingsService.Current.Role, "Client", StringComparison.OrdinalIgnoreCase)) {
            if (registration == null) {
                OpenAsMainWindow(new ExistingLicenseWindow(false, null));
                return false;
            }
            if (!licenseService.IsTrialActive()) {
                OpenAsMainWindow(new LoginWindow(true));
                return false;
            }
            return true;
        }
        if (registration != null) {
            // A failed device binding shows the binding message and shuts the app down, before any
            // central check.
            if (!DeviceBindingService.ValidateOrBindMainRegister(out var bindingMessage)) {
                MessageBox.Show(bindingMessage, "GALRELIX CİHAZ LİSANSI", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown();
                return false;
            }
            try {
                var central = new CentralLicenseService();
                // Blocks the UI thread on the network status call and falls back to the cached
                // status when the call returns null.
                var status = central.GetStatusAsync(false).GetAwaiter().GetResult() ?? central.GetCachedStatus();
                if (status != null) {
                    central.ApplyToLocalRegistration(status);
                    // Applying the central status can change the local registration, so it is read
                    // again before the null and trial checks below.
                    registration = licenseService.GetRegistration();
                    if (!status.CanUse) {
                        // The Inactive status adds a contact message; any status that cannot be
                        // used opens the blocked login window.
                        if (string.Equals(status.LicenseStatus, "Inactive", StringComparison.OrdinalIgnoreCase)) {
                            MessageBox.Show("Lisansınız pasif. 0555 000 00 00 ile iletişime geçebilirsiniz.", "GALRELIX RESTORAN - Lisans", MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                        OpenAsMainWindow(new LoginWindow(true));
                        return false;
                    }
                }
            } catch (Exception ex) {
                // Central check errors are only logged, so an offline register falls through to
                // the local registration and trial checks.
                WriteStartupLog("Merkezi lisans kontrolü", ex);
            }
        }
        if (registration == null) {
            // Any pending client setup flag is cleared before the registration window opens, so
            // that window starts a main or standalone registration.
            FirstUseOnboardingService.ClearClientSetupPending();
            OpenAsMainWindow(new CustomerRegistrationWindow());
            return false;
        }
        if (!licenseService.IsTrialActive()) {
            OpenAsMainWindow(new LoginWindow(true));
            return false;
        }
        return true;
    }

    /// <summary>
    /// Skipped on client registers. A null status is ignored here, with no fallback to the cache.
    /// </summary>
    private static async Task RefreshCentralLicenseCacheAsync() {
        if (string.Equals(DatabaseSettingsService.Current.Role, "Client", StringComparison.OrdinalIgnoreCase)) return;
        var central = new CentralLicenseService();
        var status = await central.GetStatusAsync(false);
        if (status != null) central.ApplyToLocalRegistration(status);
    }

    public void StartAfterRoleSelection() {
        // The flag is set before the start, so a failure in StartBackgroundInfrastructure is
        // logged and not retried on a later call.
        if (_backgroundStarted) return;
        _backgroundStarted = true;
        try {
            StartBackgroundInfrastructure();
        } catch (Exception ex) {
            WriteStartupLog("Rol seçimi sonrası arka plan servisleri", ex);
        }
    }

    private void OnNetworkAddressChanged(object? sender, EventArgs e) {
        QueueNetworkLicenseRefresh();
    }

    private void OnNetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e) {
        QueueNetworkLicenseRefresh();
    }

    private void QueueNetworkLicenseRefresh() {
        // The first network event sets the gate and starts the work; events that arrive while it
        // runs return at once.
        if (Interlocked.Exchange(ref _networkRefreshPending, 1) != 0) return;
        Task.Run(async () => {
            try {
                // Waits 1.8 s after the event, then makes up to four forced status calls, waiting
                // 3, 8, 15 and 30 s after each miss. The worst case is about 57.8 s plus call
                // time. The loop stops early on success or when the role becomes Client.
                await Task.Delay(1800).ConfigureAwait(false);
                int[] retrySeconds = { 3, 8, 15, 30 };
                for (int attempt = 0; attempt < retrySeconds.Length; attempt++) {
                    if (string.Equals(DatabaseSettingsService.Current.Role, "Client", StringComparison.OrdinalIgnoreCase)) break;
                    var central = new CentralLicenseService();
                    var status = await central.GetStatusAsync(true).ConfigureAwait(false);
                    if (status != null) {
                        central.ApplyToLocalRegistration(status);
                        return;
                    }
                    await Task.Delay(TimeSpan.FromSeconds(retrySeconds[attempt])).ConfigureAwait(false);
                }
            } catch (Exception ex) {
                WriteStartupLog("Ağ değişimi lisans senkronizasyonu", ex);
            } finally {
                // Reopens the gate even after an exception, so later network changes can trigger a
                // new refresh.
                Interlocked.Exchange(ref _networkRefreshPending, 0);
            }
        });
    }

    /// <summary>
    /// Starts four immediate fire-and-forget tasks (licence cache, forced summary sync, health
    /// report, forced QR menu sync), attaches the network handlers, then creates the timers. Timer
    /// ticks run on the UI thread: most hand their work to Task.Run, while the health and QR ticks
    /// await directly on the dispatcher.
    /// </summary>
    private void StartBackgroundInfrastructure() {
        Task.Run(async () => {
            try {
                await RefreshCentralLicenseCacheAsync();
            } catch {
            }
        });
        Task.Run(async () => {
            try {
                await PatronSummaryService.SyncIfDueAsync(true);
            } catch {
            }
        });
        Task.Run(async () => {
            try {
                await SystemHealthService.SendAsync("");
            } catch {
            }
        });
        Task.Run(async () => {
            try {
                await CloudQrMenuService.SyncAndPullAsync(true);
            } catch {
            }
        });

        if (!_licenseNetworkEventsAttached) {
            NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
            NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
            _licenseNetworkEventsAttached = true;
        }

        _syncTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60d) };
        _syncTimer.Tick += (_, _) => {
            Task.Run(async () => {
                try {
                    await RefreshCentralLicenseCacheAsync();
                } catch {
                }
            });
        };
        _syncTimer.Start();

        _patronTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2d) };
        _patronTimer.Tick += (_, _) => {
            Task.Run(async () => {
                try {
                    await PatronSummaryService.SyncIfDueAsync(false);
                } catch {
                }
            });
        };
        _patronTimer.Start();

        // The REST mirror timer exists only when the REST client reports client mode.
        if (GalrelixRestClient.IsClient) {
            _restMirrorTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1d) };
            _restMirrorTimer.Tick += (_, _) => GalrelixRestClient.QueueBackgroundRefresh();
            _restMirrorTimer.Start();
        }

        _healthTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(2d) };
        _healthTimer.Tick += async (_, _) => {
            try {
                await SystemHealthService.SendAsync("");
            } catch {
            }
            // After the health report, client registers also send a heartbeat and flush their
            // outbox on a pool thread.
            if (string.Equals(DatabaseSettingsService.Current.Role, "Client", StringComparison.OrdinalIgnoreCase)) {
                _ = Task.Run(() => {
                    try {
                        GalrelixRestClient.TryHeartbeat(out _);
                        GalrelixRestClient.QueueBackgroundOutboxFlush();
                    } catch {
                    }
                });
            }
        };
        _healthTimer.Start();

        // Backups run only off clients. Each backup step has its own try block, so a failed local
        // backup doesn't skip the cloud backup, and on the 10-minute timer doesn't skip the
        // last-known-good snapshot either.
        if (!string.Equals(DatabaseSettingsService.Current.Role, "Client", StringComparison.OrdinalIgnoreCase)) {
            Task.Run(async () => {
                try {
                    AutoBackupService.EnsureDailyBackup();
                } catch {
                }
                try {
                    await CloudBackupService.EnsureDailyCloudBackupAsync();
                } catch {
                }
            });
            _backupTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(10d) };
            _backupTimer.Tick += (_, _) => {
                Task.Run(async () => {
                    try {
                        AutoBackupService.EnsureDailyBackup();
                    } catch {
                    }
                    try {
                        await CloudBackupService.EnsureDailyCloudBackupAsync();
                    } catch {
                    }
                    try {
                        await RecoverySnapshotService.EnsureLastKnownGoodAsync();
                    } catch {
                    }
                });
            };
            _backupTimer.Start();
        }

        _qrCloudTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2d) };
        // Ticks every 2 seconds; the non-forced sync leaves to the service the decision of whether
        // any work is needed.
        _qrCloudTimer.Tick += async (_, _) => {
            try {
                await CloudQrMenuService.SyncAndPullAsync(false);
            } catch {
            }
        };
        _qrCloudTimer.Start();
    }

    private static void TryMigrateLegacyBrarevelProfile() {
        try {
            // Test launch switches skip migration, so test runs never copy a real legacy profile.
            if (Environment.GetCommandLineArgs().Any(x =>
                    string.Equals(x, "--direct-test", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(x, "--demo-test", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(x, "--test-kasa2", StringComparison.OrdinalIgnoreCase))) {
                return;
            }
            var localData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var legacyFolder = Path.Combine(localData, "BRAREVEL_RESTORAN");
            var currentFolder = Path.Combine(localData, "BRATEDOR");
            if (!Directory.Exists(legacyFolder)) return;

            var legacyMarker = Path.Combine(legacyFolder, "first-use-registration-v2_4_19_72.done");
            var currentMarker = Path.Combine(currentFolder, "first-use-registration-v2_4_19_72.done");
            var legacyDb = Path.Combine(legacyFolder, "cyvatix.db");
            var currentDb = Path.Combine(currentFolder, "cyvatix.db");
            var legacySettings = Path.Combine(legacyFolder, "database-settings.json");
            var currentSettings = Path.Combine(currentFolder, "database-settings.json");

            // Nothing is migrated when the legacy folder has no marker, database or settings file,
            // or when the current folder already has the first-use marker.
            if (!File.Exists(legacyMarker) && !File.Exists(legacyDb) && !File.Exists(legacySettings)) return;
            if (File.Exists(currentMarker)) return;

            // Migration runs if the legacy marker exists, or if the current folder lacks a
            // database or settings file that the legacy folder has. For example, a legacy database
            // with no current database gives true.
            var shouldMigrate = File.Exists(legacyMarker)
                || (!File.Exists(currentDb) && File.Exists(legacyDb))
                || (!File.Exists(currentSettings) && File.Exists(legacySettings));
            if (!shouldMigrate) return;

            // A non-empty current folder is first copied to a timestamped sibling folder, with no
            // overwriting, so the files it had before the migration are kept.
            if (Directory.Exists(currentFolder) && Directory.EnumerateFileSystemEntries(currentFolder).Any()) {
                var backupFolder = Path.Combine(localData, "BRATEDOR_ONCESI_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"));
                CopyDirectoryContents(currentFolder, backupFolder, false);
            }
            Directory.CreateDirectory(currentFolder);

            // With the legacy marker present, legacy files replace current ones; otherwise only
            // missing files are filled in.
            var overwrite = File.Exists(legacyMarker);
            var updatesPrefix = "updates" + Path.DirectorySeparatorChar;
            foreach (var source in Directory.EnumerateFiles(legacyFolder, "*", SearchOption.AllDirectories)) {
                var relative = Path.GetRelativePath(legacyFolder, source);
                // Skips a root entry named updates and everything under the updates subfolder.
                if (relative.Equals("updates", StringComparison.OrdinalIgnoreCase)) continue;
                if (relative.StartsWith(updatesPrefix, StringComparison.OrdinalIgnoreCase)) continue;
                var target = Path.Combine(currentFolder, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                if (overwrite || !File.Exists(target)) {
                    File.Copy(source, target, true);
                }
            }
            // Writes a completion marker with a timestamp into the current folder.
            File.WriteAllText(Path.Combine(currentFolder, "brarevel-to-galrelix-migration.done"), $"V11.7 BRAREVEL profili GALRELIX profiline tasindi.{Environment.NewLine}{DateTime.Now:O}");
        } catch (Exception ex) {
            // Migration errors are appended to a separate log in the current profile folder, and
            // startup goes on.
            try {
                var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRATEDOR");
                Directory.CreateDirectory(folder);
                File.AppendAllText(Path.Combine(folder, "migration_error.log"), $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {ex}{Environment.NewLine}{Environment.NewLine}");
            } catch {
            }
        }
    }

    /// <summary>
    /// Copies every file under the source, keeping relative paths. Empty directories are not
    /// copied, because only files are enumerated. With overwrite false, existing targets are left
    /// as they are.
    /// </summary>
    private static void CopyDirectoryContents(string sourceFolder, string destinationFolder, bool overwrite) {
        Directory.CreateDirectory(destinationFolder);
        foreach (var source in Directory.EnumerateFiles(sourceFolder, "*", SearchOption.AllDirectories)) {
            var relative = Path.GetRelativePath(sourceFolder, source);
            var target = Path.Combine(destinationFolder, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            if (overwrite || !File.Exists(target)) {
                File.Copy(source, target, overwrite);
            }
        }
    }

    /// <summary>
    /// True only when a setup choice exists, the mode is Network, the role is Client, and server,
    /// token and terminal name are all non-blank. Any exception while reading the settings gives
    /// false.
    /// </summary>
    private static bool IsConfiguredClientRegister() {
        try {
            var settings = DatabaseSettingsService.Current;
            return DatabaseSettingsService.HasSetupChoice
                && string.Equals(settings.Mode, "Network", StringComparison.OrdinalIgnoreCase)
                && string.Equals(settings.Role, "Client", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(settings.Server)
                && !string.IsNullOrWhiteSpace(settings.ServiceToken)
                && !string.IsNullOrWhiteSpace(settings.TerminalName);
        } catch {
            return false;
        }
    }

    /// <summary>
    /// Marks onboarding complete for installations that already have a working state. A configured
    /// client is marked directly. Otherwise a setup choice or an existing database file is needed,
    /// and then a local registration.
    /// </summary>
    private static void RepairFirstUseStateFromExistingInstallation() {
        if (FirstUseOnboardingService.IsCompleted) return;
        try {
            if (IsConfiguredClientRegister()) {
                FirstUseOnboardingService.MarkCompleted();
                FirstUseOnboardingService.ClearClientSetupPending();
                return;
            }
            // Fresh installs, with no setup choice and no database file, return here without
            // creating a database.
            if (!DatabaseSettingsService.HasSetupChoice && !File.Exists(Path.Combine(TestModeService.MainAppFolder, "cyvatix.db"))) return;
            using (var db = new AppDbContext()) {
                db.Database.EnsureCreated();
                if (new LicenseService().GetRegistration() != null) {
                    if (!DatabaseSettingsService.HasSetupChoice) {
                        // A registered install with no saved choice gets local standalone
                        // settings, so the role checks in OnStartup treat it as standalone.
                        DatabaseSettingsService.Save(new DatabaseSettings {
                            Mode = "Local",
                            Role = "Standalone",
                            TerminalName = "KASA-1",
                            Database = "BRATEDOR",
                            ServicePort = GalrelixRestDataService.DefaultPort
                        });
                    }
                    FirstUseOnboardingService.MarkCompleted();
                    FirstUseOnboardingService.ClearClientSetupPending();
                }
            }
        } catch {
        }
    }

    private void OpenWithSplash(Func<Window> createWindow) {
        var splash = new StartupSplashWindow();
        // Explicit shutdown mode keeps the app alive while the splash closes. On success
        // OpenAsMainWindow switches it back, and on failure Shutdown is called, because otherwise
        // the process would keep running with no window.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        MainWindow = splash;
        splash.Show();
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(950d) };
        timer.Tick += (_, _) => {
            timer.Stop();
            try {
                // The factory runs only after the 950 ms delay, so its work, such as starting LAN
                // services, happens while the splash is already visible.
                var window = createWindow();
                OpenAsMainWindow(window);
                splash.Close();
            } catch (Exception ex) {
                WriteStartupLog("Açılış bekleme ekranı", ex);
                MessageBox.Show(ex.GetBaseException().Message, "GALRELIX RESTORAN", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown();
            }
        };
        timer.Start();
    }

    private void OpenAsMainWindow(Window window) {
        MainWindow = window;
        // With MainWindow set first, OnMainWindowClose makes closing this window end the app.
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        window.Show();
    }

    /// <summary>
    /// Logs every dispatcher exception and marks it handled so the app keeps running. A message box
    /// appears only when there is no main window or the main window is the splash or first-setup
    /// choice. Otherwise the system error sound plays at most once every 10 seconds; errors at 0, 4
    /// and 11 s give sounds at 0 and 11 s.
    /// </summary>
    private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e) {
        WriteStartupLog("Çalışma zamanı", e.Exception);
        if (MainWindow == null || MainWindow is StartupSplashWindow || MainWindow is FirstSetupChoiceWindow) {
            MessageBox.Show("GALRELIX RESTORAN içinde beklenmeyen bir hata oluştu.\n\n" + e.Exception.GetBaseException().Message, "GALRELIX RESTORAN - Hata", MessageBoxButton.OK, MessageBoxImage.Error);
        } else if (DateTime.Now - _lastRuntimeErrorSignal > TimeSpan.FromSeconds(10d)) {
            _lastRuntimeErrorSignal = DateTime.Now;
            try {
                System.Media.SystemSounds.Hand.Play();
            } catch {
            }
        }
        e.Handled = true;
    }

    /// <summary>
    /// Appends the stage and the full exception text, with a timestamp, to the startup log in the
    /// app folder, creating the folder if needed. Its own failures are swallowed, so it never
    /// throws from inside a handler.
    /// </summary>
    private static void WriteStartupLog(string stage, Exception ex) {
        try {
            Directory.CreateDirectory(TestModeService.MainAppFolder);
            File.AppendAllText(Path.Combine(TestModeService.MainAppFolder, "startup_error.log"), $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {stage}\r\n{ex}\r\n\r\n");
        } catch {
        }
    }
}
