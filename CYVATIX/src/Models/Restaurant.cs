/*
 * Plain data classes for the restaurant side: orders and their items, payments, returns,
 * complimentary records, menu categories and extras, customers with account movements, couriers,
 * online orders, caller ID settings and call logs, day sessions and QR waiter calls. Records refer
 * to each other through int id fields, not navigation properties, so nothing here keeps those
 * links valid. Every string property starts as a non-null value, usually "". Creation times
 * default to DateTime.Now, and nullable DateTime fields stay null until that step is recorded.
 * Money and quantities are decimal.
 */
namespace CYVATIX.Models
{
    public class RestaurantOrder
    {
        public int Id { get; set; }
        public int RestaurantTableId { get; set; }
        /// <summary>
        /// The initializer runs for each new instance and reads the local clock, not UTC, at
        /// construction.
        /// </summary>
        public DateTime OpenedAt { get; set; } = DateTime.Now;
        public DateTime? ClosedAt { get; set; }
        /// <summary>
        /// IsOpen and ClosedAt are separate fields, and nothing in this class keeps them in step.
        /// </summary>
        public bool IsOpen { get; set; } = true;
        public string CustomerName { get; set; } = "";
        public string Note { get; set; } = "";
        /// <summary>
        /// Stored rather than computed from the items here; BarcodeOrderLabelService prints the sum
        /// of item Total values, not this field.
        /// </summary>
        public decimal TotalAmount { get; set; }
        public string CustomerPhone { get; set; } = "";
        public string CustomerAddress { get; set; } = "";
        /// <summary>
        /// Defaults to the string "Masa"; any other channel is free text, since nothing here
        /// restricts the value.
        /// </summary>
        public string OrderChannel { get; set; } = "Masa";
        public string OpenedByUserName { get; set; } = "";
        public DateTime? KitchenSentAt { get; set; }
        public DateTime? BillRequestedAt { get; set; }
        public DateTime? ScheduledKitchenAt { get; set; }
        public string ReservationName { get; set; } = "";
        public string CourierName { get; set; } = "";
        public string DeliveryStatus { get; set; } = "";
        public DateTime? CourierAssignedAt { get; set; }
        public DateTime? DeliveredAt { get; set; }
        public string MergedTableNames { get; set; } = "";
        public int GuestCount { get; set; }
        public string LastWaiterName { get; set; } = "";
        public DateTime? KitchenReadyAt { get; set; }
        /// <summary>
        /// Kept apart from Id; the barcode label prints order.Id, not this number.
        /// </summary>
        public int DisplayOrderNo { get; set; }
    }

    public class RestaurantOrderItem
    {
        public int Id { get; set; }
        public int RestaurantOrderId { get; set; }
        public int ProductId { get; set; }
        public string ProductName { get; set; } = "";
        public decimal Price { get; set; }
        /// <summary>
        /// Defaults to 1, and Total is stored separately from Price × Quantity. For example, 2 ×
        /// 45.50 gives 91.00 only if whoever writes the row sets Total. BarcodeOrderLabelService
        /// leaves out items with Quantity 0 or below and sums Total for the price line.
        /// </summary>
        public decimal Quantity { get; set; } = 1;
        public decimal Total { get; set; }
        public string Note { get; set; } = "";
        public decimal SentToKitchenQuantity { get; set; }
        public string PrintedKitchenPrinter { get; set; } = "";
        public DateTime? AddedAt { get; set; }
        public string SourceTableName { get; set; } = "";
    }

    public class RestaurantMenuCategory
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public int SortOrder { get; set; }
        public bool IsActive { get; set; } = true;
    }

    public class RestaurantComplimentaryRecord
    {
        public int Id { get; set; }
        public int RestaurantOrderId { get; set; }
        public int RestaurantOrderItemId { get; set; }
        public int ProductId { get; set; }
        public string ProductName { get; set; } = "";
        public string TableName { get; set; } = "";
        public string UserName { get; set; } = "";
        /// <summary>
        /// Default is taken at construction from the local clock.
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.Now;
        public decimal Quantity { get; set; }
        public decimal OriginalUnitPrice { get; set; }
        /// <summary>
        /// Amount is stored next to Quantity and OriginalUnitPrice rather than derived from them.
        /// </summary>
        public decimal Amount { get; set; }
    }

    public class MenuExtraGroup
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        /// <summary>
        /// Both flags are data only; this class does not enforce a required choice or single
        /// selection.
        /// </summary>
        public bool IsRequired { get; set; }
        public bool MultiSelect { get; set; }
    }

    public class MenuExtraOption
    {
        public int Id { get; set; }
        public int MenuExtraGroupId { get; set; }
        public string Name { get; set; } = "";
        public decimal ExtraPrice { get; set; }
        public bool IsActive { get; set; } = true;
    }

    public class ProductExtraGroup
    {
        public int Id { get; set; }
        public int ProductId { get; set; }
        public int MenuExtraGroupId { get; set; }
    }

    public class CategoryExtraGroup
    {
        public int Id { get; set; }
        /// <summary>
        /// Links by category name text rather than an id, so a row matches only while the
        /// category's name stays equal to this string.
        /// </summary>
        public string Category { get; set; } = "";
        public int MenuExtraGroupId { get; set; }
    }

    public class RestaurantCustomer
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public string Phone { get; set; } = "";
        public string Address { get; set; } = "";
        public string Note { get; set; } = "";
        public DateTime CreatedAt { get; set; } = DateTime.Now;
    }

    public class CallerIdSetting
    {
        public int Id { get; set; }
        public bool Enabled { get; set; }
        /// <summary>
        /// Mode is free text defaulting to "TCP"; CallerIdService.Start takes only an IP and a
        /// port.
        /// </summary>
        public string Mode { get; set; } = "TCP";
        public string IpAddress { get; set; } = "0.0.0.0";
        /// <summary>
        /// Start throws SocketException when this port is already bound.
        /// </summary>
        public int Port { get; set; } = 5055;
    }

    public class CallerCallLog
    {
        public int Id { get; set; }
        public DateTime CalledAt { get; set; } = DateTime.Now;
        public string Phone { get; set; } = "";
        public string CustomerName { get; set; } = "";
        /// <summary>
        /// Defaults to "Android", one of the two source names CallerIdService raises; the other is
        /// "Sabit Hat" for plain TCP lines.
        /// </summary>
        public string Source { get; set; } = "Android";
        public bool Answered { get; set; }
        /// <summary>
        /// Answered and AnsweredAt are separate fields with no check tying them together.
        /// </summary>
        public DateTime? AnsweredAt { get; set; }
    }

    public class CustomerAccountTransaction
    {
        public int Id { get; set; }
        public int RestaurantCustomerId { get; set; }
        public DateTime Date { get; set; } = DateTime.Now;
        /// <summary>
        /// Type is free text defaulting to "Borç"; Amount carries no sign rule here.
        /// </summary>
        public string Type { get; set; } = "Borç";
        public decimal Amount { get; set; }
        public string Description { get; set; } = "";
        /// <summary>
        /// An int, so it reads 0 until set.
        /// </summary>
        public int SaleId { get; set; }
    }

    public class RestaurantOrderPayment
    {
        public int Id { get; set; }
        public int RestaurantOrderId { get; set; }
        public DateTime PaymentDate { get; set; } = DateTime.Now;
        /// <summary>
        /// Defaults to "Nakit"; one order can have several payment rows, each with its own type and
        /// amount.
        /// </summary>
        public string PaymentType { get; set; } = "Nakit";
        public decimal Amount { get; set; }
    }

    public class RestaurantReturnRecord
    {
        public int Id { get; set; }
        public int RestaurantOrderId { get; set; }
        public int RestaurantTableId { get; set; }
        public int ProductId { get; set; }
        public string ProductName { get; set; } = "";
        public decimal Quantity { get; set; }
        public decimal Amount { get; set; }
        public string Reason { get; set; } = "";
        public string UserName { get; set; } = "";
        public DateTime Date { get; set; } = DateTime.Now;
    }

    public class DaySession
    {
        public int Id { get; set; }
        public DateTime StartedAt { get; set; } = DateTime.Now;
        public DateTime? EndedAt { get; set; }
        public string StartedBy { get; set; } = "";
        public string EndedBy { get; set; } = "";
        /// <summary>
        /// IsOpen starts true and EndedAt null; nothing here stops two sessions from being open at
        /// once.
        /// </summary>
        public bool IsOpen { get; set; } = true;
    }

    public class OrderReopenLog
    {
        public int Id { get; set; }
        public int RestaurantOrderId { get; set; }
        public DateTime Date { get; set; } = DateTime.Now;
        public string UserName { get; set; } = "";
        public string Note { get; set; } = "";
    }

    public class Courier
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public string Phone { get; set; } = "";
        public bool IsActive { get; set; } = true;
    }

    public class CourierAccountTransaction
    {
        public int Id { get; set; }
        /// <summary>
        /// Couriers are matched by name text here, not by Courier.Id.
        /// </summary>
        public string CourierName { get; set; } = "";
        public DateTime Date { get; set; } = DateTime.Now;
        public string Type { get; set; } = "Tahsilat";
        public string PaymentType { get; set; } = "Nakit";
        public decimal Amount { get; set; }
        public string Description { get; set; } = "";
        public int RestaurantOrderId { get; set; }
        public int SaleId { get; set; }
    }

    public class OnlineOrder
    {
        public int Id { get; set; }
        public string Platform { get; set; } = "";
        public string ExternalOrderNo { get; set; } = "";
        public string CustomerName { get; set; } = "";
        public string CustomerPhone { get; set; } = "";
        public string CustomerAddress { get; set; } = "";
        public string Note { get; set; } = "";
        public decimal TotalAmount { get; set; }
        /// <summary>
        /// Defaults to "Yeni", and the three nullable times record later steps.
        /// </summary>
        public string Status { get; set; } = "Yeni";
        public DateTime CreatedAt { get; set; } = DateTime.Now;
        public DateTime? ApprovedAt { get; set; }
        public DateTime? OutForDeliveryAt { get; set; }
        public DateTime? DeliveredAt { get; set; }
        /// <summary>
        /// Reads 0 until the online order is tied to a restaurant order.
        /// </summary>
        public int RestaurantOrderId { get; set; }
    }

    public class OnlineOrderItem
    {
        public int Id { get; set; }
        public int OnlineOrderId { get; set; }
        public int ProductId { get; set; }
        public string ProductName { get; set; } = "";
        public decimal Price { get; set; }
        public decimal Quantity { get; set; } = 1;
        public decimal Total { get; set; }
        public string Note { get; set; } = "";
    }

    public class QrWaiterCall
    {
        public int Id { get; set; }
        public int RestaurantTableId { get; set; }
        public string TableName { get; set; } = "";
        public string CustomerNote { get; set; } = "";
        public DateTime RequestedAt { get; set; } = DateTime.Now;
        /// <summary>
        /// Defaults to "Bekliyor"; RequestedAt takes the local time at construction.
        /// </summary>
        public string Status { get; set; } = "Bekliyor";
    }
}
