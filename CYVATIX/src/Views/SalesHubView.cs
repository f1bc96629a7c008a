/*
 * Hosts the sales tabs (tables, package, quick sale, online) and swaps the matching view into
 * HubContent. NavigateHub keeps a back history of up to ten earlier views, and TryGoBack pops it
 * without pushing. Saved sales-screen settings decide which tabs are visible and which view opens
 * first. Table, package and quick sales first require an open day session and a permission check.
 * The table tab's text and tooltip reflect the active SalesView's summary and are cleared when
 * tables are shown again.
 */
using CYVATIX.Data;
using CYVATIX.Models;
using CYVATIX.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace CYVATIX.Views {

public partial class SalesHubView: System.Windows.Controls.UserControl
{
    /// <summary>
    /// Earlier HubContent views, oldest first; the last entry is the target of the next back step.
    /// </summary>
    private readonly List<object> hubHistory = new();
    /// <summary>
    /// Set only while TryGoBack navigates, so the view being left is not pushed back onto the
    /// history.
    /// </summary>
    private bool hubGoingBack;

    public SalesHubView()
    {
        InitializeComponent();
        Loaded += (_, _) => ApplyResponsiveSalesTabs();
        SizeChanged += (_, _) => ApplyResponsiveSalesTabs();
        ApplySalesScreenSettings();
        var settings = SalesScreenSettingsService.Load();
        // Starting on the quick sale calls OpenQuick directly, skipping the counter-board check in
        // Quick_Click; if the guard in OpenPackage or OpenQuick fails, no view is shown.
        if (settings.ShowTables) ShowTables();
        else if (settings.ShowPackage) OpenPackage();
        else if (settings.ShowQuick) OpenQuick();
        else if (settings.ShowOnline) NavigateHub(new OnlineSalesDashboardView());
        else ShowTables();
    }

    private void NavigateHub(object view)
    {
        // Navigating to the view already shown does nothing, so no duplicate history entry is
        // made.
        if (ReferenceEquals(HubContent.Content, view))
            return;
        if (!hubGoingBack && HubContent.Content is object current)
        {
            hubHistory.Add(current);
            // The history is capped at ten by dropping the oldest entry.
            if (hubHistory.Count > 10)
                hubHistory.RemoveAt(0);
        }
        HubContent.Content = view;
    }

    public bool TryGoBack()
    {
        // Returns false when there is nothing to return to, leaving the host to handle the back
        // request.
        if (hubHistory.Count == 0) return false;
        var previous = hubHistory[^1];
        // A SalesView being left gets PrepareForBackNavigation before it is replaced.
        if (HubContent.Content is SalesView currentSale)
            currentSale.PrepareForBackNavigation();
        hubHistory.RemoveAt(hubHistory.Count - 1);
        hubGoingBack = true;
        try { NavigateHub(previous); }
        finally { hubGoingBack = false; }
        // The table summary belonged to the sale view being left, so it is cleared when going back
        // to the tables.
        if (previous is TablesView)
        {
            TableTabSummary.Text = "";
            TableTab.ToolTip = "MASA SATIŞ";
        }
        return true;
    }

    private void ApplyResponsiveSalesTabs()
    {
        var width = ActualWidth;
        // ActualWidth is 0 before layout; the Loaded and SizeChanged handlers call this again
        // later.
        if (width <= 0) return;
        // For example, a width of 800 gives font size 13 and a row height of 38; 1100 gives 16 and
        // 40.
        var fontSize = width < 620 ? 11 : width < 1000 ? 13 : 16;
        var buttons = new[] { TableTab, PackageTab, QuickTab, OnlineTab };
        // One grid column per visible tab, at least 1, so hidden tabs leave no gap.
        SalesTabsGrid.Columns = Math.Max(1, buttons.Count(b => b.Visibility == Visibility.Visible));
        SalesTabsRow.Height = new GridLength(width < 1050 ? 38 : 40);
        foreach (var button in buttons) button.FontSize = fontSize;
    }

    private void ApplySalesScreenSettings()
    {
        var settings = SalesScreenSettingsService.Load();
        TableTab.Visibility = settings.ShowTables ? Visibility.Visible : Visibility.Collapsed;
        PackageTab.Visibility = settings.ShowPackage ? Visibility.Visible : Visibility.Collapsed;
        QuickTab.Visibility = settings.ShowQuick ? Visibility.Visible : Visibility.Collapsed;
        OnlineTab.Visibility = settings.ShowOnline ? Visibility.Visible : Visibility.Collapsed;
        ApplyResponsiveSalesTabs();
    }
    private bool EnsureDayOpen()
    {
        using var c=new AppDbContext();
        bool open=c.DaySessions.Any(x=>x.IsOpen);
        if(!open) MessageBox.Show("Satış işlemi için önce GÜN BAŞI yapmalısınız.","GÜN KAPALI",MessageBoxButton.OK,MessageBoxImage.Warning);
        return open;
    }
    private int EnsureServiceTable(string name)
    {
        using var c=new AppDbContext();
        var t=c.RestaurantTables.FirstOrDefault(x=>x.Area=="SERVİS" && x.Name==name);
        // SortOrder 9990 plus the table count places service tables after the regular ones; the
        // new Id is available after SaveChanges.
        if(t==null){t=new RestaurantTable{Name=name,Area="SERVİS",SortOrder=9990+c.RestaurantTables.Count(),IsActive=true};c.RestaurantTables.Add(t);c.SaveChanges();}
        return t.Id;
    }
    private void ShowTables()
    {
        TableTabSummary.Text = "";
        TableTab.ToolTip = "MASA SATIŞ";
        NavigateHub(new TablesView(OpenTable));
    }
    private void ShowTableSummary(string summary)
    {
        TableTabSummary.Text = summary;
        TableTab.ToolTip = summary;
    }
    private void OpenTable(int id) 
    { 
        if (!EnsureDayOpen() || !PermissionService.Demand("sales")) return;
        var sales = new SalesView(id, ShowTables);
        // The tab mirrors the sale's live summary text for as long as that SalesView raises the
        // event.
        sales.TableSummaryChanged += ShowTableSummary;
        ShowTableSummary(sales.TableSummary);
        NavigateHub(sales);
    }
    public void OpenPackage(string phone = "", bool callerAutoOpen = false) 
    { 
        if (!EnsureDayOpen() || !PermissionService.Demand("package")) return;
        NavigateHub(new PackageServiceView(phone, callerAutoOpen));
    }
    private void OpenQuick() 
    { 
        if (!EnsureDayOpen() || !PermissionService.Demand("sales")) return;
        var id = EnsureServiceTable("Hızlı Satış");
        TableTabSummary.Text = "";
        TableTab.ToolTip = "MASA SATIŞ";
        // Every quick sale uses the same service table, which is created the first time it is
        // needed.
        NavigateHub(new SalesView(id, ShowTables, "Hızlı Satış")); 
    }
    private void Table_Click(object s, RoutedEventArgs e)=>ShowTables();
    private void Package_Click(object s, RoutedEventArgs e)=>OpenPackage();
    /// <summary>
    /// With the numerator on, the tab opens the staff counter board first; its "+ SİPARİŞ AL"
    /// starts the quick sale.
    /// </summary>
    private void Quick_Click(object s, RoutedEventArgs e)
    {
        if (CounterSettingsService.Load().Enabled) NavigateHub(new CounterOrdersView(OpenQuick));
        else OpenQuick();
    }

    private void Online_Click(object s,RoutedEventArgs e)=>NavigateHub(new OnlineSalesDashboardView());
}
}
