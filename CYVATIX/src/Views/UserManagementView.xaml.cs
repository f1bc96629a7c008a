using CYVATIX.Data;
using CYVATIX.Models;
using CYVATIX.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace CYVATIX.Views
{
    /// <summary>
    /// Lists the users and adds or edits one: name, password, role, active flag and the permission
    /// codes of PermissionService (stored comma-separated). Users are never deleted, only made
    /// inactive.
    /// </summary>
    public partial class UserManagementView : UserControl
    {
        /// <summary>
        /// Role names are stored and compared as these exact strings. "Personel", the default in
        /// the constructor and New_Click, must stay in this list.
        /// </summary>
        private static readonly string[] Roles = ["Patron", "Yönetici", "Personel", "Garson"];
        /// <summary>
        /// Display labels for permission codes. A code from PermissionService.All with no entry
        /// here is shown as the raw code.
        /// </summary>
        private static readonly Dictionary<string, string> PermissionNames = new()
        {
            ["sales"] = "Satış", ["cancel"] = "İptal", ["return"] = "İade", ["complimentary"] = "İkram",
            ["payment"] = "Ödeme", ["openaccount"] = "Açık Hesap", ["package"] = "Paket", ["courier"] = "Kurye",
            ["products"] = "Ürünler", ["stock"] = "Stok", ["reports"] = "Raporlar", ["dayend"] = "Gün Sonu",
            ["users"] = "Kullanıcılar", ["tables"] = "Masalar", ["settings"] = "Ayarlar", ["patron"] = "Patron",
            ["license"] = "Lisans", ["income"] = "Gelir Gider", ["orders"] = "Adisyonlar"
        };
        /// <summary>
        /// 0 while a new user is being entered, otherwise the Id of the user shown in the form.
        /// </summary>
        private int selectedId;

        public UserManagementView()
        {
            InitializeComponent();
            RoleBox.ItemsSource = Roles;
            RoleBox.SelectedItem = "Personel";
            // Each box keeps its code in Tag. Loading and saving read the code from there, not
            // from the label.
            foreach (var code in PermissionService.All)
                PermissionPanel.Children.Add(new CheckBox { Content = PermissionNames.GetValueOrDefault(code, code), Tag = code, Margin = new Thickness(0, 0, 10, 6) });
            LoadUsers();
        }

        private void LoadUsers()
        {
            using var db = new AppDbContext();
            UserGrid.ItemsSource = db.Users.OrderBy(x => x.Id).ToList();
        }

        private void UserGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (UserGrid.SelectedItem is not User user) return;
            selectedId = user.Id;
            UsernameBox.Text = user.Username;
            FullNameBox.Text = user.FullName;
            PasswordBox.Clear();
            // A role outside Roles leaves the box empty, and Save then keeps the stored role.
            RoleBox.SelectedItem = Roles.Contains(user.Role) ? user.Role : null;
            ActiveBox.IsChecked = user.IsActive;
            // Null or empty means no permissions. "sales, Reports" gives sales and Reports, and
            // the match below ignores case, so both boxes are ticked.
            var codes = (user.Permissions ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            foreach (var box in PermissionPanel.Children.OfType<CheckBox>())
                box.IsChecked = codes.Contains(box.Tag as string, StringComparer.OrdinalIgnoreCase);
            StatusText.Text = "";
        }

        private void New_Click(object sender, RoutedEventArgs e)
        {
            selectedId = 0;
            UserGrid.SelectedItem = null;
            UsernameBox.Clear();
            FullNameBox.Clear();
            PasswordBox.Clear();
            RoleBox.SelectedItem = "Personel";
            ActiveBox.IsChecked = true;
            foreach (var box in PermissionPanel.Children.OfType<CheckBox>()) box.IsChecked = false;
            StatusText.Text = "";
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            var username = UsernameBox.Text.Trim();
            if (username.Length == 0) { MessageBox.Show("Kullanıcı adı giriniz.", "KULLANICI"); return; }
            if (selectedId == 0 && PasswordBox.Password.Length == 0) { MessageBox.Show("Yeni kullanıcı için şifre giriniz.", "KULLANICI"); return; }
            try
            {
                using var db = new AppDbContext();
                // Login looks users up by name, so a name may belong to one user only.
                if (db.Users.Any(x => x.Username == username && x.Id != selectedId))
                { MessageBox.Show("Bu kullanıcı adı zaten kayıtlı.", "KULLANICI"); return; }

                User user;
                if (selectedId == 0) { user = new User(); db.Users.Add(user); }
                else user = db.Users.Find(selectedId) ?? throw new InvalidOperationException("Kullanıcı kaydı bulunamadı.");

                user.Username = username;
                user.FullName = FullNameBox.Text.Trim();
                user.Role = RoleBox.SelectedItem as string ?? user.Role;
                user.IsActive = ActiveBox.IsChecked == true;
                // Stored in panel order without spaces, e.g. "sales,reports". Nothing ticked gives
                // an empty string.
                user.Permissions = string.Join(",", PermissionPanel.Children.OfType<CheckBox>().Where(x => x.IsChecked == true).Select(x => x.Tag as string));
                // A blank password keeps both the existing hash and the stored cipher.
                if (PasswordBox.Password.Length > 0)
                {
                    user.PasswordHash = PasswordHelper.HashPassword(PasswordBox.Password);
                    user.PasswordCipher = PasswordVaultService.Encrypt(PasswordBox.Password);
                }
                db.SaveChanges();
                // A new user gets its Id from SaveChanges. Keeping it makes a second Save update
                // this user instead of adding another.
                selectedId = user.Id;
                PasswordBox.Clear();
                LoadUsers();
                StatusText.Text = "Kullanıcı kaydedildi.";
            }
            catch (Exception ex)
            {
                MessageBox.Show("Kullanıcı kaydedilemedi: " + ex.GetBaseException().Message, "KULLANICI", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
