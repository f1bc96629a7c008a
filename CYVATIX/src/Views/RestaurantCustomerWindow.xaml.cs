/*
 * Dialog for picking or saving a restaurant customer, keyed by phone number. Typing in the phone
 * box filters the customer list. Choosing a row, or an exact phone match at startup, copies that
 * customer into the edit boxes. The dialog closes with DialogResult true and SelectedCustomer set,
 * either to the chosen row or after inserting or updating the typed details. Phones are compared
 * and saved as digits only.
 */
using CYVATIX.Data;
using CYVATIX.Models;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace CYVATIX.Views
{
    public partial class RestaurantCustomerWindow : Window
    {
        public RestaurantCustomer? SelectedCustomer { get; private set; }

        private bool _filling;

        public RestaurantCustomerWindow(string initialPhone = "")
        {
            InitializeComponent();
            PhoneBox.Text = initialPhone;
            // The list is loaded before the exact-match fill, so the grid already reflects the
            // initial phone filter.
            LoadCustomers();

            if (!string.IsNullOrWhiteSpace(initialPhone))
            {
                TryFillByPhone(initialPhone);
            }
        }

        private void LoadCustomers()
        {
            using (var db = new AppDbContext())
            {
                var query = db.RestaurantCustomers.AsQueryable();

                var term = NormalizePhone(PhoneBox.Text);

                if (!string.IsNullOrWhiteSpace(term))
                {
                    // Substring match against the stored phone: typing 532 lists every customer
                    // whose phone contains those digits in a row.
                    query = query.Where(x => x.Phone.Contains(term));
                }

                CustomersGrid.ItemsSource = query
                    .OrderBy(x => x.Name)
                    .Take(200)
                    .ToList();
            }
        }

        private void PhoneBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_filling)
            {
                return;
            }

            LoadCustomers();
        }

        private void TryFillByPhone(string phone)
        {
            var normalized = NormalizePhone(phone);

            using (var db = new AppDbContext())
            {
                var c = db.RestaurantCustomers
                    .ToList()
                    .FirstOrDefault(x => NormalizePhone(x.Phone) == normalized);

                if (c != null)
                {
                    Fill(c);
                }
            }
        }

        private void CustomersGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CustomersGrid.SelectedItem is RestaurantCustomer c)
            {
                Fill(c);
                // Picking an existing customer is enabled only while a grid row is selected, and
                // SelectExisting_Click checks the selection again.
                SelectExistingButton.IsEnabled = true;
            }
            else
            {
                SelectExistingButton.IsEnabled = false;
            }
        }

        private void SelectExisting_Click(object sender, RoutedEventArgs e)
        {
            if (CustomersGrid.SelectedItem is not RestaurantCustomer c)
            {
                return;
            }

            SelectedCustomer = c;
            // Setting DialogResult closes a window opened with ShowDialog and returns true to the
            // caller.
            DialogResult = true;
        }

        private void Fill(RestaurantCustomer c)
        {
            // Setting the phone raises TextChanged; the grid reload is skipped here so the
            // current selection is kept.
            _filling = true;
            PhoneBox.Text = c.Phone;
            _filling = false;
            NameBox.Text = c.Name;
            AddressBox.Text = c.Address;
            NoteBox.Text = c.Note;
        }

        private void SaveSelect_Click(object sender, RoutedEventArgs e)
        {
            // The phone is checked after non-digits are stripped, so text without any digits
            // counts as empty.
            var phone = NormalizePhone(PhoneBox.Text);
            var name = NameBox.Text.Trim();

            if (string.IsNullOrWhiteSpace(phone) || string.IsNullOrWhiteSpace(name))
            {
                MessageBox.Show("Telefon ve müşteri adı zorunludur.");
                return;
            }

            using (var db = new AppDbContext())
            {
                // Upsert keyed on the normalized phone: an existing customer with the same digits
                // is updated instead of being duplicated.
                var existing = db.RestaurantCustomers
                    .ToList()
                    .FirstOrDefault(x => NormalizePhone(x.Phone) == phone);

                if (existing == null)
                {
                    // New customers store the digits-only phone, and CreatedAt is set only on
                    // insert.
                    existing = new RestaurantCustomer
                    {
                        Phone = phone,
                        CreatedAt = DateTime.Now
                    };

                    db.RestaurantCustomers.Add(existing);
                }

                existing.Name = name;
                existing.Address = AddressBox.Text.Trim();
                existing.Note = NoteBox.Text.Trim();

                db.SaveChanges();

                SelectedCustomer = existing;
                DialogResult = true;
            }
        }

        public static string NormalizePhone(string value)
        {
            // Keeps only digit characters and treats null as empty; for example, "(555) 010-20"
            // becomes "55501020".
            return new string((value ?? "").Where(char.IsDigit).ToArray());
        }
    }
}
