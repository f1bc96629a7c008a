/*
 * Renders a thermal report as fixed-width page images and wraps them in a minimal PDF. Save makes
 * sure WPF rendering runs on an STA thread. SaveCore splits the lines into chunks of LinesPerPage,
 * and RenderPage draws each chunk with WPF and encodes it as a JPEG. SaveCore then writes the
 * catalog, the pages tree, a page, content and image object for each page, and a cross-reference
 * table. Object numbers follow list position: entry i in objects is written as object i+1.
 */
using System.IO;
using System.Globalization;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CYVATIX.Services;

/// <summary>80 mm termal rapor tasarımını ısıya özel, raster bir PDF'e çevirir.</summary>
public static class ThermalPdfWriter
{
    /// <summary>
    /// 80 / 25.4 * 96 is about 302.36 DIP, which converts to 302.36 * 72 / 96 = 226.77 PDF points,
    /// the 80 mm page width.
    /// </summary>
    private const double PageWidthDip = 302.3622047244095; // 80 mm: 80 / 25.4 * 96 DIP.
    /// <summary>
    /// A full 105-line page is 12 * 2 + 105 * 17 = 1809 DIP tall.
    /// </summary>
    private const double LineHeightDip = 17.0;
    private const double MarginDip = 12.0;
    private const int LinesPerPage = 105;
    /// <summary>
    /// Renders bitmaps at 192 DPI, so the 302.36 DIP width becomes ceil(604.72) = 605 pixels.
    /// </summary>
    private const double DpiScale = 2.0;

    /// <summary>
    /// A rendering error on the worker thread reaches the caller wrapped in an IOException, but on
    /// an STA caller it propagates unwrapped.
    /// </summary>
    public static void Save(string path, ThermalReportDocument report)
    {
        if (report == null) throw new ArgumentNullException(nameof(report));
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("PDF dosyası belirtilmedi.", nameof(path));

        // WPF rendering yalnızca STA tarafından serbest bırakılan UI iş parçacığında çalışmalıdır.
        if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
        {
            // The lambda captures this variable so that an exception thrown on the worker thread
            // can be rethrown on the caller after Join.
            Exception? failure = null;
            var thread = new Thread(() => { try { SaveCore(path, report); } catch (Exception exception) { failure = exception; } });
            thread.SetApartmentState(ApartmentState.STA);
            // Join blocks until rendering and writing finish, so Save is synchronous on both
            // paths.
            thread.Start(); thread.Join();
            if (failure != null) throw new IOException("80 mm PDF oluşturulamadı.", failure);
            return;
        }

        SaveCore(path, report);
    }

    private static void SaveCore(string path, ThermalReportDocument report)
    {
        // An empty report still gives a one-page PDF with a single placeholder line, so the file
        // is never without pages.
        var lines = report.Lines.Count == 0 ? new List<ThermalReportLine> { new("Kayıt bulunamadı.") } : report.Lines;
        var pages = new List<(byte[] Jpeg, int Width, int Height, double HeightPoint)>();
        // For example, 230 lines give pages of 105, 105 and 20 lines, starting at indices 0, 105
        // and 210.
        for (var index = 0; index < lines.Count; index += LinesPerPage)
            pages.Add(RenderPage(lines.Skip(index).Take(LinesPerPage).ToList()));

        // PDF 1.4 görüntü XObject ve nesne konumlarını çapraz başvuru tablosuna işler.
        var pageIds = new List<int>();
        // Slots 0 and 1 are reserved for the catalog (object 1) and the pages tree (object 2),
        // which can only be filled once every page id is known.
        var objects = new List<byte[]> { Array.Empty<byte>(), Array.Empty<byte>() };
        foreach (var page in pages)
        {
            // Ids come from the current list count before appending. The first page gets 3, 4 and
            // 5, and the second page gets 6, 7 and 8.
            int pageId = objects.Count + 1, contentId = pageId + 1, imageId = pageId + 2;
            pageIds.Add(pageId);
            // Converts DIP (96 per inch) to points (72 per inch), so the MediaBox matches the
            // physical size of the image.
            var pageWidthPoint = PageWidthDip * 72.0 / 96.0;
            objects.Add(Ascii($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {Num(pageWidthPoint)} {Num(page.HeightPoint)}] /Resources << /XObject << /Im0 {imageId} 0 R >> >> /Contents {contentId} 0 R >>"));
            // The image XObject is drawn in a unit square, so the cm matrix stretches it to the
            // full page. q and Q save and restore the graphics state around the drawing.
            var content = Ascii($"q {Num(pageWidthPoint)} 0 0 {Num(page.HeightPoint)} 0 0 cm /Im0 Do Q\n");
            objects.Add(StreamObject($"<< /Length {content.Length} >>", content));
            // The JPEG bytes are embedded unchanged; the DCTDecode filter tells readers to decode
            // them as JPEG.
            objects.Add(StreamObject($"<< /Type /XObject /Subtype /Image /Width {page.Width} /Height {page.Height} /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode /Length {page.Jpeg.Length} >>", page.Jpeg));
        }
        objects[0] = Ascii("<< /Type /Catalog /Pages 2 0 R >>");
        objects[1] = Ascii($"<< /Type /Pages /Kids [{string.Join(" ", pageIds.Select(i => i + " 0 R"))}] /Count {pageIds.Count} >>");

        // FileMode.Create overwrites an existing file, and FileShare.None blocks other opens while
        // writing.
        using var output = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        void WriteBytes(byte[] bytes) => output.Write(bytes, 0, bytes.Length);
        WriteBytes(Ascii("%PDF-1.4\n"));
        // The leading 0 stands for the free entry, so offsets[k] holds the byte position of object
        // k.
        var offsets = new List<long> { 0 };
        // The position is taken before each "n 0 obj" header because every xref entry must point
        // at the first byte of that header.
        for (var i = 0; i < objects.Count; i++) { offsets.Add(output.Position); WriteBytes(Ascii($"{i + 1} 0 obj\n")); WriteBytes(objects[i]); WriteBytes(Ascii("\nendobj\n")); }
        var xrefOffset = output.Position;
        // The subsection starts at object 0 and has offsets.Count entries. Entry 0 is the
        // free-list head, with generation 65535.
        WriteBytes(Ascii($"xref\n0 {offsets.Count}\n0000000000 65535 f \n"));
        // Each entry is exactly 20 bytes: a 10-digit offset, a space, a 5-digit generation, a
        // space, "n", a space and a newline.
        foreach (var offset in offsets.Skip(1)) WriteBytes(Ascii($"{offset:0000000000} 00000 n \n"));
        // Size includes the free entry. One page gives 5 objects plus entry 0, so Size is 6.
        WriteBytes(Ascii($"trailer << /Size {offsets.Count} /Root 1 0 R >>\nstartxref\n{xrefOffset}\n%%EOF"));
    }

    private static (byte[] Jpeg, int Width, int Height, double HeightPoint) RenderPage(IReadOnlyList<ThermalReportLine> lines)
    {
        // Page height follows the chunk length. For example, 20 lines give 24 + 340 = 364 DIP.
        var heightDip = MarginDip * 2 + Math.Max(1, lines.Count) * LineHeightDip;
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            // The white background is painted first because the bitmap starts transparent and JPEG
            // has no alpha channel.
            dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, PageWidthDip, heightDip));
            for (var i = 0; i < lines.Count; i++)
            {
                var line = lines[i];
                var typeface = new Typeface(new FontFamily("Consolas"), FontStyles.Normal,
                    line.Bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal);
                var text = new FormattedText(line.Text, CultureInfo.GetCultureInfo("tr-TR"), FlowDirection.LeftToRight,
                    typeface, 11, Brushes.Black, 1);
                // Centred text is clamped to the left margin, so a line wider than the page starts
                // at the margin instead of at a negative x.
                var x = line.Center ? Math.Max(MarginDip, (PageWidthDip - text.WidthIncludingTrailingWhitespace) / 2) : MarginDip;
                dc.DrawText(text, new Point(x, MarginDip + i * LineHeightDip));
            }
        }
        var width = (int)Math.Ceiling(PageWidthDip * DpiScale);
        var height = (int)Math.Ceiling(heightDip * DpiScale);
        var bitmap = new RenderTargetBitmap(width, height, 96 * DpiScale, 96 * DpiScale, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        var encoder = new JpegBitmapEncoder { QualityLevel = 90 };
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        // Returns the pixel size for the image dictionary and the height in points for the
        // MediaBox. For example, 364 DIP gives 273 pt.
        return (stream.ToArray(), width, height, heightDip * 72 / 96);
    }

    /// <summary>
    /// Invariant culture keeps "." as the decimal separator, as PDF syntax requires, with at most
    /// three decimals: 226.7716 becomes "226.772".
    /// </summary>
    private static string Num(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);
    private static byte[] Ascii(string value) => System.Text.Encoding.ASCII.GetBytes(value);
    /// <summary>
    /// Wraps a binary body as a PDF stream: the dictionary, the "stream" keyword line, the raw
    /// bytes, then "endstream". The Length that callers pass counts only the body bytes.
    /// </summary>
    private static byte[] StreamObject(string dictionary, byte[] body)
    {
        using var ms = new MemoryStream();
        void WriteText(string text) { var b = Ascii(text); ms.Write(b, 0, b.Length); }
        // Görüntü ve içerik akışları ikili JPEG/PDF komutları içerir; yalnızca kayıt başlık/sonlarını ASCII olarak yazıyoruz.
        WriteText(dictionary + "\nstream\n");
        ms.Write(body, 0, body.Length);
        WriteText("\nendstream");
        return ms.ToArray();
    }
}
