/*
 * A touch keypad dialog that builds a number as text in ValueBox, starting from an optional
 * initial value. Key buttons append their Tag text, back and clear edit it, and OK closes with a
 * true dialog result so the caller can read Value.
 */
using System.Windows;
using System.Windows.Controls;

namespace CYVATIX.Views
{
    public partial class NumericKeypadWindow : Window
    {
        public string Value => ValueBox.Text;

        public NumericKeypadWindow(string initial = "")
        {
            InitializeComponent();
            var trimmed = (initial ?? "").Trim();
            var normalized = trimmed.Replace(',', '.');
            // An initial value that parses as zero starts the box empty: "0,00" becomes "0.00",
            // parses to 0, and yields "". Others keep the trimmed text with its own separator,
            // e.g. "12,5" stays "12,5".
            ValueBox.Text = decimal.TryParse(normalized, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var value) && value == 0 ? "" : trimmed;
        }

        private void Key_Click(object sender, RoutedEventArgs e)
        {
            // Buttons without a string Tag do nothing.
            if (sender is not Button b || b.Tag is not string key) return;
            if (key == "," || key == ".")
            {
                // Only one decimal separator is allowed, comma or dot, so a second of either kind
                // is ignored.
                if (ValueBox.Text.Contains(',') || ValueBox.Text.Contains('.')) return;
            }
            ValueBox.Text += key;
        }

        private void Back_Click(object sender, RoutedEventArgs e)
        {
            if (ValueBox.Text.Length > 0)
                ValueBox.Text = ValueBox.Text[..^1];
        }

        private void Clear_Click(object sender, RoutedEventArgs e) => ValueBox.Text = "";

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
