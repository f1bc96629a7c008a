using System.ComponentModel.DataAnnotations.Schema;

namespace CYVATIX.Models
{
    /// <summary>
    /// Products with IsIngredient set are never matched to online order lines by name.
    /// </summary>
    public class Product
    {
        public int Id { get; set; }
        public string Barcode { get; set; } = "";
        public string Name { get; set; } = "";
        // Kategoriye göre renkli satış masası için.
        public string Category { get; set; } = "Diğer";
        public decimal Price { get; set; } // Satış Fiyatı
        public decimal PurchasePrice { get; set; } // Alış Fiyatı
        public string Unit { get; set; } = "Adet"; // Yeni: Birim (Adet, Kg, Litre)
        /// <summary>
        /// Stock is decimal so weighed units such as Kg can hold fractions.
        /// </summary>
        public decimal Stock { get; set; } // Yeni: Stok Miktarı
        public decimal VatRate { get; set; } = 20; // Yeni: KDV Oranı
        public decimal MinStock { get; set; } = 10; // Yeni: Kritik Stok Seviyesi
        public bool IsIngredient { get; set; } // Yeni: Bu ürün bir hammadde mi?

        // --- ÜRÜN VERİ ALANLARI ---
        // Kategoriye özgü alanlar; null değil, boşluk string - nullable karmaşası yaratmaz.
        public string Description { get; set; } = "";
        public string ImageUrl { get; set; } = "";
        public string Allergens { get; set; } = "";   // Virgülle ayrılmış: "Gluten,Süt,Kuruyemiş"
    }

    // Terazi etiketi - kendi kendine okutulan ürünlerin kasada ödenmesi.
    public class WeighingTicket
    {
        public int Id { get; set; }
        // Kasiyerin okuttuğu tanımlı kod (BARKOD_TANIMLARI). Eski seçim-tabanlı
        // kayıtlar boş kalır; yeni kayıtlar BARKOD_TANIMLARI'ndan okutularak gelir.
        public string Code { get; set; } = "";
        public decimal Amount { get; set; }
        // BARKOD_TANIMLARI.Modul - okutulan ürünün/paketin tam satırı; ödendiğinde Sales'e aynen girer.
        public string LinesJson { get; set; } = "";
        public DateTime CreatedAt { get; set; } = DateTime.Now;
        public int Status { get; set; }                 // 0 basildi, 1 alindi, 2 odendi, 3 iptal
        public DateTime? ClaimedAt { get; set; }
        /// <summary>
        /// Claim fields stay null until a ticket is claimed for an order.
        /// </summary>
        public int? ClaimedOrderId { get; set; }
        public string ClaimedTerminal { get; set; } = "";
        public DateTime? PaidAt { get; set; }
    }

    public class Sale
    {
        public int Id { get; set; }
        public DateTime SaleDate { get; set; }
        public decimal TotalAmount { get; set; }
        public string PaymentType { get; set; } = ""; // Nakit? Veya KrediKarti
        public string UserName { get; set; } = ""; // Kim yaptı
        /// <summary>
        /// False marks an open-account sale still owed.
        /// </summary>
        public bool IsPaid { get; set; } = true; // Borç/Açık Hesap için

        // --- ŞUBE/TERMİNAL ---
        public string TerminalName { get; set; } = "";
        // --- Online / terazi siparisinin POS adisyonuna baglanmasi.
        // RestaurantOrderId>0 ise satis eski restoran sistemiyle "odenmis" kabul edilir.
        // Her ikisi de 0 olan satislar eski COK parcali odeme sistemidir ve dokunulmaz.
        public int RestaurantOrderId { get; set; }
        /// <summary>
        /// Null until the sale is paid through the restaurant tab flow.
        /// </summary>
        public DateTime? PaidAt { get; set; }
        public int RestaurantCustomerId { get; set; }
    }

    // ADİSYON PARÇALI ÖDEME.
    public class SalePayment
    {
        public int Id { get; set; }
        public int SaleId { get; set; }            // Satis.Id
        public decimal Amount { get; set; }
        public string PaymentType { get; set; } = "Nakit"; // Nakit, Kredi Kartı, İkram, AçıkHesap
        public DateTime PaymentDate { get; set; } = DateTime.Now;
    }

    public class SaleItem
    {
        public int Id { get; set; }
        public int SaleId { get; set; }      // Satış No
        public int ProductId { get; set; }   // Ürün No
        public string ProductName { get; set; } = ""; // Ürün adı (sonradan ürün silinirse geçmiş bozulmasın)
        public string Barcode { get; set; } = "";    // Barkod da kayıt altında
        public decimal Price { get; set; }   // O anki Fiyat
        public decimal Quantity { get; set; } // Miktar
        public decimal Total { get; set; }   // Satır Toplamı
        /// <summary>
        /// Null means no cost was recorded at sale time, which is not the same as zero cost.
        /// </summary>
        public decimal? PurchaseCostAtSale { get; set; } // O anki alış (maliyet) - satış anında donar.
    }

    // REÇETE / MAMUL YAPISI
    public class RecipeItem
    {
        public int Id { get; set; }
        public int ProductId { get; set; }         // Mamul (Örn: Kola)
        public int IngredientProductId { get; set; } // Hammadde (Örn: Kola Konsantresi)
        /// <summary>
        /// Amount of the ingredient used for one unit of the product, measured in Unit.
        /// </summary>
        public decimal Quantity { get; set; }      // Gerekli Miktar (Örn: 30)
        public string Unit { get; set; } = "Gram"; // Birim
    }

    public class StockMovement // Stok Hareketi
    {
        public int Id { get; set; }
        public int ProductId { get; set; }
        public string ProductName { get; set; } = ""; // Listede göstermek için kolay olsun diye
        public string Type { get; set; } = "";       // "Giriş / İptal", "Çıkış / Satış"
        public decimal Quantity { get; set; }        // Miktar
        public DateTime Date { get; set; }

        // --- ŞUBE/TERMİNAL ---
        public string TerminalName { get; set; } = "";
    }

    // KASA HAREKETLERİ TABLOSU
    public class CashTransaction
    {
        public int Id { get; set; }
        public string Type { get; set; } = "";      // "Giriş" veya "Çıkış"
        public decimal Amount { get; set; }         // Tutar
        public string Description { get; set; } = ""; // "Gün Sonu", "Ara Para Çekme"
        public DateTime Date { get; set; }          // İşlem Tarihi/Saati

        // --- ŞUBE/TERMİNAL ---
        public string TerminalName { get; set; } = "";
    }

    // --- KULLANICI / PERSONEL SINIFI ---
    public class User
    {
        public int Id { get; set; }
        public string Username { get; set; } = ""; // Giriş ismi
        public string PasswordHash { get; set; } = ""; // Şifre
        public string FullName { get; set; } = ""; // Görünecek isim (Örn: Kasiyer 1)
        public string Role { get; set; } = "Personel"; // Rütbe (Admin veya Personel)

        // PERSONEL
        public bool IsActive { get; set; } = true;  // false ise giriş yetkisi yok; SİLME, PASİF YAP
        public string Permissions { get; set; } = "";   // Yönetici/Kasiyer/Garson/Üretim
        /// <summary>
        /// Kept alongside PasswordHash as a separate stored field.
        /// </summary>
        public string PasswordCipher { get; set; } = ""; // Şifreli parola
    }
}
