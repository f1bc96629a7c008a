/*
 * Runs the stock screen: product cards with cost, profit and status, stock in/out movements, and
 * the recipe that links a sale product to its ingredients. Each loader opens its own AppDbContext,
 * reads fresh data and rebinds one grid or combo. Each save handler does the same, then reloads
 * the parts its change affects. RecipeStockService supplies recipe cost, estimated portions and
 * unit conversion, so the card grid and the recipe summary use the same figures. The
 * editingProductId field links a grid selection to the next card save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CYVATIX.Data;
using CYVATIX.Models;
using CYVATIX.Services;

namespace CYVATIX.Views
{
    public partial class StockView : UserControl
    {
        /// <summary>
        /// Zero means the card form creates a new product. Selecting a grid row sets the product's
        /// id here, and ClearStockCard resets it to zero.
        /// </summary>
        int editingProductId=0;
        public StockView(bool openRecipeTab = false)
        {
            InitializeComponent();
            LoadAll();
            // LoadAll has already filled every tab, so this only switches to the third tab (index
            // 2).
            if(openRecipeTab)MainTabs.SelectedIndex=2;
        }
        /// <summary>
        /// LoadRecipeProducts must run before LoadRecipe, because LoadRecipe reads the combo
        /// selection that LoadRecipeProducts restores.
        /// </summary>
        void LoadAll(){LoadStockCards();LoadProducts();LoadMovements();LoadRecipeProducts();LoadRecipe();}
        void LoadStockCards()
        {
            using var db=new AppDbContext();
            // OrderByDescending on the bool puts ingredients (true) before sale products, then
            // sorts by category and name.
            var products=db.Products.OrderByDescending(x=>x.IsIngredient).ThenBy(x=>x.Category).ThenBy(x=>x.Name).ToList();
            var rows=new List<StockCardRow>();
            foreach(var p in products)
            {
                var recipeCost=RecipeStockService.RecipeCost(db,p.Id);
                var estPortions=RecipeStockService.EstimatedPortions(db,p.Id);
                // A recipe cost above zero replaces the purchase price. Example: price 50, recipe
                // cost 20 gives a unit profit of 30; with recipe cost 0 and purchase price 40, the
                // unit profit is 10.
                decimal unitCost=recipeCost>0?recipeCost:p.PurchasePrice;
                decimal unitProfit=p.Price-unitCost;
                // Estimated portions stand in for stock when positive. In the first example above,
                // 10 portions give an expected profit of 30*10=300; a negative unit profit or
                // stock is clamped to 0, so a loss-making product adds nothing.
                decimal stockForProfit=estPortions>0?estPortions:p.Stock;
                // Only ingredients can be "TÜKENDİ" (stock at or below 0, checked first) or
                // "KRİTİK" (stock at or below MinStock); sale products are always "NORMAL".
                rows.Add(new StockCardRow{Id=p.Id,Name=p.Name,Type=p.IsIngredient?"Hammadde":"Satış Ürünü",Unit=p.Unit,PurchasePrice=p.PurchasePrice,SalePrice=p.Price,Stock=p.Stock,RecipeCost=recipeCost,EstimatedPortions=estPortions,UnitProfit=unitProfit,ExpectedProfit=Math.Max(0,unitProfit)*Math.Max(0,stockForProfit),Status=p.Stock<=0&&p.IsIngredient?"TÜKENDİ":(p.Stock<=p.MinStock&&p.IsIngredient?"KRİTİK":"NORMAL")});
            }
            StockGrid.ItemsSource=rows;
            // Inventory value covers every product, sale products included, at purchase price
            // times stock.
            InventoryValueText.Text=products.Sum(x=>x.Stock*x.PurchasePrice).ToString("N2")+" TL";
            ExpectedProfitText.Text=rows.Sum(x=>x.ExpectedProfit).ToString("N2")+" TL";
        }
        void LoadProducts()
        {
            using var db=new AppDbContext();
            MovementProductCombo.ItemsSource=db.Products.OrderBy(x=>x.Name).ToList();
            IngredientCombo.ItemsSource=db.Products.Where(x=>x.IsIngredient).OrderBy(x=>x.Name).ToList();
        }
        void LoadRecipeProducts()
        {
            using var db=new AppDbContext();
            // Replacing ItemsSource drops the selection, so the previous value is kept and put
            // back; if the product is no longer listed, nothing is selected.
            var oldId=RecipeProductCombo.SelectedValue as int?;
            RecipeProductCombo.ItemsSource=db.Products.Where(x=>!x.IsIngredient).OrderBy(x=>x.Name).ToList();
            if(oldId!=null)RecipeProductCombo.SelectedValue=oldId.Value;
        }
        void LoadMovements(){
            using var db=new AppDbContext();
            // Only the newest 1000 movements by Id are shown.
            MovementsGrid.ItemsSource=db.StockMovements.OrderByDescending(x=>x.Id)
                                        .Take(1000)
                                        .ToList();
        }
        void LoadRecipe()
        {
            // With no int selected, the grid is emptied and a prompt is shown in place of the
            // summary.
            if(!(RecipeProductCombo.SelectedValue is int productId)){RecipeGrid.ItemsSource=null;RecipeSummaryText.Text="Bir satış ürünü seçin.";return;}
            using(var db=new AppDbContext())
            {
                var items=db.RecipeItems.Where(x=>x.ProductId==productId).ToList();
                var rows=new List<RecipeRow>();
                // Recipe lines whose ingredient no longer exists are skipped. Cost uses the
                // quantity converted into the ingredient's own unit. Example: 250 of a gram-unit
                // line against a Kg ingredient priced 80 costs converted quantity times 80.
                foreach(var item in items){var ing=db.Products.Find(item.IngredientProductId); if(ing==null)continue; var used=RecipeStockService.ConvertQuantity(item.Quantity,item.Unit,ing.Unit); rows.Add(new RecipeRow{Id=item.Id,IngredientName=ing.Name,UsageText=item.Quantity.ToString("N3")+" "+item.Unit,StockDeductionText=used.ToString("N3")+" "+ing.Unit,CurrentStockText=ing.Stock.ToString("N3")+" "+ing.Unit,PurchasePrice=ing.PurchasePrice,Cost=used*ing.PurchasePrice});}
                RecipeGrid.ItemsSource=rows; var product=db.Products.Find(productId); var cost=rows.Sum(x=>x.Cost); var portions=RecipeStockService.EstimatedPortions(db,productId);
                // A missing product counts as price 0 in the profit figure.
                RecipeSummaryText.Text=$"Reçete maliyeti: {cost:N2} TL  •  Satış: {product?.Price:N2} TL  •  Porsiyon kârı: {(product?.Price??0)-cost:N2} TL  •  Mevcut hammaddelerle yaklaşık: {portions:N0} porsiyon";
            }
        }
        /// <summary>
        /// A dot with no culture decimal separator is read as the decimal point under invariant
        /// culture; otherwise try the current culture first, then read a comma as the decimal
        /// point under invariant culture, so "12,5" gives 12.5 either way.
        /// </summary>
        static bool TryDecimal(string text,out decimal value) => (System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator!="."&&text.Contains(".")&&!text.Contains(System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator)&&decimal.TryParse(text,System.Globalization.NumberStyles.Number,System.Globalization.CultureInfo.InvariantCulture,out value))||decimal.TryParse(text,System.Globalization.NumberStyles.Number,System.Globalization.CultureInfo.CurrentCulture,out value)||decimal.TryParse(text.Replace(',','.'),System.Globalization.NumberStyles.Number,System.Globalization.CultureInfo.InvariantCulture,out value);
        /// <summary>
        /// Returns an empty string when the selection is not a ComboBoxItem or has no content.
        /// </summary>
        string SelectedText(ComboBox box) => (box.SelectedItem as ComboBoxItem)?.Content?.ToString()??"";
        void SaveStockCard_Click(object sender,RoutedEventArgs e)
        {
            var name=StockNameBox.Text.Trim();
            if(string.IsNullOrWhiteSpace(name)){MessageBox.Show("Ürün / hammadde adı girin.");return;}
            // All four fields must parse and be zero or more; evaluation stops at the first field
            // that fails.
            if(!TryDecimal(PurchasePriceBox.Text,out var purchase)||purchase<0||!TryDecimal(SalePriceBox.Text,out var sale)||sale<0||!TryDecimal(StockAmountBox.Text,out var amount)||amount<0||!TryDecimal(MinStockBox.Text,out var min)||min<0){MessageBox.Show("Fiyat, stok ve kritik stok alanlarını kontrol edin.");return;}
            using var db=new AppDbContext();
            Product p;
            if(editingProductId>0)p=db.Products.Find(editingProductId)??new Product();
            else{p=new Product{Barcode="STK"+DateTime.Now.ToString("yyyyMMddHHmmssfff")};db.Products.Add(p);}
            // IsIngredient is true only when the type combo text is exactly "Hammadde"; an empty
            // category falls back to "Hammadde".
            p.Name=name;p.Category=string.IsNullOrWhiteSpace(StockCategoryBox.Text)?"Hammadde":StockCategoryBox.Text.Trim();p.IsIngredient=SelectedText(StockTypeCombo)=="Hammadde";p.Unit=SelectedText(StockUnitCombo);p.PurchasePrice=purchase;p.Price=sale;p.Stock=amount;p.MinStock=min;
            db.SaveChanges();ClearStockCard();LoadAll();
        }
        void StockGrid_SelectionChanged(object sender,SelectionChangedEventArgs e)
        {
            if(!(StockGrid.SelectedItem is StockCardRow row))return;
            using var db=new AppDbContext();var p=db.Products.Find(row.Id);if(p==null)return;
            // Numbers are written with N2/N3 formatting, so group separators can appear;
            // TryDecimal reads them back with NumberStyles.Number.
            editingProductId=p.Id;StockNameBox.Text=p.Name;StockCategoryBox.Text=p.Category;PurchasePriceBox.Text=p.PurchasePrice.ToString("N2");SalePriceBox.Text=p.Price.ToString("N2");StockAmountBox.Text=p.Stock.ToString("N3");MinStockBox.Text=p.MinStock.ToString("N3");
            SelectCombo(StockTypeCombo,p.IsIngredient?"Hammadde":"Satış Ürünü");SelectCombo(StockUnitCombo,p.Unit);
        }
        /// <summary>
        /// Matching ignores case. If no item matches, the current selection is left unchanged.
        /// </summary>
        static void SelectCombo(ComboBox cb,string value){foreach(ComboBoxItem item in cb.Items.OfType<ComboBoxItem>()) if(string.Equals(item.Content?.ToString(),value,StringComparison.OrdinalIgnoreCase)){cb.SelectedItem=item;return;}}
        void ClearStockCard()
        {
            // Restores the new-card defaults: zero id, category "Hammadde", minimum stock 10, and
            // unit "Kg".
            editingProductId=0;StockNameBox.Clear();StockCategoryBox.Text="Hammadde";PurchasePriceBox.Clear();SalePriceBox.Clear();StockAmountBox.Clear();MinStockBox.Text="10";
            SelectCombo(StockTypeCombo,"Hammadde");SelectCombo(StockUnitCombo,"Kg");StockGrid.SelectedItem=null;
        }
        void ClearStockCard_Click(object sender,RoutedEventArgs e)=>ClearStockCard();
        /// <summary>
        /// Shows its own message box on failure, so callers only need to return.
        /// </summary>
        bool TryMovement(out Product? product,out decimal qty)
        {
            product=MovementProductCombo.SelectedItem as Product;qty=0;
            if(product==null){MessageBox.Show("Ürün / hammadde seçin.");return false;}
            if(!TryDecimal(MovementQuantityBox.Text,out qty)||qty<=0){MessageBox.Show("Geçerli miktar girin.");return false;}
            return true;
        }
        void StockIn_Click(object sender,RoutedEventArgs e)=>ApplyMovement(true);
        void StockOut_Click(object sender,RoutedEventArgs e)=>ApplyMovement(false);
        void ApplyMovement(bool isIn)
        {
            if(!TryMovement(out var product,out var qty)||product==null)return;
            using var db=new AppDbContext();var p=db.Products.Find(product.Id);if(p==null)return;
            // Stock-out is refused when it exceeds stock. Example: stock 5, out 7 is rejected; out
            // 5 leaves 0.
            if(!isIn && p.Stock<qty){MessageBox.Show("Yeterli stok yok.");return;}
            p.Stock+=isIn?qty:-qty;
            // The movement stores a signed quantity (negative for out), together with the product
            // name at that moment.
            db.StockMovements.Add(new StockMovement{ProductId=p.Id,ProductName=p.Name,Quantity=isIn?qty:-qty,Type=isIn?"Stok Giriş":"Stok Çıkış",Date=DateTime.Now});
            db.SaveChanges();MovementQuantityBox.Clear();LoadAll();
        }
        /// <summary>
        /// IsLoaded blocks this event while the constructor fills the combo, because LoadAll
        /// already calls LoadRecipe itself.
        /// </summary>
        void RecipeProductCombo_SelectionChanged(object sender,SelectionChangedEventArgs e){if(IsLoaded)LoadRecipe();}
        void AddRecipeItem_Click(object sender,RoutedEventArgs e)
        {
            if(!(RecipeProductCombo.SelectedValue is int productId)){MessageBox.Show("Önce satış ürünü seçin.");return;}
            if(!(IngredientCombo.SelectedValue is int ingredientId)){MessageBox.Show("Hammadde seçin.");return;}
            if(!TryDecimal(RecipeQuantityBox.Text,out var qty)||qty<=0){MessageBox.Show("Geçerli reçete miktarı girin.");return;}
            var unit=SelectedText(RecipeUnitCombo);
            using var db=new AppDbContext();
            // Each product and ingredient pair has at most one line; adding the same pair again
            // overwrites its quantity and unit.
            var item=db.RecipeItems.FirstOrDefault(x=>x.ProductId==productId&&x.IngredientProductId==ingredientId);
            if(item==null)db.RecipeItems.Add(new RecipeItem{ProductId=productId,IngredientProductId=ingredientId,Quantity=qty,Unit=unit});
            else{item.Quantity=qty;item.Unit=unit;}
            // Stock cards are reloaded because their recipe cost and expected profit depend on
            // this recipe.
            db.SaveChanges();RecipeQuantityBox.Clear();LoadRecipe();LoadStockCards();
        }
        void DeleteRecipeItem_Click(object sender,RoutedEventArgs e)
        {
            if(!(RecipeGrid.SelectedItem is RecipeRow row)){MessageBox.Show("Silinecek reçete satırını seçin.");return;}
            // A row already gone from the database is ignored, but the views still reload.
            using var db=new AppDbContext();var item=db.RecipeItems.Find(row.Id);if(item!=null){db.RecipeItems.Remove(item);db.SaveChanges();}
            LoadRecipe();LoadStockCards();
        }
        void Refresh_Click(object sender,RoutedEventArgs e)=>LoadAll();
        /// <summary>
        /// Display-only rows for the card grid, built fresh on each load and never saved.
        /// </summary>
        sealed class StockCardRow{public int Id{get;set;} public string Name{get;set;}="";public string Type{get;set;}="";public string Unit{get;set;}="";public decimal PurchasePrice{get;set;}public decimal SalePrice{get;set;}public decimal Stock{get;set;}public decimal RecipeCost{get;set;}public decimal EstimatedPortions{get;set;}public decimal UnitProfit{get;set;}public decimal ExpectedProfit{get;set;}public string Status{get;set;}="";}
        sealed class RecipeRow{public int Id{get;set;}public string IngredientName{get;set;}="";public string UsageText{get;set;}="";public string StockDeductionText{get;set;}="";public string CurrentStockText{get;set;}="";public decimal PurchasePrice{get;set;}public decimal Cost{get;set;}}
    }
}
