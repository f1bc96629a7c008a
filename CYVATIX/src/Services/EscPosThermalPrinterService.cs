/*
 * Builds ESC/POS byte streams for kitchen tickets, cancellation slips, customer receipts and 80 mm
 * reports, and sends each one as a RAW job to a named Windows printer. The public entry points
 * load print settings and apply any template overrides. They then hand the settings to a private
 * core routine that drives EscPosBuilder: Initialize first, then alignment, bold, size and text
 * commands, then a finishing cut. Text is wrapped to the 42-column width before encoding. Kitchen
 * and receipt jobs also go to template and additional printers, skipping any name already printed
 * to. RawPrinter opens the spooler, writes the bytes as one page and closes the handle on every
 * path once it has opened.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;

namespace CYVATIX.Services;

    /// <summary>
    /// One printed item. Quantity is formatted by FmtQty, and a non-blank Note prints as an
    /// indented "  &gt; " line. Total is printed only on customer receipts; the kitchen sample
    /// passes 0 for it.
    /// </summary>
    public sealed record EscPosSaleLine(decimal Quantity, string ProductName, string? Note, decimal Total);

    public static partial class EscPosThermalPrinterService
    {
        /// <summary>
        /// Character columns per line at normal size. It is used for separator rules and as the
        /// Wrap width everywhere, including text printed at enlarged sizes.
        /// </summary>
        private const int LineWidth = 42;

        /// <summary>
        /// The day-end report goes through the generic report path, so the same 80 mm paper check
        /// applies.
        /// </summary>
        public static void PrintDetailedDayEnd(string printerName, DayEndThermalReport report)
        {
            PrintThermalReport(printerName, ThermalReportLayout.DayEnd(report, "Gün Sonu Raporu"));
        }

        public static void PrintThermalReport(string printerName, ThermalReportDocument report)
        {
            var settings = PrintSettingsService.Load();
            // Reports are laid out for 80 mm paper. A configured receipt width of 60 mm or less
            // aborts before any bytes are built or sent.
            if (settings.ReceiptWidthMm <= 60)
                throw new InvalidOperationException("Bu rapor 80 mm termal kağıt için hazırlanmıştır. Yazıcı kağıt genişliğini 80 mm seçin.");
            var builder = new EscPosBuilder();
            builder.Initialize(settings.ReceiptTurkishCodePage, settings.ReceiptConvertTurkishToAscii);
            // Each report line sets alignment and bold explicitly, so formatting never carries
            // over from the previous line. Size is never changed here, so it stays as Initialize's
            // ESC @ reset left it.
            foreach (var section in report.Lines)
            {
                if (section.Center) builder.Center(); else builder.Left();
                builder.Bold(section.Bold);
                builder.Text(section.Text); builder.NewLine();
            }
            builder.FinishAndCut();
            RawPrinter.Write(printerName, builder.ToArray(), "GALRELIX 80mm Rapor");
        }

        /// <summary>Mutfak fişi — masa başlığı, ürünler ve sipariş notu.</summary>
        public static void PrintKitchen(string printerName, string tableName, string userName, int orderId,
            IEnumerable<EscPosSaleLine> items, string? orderNote, string title = "MUTFAK")
        {
            // The items are materialized once because the same list prints on the main printer and
            // again for each kitchen template.
            var lineArray = items.ToArray();
            var settings = PrintSettingsService.Load();
            PrintKitchenCore(printerName, tableName, userName, orderId, lineArray, orderNote, title, settings);

            // Template copies are sent only when this call targets the configured kitchen printer.
            // A call for any other printer prints once and returns.
            if (!string.Equals(printerName, settings.KitchenPrinter, StringComparison.OrdinalIgnoreCase))
                return;
            // Tracks the printer names already served, ignoring case. A template that names the
            // main printer, or repeats an earlier template, therefore prints nothing extra.
            var sent = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { printerName };
            foreach (var template in settings.KitchenTemplates ?? new List<NamedPrinterTemplate>())
            {
                var p = template.PrinterName?.Trim();
                if (string.IsNullOrWhiteSpace(p) || !sent.Add(p)) continue;
                // A fresh settings object carries only the template's header, footer and encoding.
                // BarPrinter is blank, so PrintKitchenCore never treats a template printer as the
                // bar, and the template header replaces the default title.
                var templateSettings = new PrintSettings
                {
                    KitchenTitle = template.Header,
                    KitchenFooter = template.Footer,
                    BarPrinter = "",
                    ReceiptTurkishCodePage = template.TurkishCodePage,
                    KitchenBarConvertTurkishToAscii = template.ConvertTurkishToAscii
                };
                PrintKitchenCore(p, tableName, userName, orderId, lineArray, orderNote,
                    title == "MUTFAK" ? "MUTFAK" : title, templateSettings);
            }
        }

        private static void PrintKitchenCore(string printerName, string tableName, string userName, int orderId,
            IEnumerable<EscPosSaleLine> items, string? orderNote, string title, PrintSettings printSettings)
        {
            // The bar title and footer apply only when a bar printer is configured and its name
            // matches this printer, ignoring case. Otherwise the kitchen title and footer are
            // used.
            bool isBarPrinter = !string.IsNullOrWhiteSpace(printSettings.BarPrinter)
                && string.Equals(printerName, printSettings.BarPrinter, StringComparison.OrdinalIgnoreCase);
            string kitchenFooter = isBarPrinter ? printSettings.BarFooter : printSettings.KitchenFooter;
            string kitchenTitle = isBarPrinter ? printSettings.BarTitle : printSettings.KitchenTitle;
            // Only the default title "MUTFAK" is replaced by the configured one; any other title
            // from the caller prints as given.
            if (title == "MUTFAK" && !string.IsNullOrWhiteSpace(kitchenTitle))
                title = kitchenTitle.Trim();

            var b = new EscPosBuilder();
            b.Initialize(printSettings.ReceiptTurkishCodePage, printSettings.KitchenBarConvertTurkishToAscii);

            // Baslik: masa adi + saat + garson
            b.Center(); b.Bold(true); b.Size(17);
            b.Text($"{title} - {tableName}"); b.NewLine();
            b.Size(0); b.Bold(true);
            // The time comes from the local clock at print time, not from the order.
            b.Text($"{DateTime.Now:HH:mm}  {userName}  #{orderId}"); b.NewLine();

            b.Bold(false);
            b.Text(new string('-', LineWidth)); b.NewLine();
            b.Left();

            foreach (var it in items)
            {
                // Each item prints bold at double height. Size(0) resets the size before the note,
                // so notes print at normal size.
                b.Bold(true); b.Size(1);
                // For example, quantity 2 with "ADANA KEBAP" gives "2x  ADANA KEBAP", which is
                // split into several lines if it is longer than 42 characters.
                foreach (var chunk in Wrap($"{FmtQty(it.Quantity)}x  {it.ProductName}", LineWidth)) { b.Text(chunk); b.NewLine(); }
                b.Size(0);
                if (!string.IsNullOrWhiteSpace(it.Note))
                {
                    b.Bold(true);
                    foreach (var chunk in Wrap("  > " + it.Note!.Trim(), LineWidth)) { b.Text(chunk); b.NewLine(); }
                }
                b.Bold(false);
            }

            // Sipariş notu — tüm masa için genel yönerge (ör. "2 paket ekmek daha gönder").
            if (!string.IsNullOrWhiteSpace(orderNote))
            {
                // The order note gets its own separator above it and a "NOT: " prefix. It is
                // skipped entirely when blank.
                b.Text(new string('-', LineWidth)); b.NewLine();
                b.Bold(true);
                foreach (var chunk in Wrap("NOT: " + orderNote!.Trim(), LineWidth)) { b.Text(chunk); b.NewLine(); }
                b.Bold(false);
            }

            b.Text(new string('-', LineWidth)); b.NewLine();
            // The footer is right-aligned. A blank configured footer falls back to a fixed default
            // text.
            b.Right(); b.Bold(true); b.Text(string.IsNullOrWhiteSpace(kitchenFooter) ? "YENI SIPARIS" : kitchenFooter.Trim()); b.NewLine();
            b.FinishAndCut();

            RawPrinter.Write(printerName, b.ToArray(), $"GALRELIX Mutfak #{orderId}");
        }

        /// <param name="complimentaryTotal">İkram (ücretsiz) ürünlerin toplamı — fişte ayrı gösterilir.</param>
        public static void PrintReceipt(string printerName, string tableName, string userName, int orderId,
            IEnumerable<EscPosSaleLine> items, decimal total, decimal complimentaryTotal = 0)
        {
            // The items are materialized once because PrintReceiptCore reuses the list for each
            // receipt template it renders.
            var lineArray = items.ToArray();
            var settings = PrintSettingsService.Load();
            // Passing sendExtras true lets this call also open the cash drawer and copy the
            // receipt to templates and additional printers.
            PrintReceiptCore(printerName, tableName, userName, orderId, lineArray, total, settings,
                sendExtras: true, complimentaryTotal);
        }

        /// <summary>Ayarlardaki bir hesap fişi şablonuna göre fiş basar.</summary>
        public static void PrintReceiptSelected(string printerName, NamedPrinterTemplate? template,
            string tableName, string userName, int orderId, IEnumerable<EscPosSaleLine> items, decimal total,
            decimal complimentaryTotal = 0)
        {
            var settings = PrintSettingsService.Load();
            // The template overrides only the text, width, font size and encoding fields on the
            // loaded settings; the exchange-rate options keep their saved values. With a null
            // template the saved settings print unchanged.
            if (template != null)
            {
                settings.ReceiptHeader = template.Header;
                settings.ReceiptSubHeader = template.SubHeader;
                settings.ReceiptFooter = template.Footer;
                settings.ReceiptBrandFooter = template.BrandFooter;
                settings.ReceiptFontSize = template.FontSize;
                settings.ReceiptWidthMm = template.WidthMm;
                settings.ReceiptTurkishCodePage = template.TurkishCodePage;
                settings.ReceiptConvertTurkishToAscii = template.ConvertTurkishToAscii;
            }
            // With sendExtras false, a selected-template receipt never opens the drawer or sends
            // copies to other printers.
            PrintReceiptCore(printerName, tableName, userName, orderId, items.ToArray(), total, settings,
                sendExtras: false, complimentaryTotal);
        }

        /// <summary>
        /// Renders one receipt and writes it. Only when sendExtras is true does it also open the
        /// drawer and send copies to other printers. Template printers get a fresh rendering with
        /// their own header and encoding through a recursive call with sendExtras false, which
        /// stops any further recursion. Additional printers get the same bytes as the main printer.
        /// </summary>
        private static void PrintReceiptCore(string printerName, string tableName, string userName, int orderId,
            IEnumerable<EscPosSaleLine> items, decimal total, PrintSettings settings, bool sendExtras, decimal complimentaryTotal = 0)
        {
            // A blank header falls back to a fixed restaurant name. The sub-header and both
            // footers are simply left out when blank.
            string header      = string.IsNullOrWhiteSpace(settings.ReceiptHeader)      ? "GALRELIX RESTORAN" : settings.ReceiptHeader.Trim();
            string subHeader   = settings.ReceiptSubHeader?.Trim()   ?? "";
            string footer      = settings.ReceiptFooter?.Trim()      ?? "";
            string brandFooter = settings.ReceiptBrandFooter?.Trim() ?? "";
            var   b = new EscPosBuilder();
            b.Initialize(settings.ReceiptTurkishCodePage, settings.ReceiptConvertTurkishToAscii);

            // ── Üst başlık ──────────────────────────────────────────────────────
            b.Center(); b.Bold(true); b.Size(17);
            foreach (var ln in Wrap(header, LineWidth)) { b.Text(ln); b.NewLine(); }
            b.Size(0);
            if (!string.IsNullOrWhiteSpace(subHeader))
            {
                b.Bold(true);
                foreach (var ln in Wrap(subHeader, LineWidth)) { b.Text(ln); b.NewLine(); }
            }
            b.Text(new string('=', LineWidth)); b.NewLine();

            // ── Masa / tarih ────────────────────────────────────────────────────
            b.Left(); b.Bold(true); b.Size(1);
            // The order number is padded to at least five digits, so order 458 prints as NO:00458;
            // longer ids print in full.
            b.Text($"{tableName}   NO:{orderId:00000}"); b.NewLine(); b.Size(0);
            b.Text($"{userName}   {DateTime.Now:dd.MM.yyyy HH:mm}"); b.NewLine();
            b.Bold(false);
            b.Text(new string('-', LineWidth)); b.NewLine();

            // ── Ürünler ─────────────────────────────────────────────────────────
            var tr = CultureInfo.GetCultureInfo("tr-TR");
            // Amounts use Turkish culture with N2, so 970 prints as "970,00" and 1234.5 as
            // "1.234,50", each followed by " TL".
            foreach (var it in items)
            {
                b.Bold(true); b.Size(1);
                foreach (var ln in Wrap($"{FmtQty(it.Quantity)}x {it.ProductName}", LineWidth)) { b.Text(ln); b.NewLine(); }
                // Each line total sits on its own right-aligned line below the wrapped product
                // name. Alignment returns to left for the note.
                b.Size(0); b.Right(); b.Bold(true);
                b.Text(it.Total.ToString("N2", tr) + " TL"); b.NewLine();
                b.Left(); b.Bold(false);
                if (!string.IsNullOrWhiteSpace(it.Note))
                    foreach (var ln in Wrap("  > " + it.Note!.Trim(), LineWidth)) { b.Text(ln); b.NewLine(); }
            }

            // ── Toplam ──────────────────────────────────────────────────────────
            b.Text(new string('=', LineWidth)); b.NewLine();
            b.Center();
            // The complimentary total prints only when it is positive. The fully-complimentary
            // notice also needs the payable total to be at most 0.009, so a sub-cent remainder
            // counts as zero.
            if (complimentaryTotal > 0)
            {
                b.Bold(true);
                b.Text("TOPLAM IKRAM: " + complimentaryTotal.ToString("N2", tr) + " TL");
                b.NewLine();
                if (total <= 0.009m)
                {
                    b.Text("TUMU IKRAM - ODENECEK 0,00 TL");
                    b.NewLine();
                }
            }
            b.Bold(true); b.Size(1); b.Text("GENEL TOPLAM"); b.NewLine();
            b.Size(17); b.Text(total.ToString("N2", tr) + " TL"); b.NewLine(); b.Size(0);
            b.Text(new string('=', LineWidth)); b.NewLine();

            // ExchangeRateService returns the lines to print for this total, and an empty array
            // skips the whole block. Alignment is set back to center afterwards, so the footers
            // print centered as they would without the block.
            var exchangeRates = ExchangeRateService.FormatForReceipt(total, settings);
            if (exchangeRates.Length > 0)
            {
                b.Left();
                b.Bold(true);
                b.Text("GUNCEL KUR KARSILIGI"); b.NewLine();
                foreach (var line in exchangeRates)
                {
                    b.Text(line); b.NewLine();
                }
                b.Bold(false);
                b.Text(new string('-', LineWidth)); b.NewLine();
                b.Center();
            }

            // ── Alt metin ────────────────────────────────────────────────────────
            if (!string.IsNullOrWhiteSpace(footer))
            {
                // The footer prints bold and the brand footer prints in normal weight.
                b.Bold(true);
                foreach (var ln in Wrap(footer, LineWidth)) { b.Text(ln); b.NewLine(); }
            }
            if (!string.IsNullOrWhiteSpace(brandFooter))
            {
                b.Bold(false);
                foreach (var ln in Wrap(brandFooter, LineWidth)) { b.Text(ln); b.NewLine(); }
            }

            // Receipts end with a feed and a full cut, while kitchen and cancellation slips use a
            // partial cut.
            b.FinishAndFullCut();
            // The bytes are kept so that additional printers receive exactly this rendering.
            byte[] bytes = b.ToArray();

            // Asıl kasa yazıcısına gönder
            RawPrinter.Write(printerName, bytes, $"GALRELIX Hesap #{orderId}");

            // Para çekmecesini aç — yalnızca asıl fiş akışında ve ayar açıksa.
            if (sendExtras && settings.OpenCashDrawerAfterReceipt)
                OpenCashDrawer(printerName);

            if (!sendExtras)
                return;

            // Ayarlardaki fiş şablonları ve ek kasa yazıcıları — aynı sonucu tekrar gönder
            var sent = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { printerName };
            // Names already printed to are skipped, ignoring case, and the set starts with the
            // main printer. Templates and additional printers share the set, so a printer listed
            // in both gets only the template version.
            foreach (var template in settings.ReceiptTemplates ?? new List<NamedPrinterTemplate>())
            {
                var p = template.PrinterName?.Trim();
                if (string.IsNullOrWhiteSpace(p) || !sent.Add(p)) continue;
                // Exchange-rate options are copied from the main settings so the rate block
                // matches. The drawer option is not copied.
                var ts = new PrintSettings
                {
                    ReceiptHeader              = template.Header,
                    ReceiptSubHeader           = template.SubHeader,
                    ReceiptFooter              = template.Footer,
                    ReceiptBrandFooter         = template.BrandFooter,
                    ReceiptFontSize            = template.FontSize,
                    ReceiptWidthMm             = template.WidthMm,
                    ReceiptTurkishCodePage     = template.TurkishCodePage,
                    ReceiptConvertTurkishToAscii = template.ConvertTurkishToAscii,
                    ReceiptShowExchangeRates   = settings.ReceiptShowExchangeRates,
                    ReceiptShowUsd             = settings.ReceiptShowUsd,
                    ReceiptShowEur             = settings.ReceiptShowEur,
                    ReceiptShowSar              = settings.ReceiptShowSar,
                    ReceiptExchangeRateAuto    = settings.ReceiptExchangeRateAuto,
                    ReceiptManualUsdRate       = settings.ReceiptManualUsdRate,
                    ReceiptManualEurRate       = settings.ReceiptManualEurRate,
                    ReceiptManualSarRate        = settings.ReceiptManualSarRate,
                };
                // This recursive call passes sendExtras false, so the template copy neither opens
                // the drawer nor fans out again.
                PrintReceiptCore(p, tableName, userName, orderId, items, total, ts, sendExtras: false, complimentaryTotal);
            }
            foreach (var extra in settings.AdditionalReceiptPrinters ?? new List<string>())
            {
                // Names are trimmed before the duplicate check and before the write.
                if (string.IsNullOrWhiteSpace(extra) || !sent.Add(extra.Trim())) continue;
                RawPrinter.Write(extra.Trim(), bytes, $"GALRELIX Hesap #{orderId} (Ek Kasa)");
            }
        }

        /// <summary>Para çekmecesini açmak için ESC p pulsu gönderir; yazıcı sürücüsü (RAW) üzerinden gider.</summary>
        public static void OpenCashDrawer(string printerName)
        {
            // ESC p m t1 t2 — pin 2, t1 = t2 = 50
            byte[] pulse = { 0x1B, 0x70, 0x00, 0x32, 0x32 };
            // The pulse goes out as its own RAW job, separate from the receipt.
            RawPrinter.Write(printerName, pulse, "GALRELIX Para Cekmecesi");
        }

        /// <summary>İptal fişi (mutfağa).</summary>
        public static void PrintCancellation(string printerName, string tableName, int orderId, decimal quantity, string productName)
        {
            var b = new EscPosBuilder();
            // Cancellation slips use code page 13 with no ASCII conversion, whatever the saved
            // settings say.
            b.Initialize(13, false);
            b.Center(); b.Bold(true); b.Size(17);
            b.Text("*** IPTAL ***"); b.NewLine();
            b.Size(1); b.Text($"{tableName}  #{orderId}"); b.NewLine();
            b.Left();
            // Size(1), set for the table line, stays in effect for the product lines until Size(0)
            // below.
            foreach (var ln in Wrap($"{FmtQty(quantity)}x {productName}", LineWidth)) { b.Text(ln); b.NewLine(); }
            b.Size(0);
            b.FinishAndCut();
            RawPrinter.Write(printerName, b.ToArray(), $"GALRELIX Iptal #{orderId}");
        }

        /// <summary>Hesap fişi örneği: ayarlarda seçili yazıcıya gerçek formatı basar (üretim akışı aynı builder'ı kullanır).</summary>
        public static void PrintReceiptTest(string printerName)
        {
            var lines = new[]
            {
                new EscPosSaleLine(2, "ÇIĞ KÖFTE", "SOĞANSIZ - ACI", 700m),
                new EscPosSaleLine(1, "MERCİMEK ÇORBASI", null, 120m),
                new EscPosSaleLine(3, "AYRAN", null, 150m)
            };
            // The sample goes through PrintReceipt, so the drawer, templates and additional
            // printers fire as in a real sale. The line totals 700 + 120 + 150 add up to the 970
            // total.
            PrintReceipt(printerName, "MASA 12", "AHMET", 458, lines, 970m);
        }

        /// <summary>Mutfak fişi örneği.</summary>
        public static void PrintKitchenTest(string printerName)
        {
            var lines = new[]
            {
                new EscPosSaleLine(2, "ADANA KEBAP", "SOGANSIZ - ACI", 0),
                new EscPosSaleLine(1, "MERCIMEK CORBASI", null, 0),
                new EscPosSaleLine(3, "AYRAN", null, 0)
            };
            // The sample goes through PrintKitchen, so template printers also print when
            // printerName is the configured kitchen printer.
            PrintKitchen(printerName, "MASA 12", "AHMET", 458, lines, "EKMEK FAZLA GONDER", "MUTFAK");
        }

        // ──────────────────────────────────────────────────────────────────────
        private static string FmtQty(decimal q) => q == Math.Truncate(q) ? q.ToString("0") : q.ToString("0.##");

        /// <summary>
        /// Splits text into lines of at most width characters, breaking at the last space at or
        /// before index width. If there is no such space, or it falls before half the width, the
        /// text is cut mid-word at width. Line breaks become spaces, and null or blank text yields
        /// no lines. Example with width 42: in a 50-character text whose last suitable space is at
        /// index 30, the first line is 30 characters and the rest is trimmed. With that space at
        /// index 10, the cut falls at 42 instead.
        /// </summary>
        private static IEnumerable<string> Wrap(string text, int width)
        {
            text = (text ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim();
            while (text.Length > width)
            {
                int cut = text.LastIndexOf(' ', width);
                if (cut < width / 2) cut = width;
                yield return text[..cut].TrimEnd();
                text = text[cut..].TrimStart();
            }
            if (text.Length > 0) yield return text;
        }

        /// <summary>Basit ESC/POS üreteci (PC857 Türkçe code page).</summary>
        private sealed class EscPosBuilder
        {
            /// <summary>
            /// Command and text bytes accumulate here; nothing reaches a printer until ToArray is
            /// called and the result is written.
            /// </summary>
            private readonly List<byte> bytes = new();
            /// <summary>
            /// Set by Initialize and applied by every later Text call.
            /// </summary>
            private bool convertTurkishToAscii;

            /// <summary>
            /// Must be called first, because ESC @ resets the printer state and the
            /// ASCII-conversion flag is stored here.
            /// </summary>
            public void Initialize(int turkishCodePage = 13, bool convertTurkishToAscii = false)
            {
                this.convertTurkishToAscii = convertTurkishToAscii;
                // Init + code page.
                // 18/19 özel code page, aksi halde 13 PC857 Turkish.
                bytes.AddRange(new byte[] { 0x1B, 0x40 });
                bytes.AddRange(new byte[] { 0x1B, 0x74, (byte)(turkishCodePage is 18 or 19 ? turkishCodePage : 13) });
                // Satır aralığı.
                bytes.AddRange(new byte[] { 0x1B, 0x33, 22 });
            }
            public void Left() => bytes.AddRange(new byte[] { 0x1B, 0x61, 0x00 });
            public void Center() => bytes.AddRange(new byte[] { 0x1B, 0x61, 0x01 });
            public void Right() => bytes.AddRange(new byte[] { 0x1B, 0x61, 0x02 });
            public void Bold(bool enabled) => bytes.AddRange(new byte[] { 0x1B, 0x45, (byte)(enabled ? 1 : 0) });
            /// <summary>0x00 normal, 0x01 çift yükseklik, 0x10 çift genişlik, 0x11 ikisi de (17).</summary>
            public void Size(byte n) => bytes.AddRange(new byte[] { 0x1D, 0x21, n });
            public void NewLine() => bytes.Add(0x0A);
            /// <summary>
            /// Text is optionally transliterated, then encoded at one byte per character; no line
            /// feed is added.
            /// </summary>
            public void Text(string value) => bytes.AddRange(EncodePc857(convertTurkishToAscii ? ConvertTurkish(value) : value));

            /// <summary>
            /// Maps each Turkish-specific letter to its plain ASCII letter, and null becomes an
            /// empty string.
            /// </summary>
            private static string ConvertTurkish(string value)
            {
                return (value ?? string.Empty)
                    .Replace('ç', 'c').Replace('Ç', 'C')
                    .Replace('ğ', 'g').Replace('Ğ', 'G')
                    .Replace('ı', 'i').Replace('İ', 'I')
                    .Replace('ö', 'o').Replace('Ö', 'O')
                    .Replace('ş', 's').Replace('Ş', 'S')
                    .Replace('ü', 'u').Replace('Ü', 'U');
            }

            /// <summary>Kısmi kesim: 2 boş satır + GS V 66 0.</summary>
            public void FinishAndCut()
            {
                // Size, bold and alignment are reset before the two line feeds and the cut.
                Size(0); Bold(false); Left();
                bytes.Add(0x0A); bytes.Add(0x0A);
                bytes.AddRange(new byte[] { 0x1D, 0x56, 0x42, 0x00 });
            }

            public void FinishAndFullCut()
            {
                Size(0); Bold(false); Left();
                // ESC d 6 feeds six lines, then GS V 0 performs a full cut.
                bytes.AddRange(new byte[] { 0x1B, 0x64, 0x06 });
                bytes.AddRange(new byte[] { 0x1D, 0x56, 0x00 });
            }

            public byte[] ToArray() => bytes.ToArray();

            /// <summary>Unicode → PC857 byte eşlemesi (Türkçe + ₺ + yaygın semboller, gerisi '?').</summary>
            private static byte[] EncodePc857(string text)
            {
                var list = new List<byte>(text.Length);
                foreach (char ch in text)
                {
                    // Characters below 0x80 pass through unchanged. Every other character becomes
                    // exactly one byte, so the output length equals the input length.
                    if (ch < 0x80) { list.Add((byte)ch); continue; }
                    list.Add(ch switch
                    {
                        'Ç' => 0x80, 'Ü' => 0x9A, 'Ö' => 0x99, 'ç' => 0x87,
                        'ö' => 0x94, 'ü' => 0x81, 'ş' => 0x9F, 'Ş' => 0x9E,
                        'İ' => 0x98, 'ı' => 0x8D, 'Ğ' => 0xA6, 'ğ' => 0xA7,
                        '₺' => 0x54, // PC857'de yok; 'T' varyantı temsil edilir
                        '–' => (byte)'-', '—' => (byte)'-', '•' => (byte)'*',
                        _ => (byte)'?'
                    });
                }
                return list.ToArray();
            }
        }

        /// <summary>winspool.drv üzerinden RAW veri gönderimi (GDI/driver dönüşümü olmadan).</summary>
        private static class RawPrinter
        {
            /// <summary>
            /// Win32 print spooler functions. Write nests their calls: open, start document, start
            /// page, write, then end in reverse order.
            /// </summary>
            [DllImport("winspool.drv", CharSet = CharSet.Ansi, SetLastError = true)]
            private static extern bool OpenPrinter(string szPrinter, out IntPtr hPrinter, IntPtr pd);

            [DllImport("winspool.drv", SetLastError = true)]
            private static extern bool ClosePrinter(IntPtr hPrinter);

            [DllImport("winspool.drv", CharSet = CharSet.Ansi, SetLastError = true)]
            private static extern bool StartDocPrinter(IntPtr hPrinter, int level, [In] DOCINFOA di);

            [DllImport("winspool.drv", SetLastError = true)]
            private static extern bool EndDocPrinter(IntPtr hPrinter);

            [DllImport("winspool.drv", SetLastError = true)]
            private static extern bool StartPagePrinter(IntPtr hPrinter);

            [DllImport("winspool.drv", SetLastError = true)]
            private static extern bool EndPagePrinter(IntPtr hPrinter);

            [DllImport("winspool.drv", SetLastError = true)]
            private static extern bool WritePrinter(IntPtr hPrinter, IntPtr pBytes, int dwCount, out int dwWritten);

            /// <summary>
            /// Document info passed at level 1 to StartDocPrinter; pDataType is always set to RAW
            /// here.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
            private class DOCINFOA
            {
                [MarshalAs(UnmanagedType.LPStr)] public string pDocName = "";
                [MarshalAs(UnmanagedType.LPStr)] public string pOutputFile = "";
                [MarshalAs(UnmanagedType.LPStr)] public string pDataType = "RAW";
            }

            /// <summary>
            /// Throws InvalidOperationException on a blank name, an open failure (with the Win32
            /// error code), a failed document or page start, or a short write. Nested finally
            /// blocks end the page, then the document, then free the buffer and close the handle.
            /// Each cleanup step runs only after its matching start has succeeded.
            /// </summary>
            public static void Write(string printerName, byte[] data, string documentName)
            {
                if (string.IsNullOrWhiteSpace(printerName)) throw new InvalidOperationException("Yazıcı seçilmedi.");
                if (!OpenPrinter(printerName, out IntPtr hPrinter, IntPtr.Zero))
                    throw new InvalidOperationException($"Yazıcı açılamadı: {printerName} (Win32 {Marshal.GetLastWin32Error()})");

                IntPtr unmanaged = IntPtr.Zero;
                try
                {
                    var di = new DOCINFOA { pDocName = documentName, pDataType = "RAW" };
                    if (!StartDocPrinter(hPrinter, 1, di)) throw new InvalidOperationException("RAW yazdırma işi başlatılamadı.");
                    try
                    {
                        if (!StartPagePrinter(hPrinter)) throw new InvalidOperationException("Yazdırma sayfası başlatılamadı.");
                        try
                        {
                            // The bytes are copied to unmanaged memory because WritePrinter takes
                            // a raw pointer; the outer finally frees the buffer.
                            unmanaged = Marshal.AllocCoTaskMem(data.Length);
                            Marshal.Copy(data, 0, unmanaged, data.Length);
                            // A partial write counts as a failure, since a truncated ESC/POS
                            // stream would print incompletely.
                            if (!WritePrinter(hPrinter, unmanaged, data.Length, out int written) || written != data.Length)
                                throw new InvalidOperationException("Yazıcıya veri tamamen gönderilemedi.");
                        }
                        finally { EndPagePrinter(hPrinter); }
                    }
                    finally { EndDocPrinter(hPrinter); }
                }
                finally
                {
                    if (unmanaged != IntPtr.Zero) Marshal.FreeCoTaskMem(unmanaged);
                    ClosePrinter(hPrinter);
                }
            }
        }
    }
