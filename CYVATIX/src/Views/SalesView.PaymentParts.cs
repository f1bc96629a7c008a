/*
 * Records a payment on the current order and reports what is still due. Each call opens its own
 * AppDbContext and reads items and payments by the shared orderId field. The file also has a
 * helper that splits combined payment-type text.
 */
using CYVATIX.Data;
using CYVATIX.Models;
using CYVATIX.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace CYVATIX.Views
{
    public partial class SalesView : UserControl
    {
        private static readonly string ProductOrderFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GALRELIX", "Restoran", "product-order.json");
        private bool IsSelectedOrderItem(RestaurantOrderItem x) { return selectedOrderItemIds.Contains(x.Id); }

        /// <summary>
        /// The three INPOS types go to the three-argument overload and every other type to
        /// ApplyPartialPayment. The balance is then recomputed from the database, and 0 is returned
        /// when the order is missing or closed.
        /// </summary>
        private decimal PayAmount(decimal amount, string type)
        {
            if (type == "INPOS NAKİT" || type == "INPOS KART" || type == "INPOS KISMİ") PayAmount(amount, type, true);
            else ApplyPartialPayment(amount, type);
            using var db = new AppDbContext();
            var order = db.RestaurantOrders.Find(orderId);
            if (order == null || !order.IsOpen) return 0;
            var gross = db.RestaurantOrderItems.Where(x => x.RestaurantOrderId == orderId && x.Quantity > 0).ToList().Sum(x => x.Total);
            var paid = db.RestaurantOrderPayments.Where(x => x.RestaurantOrderId == orderId).Select(x => x.Amount).AsEnumerable().Sum();
            // An overpayment never gives a negative balance: gross 100 and paid 120 give 0.
            return Math.Max(0, gross - paid);
        }

        private List<RestaurantOrderItem> GetNormalOrderItems()
        {
            using var db = new AppDbContext();
            // Only lines with a positive quantity are returned, ordered by Id.
            return db.RestaurantOrderItems.Where(x => x.RestaurantOrderId == orderId && x.Quantity > 0).OrderBy(x => x.Id).ToList();
        }

        private readonly record struct PaymentPart(string Type, decimal Amount, DateTime Date);

        internal static IEnumerable<string> SplitPaymentTypes(string value)
        {
            // Null becomes empty, and pieces that are only whitespace are dropped after trimming,
            // so "A + B;;" yields "A" and "B".
            return (value ?? "").Split(new[] { '+', ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).Where(x => x.Length > 0);
        }

        private sealed class ExtraChoice
        {
            public int Id { get; set; }
            public string Display { get; set; } = "";
        }

        private sealed class TableChoice
        {
            public int Id { get; set; }
            public string Display { get; set; } = "";
        }
    }
}
