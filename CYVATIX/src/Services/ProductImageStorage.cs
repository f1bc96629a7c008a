/*
 * Keeps product images in one local folder, named after each product's barcode, and turns any
 * image reference a product holds (web URL, data URI, file path or file: URI) into one that works.
 * Resolve is the lookup chain: it accepts a reference that still points at something, then falls
 * back to a barcode-named file, then to older per-id files, and returns "" when nothing matches.
 * SaveForBarcode downloads, decodes or copies an image into the folder as "<barcode>.<ext>"
 * through a temporary file, then deletes the barcode's other formats so that FindBarcodeImage sees
 * a single file. ForWeb and Load turn a resolved reference into a data URI or a frozen WPF bitmap.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Windows.Media.Imaging;
using CYVATIX.Data;
using Microsoft.EntityFrameworkCore;

namespace CYVATIX.Services
{
    public static class ProductImageStorage
    {
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(12) };

        /// <summary>
        /// Computed on every access rather than cached, so it always reflects the current
        /// TestModeService.MainAppFolder.
        /// </summary>
        public static string ImageFolder => Path.Combine(TestModeService.MainAppFolder, "RESIMLER");

        /// <summary>
        /// Stores nothing; it returns the same normalized reference that Resolve gives.
        /// </summary>
        public static string Persist(string value) => Resolve(value);

        /// <summary>
        /// Uses a short-lived, non-tracking context; an id of zero or below and any database error
        /// both give null, so callers treat "no product" and "lookup failed" the same way.
        /// </summary>
        private static string? BarcodeFor(int id)
        {
            if (id <= 0) return null;
            try
            {
                using var db = new AppDbContext();
                return db.Products.AsNoTracking().Where(p => p.Id == id).Select(p => p.Barcode).FirstOrDefault();
            }
            catch { return null; }
        }

        private static string? FindBarcodeImage(string? barcode)
        {
            // The barcode becomes part of a file name and search pattern, so blank barcodes or
            // ones with invalid file-name characters are rejected first. Of the "<barcode>.*"
            // matches, the first with one of five image extensions wins, in enumeration order.
            if (string.IsNullOrWhiteSpace(barcode) || barcode.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || !Directory.Exists(ImageFolder)) return null;
            return Directory.EnumerateFiles(ImageFolder, barcode + ".*")
                .FirstOrDefault(f => new[] { ".jpg", ".jpeg", ".png", ".bmp", ".webp" }.Contains(Path.GetExtension(f).ToLowerInvariant()));
        }

        /// <summary>
        /// True only for an existing file whose full path lies inside the image folder. The
        /// appended separator stops a sibling folder such as "RESIMLER2" from matching by prefix,
        /// and case is ignored.
        /// </summary>
        public static bool IsStoredFile(string? value) => !string.IsNullOrWhiteSpace(value) && File.Exists(value) &&
            Path.GetFullPath(value).StartsWith(Path.GetFullPath(ImageFolder) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// An empty selection stores nothing and returns the existing barcode image or "".
        /// Otherwise the selection is resolved first, so a stale path can still be found by file
        /// name in the image folder.
        /// </summary>
        public static string SaveForBarcode(string barcode, string? selected)
        {
            if (string.IsNullOrWhiteSpace(selected)) return FindBarcodeImage(barcode) ?? "";
            var source = Resolve(selected);
            // Web and data-URI images are always re-encoded to "<barcode>.jpg" at quality 85,
            // whatever their source format, and only the first frame is kept.
            if (IsCloudImage(source))
            {
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
                // For a data URI, everything after the first comma is decoded as base64. A
                // download blocks the calling thread for up to 15 seconds.
                byte[] bytes = source.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase)
                    ? Convert.FromBase64String(source[(source.IndexOf(',') + 1)..])
                    : client.GetByteArrayAsync(source).GetAwaiter().GetResult();
                Directory.CreateDirectory(ImageFolder);
                var target = Path.Combine(ImageFolder, barcode + ".jpg");
                using var ms = new MemoryStream(bytes);
                // OnLoad reads the whole stream at creation, before ms is disposed at the end of
                // the block.
                var decoder = BitmapDecoder.Create(ms, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                var encoder = new JpegBitmapEncoder { QualityLevel = 85 };
                encoder.Frames.Add(decoder.Frames[0]);
                // Encoding into a ".tmp" sibling and then moving it over the target keeps a failed
                // encode from leaving a half-written target. The finally deletes the temp file if
                // the move never happened.
                var tempPath = target + ".tmp";
                try
                {
                    using (var output = File.Create(tempPath)) encoder.Save(output);
                    File.Move(tempPath, target, true);
                }
                finally { if (File.Exists(tempPath)) File.Delete(tempPath); }
                // Deletes, for example, an older "<barcode>.png", so FindBarcodeImage cannot
                // return it instead of the new .jpg.
                RemoveOtherFormats(barcode, target);
                return target;
            }
            if (!File.Exists(source)) throw new FileNotFoundException("Seçilen ürün resmi bulunamadı", source);
            Directory.CreateDirectory(ImageFolder);
            // A local file keeps its extension if it is one of the five image types. Any other
            // file is copied unchanged under ".jpg", so "photo.gif" is stored as "<barcode>.jpg".
            var extension = Path.GetExtension(source).ToLowerInvariant();
            if (extension is not (".jpg" or ".jpeg" or ".png" or ".webp" or ".bmp")) extension = ".jpg";
            var copyTarget = Path.Combine(ImageFolder, barcode + extension);
            // When the source already is the target, such as when the stored image is selected
            // again, the copy onto itself is skipped.
            if (string.Equals(Path.GetFullPath(source), Path.GetFullPath(copyTarget), StringComparison.OrdinalIgnoreCase))
                return copyTarget;
            var copyTempPath = copyTarget + ".tmp";
            try { File.Copy(source, copyTempPath, true); File.Move(copyTempPath, copyTarget, true); }
            finally { if (File.Exists(copyTempPath)) File.Delete(copyTempPath); }
            RemoveOtherFormats(barcode, copyTarget);
            return copyTarget;
        }

        /// <summary>
        /// Other stored images of this barcode in a different format are removed so lookup finds
        /// the new one.
        /// </summary>
        private static void RemoveOtherFormats(string barcode, string kept)
        {
            // ToList snapshots the listing before anything is deleted. The base-name check spares
            // matches like "123.v2.jpg", whose name without extension is "123.v2".
            foreach (var old in Directory.EnumerateFiles(ImageFolder, barcode + ".*").ToList())
                if (!string.Equals(Path.GetFullPath(old), Path.GetFullPath(kept), StringComparison.OrdinalIgnoreCase)
                    && string.Equals(Path.GetFileNameWithoutExtension(old), barcode, StringComparison.OrdinalIgnoreCase)
                    && new[] { ".jpg", ".jpeg", ".png", ".bmp", ".webp" }.Contains(Path.GetExtension(old).ToLowerInvariant()))
                    File.Delete(old);
        }

        public static void RemoveForBarcode(string? barcode)
        {
            // Uses the same guards as FindBarcodeImage but has no base-name check, so "123.v2.jpg"
            // is deleted along with "123.jpg".
            if (string.IsNullOrWhiteSpace(barcode) || barcode.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || !Directory.Exists(ImageFolder)) return;
            foreach (var file in Directory.EnumerateFiles(ImageFolder, barcode + ".*"))
                if (new[] { ".jpg", ".jpeg", ".png", ".bmp", ".webp" }.Contains(Path.GetExtension(file).ToLowerInvariant()))
                    File.Delete(file);
        }

        /// <summary>
        /// Copies an image only when the product has a barcode, no barcode image exists yet, and
        /// the value is a web or data URI or an existing file. An existing stored image is never
        /// replaced here.
        /// </summary>
        public static void RememberProduct(int productId, string? value)
        {
            var barcode = BarcodeFor(productId);
            if (!string.IsNullOrWhiteSpace(barcode) && !string.IsNullOrWhiteSpace(value) && FindBarcodeImage(barcode) == null && (IsCloudImage(value) || File.Exists(value)))
                SaveForBarcode(barcode, value);
        }

        /// <summary>
        /// If the product has a barcode, the selection is stored under it. Otherwise nothing is
        /// copied and the reference is only resolved, with the id enabling the per-id fallbacks.
        /// </summary>
        public static string CanonicalizeProduct(int productId, string? selectedImage)
        {
            var barcode = BarcodeFor(productId);
            return !string.IsNullOrWhiteSpace(barcode) ? SaveForBarcode(barcode, selectedImage) : Resolve(selectedImage, productId);
        }

        /// <summary>
        /// Example: the value "C:\old\a.png" no longer exists but "RESIMLER\a.png" does, so the
        /// latter is returned before any barcode lookup. Errors while parsing a file: URI are
        /// swallowed and the next step is tried.
        /// </summary>
        public static string Resolve(string? value, int productId = 0, string? knownBarcode = null)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                var source = value.Trim();
                if (IsCloudImage(source))
                    return source;
                try
                {
                    var path = source.StartsWith("file:", StringComparison.OrdinalIgnoreCase) ? new Uri(source).LocalPath : source;
                    if (File.Exists(path)) return path;
                    var localInResimler = Path.Combine(ImageFolder, Path.GetFileName(path));
                    if (File.Exists(localInResimler)) return localInResimler;
                }
                catch { }
            }

            // A knownBarcode saves a database query. With no barcode and productId 0, BarcodeFor
            // returns null and this step finds nothing.
            var barcodeImage = FindBarcodeImage(knownBarcode ?? BarcodeFor(productId));
            if (barcodeImage != null) return barcodeImage;
            if (productId > 0)
            {
                // Per-id names: "urun_<id>.jpg" directly, or "urun_id_<id>.txt" holding a path or
                // URL. A path that no longer exists is retried by its file name inside the image
                // folder.
                var named = Path.Combine(ImageFolder, "urun_" + productId + ".jpg");
                if (File.Exists(named)) return named;
                var pointer = Path.Combine(ImageFolder, "urun_id_" + productId + ".txt");
                if (File.Exists(pointer))
                    try
                    {
                        var target = File.ReadAllText(pointer).Trim();
                        if (File.Exists(target) || IsCloudImage(target)) return target;
                        var localTarget = Path.Combine(ImageFolder, Path.GetFileName(target));
                        if (File.Exists(localTarget)) return localTarget;
                    }
                    catch { }
            }
            if (string.IsNullOrWhiteSpace(value)) return "";
            value = value.Trim();
            if (IsCloudImage(value)) return value;
            try
            {
                var path = value.StartsWith("file:", StringComparison.OrdinalIgnoreCase) ? new Uri(value).LocalPath : value;
                if (File.Exists(path)) return path;
                var localInResimler = Path.Combine(ImageFolder, Path.GetFileName(path));
                if (File.Exists(localInResimler)) return localInResimler;
            }
            catch { }
            // An empty string, not null, tells callers there is no image.
            return "";
        }

        /// <summary>
        /// Web and data URIs pass through unchanged. A local file or file: URI is inlined as
        /// base64, with the MIME type taken from the extension; unknown extensions are labelled
        /// image/jpeg. A missing file or any read error gives "".
        /// </summary>
        public static string ForWeb(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "";
            if (value.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase) || value.StartsWith("https://", StringComparison.OrdinalIgnoreCase) || value.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                return value;
            try
            {
                var filePath = value.StartsWith("file:", StringComparison.OrdinalIgnoreCase) ? new Uri(value).LocalPath : value;
                if (!File.Exists(filePath)) return "";
                var extension = Path.GetExtension(filePath).ToLowerInvariant();
                var mime = extension switch
                {
                    ".png" => "image/png",
                    ".webp" => "image/webp",
                    ".gif" => "image/gif",
                    ".bmp" => "image/bmp",
                    _ => "image/jpeg"
                };
                return "data:" + mime + ";base64," + Convert.ToBase64String(File.ReadAllBytes(filePath));
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Any decode, download or read failure gives null instead of an exception.
        /// </summary>
        public static BitmapImage? Load(string? value, int width = 360)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            try
            {
                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                // Only the width is set, so the height scales to keep the aspect ratio, e.g.
                // 720×480 decodes to 360×240.
                image.DecodePixelWidth = width;
                if (value.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase))
                    image.StreamSource = new MemoryStream(Convert.FromBase64String(value[(value.IndexOf(',') + 1)..]));
                else if (value.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || value.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    image.UriSource = new Uri(value);
                else
                {
                    var filePath = value.StartsWith("file:", StringComparison.OrdinalIgnoreCase) ? new Uri(value).LocalPath : value;
                    image.StreamSource = new MemoryStream(File.ReadAllBytes(Path.GetFullPath(filePath)));
                }
                image.EndInit();
                // Freezing makes the bitmap read-only and usable from threads other than the one
                // that built it.
                image.Freeze();
                return image;
            }
            catch { return null; }
        }

        /// <summary>
        /// Only a case-insensitive prefix is checked; the rest of the URL is not validated.
        /// </summary>
        public static bool IsCloudImage(string? value)
            => !string.IsNullOrWhiteSpace(value) && (value.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase) || value.StartsWith("https://", StringComparison.OrdinalIgnoreCase) || value.StartsWith("http://", StringComparison.OrdinalIgnoreCase));
    }
}
