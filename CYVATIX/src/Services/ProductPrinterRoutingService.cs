/*
 * Routes restaurant order items to kitchen printers and stores the routing table as indented JSON
 * in the profile folder. Resolve checks a per-product printer first, then the product's category
 * printer, then a fallback. Both print methods call it only for items that have no printer
 * recorded yet.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using CYVATIX.Data;
using CYVATIX.Models;
namespace CYVATIX.Services;
public static class ProductPrinterRoutingService
{
 static string FilePath=>Path.Combine(TestModeService.ProfileFolder,"product-printer-routing.json");
 /// <summary>
 /// Returns empty settings when the file is missing, unreadable, malformed or deserializes to null,
 /// so callers always get an object.
 /// </summary>
 public static PrinterRoutingSettings Load()
 {try{return !File.Exists(FilePath)?new():JsonSerializer.Deserialize<PrinterRoutingSettings>(File.ReadAllText(FilePath))??new();}catch{return new();}}
 public static void Save(PrinterRoutingSettings x){Directory.CreateDirectory(TestModeService.ProfileFolder);File.WriteAllText(FilePath,JsonSerializer.Serialize(x,new JsonSerializerOptions{WriteIndented=true}));}
 /// <summary>
 /// Reloads the file on every call. Whitespace entries are skipped, and a product with a null
 /// category is looked up under the empty string.
 /// </summary>
 public static string Resolve(AppDbContext db,int productId,string fallback)
 {var s=Load();if(s.ProductPrinters.TryGetValue(productId,out var p)&&!string.IsNullOrWhiteSpace(p))return p;var x=db.Products.Find(productId);if(x!=null&&s.CategoryPrinters.TryGetValue(x.Category??"",out p)&&!string.IsNullOrWhiteSpace(p))return p;return fallback;}
 public static void PrintKitchenRouted(AppDbContext db,PrintSettings settings,string table,string user,int orderId,List<RestaurantOrderItem> items,string note)
 {
   // Only unsent quantity is printed, grouped by target printer. Groups with no printer are
   // skipped and left unmarked. Printed items record their printer, so later sends and
   // cancellations reach the same one.
   foreach(var g in items.Where(x=>x.Quantity-x.SentToKitchenQuantity>0).ToList().GroupBy(x=>string.IsNullOrWhiteSpace(x.PrintedKitchenPrinter)?ProductPrinterRoutingService.Resolve(db,x.ProductId,settings.KitchenPrinter??""):x.PrintedKitchenPrinter)){if(string.IsNullOrWhiteSpace(g.Key))continue;EscPosThermalPrinterService.PrintKitchen(g.Key,table,user,orderId,g.Select(x=>new EscPosSaleLine(x.Quantity-x.SentToKitchenQuantity,x.ProductName,x.Note,0m)),note,"MUTFAK");foreach(var i in g)i.PrintedKitchenPrinter=g.Key;}
 }
 public static void PrintCancellationRouted(AppDbContext db,PrintSettings settings,string table,int orderId,RestaurantOrderItem item,decimal quantity)
 {
   // A cancellation goes to the printer the item was printed on, and is resolved anew only if none
   // was recorded.
   if(quantity<=0)return;var p=string.IsNullOrWhiteSpace(item.PrintedKitchenPrinter)?Resolve(db,item.ProductId,settings.KitchenPrinter??""):item.PrintedKitchenPrinter;if(string.IsNullOrWhiteSpace(p))return;EscPosThermalPrinterService.PrintCancellation(p,table,orderId,quantity,item.ProductName);
 }
}
