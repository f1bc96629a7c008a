/*
 * Shows a QR code for paying a kiosk total. The constructor builds a time-stamped reference, packs
 * it with the invariant-formatted amount and kiosk name into a pipe-separated payload, renders it
 * through QrCodeImageService, and shows the amount and reference. The QR is resized on load and on
 * every resize.
 */
using System;
using System.Globalization;
using System.Windows;
using CYVATIX.Services;

namespace CYVATIX.Views
{
    public partial class KioskQrPaymentWindow : Window
    {
        public KioskQrPaymentWindow(string businessName, string kioskName, decimal total)
        {
            InitializeComponent();
            Loaded += (_, _) => FitQrToScreen();
            SizeChanged += (_, _) => FitQrToScreen();

            string reference = "K" + DateTime.Now.ToString("yyyyMMddHHmmss") + Guid.NewGuid().ToString("N")[..6].ToUpperInvariant();
            string payload = $"GALRELIX-KIOSK|REF={reference}|AMOUNT={total.ToString("0.00", CultureInfo.InvariantCulture)}|CURRENCY=TRY|KIOSK={kioskName}";
            AmountText.Text = $"{total:N2} TL";
            ReferenceText.Text = "İşlem: " + reference;
            QrImage.Source = QrCodeImageService.CreateBitmap(payload, 12);
        }
        private void FitQrToScreen()
        {
            if (QrImage == null || ActualHeight <= 0) return;
            // The side is the window height minus 340, clamped to 165..390. For example, height
            // 800 gives 460, capped to 390, and height 450 gives 110, raised to 165.
            double size = Math.Min(390, Math.Max(165, ActualHeight - 340));
            QrImage.Width = size;
            QrImage.Height = size;
        }
        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
