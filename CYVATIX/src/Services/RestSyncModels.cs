/*
 * Defines the data shapes for REST syncing of a point-of-sale database. The shapes are a numeric
 * stamp, single entity changes grouped into a bundle from a named terminal, a snapshot of many
 * tables, terminal heartbeat and status records, and a bill print request. RestSyncPayload.From is
 * the only member that queries anything: it reads each listed DbSet with AsNoTracking and ToList.
 * The other types carry only defaults and one computed property, and callers fill them through
 * their public setters.
 */
using CYVATIX.Data;
using CYVATIX.Models;
using Microsoft.EntityFrameworkCore;

namespace CYVATIX.Services;

/// <summary>
/// A positional record, so two stamps with the same long compare equal.
/// </summary>
public sealed record RestSyncStamp(
    long Stamp
);

/// <summary>
/// Every string defaults to empty rather than null, so a change built without one of them still
/// reads as "". Nothing here limits which values Operation may hold or checks that the JSON fields
/// parse.
/// </summary>
public sealed class RestEntityChange
{
    public string EntityType { get; set; } = "";

    public string Operation { get; set; } = "";

    public string CurrentJson { get; set; } = "";

    public string OriginalJson { get; set; } = "";
}

public sealed class RestChangeBundle
{
    public string TerminalName { get; set; } = "";

    public string ClientId { get; set; } = "";

    /// <summary>
    /// Starts as an empty list, so a bundle with no changes holds zero items rather than null
    /// unless a caller assigns null.
    /// </summary>
    public List<RestEntityChange> Changes { get; set; }
        = new();
}

public sealed class RestSyncPayload
{
    /// <summary>
    /// From does not set this, so a freshly built payload carries 0 until the caller assigns a
    /// stamp.
    /// </summary>
    public long ServerStamp { get; set; }

    /// <summary>
    /// Runs one query per set in the order written, and ToList loads each one at once. AsNoTracking
    /// keeps the loaded entities out of db's change tracker, so editing them afterwards does not
    /// mark them for saving through db. No Where clause or paging is applied here.
    /// </summary>
    public static RestSyncPayload From(AppDbContext db)
    {
        return new RestSyncPayload
        {
            Products = db.Products.AsNoTracking().ToList(),
            Sales = db.Sales.AsNoTracking().ToList(),
            SalePayments = db.SalePayments.AsNoTracking().ToList(),
            SaleItems = db.SaleItems.AsNoTracking().ToList(),
            RecipeItems = db.RecipeItems.AsNoTracking().ToList(),
            StockMovements = db.StockMovements.AsNoTracking().ToList(),
            CashTransactions = db.CashTransactions.AsNoTracking().ToList(),
            Users = db.Users.AsNoTracking().ToList(),
            QuickCategories = db.QuickCategories.AsNoTracking().ToList(),
            QuickProducts = db.QuickProducts.AsNoTracking().ToList(),
            RestaurantTables = db.RestaurantTables.AsNoTracking().ToList(),
            RestaurantOrders = db.RestaurantOrders.AsNoTracking().ToList(),
            RestaurantOrderItems = db.RestaurantOrderItems.AsNoTracking().ToList(),
            RestaurantMenuCategories = db.RestaurantMenuCategories.AsNoTracking().ToList(),
            MenuExtraGroups = db.MenuExtraGroups.AsNoTracking().ToList(),
            MenuExtraOptions = db.MenuExtraOptions.AsNoTracking().ToList(),
            ProductExtraGroups = db.ProductExtraGroups.AsNoTracking().ToList(),
            CategoryExtraGroups = db.CategoryExtraGroups.AsNoTracking().ToList(),
            RestaurantCustomers = db.RestaurantCustomers.AsNoTracking().ToList(),
            RestaurantOrderPayments = db.RestaurantOrderPayments.AsNoTracking().ToList(),
            RestaurantReturnRecords = db.RestaurantReturnRecords.AsNoTracking().ToList(),
            CustomerAccountTransactions = db.CustomerAccountTransactions.AsNoTracking().ToList(),
            CallerIdSettings = db.CallerIdSettings.AsNoTracking().ToList(),
            CallerCallLogs = db.CallerCallLogs.AsNoTracking().ToList(),
            QrWaiterCalls = db.QrWaiterCalls.AsNoTracking().ToList(),
            DaySessions = db.DaySessions.AsNoTracking().ToList(),
            OrderReopenLogs = db.OrderReopenLogs.AsNoTracking().ToList(),
            Couriers = db.Couriers.AsNoTracking().ToList(),
            CourierAccountTransactions = db.CourierAccountTransactions.AsNoTracking().ToList(),
            OnlineOrders = db.OnlineOrders.AsNoTracking().ToList(),
            OnlineOrderItems = db.OnlineOrderItems.AsNoTracking().ToList(),
            CustomerRegistrations = db.CustomerRegistrations.AsNoTracking().ToList()
        };
    }

    /// <summary>
    /// Each collection defaults to an empty list, so a payload built by hand, or one missing some
    /// sets, still exposes non-null lists.
    /// </summary>
    public List<Product> Products { get; set; }
        = new();

    public List<Sale> Sales { get; set; }
        = new();

    public List<SalePayment> SalePayments { get; set; } = new();

    public List<SaleItem> SaleItems { get; set; } = new();

    public List<RecipeItem> RecipeItems { get; set; } = new();

    public List<StockMovement> StockMovements { get; set; } = new();

    public List<CashTransaction> CashTransactions { get; set; } = new();

    public List<User> Users { get; set; } = new();

    public List<QuickCategory> QuickCategories { get; set; } = new();

    public List<QuickProduct> QuickProducts { get; set; } = new();

    public List<RestaurantTable> RestaurantTables { get; set; }
        = new();

    public List<RestaurantOrder> RestaurantOrders { get; set; }
        = new();

    public List<RestaurantOrderItem>
        RestaurantOrderItems
    { get; set; } = new();

    public List<RestaurantMenuCategory>
        RestaurantMenuCategories
    { get; set; } = new();

    public List<MenuExtraGroup>
        MenuExtraGroups
    { get; set; } = new();

    public List<MenuExtraOption>
        MenuExtraOptions
    { get; set; } = new();

    public List<ProductExtraGroup>
        ProductExtraGroups
    { get; set; } = new();

    public List<CategoryExtraGroup>
        CategoryExtraGroups
    { get; set; } = new();

    public List<RestaurantCustomer>
        RestaurantCustomers
    { get; set; } = new();

    public List<RestaurantOrderPayment>
        RestaurantOrderPayments
    { get; set; } = new();

    public List<RestaurantReturnRecord>
        RestaurantReturnRecords
    { get; set; } = new();

    public List<CustomerAccountTransaction>
        CustomerAccountTransactions
    { get; set; } = new();

    public List<CallerIdSetting>
        CallerIdSettings
    { get; set; } = new();

    public List<CallerCallLog>
        CallerCallLogs
    { get; set; } = new();

    public List<QrWaiterCall>
        QrWaiterCalls
    { get; set; } = new();

    public List<DaySession>
        DaySessions
    { get; set; } = new();

    public List<OrderReopenLog>
        OrderReopenLogs
    { get; set; } = new();

    public List<Courier> Couriers { get; set; } = new();

    public List<CourierAccountTransaction>
        CourierAccountTransactions
    { get; set; } = new();

    public List<OnlineOrder> OnlineOrders { get; set; } = new();

    public List<OnlineOrderItem> OnlineOrderItems { get; set; } = new();

    public List<CustomerRegistration> CustomerRegistrations { get; set; } = new();
}

public sealed class RestTerminalHeartbeat
{
    public string TerminalName { get; set; } = "";

    public string MachineName { get; set; } = "";

    public string IpAddress { get; set; } = "";

    /// <summary>
    /// Defaults to DateTime.Now, which is local machine time taken when the object is constructed,
    /// not UTC.
    /// </summary>
    public DateTime LastSeenAt { get; set; }
        = DateTime.Now;
}

public sealed class RestTerminalStatus
{
    public string TerminalName { get; set; } = "";

    public string FriendlyName { get; set; } = "";

    public string MachineName { get; set; } = "";

    public string IpAddress { get; set; } = "";

    public bool Connected { get; set; }

    /// <summary>
    /// Nullable, unlike the heartbeat's field, so a status can report that no time is known.
    /// </summary>
    public DateTime? LastSeenAt { get; set; }

    public decimal TodaySales { get; set; }

    /// <summary>
    /// Has no setter and is worked out on each read from Connected alone: true gives "BAĞLI", false
    /// gives "BAĞLI DEĞİL".
    /// </summary>
    public string StatusText
    {
        get
        {
            return Connected
                ? "BAĞLI"
                : "BAĞLI DEĞİL";
        }
    }
}

/// <summary>
/// ForceNamedLabel is optional, so new RestBillPrintRequest(42) asks for order 42 with
/// ForceNamedLabel false. Being a record, two requests with equal fields compare equal.
/// </summary>
public sealed record RestBillPrintRequest(
    int OrderId,
    bool ForceNamedLabel = false
);
