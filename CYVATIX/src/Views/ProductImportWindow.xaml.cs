/*
 * Collects menu rows either from an Excel file or from pasted JSON, previews them in a grid and
 * hands them to ProductImportService. The prompt and example shown in the window, which can be
 * copied to the clipboard, describe the three JSON fields expected. Both sources fill one shared
 * row list. Choosing Excel clears the JSON box, and importing re-reads the JSON box whenever it
 * has text, so pasted JSON replaces earlier Excel rows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using CYVATIX.Services;

namespace CYVATIX.Views
{
    public partial class ProductImportWindow : Window
    {
        /// <summary>
        /// This list is bound to the preview grid and passed to ImportRows. Fail empties it.
        /// </summary>
        private List<ImportedProduct> rows = new();
        private const string Prompt = "Bana restoran menüsü için JSON hazırla. Sadece `kategori`, `urunAdi` ve `fiyat` alanlarını kullan. Fiyatlar sadece sayı olsun, TL işareti kullanma. Başka hiçbir alan ekleme. Çıktıyı yalnızca JSON olarak ver.";
        private const string ExampleJson = "[\n  {\n    \"kategori\": \"Ana Yemekler\",\n    \"urunAdi\": \"Tavuk Şiş\",\n    \"fiyat\": 250\n  },\n  {\n    \"kategori\": \"İçecekler\",\n    \"urunAdi\": \"Ayran\",\n    \"fiyat\": 50\n  },\n  {\n    \"kategori\": \"Tatlılar\",\n    \"urunAdi\": \"Sütlaç\",\n    \"fiyat\": 120\n  }\n]";

        public ProductImportWindow()
        {
            InitializeComponent();
            PromptText.Text = Prompt;
            ExampleJsonText.Text = ExampleJson;
        }

        private void SelectExcel_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog { Filter = "Excel|*.xlsx" };
            if (dialog.ShowDialog(this) != true) return;

            // Clearing the box keeps Import_Click from replacing these Excel rows with rows parsed
            // from old JSON text.
            JsonText.Clear();
            try
            {
                rows = ProductImportService.Read(dialog.FileName);
                ShowRows();
                Status.Text = $"{Path.GetFileName(dialog.FileName)} seçildi. {rows.Count} ürün bulundu. ÜRÜNLERİ AKTAR butonuna basın.";
            }
            catch (Exception ex) { Fail(ex); }
        }

        private void CopyPrompt_Click(object sender, RoutedEventArgs e)
        {
            Clipboard.SetText(Prompt);
            Status.Text = "Yapay zekâ metni panoya kopyalandı.";
        }

        private void CopyExampleJson_Click(object sender, RoutedEventArgs e)
        {
            Clipboard.SetText(ExampleJson);
            Status.Text = "Örnek JSON panoya kopyalandı.";
        }

        private void ShowRows()
        {
            // Setting ItemsSource to null first makes the grid rebind even when the same list
            // instance is assigned again.
            PreviewGrid.ItemsSource = null;
            PreviewGrid.ItemsSource = rows;
        }

        private void Fail(Exception ex)
        {
            // Emptying the rows means a later import reports that there is nothing to import.
            rows.Clear();
            PreviewGrid.ItemsSource = null;
            MessageBox.Show("Veri okunamadı: " + ex.Message, "GALRELIX", MessageBoxButton.OK, MessageBoxImage.Warning);
            Status.Text = "Veri okunamadı.";
        }

        private void Import_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(JsonText.Text))
                {
                    rows = ProductImportService.ReadJsonText(JsonText.Text);
                    ShowRows();
                }
                if (rows.Count == 0) { MessageBox.Show("JSON metnini yapıştırın veya Excel dosyası seçin.", "GALRELIX", MessageBoxButton.OK, MessageBoxImage.Information); return; }
                // Writes any pending cell edit in the preview into the rows before they are
                // counted and imported.
                PreviewGrid.CommitEdit();
                if (MessageBox.Show($"{rows.Count} ürünü aktarmak istiyor musunuz?\nİşlem öncesi otomatik veritabanı yedeği alınacaktır.", "GALRELIX MENÜ AKTAR",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                // The UpdatePrices checkbox is passed as a flag, and the returned summary text is
                // shown in both the status line and a message box.
                string result = ProductImportService.ImportRows(rows, UpdatePrices.IsChecked == true);
                Status.Text = result;
                MessageBox.Show(result, "GALRELIX MENÜ AKTAR", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex) { MessageBox.Show("Aktarım tamamlanamadı: " + ex.Message, "GALRELIX", MessageBoxButton.OK, MessageBoxImage.Error); }
        }
    }
}
