/*
 * An Entity Framework Core context over a SQLite file: on first construction per connection it
 * creates and patches the schema with raw SQL, and on each save it hands the changes to a sync or
 * backup path. The constructor chooses the database from the terminal role: a client terminal
 * works on its local mirror file, any other role on the local SQLite file, and the three-argument
 * constructor on an explicit connection string. Schema setup runs once per process per connection
 * key, guarded by static locks and static bookkeeping, so later instances skip it. On a client
 * terminal, each save first captures the tracked changes as a RestChangeBundle, then writes
 * locally, then queues the bundle in RestOfflineOutbox; on other roles each save instead queues a
 * recovery snapshot.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CYVATIX.Services;
using Microsoft.EntityFrameworkCore;
using CYVATIX.Models;

namespace CYVATIX.Data
{
    /// <summary>
    /// One context type serves three modes picked at construction: client terminal (mirror file,
    /// changes pushed out through the outbox), local terminal (local SQLite file, snapshot after
    /// save), or an explicit connection string from the caller. The mode fields are readonly, so a
    /// context never switches mode after it is built.
    /// </summary>
    public class AppDbContext : DbContext
    {
        /// <summary>
        /// Set only by the three-argument constructor; OnConfiguring takes the explicit-connection
        /// route only when this is non-null and _overrideUseSqlServer has a value, so the
        /// parameterless constructor never reaches that route.
        /// </summary>
        private readonly string? _overrideConnectionString;
        private readonly bool? _overrideUseSqlServer;
        private readonly bool _skipSeed;
        /// <summary>
        /// True when the configured role equals "Client" in any letter case. It selects the mirror
        /// file in OnConfiguring, turns on the outbox push in both SaveChanges paths, and turns off
        /// the recovery snapshot.
        /// </summary>
        private readonly bool _restClientContext;
        /// <summary>
        /// Held true only while client schema setup runs, so that rows seeded during setup (the
        /// first DaySession, the default CallerIdSetting, migrated VAT rates) are saved to the
        /// mirror but not queued for the main register.
        /// </summary>
        private bool _suppressRestPush;
        /// <summary>
        /// Guards _initializedClientMirror; separate from SchemaInitSync, so client setup and
        /// non-client setup do not wait on each other.
        /// </summary>
        private static readonly object ClientSchemaSync = new();
        private static readonly object SchemaInitSync = new();
        /// <summary>
        /// Holds only the most recent mirror connection string that finished setup, not a set. If
        /// the mirror string changes from A to B and back to A, setup runs again for A; this is
        /// harmless because every setup step is idempotent.
        /// </summary>
        private static string _initializedClientMirror = "";
        /// <summary>
        /// Keys are the trimmed connection strings passed to InitializeDatabaseOnce, compared
        /// ordinally, so two strings that differ only in case or spacing inside the string count as
        /// different databases and each gets its own setup run. Entries are only ever added.
        /// </summary>
        private static readonly HashSet<string> InitializedSchemas = new(StringComparer.Ordinal);

        /// <summary>
        /// Each property returns Set&lt;T&gt;() on every access. Together these sets form the model
        /// that EnsureCreated builds for a brand-new file. Tables created below only in raw SQL,
        /// such as TsmAppliedReceipts and QrProcessedCloudRequests, have no set in this context.
        /// </summary>
        public DbSet<Product> Products => Set<Product>();
        public DbSet<WeighingTicket> WeighingTickets => Set<WeighingTicket>();
        public DbSet<Sale> Sales => Set<Sale>();
        public DbSet<SaleItem> SaleItems => Set<SaleItem>();
        public DbSet<SalePayment> SalePayments => Set<SalePayment>();
        public DbSet<StockMovement> StockMovements => Set<StockMovement>();
        public DbSet<RecipeItem> RecipeItems => Set<RecipeItem>();
        public DbSet<CashTransaction> CashTransactions => Set<CashTransaction>();
        public DbSet<User> Users => Set<User>();
        public DbSet<QuickCategory> QuickCategories => Set<QuickCategory>();
        public DbSet<QuickProduct> QuickProducts => Set<QuickProduct>();
        public DbSet<RestaurantTable> RestaurantTables => Set<RestaurantTable>();
        public DbSet<RestaurantSection> RestaurantSections => Set<RestaurantSection>();
        public DbSet<RestaurantOrder> RestaurantOrders => Set<RestaurantOrder>();
        public DbSet<RestaurantOrderItem> RestaurantOrderItems => Set<RestaurantOrderItem>();
        public DbSet<RestaurantMenuCategory> RestaurantMenuCategories => Set<RestaurantMenuCategory>();
        public DbSet<RestaurantComplimentaryRecord> RestaurantComplimentaryRecords => Set<RestaurantComplimentaryRecord>();
        public DbSet<MenuExtraGroup> MenuExtraGroups => Set<MenuExtraGroup>();
        public DbSet<MenuExtraOption> MenuExtraOptions => Set<MenuExtraOption>();
        public DbSet<ProductExtraGroup> ProductExtraGroups => Set<ProductExtraGroup>();
        public DbSet<CategoryExtraGroup> CategoryExtraGroups => Set<CategoryExtraGroup>();
        public DbSet<RestaurantCustomer> RestaurantCustomers => Set<RestaurantCustomer>();
        public DbSet<CallerIdSetting> CallerIdSettings => Set<CallerIdSetting>();
        public DbSet<CallerCallLog> CallerCallLogs => Set<CallerCallLog>();
        public DbSet<CustomerAccountTransaction> CustomerAccountTransactions => Set<CustomerAccountTransaction>();
        public DbSet<RestaurantOrderPayment> RestaurantOrderPayments => Set<RestaurantOrderPayment>();
        public DbSet<RestaurantReturnRecord> RestaurantReturnRecords => Set<RestaurantReturnRecord>();
        public DbSet<DaySession> DaySessions => Set<DaySession>();
        public DbSet<OrderReopenLog> OrderReopenLogs => Set<OrderReopenLog>();
        public DbSet<Courier> Couriers => Set<Courier>();
        public DbSet<CourierAccountTransaction> CourierAccountTransactions => Set<CourierAccountTransaction>();
        public DbSet<OnlineOrder> OnlineOrders => Set<OnlineOrder>();
        public DbSet<OnlineOrderItem> OnlineOrderItems => Set<OnlineOrderItem>();
        public DbSet<QrWaiterCall> QrWaiterCalls => Set<QrWaiterCall>();
        public DbSet<CustomerRegistration> CustomerRegistrations => Set<CustomerRegistration>();

        /// <summary>
        /// Parameterless constructor: reads the role once and runs schema setup for whichever
        /// database this instance will use, before the instance is returned to the caller.
        /// </summary>
        public AppDbContext()
        {
            _restClientContext = string.Equals(DatabaseSettingsService.Current.Role, "Client", StringComparison.OrdinalIgnoreCase);

            if (_restClientContext)
            {
                // The mirror connection string serves both as the database OnConfiguring will open
                // and as the key that decides whether setup has already run for it.
                var clientMirror = DatabaseSettingsService.LocalClientMirrorConnectionString();
                lock (ClientSchemaSync)
                {
                    // Ordinal comparison: the stored string and the current one must match
                    // exactly, including case, for setup to be skipped.
                    bool alreadyInited = string.Equals(_initializedClientMirror, clientMirror, StringComparison.Ordinal);
                    if (!alreadyInited)
                    {
                        // Push suppression is switched on only around setup and restored in
                        // finally, so a throwing setup cannot leave later saves on this instance
                        // unpushed.
                        _suppressRestPush = true;
                        try { InitializeDatabase(); }
                        finally { _suppressRestPush = false; }
                        // Recorded only after InitializeDatabase returns normally. If setup
                        // throws, the field keeps its old value and the next construction tries
                        // again.
                        _initializedClientMirror = clientMirror;
                    }
                }
                // Client instances stop here, so they never record anything in InitializedSchemas.
                return;
            }

            // Non-client instances key setup on the local SQLite connection string, the same
            // string OnConfiguring opens.
            InitializeDatabaseOnce(DatabaseSettingsService.LocalSqliteConnectionString());
        }

        /// <summary>
        /// The connection string is stored for OnConfiguring and also used as the setup key, so
        /// every distinct string passed here gets its own one-time schema setup.
        /// </summary>
        public AppDbContext(string connectionString, bool useSqlServer, bool skipSeed = false)
        {
            _overrideConnectionString = connectionString;
            _overrideUseSqlServer = useSqlServer;
            _skipSeed = skipSeed;
            InitializeDatabaseOnce(connectionString);
        }

        /// <summary>
        /// Runs InitializeDatabase at most once per key per process. The lock is held for the whole
        /// setup, so a second thread building a context for the same file waits and then skips. A
        /// blank or whitespace key is stored as "DEFAULT", and other keys are trimmed first: " x "
        /// and "x" share one entry.
        /// </summary>
        private void InitializeDatabaseOnce(string connectionKey)
        {
            var key = string.IsNullOrWhiteSpace(connectionKey) ? "DEFAULT" : connectionKey.Trim();
            lock (SchemaInitSync)
            {
                if (InitializedSchemas.Contains(key))
                    return;
                InitializeDatabase();
                // Added only after setup succeeds; an exception leaves the key absent, so the next
                // construction retries the whole idempotent setup.
                InitializedSchemas.Add(key);
            }
        }

        /// <summary>
        /// Brings any existing file up to the current schema. Each step is a CREATE … IF NOT EXISTS
        /// or a column check, so running it again on an up-to-date file changes no schema, though
        /// the data backfills in EnsureRestaurantV3Tables run on every call.
        /// </summary>
        private void InitializeDatabase()
        {
            // EnsureCreated builds the whole model only when the database does not yet exist; on
            // an existing file it does nothing. Every later step exists to add tables and columns
            // that an older file lacks.
            Database.EnsureCreated();

            if (Database.IsSqlite())
            {
                // TrimStart removes the newline after the opening quote of the verbatim string, so
                // the command text begins directly with CREATE.
                Database.ExecuteSqlRaw(@"
CREATE TABLE IF NOT EXISTS WeighingTickets (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Code TEXT NOT NULL UNIQUE,
    LinesJson TEXT NOT NULL,
    Amount TEXT NOT NULL,
    CreatedAt TEXT NOT NULL,
    Status INTEGER NOT NULL DEFAULT 0,
    ClaimedTerminal TEXT NOT NULL DEFAULT '',
    ClaimedAt TEXT NULL,
    ClaimedOrderId INTEGER NULL,
    PaidAt TEXT NULL
);".TrimStart('\r', '\n'));
            }

            // WAL + busy_timeout — çoklu cashier/kitchen/caller process'lerinin
            // aynı restaurant.db dosyasına eş zamanlı yazı yapmasına izin verir.
            // Bu yapılmazsa default rollback journal mode'da yazı sırasında
            // okuyanlar SQLITE_BUSY alır (5 sn default timeout aşılınca fail).
            try
            {
                // synchronous=NORMAL fsyncs less often than FULL, temp_store=MEMORY keeps
                // temporary tables and indexes in RAM, and a negative cache_size is read by SQLite
                // as KiB, so -20000 asks for roughly 20000 KiB of page cache rather than 20000
                // pages.
                Database.ExecuteSqlRaw("PRAGMA journal_mode=WAL;");
                Database.ExecuteSqlRaw("PRAGMA synchronous=NORMAL;");
                Database.ExecuteSqlRaw("PRAGMA busy_timeout=5000;");
                Database.ExecuteSqlRaw("PRAGMA temp_store=MEMORY;");
                Database.ExecuteSqlRaw("PRAGMA cache_size=-20000;");
            }
            catch
            {
                // Sessizce devam et.
            }

            // RestaurantComplimentaryRecord tablosu ("İkramlar" ekranı).
            Database.ExecuteSqlRaw(@"CREATE TABLE IF NOT EXISTS RestaurantComplimentaryRecords (
    Id INTEGER NOT NULL CONSTRAINT PK_RestaurantComplimentaryRecords PRIMARY KEY AUTOINCREMENT,
    RestaurantOrderId INTEGER NOT NULL,
    RestaurantOrderItemId INTEGER NOT NULL,
    ProductId INTEGER NOT NULL,
    ProductName TEXT NOT NULL DEFAULT '',
    TableName TEXT NOT NULL DEFAULT '',
    UserName TEXT NOT NULL DEFAULT '',
    CreatedAt TEXT NOT NULL,
    Quantity TEXT NOT NULL,
    OriginalUnitPrice TEXT NOT NULL,
    Amount TEXT NOT NULL
);");
            // Lets queries that filter or sort complimentary records by CreatedAt use an index
            // instead of scanning the table.
            Database.ExecuteSqlRaw("CREATE INDEX IF NOT EXISTS IX_RestaurantComplimentaryRecords_CreatedAt ON RestaurantComplimentaryRecords (CreatedAt);");
            // ReceiptId is the primary key, so inserting a row with a ReceiptId already present
            // fails with a constraint error instead of adding a duplicate.
            Database.ExecuteSqlRaw(@"CREATE TABLE IF NOT EXISTS TsmAppliedReceipts (
    ReceiptId TEXT NOT NULL PRIMARY KEY,
    RestaurantOrderId INTEGER NOT NULL,
    Amount TEXT NOT NULL,
    Kind TEXT NOT NULL,
    AppliedUtc TEXT NOT NULL
);");

            EnsureProductMenuColumns();
            EnsureStockRecipeSchema();
            EnsureColumn("SaleItems", "PurchaseCostAtSale", "TEXT NULL");
            EnsureQuickMenuTables();
            EnsureRestaurantTables();
            EnsureRestaurantV3Tables();
            EnsureDaySessionTables();
            EnsureV111Tables();
            EnsureV72Schema();
            EnsureCourierAccountSchema();
            EnsureOnlineOrderSchema();
            EnsureQrMenuSchema();
            EnsureCustomerRegistrationColumns();
            EnsureTerminalColumns();
            EnsureWaiterTrackingColumns();
            EnsureV7RequestedSchema();
            // DÜKKAN: default patron kullanıcısı / ürün kataloğu YOK — tam temiz kurulum.
        }

        /// <summary>
        /// Not called during setup, so a database gets its first user only when a caller invokes
        /// this; it adds nothing once any user row exists.
        /// </summary>
        public void EnsureDefaultUser() { CreateDefaultUser(); }

        /// <summary>
        /// Adds the call log table and two RestaurantOrders columns. Existing orders get
        /// DisplayOrderNo 0 and a null KitchenReadyAt.
        /// </summary>
        private void EnsureV7RequestedSchema()
        {
            // Gelen arama kaydı; varsayılan kaynak Android.
            Database.ExecuteSqlRaw(@"CREATE TABLE IF NOT EXISTS CallerCallLogs (
    Id INTEGER NOT NULL CONSTRAINT PK_CallerCallLogs PRIMARY KEY AUTOINCREMENT,
    CalledAt TEXT NOT NULL, Phone TEXT NOT NULL DEFAULT '', CustomerName TEXT NOT NULL DEFAULT '',
    Source TEXT NOT NULL DEFAULT 'Android', Answered INTEGER NOT NULL DEFAULT 0, AnsweredAt TEXT NULL
);");
            // Indexes CalledAt so call lists filtered or sorted by time avoid a full scan.
            Database.ExecuteSqlRaw("CREATE INDEX IF NOT EXISTS IX_CallerCallLogs_CalledAt ON CallerCallLogs (CalledAt);");

            // Mutfakta hazır olma zamanı.
            EnsureColumn("RestaurantOrders", "KitchenReadyAt", "TEXT NULL");
            EnsureColumn("RestaurantOrders", "DisplayOrderNo", "INTEGER NOT NULL DEFAULT 0");
        }

        /// <summary>
        /// Each column is added only if missing. Existing registrations get empty strings and a
        /// RequestedRegisterCount of 1, because SQLite fills the new column from its DEFAULT.
        /// </summary>
        private void EnsureCustomerRegistrationColumns()
        {
            EnsureColumn("CustomerRegistrations", "LicenseNumber", "TEXT NOT NULL DEFAULT ''");
            EnsureColumn("CustomerRegistrations", "RequestedRegisterCount", "INTEGER NOT NULL DEFAULT 1");
            EnsureColumn("CustomerRegistrations", "DeviceFingerprint", "TEXT NOT NULL DEFAULT ''");
        }

        // Siparişte son işlem yapan garsonun adı.
        private void EnsureWaiterTrackingColumns()
        {
            EnsureColumn("RestaurantOrders", "LastWaiterName", "TEXT NOT NULL DEFAULT ''");
        }

        // Terminal kimliği: satış, stok hareketi ve kasa kayıtlarının hangi
        // kasadan geldiği (Sales, StockMovements, CashTransactions.TerminalName).
        private void EnsureTerminalColumns()
        {
            EnsureColumn("Sales", "TerminalName", "TEXT NOT NULL DEFAULT ''");
            EnsureColumn("StockMovements", "TerminalName", "TEXT NOT NULL DEFAULT ''");
            EnsureColumn("CashTransactions", "TerminalName", "TEXT NOT NULL DEFAULT ''");
        }

        /// <summary>
        /// Amounts and quantities are TEXT because EF Core's SQLite provider stores decimal values
        /// as text; the '0' and '1' defaults are text values that parse as decimals. Rows inserted
        /// without a status start as 'Yeni', and rows without a linked order get RestaurantOrderId
        /// 0.
        /// </summary>
        private void EnsureOnlineOrderSchema()
        {
            Database.ExecuteSqlRaw(@"CREATE TABLE IF NOT EXISTS OnlineOrders (
    Id INTEGER NOT NULL CONSTRAINT PK_OnlineOrders PRIMARY KEY AUTOINCREMENT,
    Platform TEXT NOT NULL DEFAULT '',
    ExternalOrderNo TEXT NOT NULL DEFAULT '',
    CustomerName TEXT NOT NULL DEFAULT '',
    CustomerPhone TEXT NOT NULL DEFAULT '',
    CustomerAddress TEXT NOT NULL DEFAULT '',
    Note TEXT NOT NULL DEFAULT '',
    TotalAmount TEXT NOT NULL DEFAULT '0',
    Status TEXT NOT NULL DEFAULT 'Yeni',
    CreatedAt TEXT NOT NULL,
    ApprovedAt TEXT NULL,
    OutForDeliveryAt TEXT NULL,
    DeliveredAt TEXT NULL,
    RestaurantOrderId INTEGER NOT NULL DEFAULT 0
);");

            Database.ExecuteSqlRaw(@"CREATE TABLE IF NOT EXISTS OnlineOrderItems (
    Id INTEGER NOT NULL CONSTRAINT PK_OnlineOrderItems PRIMARY KEY AUTOINCREMENT,
    OnlineOrderId INTEGER NOT NULL,
    ProductId INTEGER NOT NULL DEFAULT 0,
    ProductName TEXT NOT NULL DEFAULT '',
    Price TEXT NOT NULL DEFAULT '0',
    Quantity TEXT NOT NULL DEFAULT '1',
    Total TEXT NOT NULL DEFAULT '0',
    Note TEXT NOT NULL DEFAULT ''
);");

            // The composite index serves "orders with status X, ordered or ranged by CreatedAt"
            // lookups; the items index serves loading one order's lines.
            Database.ExecuteSqlRaw("CREATE INDEX IF NOT EXISTS IX_OnlineOrders_Status ON OnlineOrders (Status, CreatedAt);");
            Database.ExecuteSqlRaw("CREATE INDEX IF NOT EXISTS IX_OnlineOrderItems_Order ON OnlineOrderItems (OnlineOrderId);");
        }

        private void EnsureQrMenuSchema()
        {
            // Garson çağırma kaydı — masanın ekranında görünüp kapatılır.
            Database.ExecuteSqlRaw(@"CREATE TABLE IF NOT EXISTS QrWaiterCalls (
    Id INTEGER NOT NULL CONSTRAINT PK_QrWaiterCalls PRIMARY KEY AUTOINCREMENT,
    RestaurantTableId INTEGER NOT NULL DEFAULT 0,
    TableName TEXT NOT NULL DEFAULT '',
    CustomerNote TEXT NOT NULL DEFAULT '',
    RequestedAt TEXT NOT NULL,
    Status TEXT NOT NULL DEFAULT 'Bekliyor'
);");
            // (Status, RequestedAt) lets pending calls be found by status and read in request
            // order from the index.
            Database.ExecuteSqlRaw("CREATE INDEX IF NOT EXISTS IX_QrWaiterCalls_Status ON QrWaiterCalls (Status, RequestedAt);");

            // Bu makinenin zaten işlediği QR olaylarının izi — aynı olay bir daha
            // uygulanmasın; anahtar EventKey.
            Database.ExecuteSqlRaw(@"CREATE TABLE IF NOT EXISTS QrProcessedCloudRequests (
    EventKey TEXT NOT NULL CONSTRAINT PK_QrProcessedCloudRequests PRIMARY KEY,
    EventId INTEGER NOT NULL DEFAULT 0,
    EventType TEXT NOT NULL DEFAULT '',
    AppliedAt TEXT NOT NULL
);");
        }

        /// <summary>
        /// Transactions are tied to a courier by the CourierName text, not by a Couriers.Id, and
        /// are indexed by (CourierName, Date) so one courier's history in date order comes from the
        /// index.
        /// </summary>
        private void EnsureCourierAccountSchema()
        {
            Database.ExecuteSqlRaw(@"CREATE TABLE IF NOT EXISTS CourierAccountTransactions (
    Id INTEGER NOT NULL CONSTRAINT PK_CourierAccountTransactions PRIMARY KEY AUTOINCREMENT,
    CourierName TEXT NOT NULL DEFAULT '',
    Date TEXT NOT NULL,
    Type TEXT NOT NULL DEFAULT 'Tahsilat',
    PaymentType TEXT NOT NULL DEFAULT 'Nakit',
    Amount TEXT NOT NULL DEFAULT '0',
    Description TEXT NOT NULL DEFAULT '',
    RestaurantOrderId INTEGER NOT NULL DEFAULT 0,
    SaleId INTEGER NOT NULL DEFAULT 0
);");
            Database.ExecuteSqlRaw("CREATE INDEX IF NOT EXISTS IX_CourierAccountTransactions_Courier ON CourierAccountTransactions (CourierName, Date);");
        }

        /// <summary>
        /// Adds user, order, caller-relay and courier fields. Existing orders get empty names and
        /// statuses, a GuestCount of 0, and null timestamps; existing users get empty Permissions
        /// and PasswordCipher.
        /// </summary>
        private void EnsureV72Schema()
        {
            // Kullanıcı: menü yetkileri + şifre.
            EnsureColumn("Users", "Permissions", "TEXT NOT NULL DEFAULT ''");
            EnsureColumn("Users", "PasswordCipher", "TEXT NOT NULL DEFAULT ''");

            // Adisyon: mutfağa gönderim zamanı (mali kayıt değil).
            EnsureColumn("RestaurantOrders", "KitchenSentAt", "TEXT NULL");
            // BillRequestedAt, ScheduledKitchenAt and the other timestamp columns are nullable, so
            // existing orders read as never requested or scheduled.
            EnsureColumn("RestaurantOrders", "BillRequestedAt", "TEXT NULL");
            EnsureColumn("RestaurantOrders", "ScheduledKitchenAt", "TEXT NULL");
            EnsureColumn("RestaurantOrders", "ReservationName", "TEXT NOT NULL DEFAULT ''");

            // Kurye ataması
            EnsureColumn("RestaurantOrders", "CourierName", "TEXT NOT NULL DEFAULT ''");
            EnsureColumn("RestaurantOrders", "DeliveryStatus", "TEXT NOT NULL DEFAULT ''");
            EnsureColumn("RestaurantOrders", "CourierAssignedAt", "TEXT NULL");
            EnsureColumn("RestaurantOrders", "DeliveredAt", "TEXT NULL");

            // Masa birleştirme
            EnsureColumn("RestaurantOrders", "MergedTableNames", "TEXT NOT NULL DEFAULT ''");

            // Kişi sayısı — operasyonel not, mali kayıt değil.
            EnsureColumn("RestaurantOrders", "GuestCount", "INTEGER NOT NULL DEFAULT 0");

            // Birleşik masalarda kalemin geldiği masa.
            EnsureColumn("RestaurantOrderItems", "SourceTableName", "TEXT NOT NULL DEFAULT ''");

            // Caller ID ayarları — uzak (relay) bağlantı.
            EnsureColumn("CallerIdSettings", "RelayEnabled", "INTEGER NOT NULL DEFAULT 0");
            EnsureColumn("CallerIdSettings", "RelayUrl", "TEXT NOT NULL DEFAULT ''");
            EnsureColumn("CallerIdSettings", "RelayKey", "TEXT NOT NULL DEFAULT ''");

            // Couriers is created after the column additions; nothing above alters it, so its
            // position here does not matter. IsActive defaults to 1, so couriers inserted without
            // it count as active.
            Database.ExecuteSqlRaw(@"CREATE TABLE IF NOT EXISTS Couriers (
    Id INTEGER NOT NULL CONSTRAINT PK_Couriers PRIMARY KEY AUTOINCREMENT,
    Name TEXT NOT NULL DEFAULT '',
    Phone TEXT NOT NULL DEFAULT '',
    IsActive INTEGER NOT NULL DEFAULT 1
);");
        }

        /// <summary>
        /// Creates the day-session and reopen-log tables, then makes sure at least one session row
        /// exists.
        /// </summary>
        private void EnsureDaySessionTables()
        {
            Database.ExecuteSqlRaw(@"CREATE TABLE IF NOT EXISTS DaySessions (
    Id INTEGER NOT NULL CONSTRAINT PK_DaySessions PRIMARY KEY AUTOINCREMENT,
    StartedAt TEXT NOT NULL,
    EndedAt TEXT NULL,
    StartedBy TEXT NOT NULL DEFAULT '',
    EndedBy TEXT NOT NULL DEFAULT '',
    IsOpen INTEGER NOT NULL DEFAULT 1
);");
            // Indexes (IsOpen, StartedAt) so the open session is found without scanning all past
            // days.
            Database.ExecuteSqlRaw("CREATE INDEX IF NOT EXISTS IX_DaySessions_Open ON DaySessions (IsOpen, StartedAt);");
            Database.ExecuteSqlRaw(@"CREATE TABLE IF NOT EXISTS OrderReopenLogs (
    Id INTEGER NOT NULL CONSTRAINT PK_OrderReopenLogs PRIMARY KEY AUTOINCREMENT,
    RestaurantOrderId INTEGER NOT NULL,
    Date TEXT NOT NULL,
    UserName TEXT NOT NULL DEFAULT '',
    Note TEXT NOT NULL DEFAULT ''
);");
            // Aksam kapanisi ZORUNLU: acik gun yoksa otomatik bir tane ac —
            // boylece onceki kurulumlarda da zorunluluk baslar.
            if (!DaySessions.Any())
            {
                // Seeds exactly one open session only when the table is empty, stamped with local
                // time (DateTime.Now) and StartedBy "Sistem". On a client terminal this save
                // happens while push suppression is on, so it stays in the mirror file.
                DaySessions.Add(new DaySession { StartedAt = DateTime.Now, StartedBy = "Sistem", IsOpen = true });
                SaveChanges();
            }
        }

        /// <summary>
        /// Adds the menu columns to Products, then moves any per-product VAT rates still held in
        /// the OKC settings into Products.VatRate. Existing products get VatRate '20' from the
        /// column default unless the migration overwrites it.
        /// </summary>
        private void EnsureProductMenuColumns()
        {
            EnsureColumn("Products", "Description", "TEXT NOT NULL DEFAULT ''");
            EnsureColumn("Products", "ImageUrl", "TEXT NOT NULL DEFAULT ''");
            EnsureColumn("Products", "Allergens", "TEXT NOT NULL DEFAULT ''");
            EnsureColumn("Products", "VatRate", "TEXT NOT NULL DEFAULT '20'");

            // Eski KDV oranları OkcSettings.ProductVat'tan Products.VatRate'e taşınır.
            try
            {
                // Works in a fixed order: copy the rates, save the database, and only then clear
                // and save the settings. If the database save throws, the settings keep their map
                // and the copy runs again on the next setup. Example: ProductVat {5: 10, 9: 1}
                // where product 9 does not exist updates only product 5, yet both entries are
                // cleared afterwards.
                var okcSettings = OkcSettingsService.Load();
                if (okcSettings.ProductVat != null && okcSettings.ProductVat.Count > 0)
                {
                    var ids = okcSettings.ProductVat.Keys.ToArray();
                    // Only products whose Id is a key in the map are loaded, so the query touches
                    // the matching rows instead of the whole catalog.
                    foreach (var product in Products.Where(x => ids.Contains(x.Id)).ToList())
                    {
                        if (okcSettings.ProductVat.TryGetValue(product.Id, out var oldVat))
                            product.VatRate = oldVat;
                    }
                    SaveChanges();
                    okcSettings.ProductVat.Clear();
                    OkcSettingsService.Save(okcSettings);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Adds stock columns and the recipe table. Existing products get PurchasePrice '0',
        /// MinStock '10' and IsIngredient 0.
        /// </summary>
        private void EnsureStockRecipeSchema()
        {
            EnsureColumn("Products", "PurchasePrice", "TEXT NOT NULL DEFAULT '0'");
            EnsureColumn("Products", "MinStock", "TEXT NOT NULL DEFAULT '10'");
            EnsureColumn("Products", "IsIngredient", "INTEGER NOT NULL DEFAULT 0");

            // A recipe row links a sellable product (ProductId) to an ingredient product
            // (IngredientProductId). Quantity defaults to '0' and Unit to 'Gram'; the two indexes
            // let lookups go either way, from a product to its ingredients or from an ingredient
            // to the products that use it.
            Database.ExecuteSqlRaw(@"CREATE TABLE IF NOT EXISTS RecipeItems (
    Id INTEGER NOT NULL CONSTRAINT PK_RecipeItems PRIMARY KEY AUTOINCREMENT,
    ProductId INTEGER NOT NULL,
    IngredientProductId INTEGER NOT NULL,
    Quantity TEXT NOT NULL DEFAULT '0',
    Unit TEXT NOT NULL DEFAULT 'Gram'
);");
            Database.ExecuteSqlRaw("CREATE INDEX IF NOT EXISTS IX_RecipeItems_Product ON RecipeItems (ProductId);");
            Database.ExecuteSqlRaw("CREATE INDEX IF NOT EXISTS IX_RecipeItems_Ingredient ON RecipeItems (IngredientProductId);");
        }

        private void EnsureQuickMenuTables()
        {
            // Quick-menu categories and their product links.
            Database.ExecuteSqlRaw(@"CREATE TABLE IF NOT EXISTS QuickCategories (
    Id INTEGER NOT NULL CONSTRAINT PK_QuickCategories PRIMARY KEY AUTOINCREMENT,
    Name TEXT NOT NULL,
    SortOrder INTEGER NOT NULL DEFAULT 0
);");
            Database.ExecuteSqlRaw(@"CREATE TABLE IF NOT EXISTS QuickProducts (
    Id INTEGER NOT NULL CONSTRAINT PK_QuickProducts PRIMARY KEY AUTOINCREMENT,
    QuickCategoryId INTEGER NOT NULL,
    ProductId INTEGER NOT NULL,
    SortOrder INTEGER NOT NULL DEFAULT 0
);");
            // The unique index stops one product from being placed twice in the same quick
            // category but lets it appear in several categories. Example: (2, 15) then (3, 15)
            // both succeed, while a second (2, 15) is rejected.
            Database.ExecuteSqlRaw("CREATE UNIQUE INDEX IF NOT EXISTS IX_QuickProducts_Category_Product ON QuickProducts (QuickCategoryId, ProductId);");
        }

        /// <summary>
        /// CREATE TABLE IF NOT EXISTS does not touch a table that already exists, so the
        /// EnsureColumn calls below add Area, SortOrder, IsActive and Note to older
        /// RestaurantTables tables that predate them. For a table just created here, those calls
        /// find the columns and do nothing.
        /// </summary>
        private void EnsureRestaurantTables()
        {
            Database.ExecuteSqlRaw(@"CREATE TABLE IF NOT EXISTS RestaurantTables (
    Id INTEGER NOT NULL CONSTRAINT PK_RestaurantTables PRIMARY KEY AUTOINCREMENT,
    Name TEXT NOT NULL,
    Area TEXT NOT NULL DEFAULT 'Salon',
    SortOrder INTEGER NOT NULL DEFAULT 0,
    IsActive INTEGER NOT NULL DEFAULT 1,
    Note TEXT NOT NULL DEFAULT ''
);");
            Database.ExecuteSqlRaw(@"CREATE TABLE IF NOT EXISTS RestaurantOrders (
    Id INTEGER NOT NULL CONSTRAINT PK_RestaurantOrders PRIMARY KEY AUTOINCREMENT,
    RestaurantTableId INTEGER NOT NULL,
    OpenedAt TEXT NOT NULL,
    ClosedAt TEXT NULL,
    IsOpen INTEGER NOT NULL DEFAULT 1,
    CustomerName TEXT NOT NULL DEFAULT '',
    Note TEXT NOT NULL DEFAULT '',
    TotalAmount TEXT NOT NULL DEFAULT '0.0'
);");
            Database.ExecuteSqlRaw(@"CREATE TABLE IF NOT EXISTS RestaurantOrderItems (
    Id INTEGER NOT NULL CONSTRAINT PK_RestaurantOrderItems PRIMARY KEY AUTOINCREMENT,
    RestaurantOrderId INTEGER NOT NULL,
    ProductId INTEGER NOT NULL,
    ProductName TEXT NOT NULL,
    Price TEXT NOT NULL,
    Quantity TEXT NOT NULL DEFAULT '1.0',
    Total TEXT NOT NULL,
    Note TEXT NOT NULL DEFAULT ''
);");
            // (RestaurantTableId, IsOpen) lets the open order for a given table be found from the
            // index.
            Database.ExecuteSqlRaw("CREATE INDEX IF NOT EXISTS IX_RestaurantOrders_Table_Open ON RestaurantOrders (RestaurantTableId, IsOpen);");
            Database.ExecuteSqlRaw("CREATE INDEX IF NOT EXISTS IX_RestaurantOrderItems_Order ON RestaurantOrderItems (RestaurantOrderId);");

            EnsureColumn("RestaurantTables", "Area", "TEXT NOT NULL DEFAULT 'Salon'");
            EnsureColumn("RestaurantTables", "SortOrder", "INTEGER NOT NULL DEFAULT 0");
            EnsureColumn("RestaurantTables", "IsActive", "INTEGER NOT NULL DEFAULT 1");
            EnsureColumn("RestaurantTables", "Note", "TEXT NOT NULL DEFAULT ''");

            // Salon/bölge tablosu
            Database.ExecuteSqlRaw(@"CREATE TABLE IF NOT EXISTS RestaurantSections (
    Id INTEGER NOT NULL CONSTRAINT PK_RestaurantSections PRIMARY KEY AUTOINCREMENT,
    Name TEXT NOT NULL,
    SortOrder INTEGER NOT NULL DEFAULT 0
);");
            // SectionId is nullable and has no default, so existing tables start with no section;
            // it is added after RestaurantSections exists.
            EnsureColumn("RestaurantTables", "SectionId", "INTEGER NULL");
        }

        /// <summary>
        /// Adds order-channel, kitchen and payment fields, creates payment, customer-account,
        /// return, menu-extra, customer and caller-ID tables, and runs two backfill updates on
        /// Sales.
        /// </summary>
        private void EnsureRestaurantV3Tables()
        {
            EnsureColumn("RestaurantOrders", "CustomerPhone", "TEXT NOT NULL DEFAULT ''");
            EnsureColumn("RestaurantOrders", "CustomerAddress", "TEXT NOT NULL DEFAULT ''");
            // Existing orders get OrderChannel 'Masa' from the default.
            EnsureColumn("RestaurantOrders", "OrderChannel", "TEXT NOT NULL DEFAULT 'Masa'");
            EnsureColumn("RestaurantOrders", "OpenedByUserName", "TEXT NOT NULL DEFAULT ''");

            // SentToKitchenQuantity starts at '0' for existing lines, so their full quantity
            // counts as not yet sent.
            EnsureColumn("RestaurantOrderItems", "SentToKitchenQuantity", "TEXT NOT NULL DEFAULT '0'");
            EnsureColumn("RestaurantOrderItems", "PrintedKitchenPrinter", "TEXT NOT NULL DEFAULT ''");
            EnsureColumn("RestaurantOrderItems", "AddedAt", "TEXT NULL");

            EnsureColumn("Sales", "RestaurantOrderId", "INTEGER NOT NULL DEFAULT 0");
            EnsureColumn("Sales", "UserName", "TEXT NOT NULL DEFAULT ''");
            // IsPaid defaults to 1, so sales that existed before this column was added count as
            // paid until the update below resets the matching account sales.
            EnsureColumn("Sales", "IsPaid", "INTEGER NOT NULL DEFAULT 1");
            EnsureColumn("Sales", "PaidAt", "TEXT NULL");
            EnsureColumn("Sales", "RestaurantCustomerId", "INTEGER NOT NULL DEFAULT 0");

            Database.ExecuteSqlRaw(@"CREATE TABLE IF NOT EXISTS SalePayments (
    Id INTEGER NOT NULL CONSTRAINT PK_SalePayments PRIMARY KEY AUTOINCREMENT,
    SaleId INTEGER NOT NULL,
    PaymentDate TEXT NOT NULL,
    PaymentType TEXT NOT NULL DEFAULT 'Nakit',
    Amount TEXT NOT NULL DEFAULT '0'
);");
            Database.ExecuteSqlRaw("CREATE INDEX IF NOT EXISTS IX_SalePayments_SaleDate ON SalePayments (SaleId, PaymentDate);");

            Database.ExecuteSqlRaw(@"CREATE TABLE IF NOT EXISTS CustomerAccountTransactions (
    Id INTEGER NOT NULL CONSTRAINT PK_CustomerAccountTransactions PRIMARY KEY AUTOINCREMENT,
    RestaurantCustomerId INTEGER NOT NULL,
    Date TEXT NOT NULL,
    Type TEXT NOT NULL DEFAULT 'Borç',
    Amount TEXT NOT NULL DEFAULT '0',
    Description TEXT NOT NULL DEFAULT '',
    SaleId INTEGER NOT NULL DEFAULT 0
);");
            Database.ExecuteSqlRaw("CREATE INDEX IF NOT EXISTS IX_CustomerAccountTransactions_Customer ON CustomerAccountTransactions (RestaurantCustomerId, Date);");

            Database.ExecuteSqlRaw(@"CREATE TABLE IF NOT EXISTS RestaurantOrderPayments (
    Id INTEGER NOT NULL CONSTRAINT PK_RestaurantOrderPayments PRIMARY KEY AUTOINCREMENT,
    RestaurantOrderId INTEGER NOT NULL,
    PaymentDate TEXT NOT NULL,
    PaymentType TEXT NOT NULL DEFAULT 'Nakit',
    Amount TEXT NOT NULL DEFAULT '0'
);");
            Database.ExecuteSqlRaw("CREATE INDEX IF NOT EXISTS IX_RestaurantOrderPayments_Order ON RestaurantOrderPayments (RestaurantOrderId, PaymentDate);");

            Database.ExecuteSqlRaw(@"CREATE TABLE IF NOT EXISTS RestaurantReturnRecords (
    Id INTEGER NOT NULL CONSTRAINT PK_RestaurantReturnRecords PRIMARY KEY AUTOINCREMENT,
    RestaurantOrderId INTEGER NOT NULL DEFAULT 0,
    RestaurantTableId INTEGER NOT NULL DEFAULT 0,
    ProductId INTEGER NOT NULL DEFAULT 0,
    ProductName TEXT NOT NULL DEFAULT '',
    Quantity TEXT NOT NULL DEFAULT '0',
    Amount TEXT NOT NULL DEFAULT '0',
    Reason TEXT NOT NULL DEFAULT '',
    UserName TEXT NOT NULL DEFAULT '',
    Date TEXT NOT NULL
);");
            Database.ExecuteSqlRaw("CREATE INDEX IF NOT EXISTS IX_RestaurantReturnRecords_Date ON RestaurantReturnRecords (Date);");

            // Backfill that runs on every setup: each sale with at least one 'Borç' account
            // transaction gets the customer from the one with the highest Id. Example: sale 12
            // with 'Borç' rows Id 40 (customer 3) and Id 55 (customer 7) ends with
            // RestaurantCustomerId 7. Sales without such a row are not touched.
            Database.ExecuteSqlRaw(@"UPDATE Sales
SET RestaurantCustomerId = COALESCE((
    SELECT cat.RestaurantCustomerId
    FROM CustomerAccountTransactions cat
    WHERE cat.SaleId = Sales.Id AND cat.Type = 'Borç'
    ORDER BY cat.Id DESC LIMIT 1
), RestaurantCustomerId)
WHERE EXISTS (SELECT 1 FROM CustomerAccountTransactions cat WHERE cat.SaleId = Sales.Id AND cat.Type = 'Borç');");
            // This runs on every start, not once. Every 'Cari' or 'Açık Hesap' sale that has a
            // 'Borç' transaction and no payment date is set back to unpaid, whatever IsPaid held
            // before.
            Database.ExecuteSqlRaw(@"UPDATE Sales
SET IsPaid = 0, PaidAt = NULL
WHERE (PaymentType = 'Cari' OR PaymentType = 'Açık Hesap')
  AND PaidAt IS NULL
  AND EXISTS (SELECT 1 FROM CustomerAccountTransactions cat WHERE cat.SaleId = Sales.Id AND cat.Type = 'Borç');");

            Database.ExecuteSqlRaw(@"CREATE TABLE IF NOT EXISTS RestaurantMenuCategories (
    Id INTEGER NOT NULL CONSTRAINT PK_RestaurantMenuCategories PRIMARY KEY AUTOINCREMENT,
    Name TEXT NOT NULL,
    SortOrder INTEGER NOT NULL DEFAULT 0,
    IsActive INTEGER NOT NULL DEFAULT 1
);");
            // Category names must be unique. SQLite compares them with its default case-sensitive
            // collation here, so "Tatlı" and "tatlı" can both exist.
            Database.ExecuteSqlRaw("CREATE UNIQUE INDEX IF NOT EXISTS IX_RestaurantMenuCategories_Name ON RestaurantMenuCategories (Name);");

            // An extra group carries IsRequired and MultiSelect flags, both defaulting to 0; its
            // options point back to it through MenuExtraGroupId.
            Database.ExecuteSqlRaw(@"CREATE TABLE IF NOT EXISTS MenuExtraGroups (
    Id INTEGER NOT NULL CONSTRAINT PK_MenuExtraGroups PRIMARY KEY AUTOINCREMENT,
    Name TEXT NOT NULL,
    IsRequired INTEGER NOT NULL DEFAULT 0,
    MultiSelect INTEGER NOT NULL DEFAULT 0
);");
            Database.ExecuteSqlRaw(@"CREATE TABLE IF NOT EXISTS MenuExtraOptions (
    Id INTEGER NOT NULL CONSTRAINT PK_MenuExtraOptions PRIMARY KEY AUTOINCREMENT,
    MenuExtraGroupId INTEGER NOT NULL,
    Name TEXT NOT NULL,
    ExtraPrice TEXT NOT NULL DEFAULT '0',
    IsActive INTEGER NOT NULL DEFAULT 1
);");
            Database.ExecuteSqlRaw(@"CREATE TABLE IF NOT EXISTS ProductExtraGroups (
    Id INTEGER NOT NULL CONSTRAINT PK_ProductExtraGroups PRIMARY KEY AUTOINCREMENT,
    ProductId INTEGER NOT NULL,
    MenuExtraGroupId INTEGER NOT NULL
);");
            // A product can be linked to a given extra group only once.
            Database.ExecuteSqlRaw("CREATE UNIQUE INDEX IF NOT EXISTS IX_ProductExtraGroups_Product_Group ON ProductExtraGroups (ProductId, MenuExtraGroupId);");

            Database.ExecuteSqlRaw(@"CREATE TABLE IF NOT EXISTS RestaurantCustomers (
    Id INTEGER NOT NULL CONSTRAINT PK_RestaurantCustomers PRIMARY KEY AUTOINCREMENT,
    Name TEXT NOT NULL,
    Phone TEXT NOT NULL,
    Address TEXT NOT NULL DEFAULT '',
    Note TEXT NOT NULL DEFAULT '',
    CreatedAt TEXT NOT NULL
);");
            // Phone is indexed for lookup but not unique, so two customers may share a number.
            Database.ExecuteSqlRaw("CREATE INDEX IF NOT EXISTS IX_RestaurantCustomers_Phone ON RestaurantCustomers (Phone);");

            Database.ExecuteSqlRaw(@"CREATE TABLE IF NOT EXISTS CallerIdSettings (
    Id INTEGER NOT NULL CONSTRAINT PK_CallerIdSettings PRIMARY KEY AUTOINCREMENT,
    Enabled INTEGER NOT NULL DEFAULT 0,
    Mode TEXT NOT NULL DEFAULT 'TCP',
    IpAddress TEXT NOT NULL DEFAULT '0.0.0.0',
    Port INTEGER NOT NULL DEFAULT 5055
);");
            // Seeds a single settings row only when the table is empty. The row's values come from
            // whatever the CallerIdSetting class sets by default, not from the column defaults
            // above.
            if (!CallerIdSettings.Any())
            {
                CallerIdSettings.Add(new CallerIdSetting());
                SaveChanges();
            }
        }

        /// <summary>
        /// Links extra groups to a category by its name text. The unique index allows each
        /// (Category, group) pair once.
        /// </summary>
        private void EnsureV111Tables()
        {
            Database.ExecuteSqlRaw(@"CREATE TABLE IF NOT EXISTS CategoryExtraGroups (
    Id INTEGER NOT NULL CONSTRAINT PK_CategoryExtraGroups PRIMARY KEY AUTOINCREMENT,
    Category TEXT NOT NULL DEFAULT '',
    MenuExtraGroupId INTEGER NOT NULL
);");
            Database.ExecuteSqlRaw("CREATE UNIQUE INDEX IF NOT EXISTS IX_CategoryExtraGroups_Category_Group ON CategoryExtraGroups (Category, MenuExtraGroupId);");
        }

        private void EnsureColumn(string table, string column, string definition)
        {
            using var command = Database.GetDbConnection().CreateCommand();
            command.CommandText = "PRAGMA table_info(" + table + ");";
            // The connection is opened by hand because ExecuteReader on a command from
            // GetDbConnection needs an open connection; it is closed again at the end.
            Database.OpenConnection();
            using var reader = command.ExecuteReader();
            var exists = false;
            while (reader.Read())
            {
                if (string.Equals(reader.GetString(1), column, StringComparison.OrdinalIgnoreCase))
                {
                    exists = true;
                    break;
                }
            }
            reader.Close();

            if (!exists)
                Database.ExecuteSqlRaw("ALTER TABLE " + table + " ADD COLUMN " + column + " " + definition + ";");

            Database.CloseConnection();
        }

        /// <summary>
        /// Adds the first user only when the Users table is empty, storing the password both as a
        /// hash and as an encrypted copy in PasswordCipher.
        /// </summary>
        private void CreateDefaultUser()
        {
            if (!Users.Any())
            {
                Users.Add(new User
                {
                    Username = "patron",
                    PasswordHash = PasswordHelper.HashPassword("1"),
                    PasswordCipher = PasswordVaultService.Encrypt("1"),
                    FullName = "patron",
                    Role = "Patron",
                    IsActive = true
                });
                SaveChanges();
            }
        }

        private void CreateDefaultProductCatalog()
        {
            if (Products.Any()) return;

            Products.AddRange(new Product[]
            {
                new Product { Barcode = "8690000000001", Name = "Kola 330 ML", Category = "İçecek", Unit = "Adet", Price = 25.00m, Stock = 50 },
                new Product { Barcode = "8690000000002", Name = "Kola 1 Litre", Category = "İçecek", Unit = "Adet", Price = 35.00m, Stock = 40 },
                new Product { Barcode = "8690000000003", Name = "Gazoz 200 ML", Category = "İçecek", Unit = "Adet", Price = 20.00m, Stock = 50 },
                new Product { Barcode = "8690000000004", Name = "Meyve Suyu 1 Litre", Category = "İçecek", Unit = "Adet", Price = 30.00m, Stock = 40 },
                new Product { Barcode = "8690000000005", Name = "Su 500 ML", Category = "İçecek", Unit = "Adet", Price = 10.00m, Stock = 100 },
                new Product { Barcode = "8690000000011", Name = "Çikolatalı Gofret", Category = "Atıştırmalık", Unit = "Adet", Price = 15.00m, Stock = 60 },
                new Product { Barcode = "8690000000012", Name = "Sütlü Çikolata", Category = "Atıştırmalık", Unit = "Adet", Price = 30.00m, Stock = 40 },
                new Product { Barcode = "8690000000013", Name = "Patates Cipsi", Category = "Atıştırmalık", Unit = "Adet", Price = 35.00m, Stock = 35 },
                new Product { Barcode = "8690000000014", Name = "Kraker", Category = "Atıştırmalık", Unit = "Adet", Price = 18.00m, Stock = 50 },
                new Product { Barcode = "8690000000021", Name = "Süt 1 Litre", Category = "Süt Ürünleri", Unit = "Adet", Price = 35.00m, Stock = 30 },
                new Product { Barcode = "8690000000022", Name = "Yoğurt 1 KG", Category = "Süt Ürünleri", Unit = "Adet", Price = 55.00m, Stock = 25 },
                new Product { Barcode = "8690000000023", Name = "Ayran 300 ML", Category = "Süt Ürünleri", Unit = "Adet", Price = 15.00m, Stock = 50 },
                new Product { Barcode = "8690000000031", Name = "Makarna 500 GR", Category = "Gıda", Unit = "Adet", Price = 25.00m, Stock = 60 },
                new Product { Barcode = "8690000000032", Name = "Pirinç 1 KG", Category = "Gıda", Unit = "Adet", Price = 85.00m, Stock = 40 },
                new Product { Barcode = "8690000000033", Name = "Şeker 1 KG", Category = "Gıda", Unit = "Adet", Price = 55.00m, Stock = 40 },
                new Product { Barcode = "8690000000034", Name = "Un 1 KG", Category = "Gıda", Unit = "Adet", Price = 35.00m, Stock = 50 },
                new Product { Barcode = "8690000000041", Name = "Bulaşık Deterjanı", Category = "Temizlik", Unit = "Adet", Price = 65.00m, Stock = 25 },
                new Product { Barcode = "8690000000042", Name = "Çamaşır Deterjanı", Category = "Temizlik", Unit = "Adet", Price = 180.00m, Stock = 15 },
                new Product { Barcode = "8690000000043", Name = "Kağıt Havlu", Category = "Temizlik", Unit = "Adet", Price = 50.00m, Stock = 30 },
                new Product { Barcode = "8690000000051", Name = "Şampuan", Category = "Kişisel Bakım", Unit = "Adet", Price = 95.00m, Stock = 20 },
                new Product { Barcode = "8690000000052", Name = "Diş Macunu", Category = "Kişisel Bakım", Unit = "Adet", Price = 45.00m, Stock = 30 },
            });
            SaveChanges();
        }

        /// <summary>
        /// Picks the database at first use. If options were already configured elsewhere, they win.
        /// Otherwise an explicit connection from the three-argument constructor comes first, then
        /// the client mirror, then the local file; these are the same strings the constructors used
        /// as setup keys.
        /// </summary>
        protected override void OnConfiguring(DbContextOptionsBuilder options)
        {
            if (options.IsConfigured)
                return;

            if (_overrideConnectionString != null && _overrideUseSqlServer.HasValue)
            {
                options.UseSqlite(_overrideConnectionString);
            }
            else if (_restClientContext)
            {
                // CLIENT ROTASI — bu terminalin yerel SQLite ayna dosyası.
                options.UseSqlite(DatabaseSettingsService.LocalClientMirrorConnectionString());
            }
            else
            {
                options.UseSqlite(DatabaseSettingsService.LocalSqliteConnectionString());
            }
        }

        /// <summary>
        /// Routes to the bool overload so the push and snapshot logic lives in one place and runs
        /// once per save.
        /// </summary>
        public override int SaveChanges()
        {
            return SaveChanges(acceptAllChangesOnSuccess: true);
        }

        /// <summary>
        /// The bundle is built before base.SaveChanges because a successful save with
        /// acceptAllChangesOnSuccess marks entries Unchanged and detaches deleted ones, which would
        /// lose both the operation kind and the original values.
        /// </summary>
        public override int SaveChanges(bool acceptAllChangesOnSuccess)
        {
            RestChangeBundle? restClientChanges = null;
            if (_restClientContext && !_suppressRestPush)
                restClientChanges = BuildRestChangeBundle();

            // If the local save throws, the exception propagates and the bundle built above is
            // never queued.
            var result = base.SaveChanges(acceptAllChangesOnSuccess);

            // An empty bundle (no added, modified or deleted entries) is not queued.
            if (restClientChanges != null && restClientChanges.Changes.Count > 0)
            {
                try
                {
                    // The local write has already committed, so a failure to queue or flush is
                    // swallowed and the saved-row count is still returned.
                    RestOfflineOutbox.Enqueue(restClientChanges);
                    RestOfflineOutbox.QueueFlush();
                }
                catch { }
            }

            // Non-client contexts queue a snapshot after every successful save, including saves
            // that changed nothing.
            if (!_restClientContext)
            {
                try { RecoverySnapshotService.QueueLiveDataSnapshot(); }
                catch { }
            }
            return result;
        }

        /// <summary>
        /// Routes to the bool overload so the async path follows the same steps as the sync one.
        /// </summary>
        public override Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
        {
            return SaveChangesAsync(acceptAllChangesOnSuccess: true, cancellationToken);
        }

        /// <summary>
        /// Same steps as the sync overload: build the bundle first, then save, then queue; the
        /// cancellation token reaches only the base save, not the outbox or snapshot calls.
        /// </summary>
        public override async Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess,
            CancellationToken cancellationToken = default)
        {
            RestChangeBundle? bundle = null;
            if (_restClientContext && !_suppressRestPush)
                bundle = BuildRestChangeBundle();

            var result = await base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);

            if (bundle != null && bundle.Changes.Count > 0)
            {
                try
                {
                    RestOfflineOutbox.Enqueue(bundle);
                    RestOfflineOutbox.QueueFlush();
                }
                catch { }
            }
            if (!_restClientContext)
            {
                try { RecoverySnapshotService.QueueLiveDataSnapshot(); }
                catch { }
            }
            return result;
        }

        /// <summary>
        /// Prepares new rows for sync, then turns every added, modified or deleted entry into a
        /// RestEntityChange. The temporary Ids are assigned first so that the JSON captured in the
        /// second loop already contains them.
        /// </summary>
        private RestChangeBundle BuildRestChangeBundle()
        {
            // Yeni eklenen (Id = 0) kayıtlara paket oluşturulmadan önce geçici bir Id atanır.
            foreach (var pending in ChangeTracker.Entries().Where(e => e.State == EntityState.Added))
            {
                // The key is found by a property named Id (any letter case) of type int; entities
                // keyed differently keep whatever value EF Core holds.
                var idProp = pending.Properties.FirstOrDefault(p =>
                    string.Equals(p.Metadata.Name, nameof(Product.Id), StringComparison.OrdinalIgnoreCase)
                    && p.Metadata.ClrType == typeof(int));
                // A key EF Core marks temporary, or one that reads 0, is new and gets a negative Id
                // the main register keeps; an Id the caller set is kept.
                if (idProp != null && (idProp.IsTemporary || (int)(idProp.CurrentValue ?? 0) == 0))
                {
                    // Clearing IsTemporary makes EF Core send this Id in the INSERT instead of
                    // letting SQLite autoincrement, so the mirror row and the bundled change carry
                    // the same Id.
                    idProp.CurrentValue = GalrelixRestClient.AllocateTemporaryId();
                    idProp.IsTemporary = false;
                }
            }

            // A null terminal name is sent as an empty string; ClientId is taken from a new
            // CentralLicenseService each time a bundle is built.
            var bundle = new RestChangeBundle
            {
                TerminalName = DatabaseSettingsService.Current.TerminalName ?? "",
                ClientId = new CentralLicenseService().GetTerminalId()
            };
            // Unchanged and detached entries are filtered out, so the switch below sees only
            // Added, Modified and Deleted; its default arm therefore always means a delete.
            foreach (var entry in ChangeTracker.Entries()
                         .Where(e => e.State is EntityState.Added or EntityState.Modified or EntityState.Deleted))
            {
                var type = entry.Metadata.ClrType;
                // EntityType is the short CLR type name without a namespace, so entity class names
                // must stay unique across namespaces for the receiver to tell them apart.
                bundle.Changes.Add(new RestEntityChange
                {
                    EntityType = type.Name,
                    Operation = entry.State switch
                    {
                        EntityState.Added => "ADD",
                        EntityState.Modified => "MODIFY",
                        _ => "DELETE"
                    },
                    CurrentJson = entry.State == EntityState.Deleted
                        ? ""
                        : JsonSerializer.Serialize(entry.Entity, type, RestJson.Options),
                    OriginalJson = entry.State == EntityState.Added
                        ? ""
                        : JsonSerializer.Serialize(entry.OriginalValues.ToObject(), type, RestJson.Options)
                });
            }
            return bundle;
        }

        private void PushPendingChangesToMain()
        {
            var bundle = BuildRestChangeBundle();
            if (bundle.Changes.Count == 0) return;
            RestOfflineOutbox.Enqueue(bundle);
            RestOfflineOutbox.QueueFlush();
        }
    }
}
