/*
 * A WPF window for managing menu extra-feature groups. It creates groups, sets their multi-select
 * and required flags, adds priced options, and links groups to categories or products. Each
 * handler opens its own short-lived AppDbContext, saves, and reloads the lists. Handlers that
 * change data then call CloudQrMenuService.TriggerSoon. The group named by PortionGroupName is
 * left out of the list and refused by the create, settings, option and assign paths. The
 * loadingGroup flag keeps checkbox events raised during LoadDetails from being written back to the
 * database.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CYVATIX.Data;
using CYVATIX.Models;
namespace CYVATIX.Views;
public partial class ExtraFeaturesWindow : Window
{
    /// <summary>
    /// Set only while LoadDetails fills the checkboxes, so GroupSettings_Changed ignores the change
    /// events that filling raises.
    /// </summary>
    bool loadingGroup;
    /// <summary>
    /// Compared exactly when groups are loaded or changed, and case-insensitively when a new group
    /// name is entered.
    /// </summary>
    const string PortionGroupName = "PORSİYON SEÇİMİ";

    public ExtraFeaturesWindow()
    {
        InitializeComponent();
        LoadGroups();
        LoadTargets();
    }
    /// <summary>
    /// Index 1 is meant to switch the scope to products so the targets carry "P:" keys. The
    /// matching product is then selected; if none matches, the first target chosen by LoadTargets
    /// stays selected.
    /// </summary>
    public ExtraFeaturesWindow(int productId, string category) : this()
    {
        ScopeBox.SelectedIndex = 1; LoadTargets();
        foreach (var i in TargetBox.Items)
            if (i is Target t && t.Key == "P:" + productId) { TargetBox.SelectedItem = i; break; }
    }
    void LoadGroups(int? preferredId = null)
    {
        // An explicit preferredId wins; otherwise the current selection is kept. For example,
        // AddGroup passes the new group's id so that group ends up selected.
        var previousId = preferredId ?? (GroupBox.SelectedValue is int id ? id : (int?)null);
        using var db = new AppDbContext();
        var groups = db.MenuExtraGroups.Where(x => x.Name != PortionGroupName).OrderBy(x => x.Name).ToList();
        GroupBox.ItemsSource = groups;
        if (previousId is int selectedId && groups.Any(x => x.Id == selectedId))
            GroupBox.SelectedValue = selectedId;
        else if (groups.Count > 0)
            GroupBox.SelectedIndex = 0;
        // Refreshes the details panels for whatever group is now selected.
        LoadDetails();
    }
    void LoadDetails()
    {
        loadingGroup = true;
        try
        {
            // With no group selected, every panel is emptied so nothing from the previous group
            // stays visible.
            if (GroupBox.SelectedValue is not int id)
            {
                MultiSelectBox.IsChecked = false;
                RequiredBox.IsChecked = false;
                OptionsList.ItemsSource = null;
                AssignmentsList.ItemsSource = null;
                return;
            }
            using var db = new AppDbContext();
            var group = db.MenuExtraGroups.Find(id);
            if (group is null || group.Name == PortionGroupName) return;
            MultiSelectBox.IsChecked = group.MultiSelect;
            RequiredBox.IsChecked = group.IsRequired;
            // Only active options are listed. A zero price shows a "free" suffix, and any other
            // price shows "+amount TL" with two decimals in the current culture.
            OptionsList.ItemsSource = db.MenuExtraOptions.Where(x => x.MenuExtraGroupId == id && x.IsActive).OrderBy(x => x.Name).ToList()
                .Select(x => new Row(x.Id, x.ExtraPrice == 0 ? x.Name + " (Ücretsiz)" : $"{x.Name} (+{x.ExtraPrice:N2} TL)")).ToList();
            // Category links are listed first, then product links sorted by product name. Each
            // record keeps the link row's Id and a "C" or "P" type, which Remove_Click uses to
            // find the row.
            var assigned = db.CategoryExtraGroups.Where(x => x.MenuExtraGroupId == id).ToList().Select(x => new Assignment("C", x.Id, "Grup • " + x.Category));
            var products = db.ProductExtraGroups.Join(db.Products,link=>link.ProductId,product=>product.Id,(link,product)=>new{link,product})
                .Where(x=>x.link.MenuExtraGroupId==id).OrderBy(x=>x.product.Name).ToList()
                .Select(x=>new Assignment("P",x.link.Id,"Ürün • "+x.product.Name)).ToList();
            AssignmentsList.ItemsSource = assigned.Concat(products).ToList();
        }
        finally { loadingGroup = false; }
    }
    void LoadTargets()
    {
        // Returns while either control is still null, since ScopeBox can raise its selection event
        // before the window is fully built.
        if (TargetBox is null || ScopeBox is null) return;
        using var db = new AppDbContext();
        // The scope is chosen by the text of the selected ComboBoxItem, so that text must match
        // this literal.
        if ((ScopeBox.SelectedItem as ComboBoxItem)?.Content?.ToString() == "Ürüne Ata")
            TargetBox.ItemsSource = db.Products.OrderBy(x=>x.Name).ToList().Select(x=>new Target("P:"+x.Id,x.Name+" • "+x.Category)).ToList();
        else
            TargetBox.ItemsSource = db.Products.Select(x=>x.Category).ToList()
                .Concat(db.RestaurantMenuCategories.Select(x=>x.Name).ToList())
                .Where(x=>!string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x=>x)
                .Select(x=>new Target("C:"+x,x)).ToList();
        // The first target is preselected so Assign_Click always has a target when any exist.
        if (TargetBox.Items.Count > 0) TargetBox.SelectedIndex = 0;
    }
    void AddGroup_Click(object sender, RoutedEventArgs e)
    {
        var name=(NameBox.Text??"").Trim();
        if(name.Length==0){MessageBox.Show("Özellik adı girin. Örnek: Şeker Tercihi.");return;}
        if(name.Equals(PortionGroupName,StringComparison.OrdinalIgnoreCase)){MessageBox.Show("Porsiyon seçimi ayrı bölümden yönetiliyor.");return;}
        // The name is matched case-insensitively against all groups in memory. If a group with
        // that name exists it is reused and selected instead of being added again.
        try{using var db=new AppDbContext();var group=db.MenuExtraGroups.ToList().FirstOrDefault(x=>x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if(group is null){group=new MenuExtraGroup{Name=name,IsRequired=false,MultiSelect=false};db.MenuExtraGroups.Add(group);db.SaveChanges();}NameBox.Clear();LoadGroups(group.Id);
            StatusText.Text="Özellik hazır. Şimdi seçenek ekleyip atayabilirsiniz.";CYVATIX.Services.CloudQrMenuService.TriggerSoon();}catch(Exception ex){ShowError(ex);}        
    }
    void GroupBox_SelectionChanged(object s,SelectionChangedEventArgs e)=>LoadDetails();
    void ScopeBox_SelectionChanged(object s,SelectionChangedEventArgs e)=>LoadTargets();
    void GroupSettings_Changed(object sender, RoutedEventArgs e)
    {
        // The null-conditional covers events raised before GroupBox exists.
        if (loadingGroup || GroupBox?.SelectedValue is not int id) return;
        try
        {
            using var db = new AppDbContext();
            var group = db.MenuExtraGroups.Find(id);
            if (group is null || group.Name == PortionGroupName) return;
            // The checkbox states are saved as plain booleans, so an indeterminate checkbox counts
            // as false.
            group.MultiSelect = MultiSelectBox.IsChecked == true;group.IsRequired = RequiredBox.IsChecked == true;db.SaveChanges();CYVATIX.Services.CloudQrMenuService.TriggerSoon();
        }
        catch (Exception ex) { ShowError(ex); LoadDetails(); }
    }
    /// <summary>
    /// The current culture is tried first, with group separators only beside its decimal
    /// separator; only if that fails are commas turned into dots and parsed with the invariant
    /// culture.
    /// </summary>
    static bool TryPrice(string raw, out decimal price)
        => decimal.TryParse((raw ?? "").Trim(), (raw ?? "").Contains(System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator) ? System.Globalization.NumberStyles.Number : System.Globalization.NumberStyles.Number & ~System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.CurrentCulture, out price)
        || decimal.TryParse((raw ?? "").Trim().Replace(',', '.'), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out price);
    void AddOption_Click(object sender, RoutedEventArgs e)
    {
        if (GroupBox.SelectedValue is not int groupId) { MessageBox.Show("Önce özellik seçin veya oluşturun."); return; }
        var name=(OptionBox.Text??"").Trim();
        if(name.Length==0){MessageBox.Show("Seçenek adı girin.");return;}
        // Zero is allowed and is shown as a free option; negative or unparseable prices are
        // rejected.
        if(!TryPrice(PriceBox.Text,out var price) || price<0){MessageBox.Show("Ek fiyat 0 veya pozitif bir tutar olmalı.");return;}
        try{using var db=new AppDbContext();var group=db.MenuExtraGroups.Find(groupId);
            // The duplicate check compares lowercased names among active options of this group
            // only.
            if(group is null || group.Name==PortionGroupName)return;if(db.MenuExtraOptions.Any(x=>x.MenuExtraGroupId==groupId&&x.Name.ToLower()==name.ToLower()&&x.IsActive)){MessageBox.Show("Bu seçenek zaten ekli.");return;}
            db.MenuExtraOptions.Add(new MenuExtraOption{MenuExtraGroupId=groupId,Name=name,ExtraPrice=price,IsActive=true});db.SaveChanges();OptionBox.Clear();PriceBox.Text="0";LoadDetails();StatusText.Text="Seçenek kaydedildi.";CYVATIX.Services.CloudQrMenuService.TriggerSoon();}
        catch(Exception ex){ShowError(ex);}        
    }
    void Assign_Click(object sender, RoutedEventArgs e)
    {
        if(GroupBox.SelectedValue is not int groupId || TargetBox.SelectedItem is not Target target){MessageBox.Show("Önce özelliği ve atanacak grubu/ürünü seçin.");return;}
        try{using var db=new AppDbContext();var group=db.MenuExtraGroups.Find(groupId);if(group is null || group.Name==PortionGroupName)return;
            // A group needs at least one active option before it can be linked.
            if(!db.MenuExtraOptions.Any(x=>x.MenuExtraGroupId==groupId&&x.IsActive)){MessageBox.Show("Atamadan önce en az bir seçenek ekleyin.");return;}
            bool exists;
            // The text after the two-character prefix is the category name, matched exactly:
            // "C:Tatlılar" gives "Tatlılar". A product key must parse as an int and still exist,
            // otherwise the stale-target message is shown.
            if(target.Key.StartsWith("C:",StringComparison.Ordinal)){var category=target.Key[2..];exists=db.CategoryExtraGroups.Any(x=>x.MenuExtraGroupId==groupId&&x.Category==category);if(!exists)db.CategoryExtraGroups.Add(new CategoryExtraGroup{Category=category,MenuExtraGroupId=groupId});}
            else if(target.Key.StartsWith("P:",StringComparison.Ordinal)&&int.TryParse(target.Key[2..],out var productId)&&db.Products.Any(x=>x.Id==productId))
            {exists=db.ProductExtraGroups.Any(x=>x.MenuExtraGroupId==groupId&&x.ProductId==productId);if(!exists)db.ProductExtraGroups.Add(new ProductExtraGroup{ProductId=productId,MenuExtraGroupId=groupId});}
            else {MessageBox.Show("Seçilen ürün/grup artık mevcut değil."); return;}
            // Saves only when a new link was added. When the link already exists, the sync
            // trigger, reload and message still run.
            if(!exists)db.SaveChanges();
            CYVATIX.Services.CloudQrMenuService.TriggerSoon();LoadDetails();StatusText.Text=exists?"Bu özellik zaten seçilen yere atanmış.":"Özellik başarıyla atandı: "+ target.Display;
            MessageBox.Show(StatusText.Text,"ÖZELLİK ATA",MessageBoxButton.OK,MessageBoxImage.Information);}
        catch(Exception ex){ShowError(ex);}       
    }
    void Remove_Click(object sender, RoutedEventArgs e)
    {
        if(AssignmentsList.SelectedItem is not Assignment a){MessageBox.Show("Kaldırmak istediğiniz atamayı seçin.");return;}
        if(MessageBox.Show("Bu özelliğin seçilen ürün/grup ataması kaldırılsın mı?","ÖZELLİK ATA",MessageBoxButton.YesNo,MessageBoxImage.Question)!=MessageBoxResult.Yes)return;
        try{using var db=new AppDbContext();
            // The Type decides which link table the Id refers to. A link that is already gone is
            // skipped, and the save still runs.
            if(a.Type=="C") {var link=db.CategoryExtraGroups.Find(a.Id);if(link is not null)db.CategoryExtraGroups.Remove(link);} else {var link=db.ProductExtraGroups.Find(a.Id);if(link is not null)db.ProductExtraGroups.Remove(link);}
            db.SaveChanges();LoadDetails();CYVATIX.Services.CloudQrMenuService.TriggerSoon();StatusText.Text="Atama kaldırıldı; eski siparişler korunur.";}
        catch(Exception ex){ShowError(ex);}        
    }
    void Close_Click(object s,RoutedEventArgs e)=>Close();
    /// <summary>
    /// GetBaseException shows the innermost message, such as a database error wrapped by the data
    /// layer.
    /// </summary>
    void ShowError(Exception ex){MessageBox.Show("İşlem tamamlanamadı: "+ex.GetBaseException().Message,"ÖZELLİK ATA",MessageBoxButton.OK,MessageBoxImage.Error);}    
    /// <summary>
    /// Target keys use a "C:" or "P:" prefix, and Assignment uses "C" or "P" as its Type for the
    /// same distinction.
    /// </summary>
    sealed record Row(int Id,string Display);sealed record Target(string Key,string Display);sealed record Assignment(string Type,int Id,string Display);
}
