/*
 * Lets the user attach menu extras to an order line, either through an inline panel or a modal
 * picker window. Both paths gather the extra groups linked to the line's product and to its
 * category, leave out the group named ProductPortionService.GroupName, and list active options
 * sorted by group name, then option name. Each chosen option's name is appended to the line's note
 * and its price is added to the unit price. The line total is then recomputed and saved, the order
 * is recalculated and reloaded. The inline panel keeps its target line in selectedExtrasItemId,
 * where 0 means no target.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using CYVATIX.Data;
using CYVATIX.Models;
using CYVATIX.Services;
using Microsoft.EntityFrameworkCore;

namespace CYVATIX.Views;

public partial class SalesView : UserControl
{
    private void ShowSelectedExtras(RestaurantOrderItem selected)
    {
        using var db = new AppDbContext();
        var product = db.Products.Find(selected.ProductId);
        var groupIds = db.ProductExtraGroups.Where(x => x.ProductId == selected.ProductId).Select(x => x.MenuExtraGroupId).ToList();
        if (product != null)
            groupIds.AddRange(db.CategoryExtraGroups.Where(x => x.Category == product.Category).Select(x => x.MenuExtraGroupId).ToList());
        // Distinct removes a group linked both to the product and to its category, so its options
        // are not listed twice.
        groupIds = groupIds.Distinct().ToList();

        var list = (from o in db.MenuExtraOptions
                    join g in db.MenuExtraGroups on o.MenuExtraGroupId equals g.Id
                    where o.IsActive && groupIds.Contains(o.MenuExtraGroupId) && g.Name != ProductPortionService.GroupName
                    orderby g.Name, o.Name
                    select new ExtraChoice
                    {
                        Id = o.Id,
                        Display = g.Name + " / " + o.Name + (o.ExtraPrice > 0 ? " (+" + o.ExtraPrice.ToString("N2") + " TL)" : "")
                    }).ToList();

        // With no options the id stays 0, so the Add button does nothing and the product grid
        // stays in view.
        selectedExtrasItemId = list.Count == 0 ? 0 : selected.Id;
        SelectedExtrasList.ItemsSource = list;
        SelectedExtrasProductName.Text = selected.ProductName;
        SelectedExtrasPanel.Visibility = list.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        ProductScrollViewer.Visibility = list.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void CloseSelectedExtras()
    {
        selectedExtrasItemId = 0;
        SelectedExtrasPanel.Visibility = Visibility.Collapsed;
        ProductScrollViewer.Visibility = Visibility.Visible;
    }

    private void SelectedExtrasClose_Click(object sender, RoutedEventArgs e)
    {
        CloseSelectedExtras();
    }

    private void SelectedExtrasAdd_Click(object sender, RoutedEventArgs e)
    {
        if (selectedExtrasItemId <= 0 || SelectedExtrasList.SelectedItems.Count == 0) return;
        var chosenIds = SelectedExtrasList.SelectedItems.Cast<ExtraChoice>().Select(x => x.Id).ToList();

        using var db = new AppDbContext();
        var item = db.RestaurantOrderItems.Find(selectedExtrasItemId);
        // The line must belong to the order currently open in this view.
        if (item == null || item.RestaurantOrderId != orderId) return;
        // Options are re-read, and only those still active are applied; ids that are not found are
        // skipped.
        var opts = db.MenuExtraOptions.Where(x => chosenIds.Contains(x.Id) && x.IsActive).ToList();
        foreach (var opt in opts)
        {
            // Here names are joined with line breaks, while Extra_Click joins them with ", ".
            item.Note = string.IsNullOrWhiteSpace(item.Note) ? opt.Name : item.Note + Environment.NewLine + opt.Name;
            item.Price += opt.ExtraPrice;
        }
        // Extras raise the unit price, so they scale with quantity: price 20, extras 5 and 3,
        // quantity 2 give price 28 and total 56.
        item.Total = item.Price * item.Quantity;
        db.SaveChanges();
        // Runs after SaveChanges on the same context, so the order totals include the updated
        // line.
        RecalculateOrder(db);
        CloseSelectedExtras();
        LoadOrder();
    }

    private void Extra_Click(object sender, RoutedEventArgs e)
    {
        var selected = SelectedItem(); if (selected == null) { CyvatixDialog.ShowWarning("Önce ekstra eklenecek adisyon satırını seçin.", "EXTRA"); return; }
        using var db = new AppDbContext();
        var product = db.Products.Find(selected.ProductId);
        var groupIds = db.ProductExtraGroups.Where(x => x.ProductId == selected.ProductId).Select(x => x.MenuExtraGroupId).ToList();
        if (product != null) groupIds.AddRange(db.CategoryExtraGroups.Where(x => x.Category == product.Category).Select(x => x.MenuExtraGroupId).ToList());
        groupIds = groupIds.Distinct().ToList();
        var list = (from o in db.MenuExtraOptions
                    join g in db.MenuExtraGroups on o.MenuExtraGroupId equals g.Id
                    where o.IsActive && groupIds.Contains(o.MenuExtraGroupId) && g.Name!=ProductPortionService.GroupName
                    orderby g.Name, o.Name
                    select new ExtraChoice { Id = o.Id, Display = g.Name + " / " + o.Name + (o.ExtraPrice > 0 ? " (+" + o.ExtraPrice.ToString("N2") + " TL)" : "") }).ToList();
        if (list.Count == 0) { CyvatixDialog.ShowInfo("Bu ürüne tanımlı özellik/ekstra yok. Ürün İşlemleri > Ürün Özellikleri bölümünden tanımlayabilirsiniz.", "ÜRÜN ÖZELLİKLERİ"); return; }
        var w = new Window { Title = "EXTRA SEÇ", Width = 420, Height = 430, WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = Window.GetWindow(this) };
        var grid = new Grid { Margin = new Thickness(12) };
        grid.RowDefinitions.Add(new RowDefinition());
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var listBox = new ListBox { ItemsSource = list, DisplayMemberPath = nameof(ExtraChoice.Display) };
        var ok = new Button { Content = "EKLE", Height = 42, Margin = new Thickness(0,10,0,0) };
        // The window only closes with a true result once an option is selected; only one option
        // can be chosen.
        ok.Click += (_, _) => { if (listBox.SelectedItem != null) { w.DialogResult = true; } };
        Grid.SetRow(ok, 1);
        grid.Children.Add(listBox); grid.Children.Add(ok); w.Content = grid;
        if (w.ShowDialog() == true && listBox.SelectedItem is ExtraChoice ch)
        {
            var opt = db.MenuExtraOptions.Find(ch.Id);
            var item = db.RestaurantOrderItems.Find(selected.Id);
            if (opt == null || item == null) return;
            // The option's price is added once per unit, the same way as in
            // SelectedExtrasAdd_Click.
            item.Note = string.IsNullOrWhiteSpace(item.Note) ? opt.Name : item.Note + ", " + opt.Name;
            item.Price += opt.ExtraPrice;
            item.Total = item.Price * item.Quantity;
            db.SaveChanges();
            RecalculateOrder(db);
            LoadOrder();
        }
    }
}
