/*
 * Provides a WPF control for managing restaurant tables grouped into sections, where id 0 stands
 * for the built-in Salon section, whose tables carry a null or 0 SectionId. The shared field
 * selectedSectionId drives the screen: LoadSections rebuilds the pickers and tab buttons around
 * it, LoadTables filters the grid to it, and ResetForm points the editor's section picker at it.
 * Nearly every action therefore ends by setting it and calling those three in that order. Each
 * handler opens its own short-lived AppDbContext, writes, and then reloads the UI from the
 * database rather than patching rows in memory. Tables whose Area is "SERVİS" are left out of
 * listing, duplicate-name checks and ordering.
 */
using CYVATIX.Data;
using CYVATIX.Models;
using CYVATIX.Services;
using Microsoft.EntityFrameworkCore;
using System.Windows;
using System.Windows.Controls;

namespace CYVATIX.Views
{
    public partial class TableManagementView : UserControl
    {
        /// <summary>
        /// Id of the table being edited; null means Save creates a new table.
        /// </summary>
        int? selectedId;
        /// <summary>
        /// Section currently shown, with 0 meaning Salon; LoadSections replaces it with the first
        /// available section when it is no longer offered.
        /// </summary>
        int selectedSectionId = 0;
        /// <summary>
        /// Set while LoadSections assigns picker sources, so BulkSectionPicker_SelectionChanged
        /// ignores the selection events those assignments raise instead of recursing into
        /// LoadSections.
        /// </summary>
        bool loadingBulkSections = false;
        /// <summary>
        /// Mouse-down position on a section tab, used to tell a click from a drag.
        /// </summary>
        Point sectionDragStart = new();
        /// <summary>
        /// Rows currently bound to the grid; select-all, bulk delete and move read ids and checkbox
        /// flags from here, not from the database.
        /// </summary>
        List<RestaurantTable> loadedRows = new();
        /// <summary>
        /// Item type bound to both section pickers and the move dialog; Id 0 represents Salon.
        /// </summary>
        private sealed class SectionChoice
        {
            public int Id { get; init; }
            public string Name { get; init; } = "";
        }
        public TableManagementView()
        {
            InitializeComponent();
            // LoadSections must run first because it corrects selectedSectionId before LoadTables
            // filters by it and ResetForm selects it.
            try { LoadSections(); LoadTables(); ResetForm(); }
            catch (Exception ex) { MessageBox.Show("Masa İşlemleri hazırlanırken bir hata oluştu.\n\n" + ex.Message,"MASA İŞLEMLERİ",MessageBoxButton.OK,MessageBoxImage.Error); }
        }
        /// <summary>
        /// Builds the section list, orders it by the service's display order, binds it to both
        /// pickers and recreates one tab button per section with click and drag-and-drop handlers.
        /// </summary>
        void LoadSections()
        {
            using var db = new AppDbContext();
            var choices = new List<SectionChoice>();
            // Salon is offered only when the service reports it visible, and it uses Id 0 because
            // it has no section row.
            if (RestaurantSectionService.IsSalonVisible(db)) choices.Add(new SectionChoice{Id=0,Name="Salon"});
            choices.AddRange(RestaurantSectionService.VisibleSections(db).OrderBy(x=>x.SortOrder).ThenBy(x=>x.Id).Select(x=>new SectionChoice{Id=x.Id,Name=x.Name}).ToList());
            // DisplayOrder returns the ids in the order to show; each returned id must be among
            // the choices, because First throws when none matches.
            var displayOrder = RestaurantSectionService.DisplayOrder(choices.Select(x => x.Id));
            choices = displayOrder.Select(id => choices.First(x => x.Id == id)).ToList();
            // Falls back to the first choice, or 0 when there are none; for example, choices [0,
            // 5] with selectedSectionId 9 give 0.
            if (choices.All(x=>x.Id!=selectedSectionId)) selectedSectionId=choices.Count>0?choices[0].Id:0;
            loadingBulkSections=true;
            // The try/finally ensures that an exception during binding cannot leave the guard flag
            // set and later selection changes ignored.
            try{SectionPicker.ItemsSource=choices;SectionPicker.SelectedValue=selectedSectionId;BulkSectionPicker.ItemsSource=choices;BulkSectionPicker.SelectedValue=selectedSectionId;}
            finally{loadingBulkSections=false;}
            // Tabs are rebuilt from scratch on every call, so handlers from earlier calls are
            // discarded together with their old buttons.
            SectionTabs.Children.Clear();
            // Each tab captures its own id and this call's choices list; the active tab is drawn
            // red with white text.
            foreach(var s in choices){var id=s.Id;bool active=id==selectedSectionId;
                var b=new Button{
                    Content=s.Name.ToUpperInvariant(),
                    Padding=new Thickness(14,8,14,8),
                    Margin=new Thickness(0,0,8,0),
                    FontWeight=FontWeights.Bold,
                    Background=active?new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(220,38,38)):System.Windows.Media.Brushes.White,
                    Foreground=active?System.Windows.Media.Brushes.White:new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(74,33,15)),
                    Style=(Style)FindResource("GalrelixSectionTabButton")
                };
                // Clicking a tab switches section and reloads; LoadSections replaces the very
                // button whose handler is running.
                b.Click+=(_,_)=>{selectedSectionId=id;LoadSections();LoadTables();ResetForm();};
                b.AllowDrop=true;
                b.PreviewMouseLeftButtonDown+=(_,e)=>sectionDragStart=e.GetPosition(b);
                // A drag starts only once the pointer moves past the system drag threshold on
                // either axis while the left button is held; the payload is this tab's section id
                // under a custom format.
                b.PreviewMouseMove+=(_,e)=>{if(e.LeftButton!=System.Windows.Input.MouseButtonState.Pressed)return;var p=e.GetPosition(b);if(Math.Abs(p.X-sectionDragStart.X)<SystemParameters.MinimumHorizontalDragDistance&&Math.Abs(p.Y-sectionDragStart.Y)<SystemParameters.MinimumVerticalDragDistance)return;DragDrop.DoDragDrop(b,new DataObject("GALRELIX_SECTION",id),System.Windows.DragDropEffects.Move);};
                // Only drags carrying a section id show a move effect, so table rows dragged from
                // the grid cannot be dropped on tabs.
                b.DragOver+=(_,e)=>{e.Effects=e.Data.GetDataPresent("GALRELIX_SECTION")?System.Windows.DragDropEffects.Move:System.Windows.DragDropEffects.None;e.Handled=true;};
                // Moves the dragged section to this tab's place in the current display order, then
                // rebuilds; failures are shown in a message box instead of being propagated.
                b.Drop+=(_,e)=>{if(!e.Data.GetDataPresent("GALRELIX_SECTION"))return;try{RestaurantSectionService.MoveDisplaySection(choices.Select(x=>x.Id),(int)e.Data.GetData("GALRELIX_SECTION"),id);LoadSections();LoadTables();}catch(Exception ex){MessageBox.Show("Bölüm sırası kaydedilemedi: "+ex.Message);}e.Handled=true;};
                SectionTabs.Children.Add(b);
            }
        }
        /// <summary>
        /// Switches to a section chosen from the bulk picker's list.
        /// </summary>
        void BulkSectionPicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores changes made during LoadSections, typed text that matches no item
            // (SelectedItem is then not a SectionChoice), and re-selection of the current section.
            if (loadingBulkSections || BulkSectionPicker.SelectedItem is not SectionChoice choice || choice.Id == selectedSectionId) return;
            selectedSectionId = choice.Id;
            LoadSections();
            LoadTables();
            ResetForm();
        }
        /// <summary>
        /// Validates the editable bulk picker's text, which may name an existing section or a new
        /// one; on success, name holds the trimmed text.
        /// </summary>
        bool TryReadBulkSectionName(out string name)
        {
            // The text is null-coalesced and trimmed, so whitespace-only input counts as empty.
            name = (BulkSectionPicker.Text ?? "").Trim();
            if (name.Length == 0 || name.Length > 45)
            {
                MessageBox.Show("Bölüm seçin veya en fazla 45 karakterli yeni bölüm adı yazın.","MASA İŞLEMLERİ",MessageBoxButton.OK,MessageBoxImage.Warning);
                return false;
            }
            // Both the dotted-İ and plain-I spellings are rejected, using an ordinal,
            // case-insensitive comparison.
            if (string.Equals(name, "SERVİS", StringComparison.OrdinalIgnoreCase) ||string.Equals(name, "SERVIS", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show("SERVİS bölümü masa eklemek için kullanılamaz.","MASA İŞLEMLERİ",MessageBoxButton.OK,MessageBoxImage.Warning);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Resolves a name to a section id and creates a row only when no visible section matches;
        /// created reports whether one was added. "Salon" in any case makes Salon visible again and
        /// returns 0.
        /// </summary>
        static int FindOrCreateBulkSection(AppDbContext db,string name,out bool created)
        {
            created = false;
            if (string.Equals(name, "Salon", StringComparison.OrdinalIgnoreCase))
            {
                RestaurantSectionService.SetSalonVisible(db, true);
                db.SaveChanges();
                return 0;
            }
            // The match runs in memory after ToList because it trims stored names and ignores
            // case; for example, a stored " Teras " matches typed "teras".
            var existing = RestaurantSectionService.VisibleSections(db).ToList().FirstOrDefault(x =>string.Equals(x.Name.Trim(), name, StringComparison.OrdinalIgnoreCase));
            if (existing != null) return existing.Id;
            var q = RestaurantSectionService.VisibleSections(db);
            // A new section goes after the last visible one: visible SortOrders 1, 2 and 4 give 5,
            // and none gives 1.
            int order = q.Any() ? q.Max(x => x.SortOrder) + 1 : 1;
            var section = new RestaurantSection { Name = name, SortOrder = order };
            db.RestaurantSections.Add(section);
            // Saving here fills section.Id before it is returned; when called inside BulkAdd's
            // transaction, this save is still undone if that transaction is not committed.
            db.SaveChanges();
            created = true;
            return section.Id;
        }
        /// <summary>
        /// Opens an existing section by name or creates it, then switches the view to it.
        /// </summary>
        void BulkCreateSection_Click(object sender, RoutedEventArgs e)
        {
            if (!TryReadBulkSectionName(out var name)) return;
            try
            {
                using var db = new AppDbContext();
                int sectionId = FindOrCreateBulkSection(db, name, out bool created);
                selectedSectionId = sectionId;
                LoadSections();
                LoadTables();
                ResetForm();
                MessageBox.Show(created ? $"{name} bölümü oluşturuldu ve açıldı." : $"{name} bölümü açıldı.","MASA İŞLEMLERİ");
            }
            catch(Exception ex){MessageBox.Show("Bölüm oluşturulamadı: "+ex.Message,"MASA İŞLEMLERİ",MessageBoxButton.OK,MessageBoxImage.Error);}
        }
        /// <summary>
        /// Deletes a section, or hides Salon, after moving its tables to a fallback section;
        /// orders, ids and history stay on the same tables.
        /// </summary>
        void BulkDeleteSection_Click(object sender,RoutedEventArgs e)
        {
            // The target is whatever name is typed or selected, matched trimmed and
            // case-insensitively against the picker's current items.
            var typedName = (BulkSectionPicker.Text ?? "").Trim();
            var choice = (BulkSectionPicker.ItemsSource as IEnumerable<SectionChoice>)?.FirstOrDefault(x =>
                string.Equals(x.Name.Trim(), typedName, StringComparison.OrdinalIgnoreCase));
            if(choice==null)
            {MessageBox.Show("Silmek için listeden var olan bir bölüm seçin.","BÖLÜM SİL", MessageBoxButton.OK,MessageBoxImage.Warning);return;}
            try
            {
                using var db=new AppDbContext();
                bool salon=choice.Id==0;
                // Deleting a Salon that is already hidden returns without any message.
                if(salon&&!RestaurantSectionService.IsSalonVisible(db)) return;
                // Only visible sections are searched, so a section that is no longer visible is
                // reported as already deleted.
                var sectionToDelete=salon?null:RestaurantSectionService.VisibleSections(db).FirstOrDefault(x=>x.Id==choice.Id);
                if(!salon&&sectionToDelete==null){MessageBox.Show("Bölüm daha önce silinmiş. Listeyi yenileyin.","BÖLÜM SİL");LoadSections();return;}
                // Tables move to the first remaining section in sort order; if none remain, they
                // go to Salon when it is visible, and otherwise targetId -1 signals that a new
                // section must be created inside the transaction.
                var remaining=RestaurantSectionService.VisibleSections(db).Where(x=>x.Id!=choice.Id).OrderBy(x=>x.SortOrder).ThenBy(x=>x.Id).ToList();
                // hasSalon is false when Salon itself is being deleted, so Salon is never its own
                // fallback.
                bool hasSalon=!salon&&RestaurantSectionService.IsSalonVisible(db);
                int targetId=remaining.Count>0?remaining[0].Id:hasSalon?0:-1;
                string targetName=remaining.Count>0?remaining[0].Name:hasSalon?"Salon":"Genel";
                var openIds=db.RestaurantOrders.Where(x=>x.IsOpen).Select(x=>x.RestaurantTableId).Distinct().ToList();
                var allTables=db.RestaurantTables.ToList();
                // For Salon, the list service decides which SectionId-0 tables are visible; that
                // set is used only to widen the selection below.
                HashSet<int> visibleIds=salon?RestaurantTableListService.VisibleTables(allTables,openIds).Where(x=>(x.SectionId??0)==0).Select(x=>x.Id).ToHashSet():new();
                // Salon's tables are non-service tables with a null or 0 SectionId that are stored
                // with an explicit 0, listed as visible, holding an open order, or inactive. A
                // null-SectionId table matching none of these is not moved. A real section takes
                // every table with its id, service tables included.
                var tables=salon?allTables.Where(x=>x.Area!="SERVİS"&&(x.SectionId??0)==0&&(x.SectionId!=null||visibleIds.Contains(x.Id)||openIds.Contains(x.Id)||!x.IsActive)).ToList():allTables.Where(x=>x.SectionId==choice.Id).ToList();
                var affectedIds=tables.Select(x=>x.Id).ToHashSet();
                // Open orders on the moved tables are only counted for the confirmation text; they
                // do not block deletion.
                int affectedOpen=openIds.Count(affectedIds.Contains);
                // The dialog defaults to No, so pressing Enter cancels.
                if(MessageBox.Show($"{choice.Name} bölümü silinsin mi?\n\n{tables.Count} masa {targetName} bölümüne taşınacak."+(affectedOpen>0?$"\n{affectedOpen} açık adisyon aynı masada devam edecek.":"")+"\n\nMasa kimlikleri, satışlar, ödemeler ve geçmiş kayıtlar silinmez.","BÖLÜM SİL",MessageBoxButton.YesNo,MessageBoxImage.Question,MessageBoxResult.No)!=MessageBoxResult.Yes) return;
                // The fallback section, the table moves and the removal commit together; if an
                // exception occurs before Commit, disposing the transaction rolls all of it back.
                using var transaction=db.Database.BeginTransaction();
                if(targetId<0)
                {
                    // Picks the first unused name among Genel, Genel 2, Genel 3 and so on;
                    // deleting the last section when it is itself named Genel creates Genel 2.
                    string restoredName="Genel"; int suffix=2; var names=RestaurantSectionService.VisibleSections(db).Select(x=>x.Name).ToList().ToHashSet(StringComparer.OrdinalIgnoreCase);
                    while(names.Contains(restoredName))restoredName="Genel "+suffix++;
                    // Saved first so the new section's id exists before any table points at it.
                    var restored=new RestaurantSection{Name=restoredName,SortOrder=1};db.RestaurantSections.Add(restored);db.SaveChanges();targetId=restored.Id;targetName=restoredName;
                }
                foreach(var t in tables) t.SectionId=targetId;
                // Salon has no row to remove, so it is only hidden.
                if(salon) RestaurantSectionService.SetSalonVisible(db,false); else db.RestaurantSections.Remove(sectionToDelete!);
                db.SaveChanges();transaction.Commit();
                // The view switches to the section that received the tables.
                selectedSectionId=targetId;
                LoadSections();LoadTables();ResetForm();
                CloudQrMenuService.TriggerSoon();
                MessageBox.Show($"{choice.Name} bölümü silindi. {tables.Count} masa {targetName} bölümüne taşındı. Adisyonlar korundu.","BÖLÜM SİL",MessageBoxButton.OK,MessageBoxImage.Information);
            }
            catch(Exception ex){MessageBox.Show("Bölüm silinemedi; kayıtlar korunuyor.\n\n"+ex.Message,"BÖLÜM SİL",MessageBoxButton.OK,MessageBoxImage.Error);}
        }
        /// <summary>
        /// Creates a section from NewSectionBox. Unlike the bulk path, an existing name is reported
        /// as a duplicate rather than opened, and Salon is only restored if it is hidden.
        /// </summary>
        void CreateSection_Click(object sender, RoutedEventArgs e)
        {
            var name=NewSectionBox.Text.Trim();
            if(string.IsNullOrWhiteSpace(name)||name.Length>45||string.Equals(name, "SERVİS", StringComparison.OrdinalIgnoreCase) ||string.Equals(name, "SERVIS", StringComparison.OrdinalIgnoreCase))
            {MessageBox.Show("En fazla 45 karakterli ve SERVİS dışında bir bölüm adı giriniz.");return;}
            using var db=new AppDbContext();
            if(string.Equals(name,"Salon",StringComparison.OrdinalIgnoreCase))
            {
                if(RestaurantSectionService.IsSalonVisible(db)){MessageBox.Show("Bu bölüm zaten var.");return;}
                RestaurantSectionService.SetSalonVisible(db,true);db.SaveChanges(); selectedSectionId=0;
            }
            else
            {
                if(RestaurantSectionService.VisibleSections(db).AsEnumerable().Any(x=>string.Equals(x.Name.Trim(),name,StringComparison.OrdinalIgnoreCase))){MessageBox.Show("Bu bölüm zaten var.");return;}
                var q=RestaurantSectionService.VisibleSections(db);
                // Same rule as the bulk path: one past the highest visible SortOrder, or 1 when
                // there is none.
                int order=q.Any()?q.Max(x=>x.SortOrder)+1:1;
                var s=new RestaurantSection{Name=name,SortOrder=order};db.RestaurantSections.Add(s);db.SaveChanges(); selectedSectionId=s.Id;
            }
            NewSectionBox.Clear();LoadSections();LoadTables();ResetForm();
        }
        void LoadTables()
        {
            using var db = new AppDbContext();
            var open=db.RestaurantOrders.Where(x=>x.IsOpen).Select(x=>x.RestaurantTableId).Distinct().ToList();
            // Tables are sorted by SortOrder, then Name, then Id, and passed with the ids of
            // tables that have open orders to VisibleTables before the section filter runs.
            loadedRows=RestaurantTableListService.VisibleTables(db.RestaurantTables.Where(x=>x.Area!="SERVİS")
                .OrderBy(x=>x.SortOrder).ThenBy(x=>x.Name).ThenBy(x=>x.Id).ToList(),open);
            // A null and a 0 SectionId both map to Salon.
            loadedRows=loadedRows.Where(t=>(t.SectionId??0)==selectedSectionId).ToList();
            TablesGrid.ItemsSource=null;
            TablesGrid.ItemsSource=loadedRows;
            CountText.Text=$"{loadedRows.Count} masa";
        }
        /// <summary>
        /// Puts the form into create mode for the current section.
        /// </summary>
        void ResetForm()
        {
            selectedId=null;
            FormTitle.Text="YENİ MASA EKLE";
            NameBox.Text=""; NoteBox.Text="";
            ActiveBox.IsChecked=true;
            // Clearing the grid selection raises TablesGrid_SelectionChanged, which returns early
            // because SelectedItem is null.
            TablesGrid.SelectedItem=null;
            SectionPicker.SelectedValue=selectedSectionId;
            NameBox.Focus();
        }
        /// <summary>
        /// Loads the selected row into the form for editing; a null SectionId shows as Salon.
        /// </summary>
        void TablesGrid_SelectionChanged(object sender,SelectionChangedEventArgs e)
        {
            if(TablesGrid.SelectedItem is not RestaurantTable t) return;
            selectedId=t.Id;
            FormTitle.Text="MASAYI DÜZENLE";
            NameBox.Text=t.Name; NoteBox.Text=t.Note??"";
            ActiveBox.IsChecked=t.IsActive;
            SectionPicker.SelectedValue=t.SectionId??0;
        }
        void New_Click(object sender, RoutedEventArgs e) => ResetForm();
        /// <summary>
        /// Creates or updates one table after checking that its section exists and that no visible
        /// table in it has the same name.
        /// </summary>
        void Save_Click(object sender, RoutedEventArgs e)
        {
            var name=NameBox.Text.Trim();
            if(string.IsNullOrWhiteSpace(name)){MessageBox.Show("Masa adını giriniz.","MASA İŞLEMLERİ",MessageBoxButton.OK,MessageBoxImage.Warning);return;}
            using var db = new AppDbContext();
            bool isNew=selectedId==null;
            RestaurantTable t;
            // Find returns null if the table was deleted elsewhere, and the form then resets. A
            // new table is added to the context before validation, but on later early returns the
            // context is disposed without SaveChanges, so nothing is written.
            if(selectedId!=null){t=db.RestaurantTables.Find(selectedId.Value)!;if(t==null){ResetForm();LoadTables();return;}}
            else {t=new RestaurantTable();db.RestaurantTables.Add(t);}
            // Uses the current section when the picker holds no int value.
            int sectionId=SectionPicker.SelectedValue is int sid?sid:selectedSectionId;
            // Id 0 is Salon and needs no section row.
            if(sectionId!=0&&!db.RestaurantSections.Any(x=>x.Id==sectionId)){MessageBox.Show("Bölüm bulunamadı.");return;}
            // Names are compared trimmed and case-insensitively among tables the list service
            // reports visible in the target section, skipping the table being edited.
            if(RestaurantTableListService.VisibleTables(db.RestaurantTables.Where(x=>x.Area!="SERVİS").ToList(),
                db.RestaurantOrders.Where(x=>x.IsOpen).Select(x=>x.RestaurantTableId).ToList()).Any(x=>(x.SectionId??0)==sectionId&&x.Id!=t.Id&&string.Equals(x.Name.Trim(),name,StringComparison.OrdinalIgnoreCase)))
            {MessageBox.Show("Bu bölümde aynı isimli masa mevcut.");return;}
            // A new table goes to the end of its section: existing SortOrders 1 to 7 give 8. Area
            // "Salon" keeps it inside the non-service filters.
            if(isNew) {var q=db.RestaurantTables.Where(x=>(x.SectionId??0)==sectionId&&x.Area!="SERVİS");t.SortOrder=q.Any()?q.Max(x=>x.SortOrder)+1:1;t.Area="Salon";}
            // Salon is stored as null for new tables but as 0 for existing ones; both read as
            // Salon wherever ?? 0 is used.
            t.SectionId=sectionId==0?(isNew?null:(int?)0):sectionId;t.Name=name;t.Note=NoteBox.Text.Trim();t.IsActive=ActiveBox.IsChecked==true;
            db.SaveChanges();
            CloudQrMenuService.TriggerSoon();selectedSectionId=sectionId;
            LoadSections();LoadTables();ResetForm();
            MessageBox.Show("Masa kaydedildi.","MASA İŞLEMLERİ");
        }
        /// <summary>
        /// Returns false if the table has an open order or the user declines. A table with any
        /// order history is only deactivated, and any other table is removed; the caller saves.
        /// </summary>
        bool DeleteOne(AppDbContext db,RestaurantTable t,bool ask)
        {
            if(db.RestaurantOrders.Any(x=>x.RestaurantTableId==t.Id&&x.IsOpen)) return false;
            if(db.RestaurantOrders.Any(x=>x.RestaurantTableId==t.Id)){t.IsActive=false;return true;}
            if(ask&&MessageBox.Show(t.Name+" tamamen silinsin mi?","MASA SİL",MessageBoxButton.YesNo,MessageBoxImage.Question)!=MessageBoxResult.Yes)return false;
            db.RestaurantTables.Remove(t);return true;
        }
        /// <summary>
        /// Moves the selected table to another section chosen in a small modal dialog, keeping its
        /// id and orders.
        /// </summary>
        void MoveSelectedTable_Click(object sender, RoutedEventArgs e)
        {
            // Reads from loadedRows, so only a table listed in the current section can be moved.
            var row = loadedRows.FirstOrDefault(x => x.Id == selectedId);
            if (row == null) { MessageBox.Show("Önce listeden taşınacak masayı seçin.", "MASA TAŞI"); return; }
            using var db = new AppDbContext();
            var destinations = new List<SectionChoice>();
            if (RestaurantSectionService.IsSalonVisible(db)) destinations.Add(new SectionChoice { Id = 0, Name = "Salon" });
            destinations.AddRange(RestaurantSectionService.VisibleSections(db).OrderBy(x => x.SortOrder).ThenBy(x => x.Id).Select(x => new SectionChoice { Id = x.Id, Name = x.Name }).ToList());
            // The table's own section is left out of the destinations.
            destinations = destinations.Where(x => x.Id != (row.SectionId ?? 0)).ToList();
            if (destinations.Count == 0) { MessageBox.Show("Taşımak için önce başka bir bölüm oluşturun.", "MASA TAŞI"); return; }
            var dialog = new Window { Title = "MASAYI BAŞKA BÖLÜME TAŞI", Owner = Window.GetWindow(this), WindowStartupLocation = WindowStartupLocation.CenterOwner, Width = 400, Height = 205, ResizeMode = ResizeMode.NoResize, Background = System.Windows.Media.Brushes.White };
            var stack = new StackPanel { Margin = new Thickness(20) };
            stack.Children.Add(new TextBlock { Text = row.Name + " (#" + row.Id + ") için hedef bölüm:", Margin = new Thickness(0, 0, 0, 10), FontWeight = FontWeights.Bold });
            var combo = new ComboBox { Height = 37, ItemsSource = destinations, DisplayMemberPath = "Name", SelectedValuePath = "Id", SelectedIndex = 0 };
            stack.Children.Add(combo);
            var ok = new Button { Content = "BU BÖLÜME TAŞI", Height = 38, Margin = new Thickness(0, 15, 0, 0), Background = System.Windows.Media.Brushes.DarkOrange, Foreground = System.Windows.Media.Brushes.White, FontWeight = FontWeights.Bold };
            // Setting DialogResult closes the modal dialog; closing it any other way gives a
            // result that is not true.
            ok.Click += (_, _) => { dialog.DialogResult = true; };
            stack.Children.Add(ok); dialog.Content = stack;
            // The context opened above stays open while the dialog is shown and is reused
            // afterwards.
            if (dialog.ShowDialog() != true || combo.SelectedValue is not int targetId) return;

            var table = db.RestaurantTables.Find(row.Id);
            if (table == null) { MessageBox.Show("Masa bulunamadı."); return; }
            // GetValueOrDefault maps null to 0, so the duplicate check treats Salon tables
            // correctly when targetId is 0.
            if (RestaurantTableListService.VisibleTables(db.RestaurantTables.Where(x => x.Area != "SERVİS").ToList(),
                db.RestaurantOrders.Where(x => x.IsOpen).Select(x => x.RestaurantTableId).ToList()).Any(x =>
                    x.Id != table.Id && x.SectionId.GetValueOrDefault() == targetId &&
                    string.Equals(x.Name.Trim(), table.Name.Trim(), StringComparison.OrdinalIgnoreCase)))
            { MessageBox.Show("Hedef bölümde aynı isimde masa var. Önce masalardan birinin adını değiştirin.", "MASA TAŞI"); return; }
            var sectionTables = db.RestaurantTables.Where(x => (x.SectionId ?? 0) == targetId && x.Area != "SERVİS");
            // Appended after the target section's last table; a maximum SortOrder of 12 gives 13.
            table.SortOrder = sectionTables.Any() ? sectionTables.Max(x => x.SortOrder) + 1 : 1;
            // Moving to Salon stores null.
            table.SectionId = targetId == 0 ? null : targetId;
            table.Area = "Salon";
            db.SaveChanges(); CloudQrMenuService.TriggerSoon(); selectedSectionId = targetId;
            LoadSections(); LoadTables(); ResetForm();
            MessageBox.Show("Masa taşındı. Açık adisyon ve geçmiş kayıtlar aynı masaya bağlı kaldı.", "MASA TAŞI");
        }
        /// <summary>
        /// Deletes the selected table or, if it has order history, deactivates it; tables with an
        /// open order are refused.
        /// </summary>
        void Delete_Click(object sender, RoutedEventArgs e)
        {
            if(selectedId==null){MessageBox.Show("Önce listeden bir masa seçiniz.");return;}
            using var db = new AppDbContext();
            var t=db.RestaurantTables.Find(selectedId.Value);
            if(t==null)return;
            // The open-order case is reported here, because DeleteOne would only return false
            // silently.
            if(db.RestaurantOrders.Any(x=>x.RestaurantTableId==t.Id&&x.IsOpen)){MessageBox.Show("Bu masada açık adisyon var. Önce adisyonu kapatın veya başka masaya taşıyın.","MASA SİLİNEMEZ");return;}
            bool hasHistory=db.RestaurantOrders.Any(x=>x.RestaurantTableId==t.Id);
            // Only tables without history ask for confirmation, since only those are removed
            // outright.
            if(!DeleteOne(db,t,!hasHistory))return;
            db.SaveChanges();CloudQrMenuService.TriggerSoon();LoadTables();ResetForm();
            if(hasHistory)MessageBox.Show("Geçmiş adisyon bulunduğu için masa PASİF duruma alındı.","MASA PASİF");
        }
        /// <summary>
        /// Toggles the checkboxes: if any row is unchecked, all become checked, otherwise all are
        /// cleared; Items.Refresh redraws the rows.
        /// </summary>
        void SelectAll_Click(object sender,RoutedEventArgs e)
        {
            bool anyUnselected=loadedRows.Any(x=>!x.BulkSelected);
            foreach(var x in loadedRows)x.BulkSelected=anyUnselected;
            TablesGrid.Items.Refresh();
        }
        void BulkDelete_Click(object sender,RoutedEventArgs e)
        {
            // Commits a checkbox edit still pending in the grid, so the last click reaches
            // BulkSelected before the ids are read.
            TablesGrid.CommitEdit(DataGridEditingUnit.Cell,true);
            TablesGrid.CommitEdit(DataGridEditingUnit.Row,true);
            var ids=loadedRows.Where(x=>x.BulkSelected).Select(x=>x.Id).ToList();
            if(ids.Count==0){MessageBox.Show("Toplu işlem için soldaki kutulardan masa seçiniz.");return;}
            if(MessageBox.Show($"Seçili {ids.Count} masa silinsin / geçmişi varsa pasife alınsın mı?\n\nAçık adisyonlu masalar atlanacaktır.","TOPLU MASA SİL",MessageBoxButton.YesNo,MessageBoxImage.Question)!=MessageBoxResult.Yes)return;
            using var db=new AppDbContext();
            var items=db.RestaurantTables.Where(x=>ids.Contains(x.Id)).ToList();
            int done=0,skipped=0;
            // With ask set to false, DeleteOne fails only on an open order, so skipped counts
            // exactly those tables.
            foreach(var x in items)if(DeleteOne(db,x,false))done++;else skipped++;
            db.SaveChanges();CloudQrMenuService.TriggerSoon();LoadTables();ResetForm();
            MessageBox.Show($"{done} masa işlendi."+(skipped>0?$"\n{skipped} açık adisyonlu masa atlandı.":""),"TOPLU MASA İŞLEMİ");
        }
        /// <summary>
        /// Adds a numbered run of tables to a section chosen or created by name, skipping names
        /// already present.
        /// </summary>
        void BulkAdd_Click(object sender,RoutedEventArgs e)
        {
            var prefix=BulkPrefixBox.Text.Trim();
            if(string.IsNullOrWhiteSpace(prefix)){MessageBox.Show("Masa adı öneki giriniz. Örnek: İÇ-");return;}
            // The range is inclusive and limited to 301 names: 1 to 301 passes, while 0 to 301 is
            // rejected.
            if(!int.TryParse(BulkStartBox.Text,out int start)||!int.TryParse(BulkEndBox.Text,out int end)||start<0||end<start||end-start>300){MessageBox.Show("Başlangıç/bitiş değerlerini kontrol edin. Tek seferde en fazla 301 masa eklenebilir.");return;}
            if(!TryReadBulkSectionName(out var bulkSectionName)) return;
            bool saved=false;
            try
            {
                using var db=new AppDbContext();
                // One transaction covers section creation and all new tables, so a failure before
                // Commit keeps neither.
                using var transaction=db.Database.BeginTransaction();
                int sectionId=FindOrCreateBulkSection(db,bulkSectionName,out bool created);
                // Holds visible names in the target section; each new name is added too, so a name
                // is never created twice.
                var existingNames=new HashSet<string>(RestaurantTableListService.VisibleTables(db.RestaurantTables.Where(x=>x.Area!="SERVİS").ToList(),
                    db.RestaurantOrders.Where(x=>x.IsOpen).Select(x=>x.RestaurantTableId).ToList())
                    .Where(x=>(x.SectionId??0)==sectionId).Select(x=>x.Name.Trim()),StringComparer.OrdinalIgnoreCase);
                var sectionTables=db.RestaurantTables.Where(x=>(x.SectionId??0)==sectionId&&x.Area!="SERVİS");
                int baseOrder=sectionTables.Any()?sectionTables.Max(x=>x.SortOrder)+1:1;
                int added=0,skipped=0;
                for(int n=start;n<=end;n++)
                {
                    // The number has no padding; for example, prefix "İÇ-" with 1 to 3 gives İÇ-1,
                    // İÇ-2 and İÇ-3.
                    var name=prefix+n.ToString();
                    if(!existingNames.Add(name)){skipped++;continue;}
                    // baseOrder advances only for added tables, so skipped names leave no gaps in
                    // SortOrder.
                    db.RestaurantTables.Add(new RestaurantTable{Name=name,Area="Salon",SectionId=sectionId==0?null:sectionId,SortOrder=baseOrder++,IsActive=true});
                    added++;
                }
                // saved lets the error message distinguish a failed save from a failure while
                // refreshing afterwards.
                db.SaveChanges();transaction.Commit();saved=true;
                selectedSectionId=sectionId;
                LoadSections();LoadTables();ResetForm();CloudQrMenuService.TriggerSoon();
                MessageBox.Show((created?$"{bulkSectionName} bölümü oluşturuldu ve açıldı.\n":$"{bulkSectionName} bölümü açıldı.\n")+$"{added} masa oluşturuldu."+(skipped>0?$"\n{skipped} mevcut masa atlandı.":""),"TOPLU MASA EKLE");
            }
            catch(Exception ex)
            {
                MessageBox.Show((saved?"Masalar kaydedildi ancak ekran yenilenirken hata oluştu. Yeniden açarak kontrol edin.\n\n":"Toplu masa ekleme tamamlanamadı. Hiçbir yeni masa kaydedilmedi.\n\n")+ex.Message,"TOPLU MASA EKLE",MessageBoxButton.OK,MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Start point for dragging grid rows, kept separate from the section tab drag.
        /// </summary>
        Point dragStart = new();

        private void TablesGrid_PreviewMouseLeftButtonDown(object sender,System.Windows.Input.MouseButtonEventArgs e)
        {
            dragStart=e.GetPosition(TablesGrid);
            // Remembers the row under the pointer; it is null when the press is outside any row,
            // which prevents a drag.
            draggedTable=FindParent<DataGridRow>((DependencyObject)e.OriginalSource)?.Item as RestaurantTable;
        }
        RestaurantTable draggedTable = null;

        /// <summary>
        /// Starts a row drag once the pointer passes the system threshold with the left button
        /// held.
        /// </summary>
        private void TablesGrid_MouseMove(object sender,System.Windows.Input.MouseEventArgs e)
        {
            if(e.LeftButton!=System.Windows.Input.MouseButtonState.Pressed || draggedTable == null )
                return;

            var pos=e.GetPosition(TablesGrid);
            if(Math.Abs(pos.X-dragStart.X)<SystemParameters.MinimumHorizontalDragDistance&&Math.Abs(pos.Y-dragStart.Y)<SystemParameters.MinimumVerticalDragDistance)
                return;

            // The table object itself is the payload, so Drop reads it back by its type.
            DragDrop.DoDragDrop(
                TablesGrid,
                draggedTable,
                System.Windows.DragDropEffects.Move
            );
        }
        /// <summary>
        /// Reorders tables within the current section by dropping one row onto another.
        /// </summary>
        private void TablesGrid_Drop(object sender,DragEventArgs e)
        {
            var data=e.Data.GetData(typeof(RestaurantTable));

            if(data is not RestaurantTable source)
                return;

            var targetRow=FindParent<DataGridRow>(
                (DependencyObject)e.OriginalSource
            );

            if(targetRow?.Item is not RestaurantTable target)
                return;

            if(target.Id==source.Id)
                return;

            using var db=new AppDbContext();

            // Reloads from the database with the same ordering and filter as LoadTables, so
            // positions follow the visible order.
            var openIds=db.RestaurantOrders.Where(x=>x.IsOpen).Select(x=>x.RestaurantTableId).Distinct().ToList();
            var tables=RestaurantTableListService.VisibleTables(db.RestaurantTables.Where(x=>x.Area!="SERVİS").OrderBy(x=>x.SortOrder).ThenBy(x=>x.Name).ThenBy(x=>x.Id).ToList(),openIds);
            tables=tables.Where(t=>(t.SectionId??0)==selectedSectionId).ToList();
            // Sürükleme görünür sıraya göre yapıldı; yine de yalnızca aynı gerçek bölümdeki masalar kabul edilir.
            if((source.SectionId??0) != selectedSectionId || (target.SectionId??0) != selectedSectionId)
                return;
            var sourceInList=tables.First(x=>x.Id==source.Id);

            // The source always lands just before the target: dragging D onto B in [A, B, C, D]
            // removes D, finds B at index 1 and gives [A, D, B, C].
            tables.Remove(sourceInList);

            int targetIndex=tables.FindIndex(x=>x.Id==target.Id);
            if(targetIndex<0)
                return;

            tables.Insert(targetIndex,sourceInList);

            // Renumbers every listed table from 1 to n on tracked entities, so one SaveChanges
            // stores the order; tables the service does not list keep their old SortOrder.
            for(int i=0;i<tables.Count;i++)
            {
                tables[i].SortOrder=i+1;
            }

            db.SaveChanges();
            CloudQrMenuService.TriggerSoon();
            LoadTables();
        }

        // Walks up the visual tree to the nearest T, or null.
        private static T FindParent<T>(DependencyObject child) where T : DependencyObject
        {
            // Visual and Visual3D nodes climb through their visual parent; other elements, such as
            // content elements inside a cell, climb through their logical parent instead.
            while(child!=null && child is not T)
                child=child is System.Windows.Media.Visual || child is System.Windows.Media.Media3D.Visual3D ? System.Windows.Media.VisualTreeHelper.GetParent(child) : LogicalTreeHelper.GetParent(child);
            return child as T;
        }
    }
}
