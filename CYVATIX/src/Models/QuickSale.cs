/*
 * Plain data classes for quick-sale buttons and a restaurant floor plan. A quick product points to
 * a quick category and to a product by id, a table may point to a section by id, and the SortOrder
 * fields carry display order.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace CYVATIX.Models
{
    public class QuickCategory
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public int SortOrder { get; set; }
    }

    public class QuickProduct
    {
        public int Id { get; set; }
        public int QuickCategoryId { get; set; }
        public int ProductId { get; set; }
        public int SortOrder { get; set; }
    }

    // Restoran masa planı: salon/bahçe gibi bölgeler ve bölgedeki masalar.
    public class RestaurantSection
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public int SortOrder { get; set; }
    }

    public class RestaurantTable
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public string Area { get; set; } = "Salon";
        public bool IsActive { get; set; } = true;
        public string Note { get; set; } = "";
        /// <summary>
        /// Nullable, so a table can exist without belonging to any section.
        /// </summary>
        public int? SectionId { get; set; }
        public int SortOrder { get; set; }
        /// <summary>
        /// NotMapped keeps this bulk-selection flag in memory only; it is never stored as a column.
        /// </summary>
        [NotMapped] public bool BulkSelected { get; set; }
    }
}
