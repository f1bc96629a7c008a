/*
 * A password-protected window that, after a matching password and a final Yes, removes all sale,
 * restaurant order, cash transaction and day-session records in one SaveChanges call. Products,
 * settings and users are left in place.
 */
using CYVATIX.Data;
using System.Windows;

namespace CYVATIX.Views
{
    public partial class DatabaseResetWindow : Window
    {
        public DatabaseResetWindow()
        {
            InitializeComponent();
        }

        private void Reset_Click(object s,RoutedEventArgs e)
        {
            // The password must match a fixed literal exactly. Any mismatch shows an error, and
            // nothing is removed.
            if(PassBox.Password!="RESET_PASSWORD")
            {
                MessageBox.Show("Şifre hatalı.");
                return;
            }

            if(MessageBox.Show("Satış, adisyon, ödeme ve rapor geçmişi silinsin mi? Menü ve ayarlar korunacaktır.","SON ONAY",
            MessageBoxButton.YesNo,MessageBoxImage.Warning)!=MessageBoxResult.Yes)
                return;

            using(var db=new AppDbContext())
            {
                // Kasa ve masa muhasebesi geçmişi silinir. Ürünler, reçeteler, ayarlar ve kullanıcılar korunur.
                db.SalePayments.RemoveRange(db.SalePayments);
                // Removals are only queued until SaveChanges. If the save throws, no rows are
                // deleted and the window stays open.
                db.SaleItems.RemoveRange(db.SaleItems);
                db.Sales.RemoveRange(db.Sales);

                db.RestaurantOrderPayments.RemoveRange(db.RestaurantOrderPayments);
                db.RestaurantReturnRecords.RemoveRange(db.RestaurantReturnRecords);
                db.RestaurantOrderItems.RemoveRange(db.RestaurantOrderItems);
                db.RestaurantOrders.RemoveRange(db.RestaurantOrders);

                db.CashTransactions.RemoveRange(db.CashTransactions);
                db.DaySessions.RemoveRange(db.DaySessions);

                db.SaveChanges();
                MessageBox.Show("Satış ve rapor geçmişi sıfırlandı. Menü ve ayarlar korundu.");
                // The window closes only after a successful save.
                Close();
            }
        }

        private void Close_Click(object s,RoutedEventArgs e)
        {
            Close();
        }
    }
}
