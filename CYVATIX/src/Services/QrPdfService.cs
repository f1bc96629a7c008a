/*
 * Builds a PDF by hand. For each table, QRCoder makes a QR code. Each dark module is drawn as a
 * filled rectangle in that page's content stream, with the business name above it and the table
 * name below. Objects are collected as byte arrays, and each one's list index plus one is its
 * object number. The catalog and page tree are filled in after all the pages. While the objects
 * are written, each one's byte offset is recorded for the xref table.
 */
using System.Globalization;
using System.IO;
using System.Text;
using QRCoder;

namespace CYVATIX.Services;

public sealed record TableQrPdfItem(string TableName, string Url);

/// <summary>
/// Her masa için bir A4 sayfası: üstte işletme adı, ortada masanın QR kodu, altında masa adı.
/// QR modülleri vektör kare olarak çizilir; yazılar PDF'in standart Helvetica-Bold yazı tipiyle.
/// </summary>
public static class QrPdfService
{
    /// <summary>
    /// These are A4 dimensions in PDF points, and the QR square is 420 points wide.
    /// </summary>
    private const double PageWidth = 595.28, PageHeight = 841.89, QrSize = 420;

    public static void Save(string path, string restaurantName, List<TableQrPdfItem> items)
    {
        // Slots 0-2 are the catalog, the page tree and the font; each page then takes two objects.
        var objects = new List<byte[]> { Array.Empty<byte>(), Array.Empty<byte>(), Latin("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding << /Type /Encoding /BaseEncoding /WinAnsiEncoding /Differences [208 /Gbreve 221 /Idotaccent /Scedilla 240 /gbreve 253 /dotlessi /scedilla] >> >>") };
        var pageIds = new List<int>();
        using var generator = new QRCodeGenerator();
        foreach (var item in items)
        {
            using var data = generator.CreateQrCode(item.Url, QRCodeGenerator.ECCLevel.Q);
            var modules = data.ModuleMatrix;
            // With 30 matrix rows, each module is 420/30 = 14 points square.
            var cell = QrSize / modules.Count;
            var left = (PageWidth - QrSize) / 2;
            // PDF y grows upward, so top is the upper edge of the centered square: (841.89 + 420)
            // / 2 = 630.945. Rows are laid downward from there.
            var top = (PageHeight + QrSize) / 2;
            var content = new StringBuilder();
            content.Append($"BT /F1 26 Tf 50 {Num(PageHeight - 90)} Td ({Escape(restaurantName)}) Tj ET\n");
            content.Append("0 0 0 rg\n");
            for (var row = 0; row < modules.Count; row++)
                for (var col = 0; col < modules[row].Count; col++)
                    if (modules[row][col]) content.Append($"{Num(left + col * cell)} {Num(top - (row + 1) * cell)} {Num(cell)} {Num(cell)} re\n");
            content.Append("f\n");
            content.Append($"BT /F1 40 Tf 50 {Num(top - QrSize - 70)} Td ({Escape(item.TableName)}) Tj ET\n");
            var body = Latin(content.ToString());
            // The page takes the next free object number, and its content stream takes pageId + 1,
            // in the order of the two Adds below.
            var pageId = objects.Count + 1;
            pageIds.Add(pageId);
            objects.Add(Latin($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {Num(PageWidth)} {Num(PageHeight)}] /Resources << /Font << /F1 3 0 R >> >> /Contents {pageId + 1} 0 R >>"));
            objects.Add(Concat(Latin($"<< /Length {body.Length} >>\nstream\n"), body, Latin("\nendstream")));
        }
        // These slots are filled last because the page tree's Kids list needs every page id.
        objects[0] = Latin("<< /Type /Catalog /Pages 2 0 R >>");
        objects[1] = Latin($"<< /Type /Pages /Kids [{string.Join(" ", pageIds.Select(i => i + " 0 R"))}] /Count {pageIds.Count} >>");

        using var output = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        void WriteBytes(byte[] bytes) => output.Write(bytes, 0, bytes.Length);
        WriteBytes(Latin("%PDF-1.4\n"));
        // Entry 0 stands for object 0, the xref free entry, so offsets[i] lines up with object i.
        var offsets = new List<long> { 0 };
        for (var i = 0; i < objects.Count; i++) { offsets.Add(output.Position); WriteBytes(Latin($"{i + 1} 0 obj\n")); WriteBytes(objects[i]); WriteBytes(Latin("\nendobj\n")); }
        var xrefOffset = output.Position;
        // Every xref entry must be exactly 20 bytes, hence the space before each newline.
        WriteBytes(Latin($"xref\n0 {offsets.Count}\n0000000000 65535 f \n"));
        foreach (var offset in offsets.Skip(1)) WriteBytes(Latin($"{offset:0000000000} 00000 n \n"));
        WriteBytes(Latin($"trailer << /Size {offsets.Count} /Root 1 0 R >>\nstartxref\n{xrefOffset}\n%%EOF"));
    }

    /// <summary>
    /// Writes text as single bytes. Ğ, İ, Ş, ğ, ı and ş take the Windows-1254 codes that the font's
    /// /Differences names; any other character outside Latin-1 becomes '?'.
    /// </summary>
    private static string Escape(string text)
    {
        var sb = new StringBuilder();
        foreach (var c in text ?? "")
        {
            var mapped = c switch { 'Ğ' => '\u00D0', 'İ' => '\u00DD', 'Ş' => '\u00DE', 'ğ' => '\u00F0', 'ı' => '\u00FD', 'ş' => '\u00FE', _ => c > '\u00FF' || (c >= '\u0080' && c < '\u00A0') ? '?' : c };
            // Parentheses and backslashes delimit PDF literal strings, so they are escaped.
            if (mapped is '(' or ')' or '\\') sb.Append('\\');
            sb.Append(mapped);
        }
        return sb.ToString();
    }

    /// <summary>
    /// InvariantCulture keeps a dot as the decimal separator, where tr-TR would give a comma.
    /// </summary>
    private static string Num(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);
    private static byte[] Latin(string value) => Encoding.Latin1.GetBytes(value);
    private static byte[] Concat(params byte[][] parts) => parts.SelectMany(x => x).ToArray();
}
