using System.IO;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using CYVATIX.Models;

namespace CYVATIX.Data
{
    public class ProductCatalogService
    {
        private readonly AppDbContext _db;
        public ProductCatalogService(AppDbContext db) { _db = db; }

        public int ImportFromCsv(string filePath)
        {
            if (!File.Exists(filePath)) return 0;
            var lines = File.ReadAllLines(filePath).Skip(1); // header
            int imported = 0;
            foreach (var line in lines)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                var cols = line.Split(';');
                // Extra fields beyond the fifth are ignored.
                if (cols.Length < 5) continue;
                var barcode = cols[0].Trim();
                var name = cols[1].Trim();
                var category = cols[2].Trim();
                var unit = cols[3].Trim();
                // A price that fails to parse is stored as 0. Invariant culture means "." is
                // always the decimal point, whatever the machine's culture.
                decimal.TryParse(cols[4], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var price);
                if (string.IsNullOrWhiteSpace(barcode)) continue;
                if (!_db.Products.Any(x => x.Barcode == barcode))
                {
                    _db.Products.Add(new Product { Barcode = barcode, Name = name, Category = category, Unit = string.IsNullOrWhiteSpace(unit) ? "Adet" : unit, Price = price, Stock = 0 });
                    imported++;
                }
            }
            // All new rows are written in a single save, so if it throws, no rows from this file
            // are stored.
            _db.SaveChanges();
            return imported;
        }
    }
}
