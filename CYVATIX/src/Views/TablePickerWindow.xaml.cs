/*
 * Shows a dialog for picking one restaurant table, with tabs per visible section and a button per
 * table coloured by whether it has an open order. The constructor stores the exclusion and
 * occupancy filters, then LoadTables rebuilds the tabs and table buttons from a new database
 * context. Clicking a tab changes selectedSectionId and rebuilds everything. Clicking a table
 * re-reads it, fills SelectedTableId and SelectedTableName, and closes the dialog with a true
 * result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CYVATIX.Data;
using CYVATIX.Models;
using CYVATIX.Services;

namespace CYVATIX.Views
{
    public partial class TablePickerWindow : Window
    {
        private readonly int excludedTableId;
        /// <summary>
        /// If both this and onlyOccupied are true, every table is skipped, because each table is
        /// either occupied or not.
        /// </summary>
        private readonly bool onlyEmpty;
        private readonly bool onlyOccupied;
        /// <summary>
        /// Zero stands for the Salon tab, which holds tables whose SectionId is null, since
        /// GetValueOrDefault turns null into 0.
        /// </summary>
        private int selectedSectionId;

        /// <summary>
        /// Stays 0, with an empty name, unless a table click succeeds.
        /// </summary>
        public int SelectedTableId { get; private set; }
        public string SelectedTableName { get; private set; } = "";

        public TablePickerWindow(string title, int excludedTableId = 0, bool onlyEmpty = false, bool onlyOccupied = false)
        {
            InitializeComponent();
            this.excludedTableId = excludedTableId;
            this.onlyEmpty = onlyEmpty;
            this.onlyOccupied = onlyOccupied;
            TitleText.Text = title;
            Title = title;
            LoadTables();
        }

        private void LoadTables()
        {
            using AppDbContext db = new();
            List<RestaurantSection> sections = [.. RestaurantSectionService.VisibleSections(db).OrderBy(x => x.SortOrder).ThenBy(x => x.Id)];
            bool salonVisible = RestaurantSectionService.IsSalonVisible(db);
            // Moves the selection when Salon is hidden but selected, or when the chosen section is
            // no longer visible. It falls back to Salon if visible, else the first section, else
            // 0.
            if ((!salonVisible && selectedSectionId == 0) ||
                (selectedSectionId != 0 && sections.All(x => x.Id != selectedSectionId)))
                selectedSectionId = salonVisible ? 0 : sections.FirstOrDefault()?.Id ?? 0;
            SectionTabs.Children.Clear();
            if (salonVisible)
                AddSectionTab("Salon", 0);
            foreach (RestaurantSection section in sections)
                AddSectionTab(section.Name, section.Id);

            // A table counts as occupied when any open order points to it.
            HashSet<int> occupiedIds = db.RestaurantOrders.Where(x => x.IsOpen).Select(x => x.RestaurantTableId).ToHashSet();
            // Section and exclusion filters run after VisibleTables, which is given the occupied
            // ids.
            List<RestaurantTable> tables = RestaurantTableListService.VisibleTables([.. db.RestaurantTables.Where(x => x.IsActive && x.Area != "SERVİS").OrderBy(x => x.SortOrder).ThenBy(x => x.Name).ThenBy(x => x.Id)], occupiedIds)
                .Where(x => x.Id != excludedTableId && x.SectionId.GetValueOrDefault() == selectedSectionId)
                .ToList();
            TablePanel.Children.Clear();
            // Names are compared trimmed and case-insensitively. For example, "A1" and "a1 " both
            // get " (#id)" appended. This runs before the occupancy filter, so a suffix can appear
            // even when the other copy is hidden.
            HashSet<int> duplicateTableIds = tables
                .GroupBy(t => t.Name.Trim(), StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Count() > 1)
                .SelectMany(g => g.Select(t => t.Id))
                .ToHashSet();
            foreach (RestaurantTable table in tables)
            {
                bool occupied = occupiedIds.Contains(table.Id);
                if ((onlyEmpty && occupied) || (onlyOccupied && !occupied)) continue;
                string duplicateSuffix = duplicateTableIds.Contains(table.Id) ? $" (#{table.Id})" : "";
                Button btn = new()
                {
                    Tag = table.Id,
                    Content = table.Name + duplicateSuffix + "\n" + (occupied ? "DOLU" : "BOŞ"),
                    Width = 140,
                    Height = 88,
                    Margin = new Thickness(5),
                    FontWeight = FontWeights.Bold,
                    FontSize = 15,
                    Background = new SolidColorBrush(occupied ? Color.FromRgb(254, 226, 226) : Color.FromRgb(220, 252, 231)),
                    Foreground = new SolidColorBrush(Color.FromRgb(30, 41, 59)),
                    BorderBrush = new SolidColorBrush(occupied ? Color.FromRgb(248, 113, 113) : Color.FromRgb(74, 222, 128))
                };
                btn.Click += Table_Click;
                TablePanel.Children.Add(btn);
            }
        }

        private void AddSectionTab(string name, int id)
        {
            bool selected = id == selectedSectionId;
            Button tab = new()
            {
                Content = name.ToUpperInvariant(),
                Padding = new Thickness(13, 7, 13, 7),
                Margin = new Thickness(0, 0, 7, 4),
                FontWeight = FontWeights.Bold,
                Background = selected ? new SolidColorBrush(Color.FromRgb(234, 88, 12)) : Brushes.White,
                Foreground = selected ? Brushes.White : new SolidColorBrush(Color.FromRgb(100, 60, 40))
            };
            // Each tab's handler captures its own id. The full reload is needed because tab
            // colours are only set when the tabs are created.
            tab.Click += (_, _) => { selectedSectionId = id; LoadTables(); };
            SectionTabs.Children.Add(tab);
        }

        private void Table_Click(object s, RoutedEventArgs e)
        {
            // Tag holds the table Id set in LoadTables.
            if (s is not Button { Tag: int id }) return;
            using AppDbContext db = new();
            // If the table was deleted since loading, the click does nothing and the dialog stays
            // open.
            RestaurantTable? table = db.RestaurantTables.Find(id);
            if (table == null) return;
            SelectedTableId = id;
            SelectedTableName = table.Name;
            // Setting DialogResult closes a window shown with ShowDialog.
            DialogResult = true;
        }

        private void Cancel_Click(object s, RoutedEventArgs e) => DialogResult = false;
    }
}
