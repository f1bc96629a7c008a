/*
 * A dialog where the user edits the agreement text and enters business details, then accepts. The
 * form is prefilled from the saved agreement state; if an agreement is already accepted, the
 * dialog switches to edit mode with a different button label and title. Accepting validates the
 * fields, the checkbox and the text, in that order. It then passes everything to
 * OkcAgreementService.Accept, shows the returned PdfPath, and closes with a true result.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CYVATIX.Models;
using CYVATIX.Services;

namespace CYVATIX.Views
{
    public partial class OkcAgreementWindow : Window
    {
        public OkcAgreementWindow()
        {
            InitializeComponent();
            AgreementTextBox.Text = OkcAgreementService.GetEditableText();
            var existing = OkcAgreementService.Load();
            var registration = new LicenseService().GetRegistration();
            // A saved business name wins over the license registration's; with neither, the box
            // starts empty.
            BusinessNameBox.Text = existing?.BusinessName ?? registration?.BusinessName ?? "";
            TaxOfficeBox.Text = existing?.TaxOffice ?? "";
            TaxNumberBox.Text = existing?.TaxNumber ?? "";
            if (OkcAgreementService.IsAccepted(existing))
            {
                AcceptCheck.IsChecked = true;
                SaveButton.Content = "DEĞİŞİKLİKLERİ KAYDET • PDF YENİLE";
                Title = "ÖKC YAZARKASA SÖZLEŞMESİ - DÜZENLE";
            }
        }

        private void Accept_Click(object sender, RoutedEventArgs e)
        {
            var business = BusinessNameBox.Text.Trim();
            var office = TaxOfficeBox.Text.Trim();
            // Only letters and digits are kept, so "123 456-78" becomes "12345678", whose length
            // of 8 passes the check below.
            var taxNumber = new string(TaxNumberBox.Text.Where(char.IsLetterOrDigit).ToArray());
            if (string.IsNullOrWhiteSpace(business) || string.IsNullOrWhiteSpace(office) || taxNumber.Length < 8)
            {
                CyvatixDialog.ShowWarning("İşletme adı, vergi dairesi ve geçerli Vergi No/TCKN bilgilerini giriniz.", "ÖKC SÖZLEŞMESİ");
                return;
            }

            if (AcceptCheck.IsChecked != true)
            {
                CyvatixDialog.ShowWarning("Devam etmek için metni okuyup KABUL EDİYORUM kutusunu işaretleyiniz.", "ÖKC SÖZLEŞMESİ");
                return;
            }

            try
            {
                var agreementText = AgreementTextBox.Text.Trim();
                if (string.IsNullOrWhiteSpace(agreementText))
                {
                    CyvatixDialog.ShowWarning("Sözleşme metni boş bırakılamaz.", "ÖKC SÖZLEŞMESİ");
                    return;
                }

                var state = OkcAgreementService.Accept(business, office, taxNumber, UserSession.DisplayName, agreementText);
                CyvatixDialog.ShowSuccess($"Sözleşme kaydedildi ve güncel PDF oluşturuldu.\n\n{state.PdfPath}", "ÖKC SÖZLEŞMESİ");
                // Set only after saving succeeds, so the caller sees true only when the state and
                // PDF were produced.
                DialogResult = true;
            }
            catch (Exception ex)
            {
                // Any failure while saving shows the innermost exception's message and leaves the
                // dialog open for another try.
                CyvatixDialog.ShowWarning("Sözleşme kaydedilemedi: " + ex.GetBaseException().Message, "ÖKC SÖZLEŞMESİ");
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
