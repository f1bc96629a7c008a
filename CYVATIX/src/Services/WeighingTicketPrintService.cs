using System.Globalization;
using ZXing;
using ZXing.Common;

namespace CYVATIX.Services
{
    /// <summary>
    /// The weighing ticket the customer takes to the till: its lines, its total and its 14-digit
    /// code as a Code 128 barcode the cashier scans. BuildBarcodeSvg gives the same barcode for
    /// the mobile page.
    /// </summary>
    public static class WeighingTicketPrintService
    {
        /// <summary>With no printer given, the receipt printer of the print settings is used.</summary>
        public static void Print(WeighingTicketPayload ticket, string? printerName)
        {
            var printer = string.IsNullOrWhiteSpace(printerName) ? PrintSettingsService.Load().ReceiptPrinter : printerName;
            EscPosThermalPrinterService.PrintWeighingTicket(printer, ticket);
        }

        public static string BuildBarcodeSvg(string code14, double width)
        {
            var writer = new BarcodeWriterSvg
            {
                Format = BarcodeFormat.CODE_128,
                Options = new EncodingOptions { Width = (int)width, Height = (int)(width / 3), Margin = 0, PureBarcode = true }
            };
            return writer.Write(code14).Content;
        }
    }

    public static partial class EscPosThermalPrinterService
    {
        internal static void PrintWeighingTicket(string printerName, WeighingTicketPayload ticket)
        {
            var settings = PrintSettingsService.Load();
            var tr = CultureInfo.GetCultureInfo("tr-TR");
            var head = new EscPosBuilder();
            head.Initialize(settings.ReceiptTurkishCodePage, settings.ReceiptConvertTurkishToAscii);
            head.Center(); head.Bold(true); head.Size(17);
            head.Text("TARTIM FISI"); head.NewLine();
            head.Size(0); head.Bold(false);
            head.Text(ticket.Terminal + "  " + DateTime.Now.ToString("dd.MM.yyyy HH:mm")); head.NewLine();
            head.Left();
            head.Text(new string('-', LineWidth)); head.NewLine();
            foreach (var line in ticket.Lines)
            {
                foreach (var chunk in Wrap($"{FmtQty(line.Quantity)}x {line.Name}", LineWidth - 12)) { head.Text(chunk); head.NewLine(); }
                head.Right(); head.Text(line.Total.ToString("N2", tr)); head.NewLine(); head.Left();
            }
            head.Text(new string('-', LineWidth)); head.NewLine();
            head.Bold(true); head.Right(); head.Text("TOPLAM " + ticket.Amount.ToString("N2", tr)); head.NewLine();
            head.Bold(false); head.Center(); head.NewLine();

            // GS h / GS w / GS H: bar height, module width, the digits printed below. GS k 73 is
            // Code 128 with its length; "{C" packs the code two digits a byte.
            var code = ticket.Code ?? "";
            var data = new List<byte> { 0x7B, 0x43 };
            for (var i = 0; i + 1 < code.Length; i += 2) data.Add(byte.Parse(code.Substring(i, 2)));
            var barcode = new List<byte> { 0x1D, 0x68, 80, 0x1D, 0x77, 2, 0x1D, 0x48, 2, 0x1D, 0x6B, 73, (byte)data.Count };
            barcode.AddRange(data);

            var tail = new EscPosBuilder();
            tail.NewLine();
            tail.Text("Kasada bu barkodu okutunuz."); tail.NewLine();
            tail.FinishAndCut();
            RawPrinter.Write(printerName, head.ToArray().Concat(barcode).Concat(tail.ToArray()).ToArray(), $"GALRELIX Tartim {code}");
        }
    }
}
