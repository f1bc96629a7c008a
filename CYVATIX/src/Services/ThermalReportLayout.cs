/*
 * Builds line-based layouts for a 42-column thermal printout. ThermalReportDocument collects
 * ThermalReportLine entries: free text is wrapped by ThermalReportLayout.Wrap, and label/value
 * rows are padded to the column width. DayEnd and Table compose documents from report data or
 * tabular rows, formatting money and percentages in Turkish culture. The resulting Lines list is
 * what ThermalPdfWriter renders page by page.
 */
using System.Globalization;

namespace CYVATIX.Services;

/// <summary>Ekrandan bağımsız, bitmap bir ısı yazıcısı/PDF için satır bazlı rapor düzeni.</summary>
public sealed record ThermalReportLine(string Text, bool Center = false, bool Bold = false);

/// <summary>
/// Only Add wraps its text. Blank, Separator and the row helpers append lines directly and rely on
/// their own padding to stay within Columns.
/// </summary>
public sealed class ThermalReportDocument
{
    public const int Columns = 42;
    public List<ThermalReportLine> Lines { get; } = new();

    public void Add(string text, bool center = false, bool bold = false)
    {
        // Null text yields a single blank line. Long or multi-line text becomes several lines that
        // all share the same centring and weight.
        foreach (var part in ThermalReportLayout.Wrap(text ?? "", Columns)) Lines.Add(new(part, center, bold));
    }

    public void Blank() => Lines.Add(new(""));
    public void Separator() => Lines.Add(new(new string('-', Columns)));
    /// <summary>
    /// Adds a blank spacer, then a centred bold title, then a full-width dashed rule.
    /// </summary>
    public void Section(string title) { Blank(); Add(title, true, true); Separator(); }
    public void ValueRow(string label, string value, bool bold = false)
    {
        label = (label ?? "").Trim(); value = (value ?? "").Trim();
        // A value of 42 or more characters leaves no room for a label, so the label and the value
        // each get their own wrapped lines.
        if (value.Length >= Columns) { Add(label, false, bold); Add(value, false, bold); return; }
        // One column is kept as a gap. For example, the 8-character value "1.234,50" leaves room
        // for a label of up to 33 characters.
        var labelWidth = Columns - value.Length - 1;
        // A label that is too long goes on its own line, and the value is right-aligned on the
        // line below it.
        if (label.Length > labelWidth) { Add(label, false, bold); Lines.Add(new(value.PadLeft(Columns), false, bold)); return; }
        // Padding to Columns minus the value length makes the line exactly 42 characters. With an
        // 8-character value the label is padded to 34.
        Lines.Add(new(label.PadRight(Columns - value.Length) + value, false, bold));
    }
    /// <summary>
    /// The fixed layout is 20 + 7 + 15 = 42 columns: the label, then the right-aligned percent,
    /// then the right-aligned value.
    /// </summary>
    public void PercentageRow(string label, string percent, string value)
    {
        // Ayırıcılar genişliği sabitler; standart 42 sütunlu kağıtta taşmayı önlemek için gerekirse alt satır verilir.
        label = (label ?? "").Trim(); percent = (percent ?? "").Trim(); value = (value ?? "").Trim();
        // A label longer than 20 characters is printed alone, and the row continues with an empty
        // label slot.
        if (label.Length > 20) { Add(label); label = ""; }
        if (percent.Length > 7 || value.Length > 15) { ValueRow(label, percent + " " + value); return; }
        Lines.Add(new(label.PadRight(20) + percent.PadLeft(7) + value.PadLeft(15)));
    }
}

public static class ThermalReportLayout
{
    /// <summary>
    /// The tr-TR culture uses "." for thousands and "," for decimals, so 1234.5 formats as
    /// "1.234,50".
    /// </summary>
    private static readonly CultureInfo Turkish = CultureInfo.GetCultureInfo("tr-TR");

    private static string Money(decimal amount) => amount.ToString("N2", Turkish);
    private static string OptionalMoney(decimal? amount) => amount == null ? "-" : Money(amount.Value);
    /// <summary>
    /// A zero total gives "%0,00" instead of dividing by zero. For example, 25 of 200 gives
    /// "%12,50".
    /// </summary>
    private static string Percent(decimal amount, decimal total) => total == 0 ? "%0,00" : "%" + (100m * amount / total).ToString("N2", Turkish);

    /// <summary>
    /// The order is: header lines, total sales, cash, card and meal-voucher shares of Total,
    /// general figures (nullable ones shown as "-"), per-user sales, then category sales with their
    /// own total and after-discount value.
    /// </summary>
    public static ThermalReportDocument DayEnd(DayEndThermalReport report, string title = "Gün Sonu Raporu")
    {
        var document = new ThermalReportDocument();
        document.Add("Rapor POS", true, true);
        document.Add(title, true, true);
        document.Add(report.Start.ToString("dd MMMM yyyy HH:mm", Turkish) + " -", true);
        document.Add(report.End.ToString("dd MMMM yyyy HH:mm", Turkish), true);

        document.Section("Satışlar");
        document.ValueRow("TOPLAM SATIŞ", Money(report.Total), true);
        document.Section("Gelirler");
        document.PercentageRow("Nakit", Percent(report.Cash, report.Total), Money(report.Cash));
        document.PercentageRow("Kredi Kartı", Percent(report.Card, report.Total), Money(report.Card));
        document.PercentageRow("Yemek Çeki", Percent(report.MealVoucher, report.Total), Money(report.MealVoucher));
        document.ValueRow("Açık Hesap", "-");
        document.ValueRow("TOPLAM GEL", Money(report.Total), true);

        document.Section("Genel Bilgiler");
        document.ValueRow("İlave Özellikler", OptionalMoney(report.ExtrasTotal));
        document.ValueRow("İptaller Toplamı", OptionalMoney(report.CancellationTotal));
        document.ValueRow("İskontolar Toplamı", OptionalMoney(report.DiscountTotal));
        document.ValueRow("İkramlar Toplamı", Money(report.ComplimentaryTotal));
        document.ValueRow("İadeler Toplamı", Money(report.ReturnTotal));
        document.ValueRow("Adisyon Sayısı", report.OrderCount.ToString(Turkish));
        document.ValueRow("Ciro / Adisyon", OptionalMoney(report.AverageOrder));

        document.Section("Kullanıcı Bazlı Satışlar");
        foreach (var row in report.UserSales) document.ValueRow(row.Name, Money(row.Amount));
        if (report.UserSales.Count == 0) document.ValueRow("Kayıt bulunamadı", "-");

        document.Section("Ürün Satışları");
        // Category percentages are shares of this category sum, not of report.Total.
        var productTotal = report.CategorySales.Sum(x => x.Amount);
        foreach (var row in report.CategorySales) document.PercentageRow(row.Name, Percent(row.Amount, productTotal), Money(row.Amount));
        if (report.CategorySales.Count == 0) document.ValueRow("Kayıt bulunamadı", "-");
        document.ValueRow("ÜRÜN TOPLAMI", Money(productTotal), true);
        // The pattern `is > 0` is false for null, so the discount line appears only for a positive
        // discount.
        if (report.DiscountTotal is > 0) document.ValueRow("İskontolar", "-" + Money(report.DiscountTotal.Value));
        document.ValueRow("İSKONTO SONRASI", Money(productTotal - (report.DiscountTotal ?? 0)), true);
        // The note appears when the category total minus the discount differs from Total by more
        // than 0.01. For example, 500 - 20 against 470 differs by 10.
        if (Math.Abs(productTotal - (report.DiscountTotal ?? 0) - report.Total) > 0.01m)
        {
            document.Blank();
            document.Add("Not: Ürün grupları kapanan satışları, toplam satış tahsilatları gösterir. Kısmi ödemelerde tutarlar farklı olabilir.");
        }
        return document;
    }

    /// <summary>
    /// Each row becomes one block: a bold "header: first cell" line, then one label/value row for
    /// each remaining cell. Dashed rules separate the blocks.
    /// </summary>
    public static ThermalReportDocument Table(string title, string period, IReadOnlyList<string> headers,
        IReadOnlyList<List<string>> rows)
    {
        var document = new ThermalReportDocument();
        document.Add("Rapor POS", true, true);
        document.Add(title, true, true);
        document.Add(period, true);
        document.Section("Rapor Detayları");
        var shownRows = 0;
        foreach (var row in rows)
        {
            // The count is taken before the empty-row check, so an empty row still adds a
            // separator and counts toward KAYIT SAYISI, but prints nothing.
            shownRows++;
            if (shownRows > 1) document.Separator();
            if (row.Count == 0) continue;
            var first = headers.Count > 0 ? headers[0] : "Kayıt";
            document.Add(first + ": " + row[0], bold: true);
            for (var i = 1; i < row.Count; i++)
            {
                // Cells beyond the headers get 1-based labels, so the third cell becomes "Alan 3".
                var label = i < headers.Count ? headers[i] : "Alan " + (i + 1);
                document.ValueRow(label, row[i] ?? "");
            }
        }
        if (shownRows == 0) document.Add("Kayıt bulunamadı.");
        document.Separator();
        document.ValueRow("KAYIT SAYISI", shownRows.ToString(Turkish), true);
        return document;
    }

    /// <summary>
    /// Drops carriage returns, splits the text on newlines and trims each piece. An empty piece
    /// yields one blank line, so paragraph breaks are kept.
    /// </summary>
    public static IEnumerable<string> Wrap(string text, int width)
    {
        text = (text ?? "").Replace("\r", "");
        foreach (var raw in text.Split('\n'))
        {
            var remaining = raw.Trim();
            if (remaining.Length == 0) { yield return ""; continue; }
            while (remaining.Length > width)
            {
                // LastIndexOf searches backwards from index width, so a space exactly at position
                // 42 still allows a full 42-character line.
                var cut = remaining.LastIndexOf(' ', width);
                // With no space the cut is -1. A cut at 0 would yield an empty line and never
                // shorten the text. Both fall back to a hard cut at width, so a 50-character word
                // yields 42 and then 8 characters.
                if (cut <= 0) cut = width;
                yield return remaining[..cut].TrimEnd();
                remaining = remaining[cut..].TrimStart();
            }
            if (remaining.Length > 0) yield return remaining;
        }
    }
}
