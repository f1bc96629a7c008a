/*
 * Builds the reports screen's stock and category views and turns whichever report tab is selected
 * into a spreadsheet, PDF or thermal printout. BuildSelectedReport maps the active tab to an
 * ExportReport, a title plus headers and string rows. It gets these rows mostly by reading the
 * on-screen grids, and builds the day-end report from the database. Export_Click writes that
 * report to an xlsx or PDF file in a RAPORLAR folder on the desktop. Print_Click sends it to a
 * chosen printer through the ESC/POS service. The day-end tab, and the general tab when all
 * channels are shown, bypass the grid for PDF and printing and get a detailed day-end layout built
 * from the database.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using CYVATIX.Data;
using CYVATIX;
using CYVATIX.Models;
using CYVATIX.Services;

namespace CYVATIX.Views
{
    public partial class ReportsView : UserControl
    {
        private void LoadStockReport(AppDbContext db, List<Sale> sales)
        {
            // Sums sold quantity per product over the given sales only; any product with no
            // matching sale item later gets 0.
            var ids = sales.Select(x => x.Id).ToHashSet();
            var sold = db.SaleItems.Where(x => ids.Contains(x.SaleId)).ToList().GroupBy(x => x.ProductId).ToDictionary(g => g.Key, g => g.Sum(x => x.Quantity));

            var rows = db.Products.OrderBy(x => x.Category).ThenBy(x => x.Name).ToList()
                .Select(x =>
                {
                    // A positive recipe cost replaces the purchase price as the unit cost, and
                    // estimated portions replace stock as the quantity. For example, price 50,
                    // recipe cost 20 and 4 portions gives (50 - 20) * 4 = 120. A negative margin
                    // is clamped to 0, so the expected profit is never negative.
                    var recipeCost = RecipeStockService.RecipeCost(db, x.Id);
                    var purchaseCost = recipeCost > 0 ? recipeCost : x.PurchasePrice;
                    var unitProfit = Math.Max(0, x.Price - purchaseCost);
                    return new StockReportRow
                    {
                        ProductName = x.Name,
                        Category = x.Category,
                        Unit = x.Unit,
                        Stock = x.Stock,
                        SoldQuantity = sold.TryGetValue(x.Id, out var q) ? q : 0m,
                        Price = x.Price,
                        PurchasePrice = x.PurchasePrice,
                        StockValue = x.Stock * x.PurchasePrice,
                        ExpectedProfit = unitProfit * Math.Max(0m, recipeCost > 0 ? RecipeStockService.EstimatedPortions(db, x.Id) : x.Stock),
                        Status = x.Stock <= 0 && x.IsIngredient ? "TÜKENDİ" : x.Stock <= x.MinStock && x.IsIngredient ? "DÜŞÜK" : "NORMAL"
                    };
                }).ToList();
            StockReportGrid.ItemsSource = rows;
            // Counts every row with stock of 10 or less, whatever its MinStock or ingredient flag.
            LowStockCountText.Text = rows.Count(x => x.Stock <= 10m).ToString();
        }

        /// <summary>
        /// Tabs 1, 7 and 10 need special handling. The profit tab gets summary rows, the online tab
        /// picks one of three grids from its inner tab, and the day-end tab is computed from the
        /// database. Any unmapped index falls back to the general sales grid.
        /// </summary>
        private ExportReport BuildSelectedReport()
        {
            var index = ReportsTabs.SelectedIndex;
            if (index == 1) return BuildProfitExportReport();
            if (index == 7)
            {
                var online = OnlineReportsTabs.SelectedIndex;
                return online == 1 ? BuildGridReport("GETİR RAPORU", "GETIR", GetirReportGrid)
                    : online == 2 ? BuildGridReport("YEMEKSEPETİ RAPORU", "YEMEKSEPETI", YemeksepetiReportGrid)
                    : BuildGridReport("TRENDYOL RAPORU", "TRENDYOL", TrendyolReportGrid);
            }
            if (index == 10) return BuildSimpleDayEndReport();
            return index switch
            {
                0 => BuildGridReport("GENEL SATIŞ RAPORU", "GENEL_SATIS", ReportGrid),
                2 => BuildGridReport("ÜRÜN SATIŞ RAPORU", "URUN_SATIS", ProductReportGrid),
                3 => BuildGridReport("KULLANICI / GARSON RAPORU", "GARSON", StaffReportGrid),
                4 => BuildGridReport("GRUP / KATEGORİ RAPORU", "KATEGORI", CategoryProductGrid),
                5 => BuildGridReport("KURYE / PAKET RAPORU", "KURYE_PAKET", CourierReportGrid),
                6 => BuildGridReport("STOK RAPORU", "STOK", StockReportGrid),
                8 => BuildGridReport("CARİ MÜŞTERİ BORÇLARI RAPORU", "CARI_MUSTERI", ReceivableGrid),
                9 => BuildGridReport("İADE RAPORLARI", "IADE", ReturnReportGrid),
                11 => BuildGridReport("İKRAM RAPORLARI", "IKRAM", ComplimentaryReportGrid),
                12 => BuildGridReport("KISMİ GELİRLER / NAKİT-KART KAYITLARI", "KISMI_GELIRLER", PartialIncomeReportGrid),
                _ => BuildGridReport("GENEL SATIŞ RAPORU", "GENEL_SATIS", ReportGrid)
            };
        }

        private ExportReport BuildSimpleDayEndReport()
        {
            // The report window's end is exclusive, so the label shows to minus one tick. A window
            // from midnight to the next midnight therefore prints a single date. A scoped session
            // instead shows full start and end timestamps.
            var (from, to) = GetReportWindow();
            using var db = new AppDbContext();
            var totals = DayEndReportService.Calculate(db, from, to);
            return new ExportReport
            {
                Title = "GÜN SONU SATIŞ RAPORU",
                FileToken = "GUN_SONU",
                Headers = ["Tarih", "Nakit", "Kart", "Yemek Çeki", "Toplam Satış"],
                Rows =
                [
                    [
                        scopedSessionStart.HasValue ? $"{from:dd.MM.yyyy HH:mm:ss} - {to.AddTicks(-1):dd.MM.yyyy HH:mm:ss}" : from.Date == to.AddTicks(-1).Date ? from.ToString("dd.MM.yyyy") : $"{from:dd.MM.yyyy} - {to.AddTicks(-1):dd.MM.yyyy}",
                        totals.Cash.ToString("N2") + " TL",
                        totals.Card.ToString("N2") + " TL",
                        totals.MealVoucher.ToString("N2") + " TL",
                        totals.Total.ToString("N2") + " TL"
                    ]
                ]
            };
        }

        private ExportReport BuildProfitExportReport()
        {
            // Starts from the grid's visible columns, then appends two summary rows with six cells
            // each, laid out to line up with the profit grid's columns.
            var report = BuildGridReport("DETAYLI KÂR / ZARAR RAPORU", "KAR_ZARAR", ProfitReportGrid);
            var data = ProfitReportGrid.ItemsSource as IEnumerable<ProfitReportRow>;
            var rows = data?.ToList() ?? new List<ProfitReportRow>();
            // Totals use only rows with a known cost, so revenue from rows without a cost is kept
            // out of the profit figure and reported separately in the next row.
            var withCost = rows.Where(x => x.Cost.HasValue).ToList();
            report.Rows.Add(["TOPLAM (maliyet bilinen)", withCost.Sum(x => x.Quantity).ToString("N2"),
                withCost.Sum(x => x.Revenue).ToString("N2"), withCost.Sum(x => x.Cost ?? 0).ToString("N2"),
                withCost.Sum(x => x.Profit ?? 0).ToString("N2"), "Yalnız maliyeti bilinen satışlar"]);
            report.Rows.Add(["MALİYETİ EKSİK", "", rows.Where(x => !x.Cost.HasValue).Sum(x => x.Revenue).ToString("N2"),
                "", "", "Hesaplanmadı - geçmiş kayıt veya alış fiyatı yok"]);
            return report;
        }

        /// <summary>
        /// Copies each visible column's header and, for each item, the value at its binding path.
        /// Template columns and unbound columns give empty cells. The path is resolved with a
        /// single GetProperty, so a nested path such as A.B finds no property and also yields an
        /// empty cell.
        /// </summary>
        private static ExportReport BuildGridReport(string title, string fileToken, DataGrid grid)
        {
            var cols = grid.Columns.Where(c => c.Visibility == Visibility.Visible).ToList();
            var report = new ExportReport { Title = title, FileToken = fileToken, Headers = cols.Select(c => c.Header?.ToString() ?? "").ToList() };
            if (grid.ItemsSource is not IEnumerable source) return report;
            foreach (var row in source)
            {
                // Skips the grid's blank new-row placeholder so it never becomes an empty data
                // row.
                if (row == null || row == CollectionView.NewItemPlaceholder) continue;
                var values = new List<string>();
                foreach (var col in cols)
                {
                    string value = "";
                    if (col is DataGridBoundColumn bound && bound.Binding is Binding binding)
                    {
                        var path = binding.Path?.Path;
                        if (!string.IsNullOrWhiteSpace(path))
                        {
                            var prop = row.GetType().GetProperty(path);
                            var raw = prop?.GetValue(row);
                            if (raw != null)
                            {
                                // The column's own StringFormat is applied in tr-TR culture. If
                                // that format throws, the raw value is written instead of failing
                                // the whole export.
                                if (!string.IsNullOrWhiteSpace(binding.StringFormat))
                                {
                                    try { value = string.Format(CultureInfo.GetCultureInfo("tr-TR"), "{0:" + binding.StringFormat + "}", raw); }
                                    catch { value = Convert.ToString(raw, CultureInfo.GetCultureInfo("tr-TR")) ?? ""; }
                                }
                                else if (raw is decimal d) value = d.ToString("N2", CultureInfo.GetCultureInfo("tr-TR"));
                                else if (raw is DateTime dt) value = dt.ToString("dd.MM.yyyy HH:mm");
                                else value = Convert.ToString(raw, CultureInfo.GetCultureInfo("tr-TR")) ?? "";
                            }
                        }
                    }
                    values.Add(value);
                }
                report.Rows.Add(values);
            }
            return report;
        }

        private void Export_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var report = BuildSelectedReport();
                // Kullanıcının masaüstündeki RAPORLAR klasörüne kaydet.
                // Masaüstü yolu bulunamazsa kullanıcı profilindeki Desktop klasörü kullanılır.
                var desktopFolder = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                // Falls back to the profile's Desktop folder when the special-folder lookup is
                // empty or points to a missing directory.
                if (string.IsNullOrWhiteSpace(desktopFolder) || !Directory.Exists(desktopFolder))
                    desktopFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Desktop");

                var folder = Path.Combine(desktopFolder, "RAPORLAR");
                // CreateDirectory does nothing if the folder already exists, so repeated exports
                // reuse it.
                Directory.CreateDirectory(folder);

                // The file name carries the date-picker range, with today for a blank picker, plus
                // a timestamp to the second. Two exports of the same report therefore get
                // different names unless made within the same second.
                var startText = (StartDate.SelectedDate ?? DateTime.Today).ToString("yyyyMMdd");
                var endText = (EndDate.SelectedDate ?? DateTime.Today).ToString("yyyyMMdd");
                // The format is chosen by the clicked button's caption; any other sender or
                // caption produces a PDF.
                var isExcel = sender is Button { Content: { } buttonContent } && buttonContent.ToString()?.Contains("EXCEL", StringComparison.OrdinalIgnoreCase) == true;
                var path = Path.Combine(folder, $"GALRELIX_{report.FileToken}_{startText}_{endText}_{DateTime.Now:yyyyMMdd_HHmmss}.{(isExcel ? "xlsx" : "pdf")}");
                if (isExcel) WriteXlsx(path, report); else WritePdf(path, report);

                // Üretilen dosyanın gerçekten var olduğunu ve boş olmadığını teyit et.
                if (!File.Exists(path) || new FileInfo(path).Length == 0)
                    throw new IOException("Rapor dosyası oluşturulamadı veya boş oluştu.");

                MessageBox.Show($"{report.Title} masaüstünüzdeki RAPORLAR klasörüne kaydedildi:\n{path}", "GALRELIX RESTORAN", MessageBoxButton.OK, MessageBoxImage.Information);

                // RAPORLAR klasörü varsayılan uygulamayla açılıyor.
                var psi = new System.Diagnostics.ProcessStartInfo(folder) { UseShellExecute = true };
                // Opens the folder, not the file, with the shell's default handler.
                System.Diagnostics.Process.Start(psi);
            }
            catch (Exception ex) { MessageBox.Show("Rapor kaydedilemedi: " + ex.Message, "GALRELIX RESTORAN", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private void WriteXlsx(string path, ExportReport report)
        {
            // Writes a minimal xlsx package by hand: content types, package and workbook
            // relationships, one workbook and one worksheet named Rapor.
            using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
            void Entry(string name, string content)
            {
                // Disposing the writer closes the entry stream; in Create mode only one entry can
                // be open at a time, so each entry must be closed before the next CreateEntry.
                using var writer = new StreamWriter(archive.CreateEntry(name).Open());
                writer.Write(content);
            }
            Entry("[Content_Types].xml", "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/><Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/></Types>");
            Entry("_rels/.rels", "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
            Entry("xl/workbook.xml", "<?xml version=\"1.0\" encoding=\"UTF-8\"?><workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets><sheet name=\"Rapor\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>");
            Entry("xl/_rels/workbook.xml.rels", "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet1.xml\"/></Relationships>");
            var xml = new global::System.Text.StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?><worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>");
            int row = 1;
            // Every cell is an inline string, so numbers land in the sheet as already formatted
            // text. The row counter captured by this function numbers rows from 1.
            void addRow(IEnumerable<string> values)
            {
                xml.Append($"<row r=\"{row}\">");
                foreach (var value in values) { xml.Append("<c t=\"inlineStr\"><is><t>"); xml.Append(EscapeXml(value)); xml.Append("</t></is></c>"); }
                xml.Append("</row>");
                row++;
            }
            // Rows 1 and 2 hold the title and the period text, row 3 the headers, and data starts
            // at row 4.
            addRow(["GALRELIX RESTORAN", report.Title]);
            addRow(["Dönem", PeriodText.Text]);
            addRow(report.Headers);
            foreach (var r in report.Rows) addRow(r);
            xml.Append("</sheetData></worksheet>");
            // The sheet part is written last, after all rows have been appended to the builder.
            Entry("xl/worksheets/sheet1.xml", xml.ToString());
        }

        private ThermalReportDocument BuildThermalOutputReport(ExportReport report)
        {
            var index = ReportsTabs.SelectedIndex;
            var channel = (ChannelFilter.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Tüm Kanallar";
            // Without a channel selection the name defaults to Tüm Kanallar, so an unfiltered
            // general tab also gets the detailed day-end layout. A filtered general tab uses the
            // grid table.
            if (index == 10 || (index == 0 && channel == "Tüm Kanallar"))
            {
                var (from, to) = GetReportWindow();
                if (index == 10 && DayEndReportGrid.SelectedItem is DayEndSessionReportRow selectedSession)
                {
                    // A session selected on the day-end tab overrides the window. A still-open
                    // session runs to now, and one tick is added because the end bound is
                    // exclusive, so the session's last instant is included.
                    from = selectedSession.StartedAtTime;
                    to = (selectedSession.EndedAtTime ?? DateTime.Now).AddTicks(1);
                }
                using var db = new AppDbContext();
                var day = DayEndReportService.BuildDetailed(db, from, to);
                return ThermalReportLayout.DayEnd(day, index == 0 ? "Genel Satış Raporu" : "Gün Sonu Raporu");
            }
            // Every other tab prints the same headers and rows that the spreadsheet export would
            // contain.
            return ThermalReportLayout.Table(report.Title, PeriodText.Text, report.Headers, report.Rows);
        }

        private void WritePdf(string path, ExportReport report)
        {
            ThermalPdfWriter.Save(path, BuildThermalOutputReport(report));
        }

        private void Print_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The report is built before the dialog opens, so a build error is reported
                // without asking for a printer; cancelling the dialog returns silently.
                var report = BuildSelectedReport();
                var thermal = BuildThermalOutputReport(report);
                var dialog = new PrintDialog();
                if (dialog.ShowDialog() != true)
                    return;

                // The queue's full name is what the ESC/POS service receives as the printer to
                // send raw output to.
                string? printerName = dialog.PrintQueue?.FullName;
                if (string.IsNullOrWhiteSpace(printerName))
                    throw new InvalidOperationException("80 mm termal yazıcı seçilmedi.");

                EscPosThermalPrinterService.PrintThermalReport(printerName, thermal);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Yazdırma başarısız: " + ex.Message, "GALRELIX RESTORAN", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void LoadCategoryReport(AppDbContext db, List<Sale> sales)
        {
            // Keeps the sales in a field so that RefreshCategoryDetail, also called on every
            // filter change, can use them later.
            categorySales = sales;
            // Lists distinct categories of non-ingredient products only, sorted by name.
            var categories = db.Products.Where(x => !x.IsIngredient).Select(x => x.Category).Distinct().OrderBy(x => x).ToList();
            var selected = CategoryReportFilter.SelectedItem?.ToString();
            CategoryReportFilter.ItemsSource = categories;
            // Keeps the previous selection if that category still exists; otherwise selects the
            // first one, and leaves nothing selected when the list is empty.
            if (!string.IsNullOrWhiteSpace(selected) && categories.Contains(selected)) CategoryReportFilter.SelectedItem = selected;
            else if (categories.Count > 0) CategoryReportFilter.SelectedIndex = 0;
            RefreshCategoryDetail();
        }
        private void CategoryReportFilter_SelectionChanged(object sender, SelectionChangedEventArgs e) => RefreshCategoryDetail();
    }
}
