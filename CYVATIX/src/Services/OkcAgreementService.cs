/*
 * Records a business's acceptance of a Turkish-language responsibility statement and produces a
 * matching PDF. Accept trims the inputs, stamps the current time, writes a PDF under the desktop's
 * RAPORLAR folder and then saves the state, including that PDF path, as indented JSON under local
 * application data. Load reads that JSON back and IsAccepted judges it. EnsurePdf rebuilds a
 * missing PDF from the saved state and saves the state again. The PDF is assembled by hand: text
 * is folded to printable ASCII, wrapped at 92 characters, cut into 51-line pages and written as
 * raw objects followed by a cross-reference table.
 */
using System.IO;
using System.Text;

namespace CYVATIX.Services;

public static class OkcAgreementService
{
    /// <summary>
    /// Built-in statement returned for editing and written into the PDF whenever no non-blank
    /// custom text was saved; its Turkish letters are folded to ASCII only when it reaches the PDF.
    /// </summary>
    public const string AgreementText = """
ÖKC / YAZARKASA ENTEGRASYONU BİLGİLENDİRME VE SORUMLULUK BEYANI

1. GALRELIX tarafından tarafıma/işletmeme ÖKC (yeni nesil ödeme kaydedici cihaz), yazarkasa POS, TSM ve GALRELIX RESTORAN yazılımı arasındaki entegrasyonun amacı, çalışma şekli, kullanım adımları ve entegrasyonun mevzuata uygun şekilde kullanılmasının önemi hakkında gerekli bilgilendirmelerin yapıldığını kabul ve beyan ederim.

2. GALRELIX tarafından; satışların uygun ÖKC/yazarkasa üzerinden mali belgeye dönüştürülmesi, ürün/KDV/kısım eşleştirmelerinin doğru yapılması, cihaz ve entegrasyon ayarlarının doğru tutulması, işlem sonuçlarının kontrol edilmesi ve mevzuat kapsamında gerekli mali işlemlerin yerine getirilmesi gerektiği tarafıma bildirilmiştir.

3. Bu bilgilendirmelere rağmen, ÖKC/yazarkasa entegrasyonunu kullanmama, devre dışı bırakma, eksik kullanma, gerekli cihaz/servis/TSM eşleştirmelerini yaptırmama veya GALRELIX tarafından bildirilen entegrasyon adımlarını uygulamama kararını kendi özgür iradem ve kendi ticari tercihim ile verdiğimi kabul ederim.

4. Entegrasyonun kullanılmaması, eksik veya hatalı kullanılması; yanlış KDV/kısım/PLU/ürün/fiyat tanımı; satışın ÖKC'ye gönderilmemesi; mali fiş veya belgenin oluşturulmaması; gün sonu/Z raporu ve diğer zorunlu mali işlemlerin yapılmaması dahil olmak üzere işletmemdeki ÖKC/yazarkasa kullanımından doğacak tüm işlem, kayıt ve kontrol sorumluluğunun bana/işletmeme ait olduğunu kabul ederim.

5. Vergi mevzuatı, ÖKC mevzuatı, e-belge düzenlemeleri veya ilgili diğer düzenlemelere aykırılık nedeniyle doğabilecek vergi farkları, usulsüzlükler, idari para cezaları, gecikme zamları, cezai/idari işlemler, denetim sonuçları ve benzeri tüm mali ve hukuki sonuçların, kendi tercihim ve kullanım şeklimden kaynaklandığı ölçüde tarafıma/işletmeme ait olduğunu kabul ederim.

6. GALRELIX'ın entegrasyonun kullanılabilmesi için gerekli yazılımsal imkanı ve kullanım bilgilendirmesini sağladığını; entegrasyonu kullanmama veya gerekli işlemleri yapmama kararının GALRELIX tarafından verilmediğini, bu kararın tamamen bana/işletmeme ait olduğunu beyan ederim.

7. Kendi tercihimle entegrasyonu kullanmamam, eksik kullanmam, cihazı yanlış yapılandırmam, gerekli mali işlemleri yapmamam veya GALRELIX tarafından yapılan bilgilendirmelere aykırı hareket etmem nedeniyle oluşabilecek ceza, vergi, idari yaptırım, mali kayıp ve benzeri sonuçlardan GALRELIX'ı sorumlu tutmayacağımı; bu sonuçların sorumluluğunu kendim/işletmem adına üstlendiğimi kabul ederim.

8. GALRELIX'ın; ÖKC üreticisi, yetkili ÖKC servisi, TSM sağlayıcısı, banka/ödeme kuruluşu, internet servis sağlayıcısı veya resmi kurum olmadığını; bu üçüncü taraf sistemlerin kesintileri, cihaz arızaları, servis hataları veya resmi kurum uygulamalarından kaynaklanan sonuçların GALRELIX'ın kontrolü dışında olduğunu bildiğimi kabul ederim.

9. GALRELIX'ın emredici mevzuattan doğan ve sözleşme ile kaldırılamayan sorumlulukları saklıdır. Bunun dışında, özellikle benim/işletmemin bilinçli olarak entegrasyonu kullanmamayı tercih etmesi veya bildirilen yükümlülükleri yerine getirmemesi nedeniyle oluşacak cezai, idari ve mali sonuçlardan GALRELIX sorumlu değildir.

10. İşletme adı, vergi dairesi ve Vergi No/TCKN bilgilerinin doğru olduğunu; bu metnin tamamını okuduğumu ve anladığımı; GALRELIX tarafından entegrasyon konusunda bilgilendirildiğimi; buna rağmen entegrasyonu kullanmama/eksik kullanma tercihimin sonuçlarını bildiğimi ve doğabilecek tüm sorumluluğu kendi adıma ve işletmem adına kabul ettiğimi beyan ederim.

KABUL BEYANI: Yukarıdaki tüm maddeleri okudum, anladım ve kendi özgür irademle kabul ediyorum. GALRELIX tarafından entegrasyonla ilgili bilgilendirme tarafıma yapılmıştır. Entegrasyonu kullanmama veya gerekli işlemleri uygulamama kararımın bana/işletmeme ait olduğunu; bu tercihten kaynaklanan tüm mali, idari ve cezai sonuçların sorumluluğunu üstlendiğimi kabul ediyorum.
""";

    /// <summary>
    /// Both paths are recomputed on each access, and nothing here creates the folder on read, so
    /// each writer creates it before writing the state file.
    /// </summary>
    private static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GALRELIX", "Restoran");
    private static string StateFile => Path.Combine(Folder, "okc-yazarkasa-sozlesmesi.json");

    /// <summary>
    /// Acceptance rests on a non-blank business name alone; empty tax fields, a default timestamp
    /// or a missing PDF do not make a loaded state count as unaccepted.
    /// </summary>
    public static bool IsAccepted(OkcAgreementState? state) => state is not null && !string.IsNullOrWhiteSpace(state.BusinessName);

	public static string GetEditableText()
	{
		var state = Load();
		// Falls back to the built-in text when no state file exists, when it cannot be read, or
		// when the saved text is blank.
		return !string.IsNullOrWhiteSpace(state?.AgreementText) ? state!.AgreementText! : AgreementText;
	}

	public static OkcAgreementState? Load()
    {
        // A missing file gives null, and any exception from reading or from malformed JSON is
        // swallowed into the same null, so callers cannot tell a corrupt file from an absent one.
        try
        {
            if (!File.Exists(StateFile)) return null;
            return System.Text.Json.JsonSerializer.Deserialize<OkcAgreementState>(File.ReadAllText(StateFile));
        }
        catch { return null; }
    }

    /// <summary>
    /// Null arguments become empty strings, and a blank agreementText falls back to the built-in
    /// text while non-blank text is trimmed.
    /// </summary>
    public static OkcAgreementState Accept(string businessName, string taxOffice, string taxNumber, string acceptedBy, string agreementText)
    {
        Directory.CreateDirectory(Folder);
        var state = new OkcAgreementState
        {
            BusinessName = (businessName ?? "").Trim(),
            TaxOffice = (taxOffice ?? "").Trim(),
            TaxNumber = (taxNumber ?? "").Trim(),
            AcceptedAt = DateTime.Now,
            AcceptedBy = (acceptedBy ?? "").Trim(),
            AgreementText = string.IsNullOrWhiteSpace(agreementText) ? AgreementText : agreementText.Trim(),
            Version = "1.2"
        };
        // The PDF is written before the JSON so that the saved state carries its path; if PDF
        // writing throws, the exception escapes and no state file is written.
        state.PdfPath = GeneratePdf(state);
        File.WriteAllText(StateFile, System.Text.Json.JsonSerializer.Serialize(state, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        return state;
    }


    public static string? EnsurePdf()
    {
        var state = Load();
        // Returns an empty string rather than null when nothing is stored or the stored timestamp
        // is the default value.
        if (state is null || state.AcceptedAt == default) return "";
        // An existing PDF is reused unchanged; only a blank or vanished path triggers a rebuild,
        // and the rebuild uses the stored AcceptedAt, so it lands on the same file name as before.
        if (!string.IsNullOrWhiteSpace(state.PdfPath) && File.Exists(state.PdfPath)) return state.PdfPath;
        state.PdfPath = GeneratePdf(state);
        // The state folder is created again in case it was removed after acceptance.
        Directory.CreateDirectory(Folder);
        File.WriteAllText(StateFile, System.Text.Json.JsonSerializer.Serialize(state, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        return state.PdfPath;
    }

    private static string GeneratePdf(OkcAgreementState state)
    {
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        // When the desktop folder resolves to an empty path, the Documents folder is used instead.
        if (string.IsNullOrWhiteSpace(desktop)) desktop = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        var folder = Path.Combine(desktop, "RAPORLAR", "OKC_SOZLESMELERI");
        Directory.CreateDirectory(folder);
        // The name carries AcceptedAt down to the second, so two acceptances stamped with the same
        // second share a path and the later write replaces the earlier file.
        var path = Path.Combine(folder, $"OKC_SOZLESMESI_{state.AcceptedAt:yyyyMMdd_HHmmss}.pdf");
        var lines = new List<string>
        {
            "GALRELIX RESTORAN - OKC / YAZARKASA ENTEGRASYONU SOZLESMESI",
            "",
            "Isletme Adi: " + ToPdfText(state.BusinessName),
            "Vergi Dairesi: " + ToPdfText(state.TaxOffice),
            "Vergi No / TCKN: " + ToPdfText(state.TaxNumber),
            "Onaylayan Kullanici: " + (string.IsNullOrWhiteSpace(state.AcceptedBy) ? "-" : ToPdfText(state.AcceptedBy)),
            "Onay Tarihi: " + state.AcceptedAt.ToString("dd.MM.yyyy HH:mm:ss"),
            "Metin Surumu: " + state.Version,
            ""
        };
        // Carriage returns are stripped so CRLF and LF text split identically; blank lines stay as
        // empty spacer lines, and every other line is trimmed, folded to ASCII and wrapped at 92
        // characters.
        foreach (var raw in (string.IsNullOrWhiteSpace(state.AgreementText) ? AgreementText : state.AgreementText).Replace("\r", "").Split('\n'))
        {
            if (string.IsNullOrWhiteSpace(raw)) lines.Add("");
            else lines.AddRange(Wrap(ToPdfText(raw.Trim()), 92));
        }
        lines.Add("");
        lines.Add("KABUL BEYANI:");
        // This closing paragraph is fixed ASCII text and is added even when a custom agreement
        // text was saved.
        lines.AddRange(Wrap(ToPdfText("GALRELIX tarafindan OKC/yazarkasa entegrasyonu konusunda bilgilendirildim. Entegrasyonu kullanmama veya gerekli islemleri uygulamama kararimin bana/isletmeme ait oldugunu, bu tercihten kaynaklanan mali, idari ve cezai sonuclarin sorumlulugunu ustlendigimi ve yukaridaki tum maddeleri kabul ettigimi beyan ederim."), 92));
        lines.Add("");
        lines.Add("Elektronik Onay: KABUL EDIYORUM");
        lines.Add("Tarih/Saat: " + state.AcceptedAt.ToString("dd.MM.yyyy HH:mm:ss"));
        WriteSimplePdf(path, lines);
        return path;
    }

    private static IEnumerable<string> Wrap(string text, int width)
    {
        // Empty input yields one empty line, while whitespace-only input yields no lines at all.
        // The wrap is greedy: a word joins the current line unless that would pass the width, runs
        // of spaces collapse, and a word longer than the width is never split. With width 10, "aaa
        // bbbb ccccc" gives "aaa bbbb" and then "ccccc", because 8+1+5=14 is more than 10.
        if (string.IsNullOrEmpty(text)) { yield return ""; yield break; }
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var line = new StringBuilder();
        foreach (var word in words)
        {
            if (line.Length > 0 && line.Length + 1 + word.Length > width) { yield return line.ToString(); line.Clear(); }
            if (line.Length > 0) line.Append(' ');
            line.Append(word);
        }
        if (line.Length > 0) yield return line.ToString();
    }

    private static string ToPdfText(string text)
    {
        var map = new Dictionary<char, char>
        {
            ['ç'] = 'c', ['Ç'] = 'C', ['ğ'] = 'g', ['Ğ'] = 'G', ['ı'] = 'i', ['İ'] = 'I',
            ['ö'] = 'o', ['Ö'] = 'O', ['ş'] = 's', ['Ş'] = 'S', ['ü'] = 'u', ['Ü'] = 'U'
        };
        var sb = new StringBuilder();
        foreach (var ch in text)
        {
            // Turkish letters become ASCII look-alikes, then anything outside printable ASCII
            // 32–126 becomes '?'; for example "Günlük €" becomes "Gunluk ?". The ASCII encoding
            // and the standard Helvetica font used for the PDF depend on this.
            var c = map.TryGetValue(ch, out var m) ? m : ch;
            sb.Append(c >= 32 && c <= 126 ? c : '?');
        }
        return sb.ToString();
    }

    /// <summary>
    /// Backslashes must be doubled first, because the backslashes added before parentheses would
    /// otherwise be doubled again. Without this escaping, a parenthesis inside a line would end or
    /// unbalance the PDF string.
    /// </summary>
    private static string PdfEscape(string s) => s.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");

    private static void WriteSimplePdf(string path, List<string> lines)
    {
        // With 12-point leading starting at y=800, 51 lines place the last line at 800-50*12=200.
        // An empty list still gets one blank page so that the page tree always has a kid.
        var pages = lines.Chunk(51).ToList();
        if (pages.Count == 0) pages.Add(Array.Empty<string>());
        var objects = new List<byte[]>();
        objects.Add(Encoding.ASCII.GetBytes("<< /Type /Catalog /Pages 2 0 R >>"));
        // Object numbers follow list position: 1 is the catalog, 2 the page tree, 3 the font, then
        // page i is object 4+2i and its content stream is 5+2i. With two pages the kids are
        // objects 4 and 6 and the streams are 5 and 7.
        var kids = string.Join(" ", Enumerable.Range(0, pages.Count).Select(i => $"{4 + i * 2} 0 R"));
        objects.Add(Encoding.ASCII.GetBytes($"<< /Type /Pages /Count {pages.Count} /Kids [{kids}] >>"));
        objects.Add(Encoding.ASCII.GetBytes("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>"));
        for (var i = 0; i < pages.Count; i++)
        {
            var contentId = 5 + i * 2;
            objects.Add(Encoding.ASCII.GetBytes($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R >> >> /Contents {contentId} 0 R >>"));
            var sb = new StringBuilder();
            // Text starts at (42, 800) on a 595×842-point media box in 9-point Helvetica; each
            // line is shown with Tj and then T* moves down by the 12-point leading.
            sb.Append("BT\n/F1 9 Tf\n42 800 Td\n12 TL\n");
            foreach (var line in pages[i]) sb.Append('(').Append(PdfEscape(line)).Append(") Tj\nT*\n");
            sb.Append("ET\n");
            var stream = Encoding.ASCII.GetBytes(sb.ToString());
            // Length counts the encoded stream bytes, which equal the characters here because
            // every line was already limited to ASCII.
            var header = Encoding.ASCII.GetBytes($"<< /Length {stream.Length} >>\nstream\n");
            var end = Encoding.ASCII.GetBytes("endstream");
            objects.Add(header.Concat(stream).Concat(end).ToArray());
        }
        using var ms = new MemoryStream();
        void Write(string value) { var b = Encoding.ASCII.GetBytes(value); ms.Write(b, 0, b.Length); }
        Write("%PDF-1.4\n%GALRELIX\n");
        // The zero placeholder stands in for free entry 0, so offsets[n] holds the byte position
        // of object n.
        var offsets = new List<long> { 0 };
        for (var i = 0; i < objects.Count; i++)
        {
            offsets.Add(ms.Position);
            Write($"{i + 1} 0 obj\n");
            ms.Write(objects[i], 0, objects[i].Length);
            Write("\nendobj\n");
        }
        var xref = ms.Position;
        // Each xref entry is exactly 20 bytes: a 10-digit offset, a space, a 5-digit generation, a
        // space, the type letter and a space-newline ending. The /Size value counts the free entry
        // as well, hence objects.Count + 1.
        Write($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        for (var i = 1; i < offsets.Count; i++) Write($"{offsets[i]:0000000000} 00000 n \n");
        // startxref gives the byte offset where the xref keyword begins, taken before it was
        // written.
        Write($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF");
        File.WriteAllBytes(path, ms.ToArray());
    }
}
