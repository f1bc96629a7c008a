/*
 * Provides an on-screen keyboard that types into the control assigned to Target, handling TextBox
 * and PasswordBox only. The window never activates and its buttons cannot take focus, so keyboard
 * focus stays on the target while keys are clicked. Build creates every key row in code and runs
 * again whenever the case toggle flips.
 */
using System;
using CYVATIX.Services;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace CYVATIX.Views;

public sealed class TouchKeyboardWindow : Window
{
    /// <summary>
    /// May be set or changed while the window is open. Any control other than an enabled TextBox or
    /// PasswordBox makes the keys do nothing.
    /// </summary>
    public Control? Target { get; set; }
    private readonly StackPanel rows = new();
    private bool upper;

    public TouchKeyboardWindow()
    {
        Title = "GALRELIX KLAVYE";
        Width = 820; Height = 320; ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false; ShowActivated = false; WindowStartupLocation = WindowStartupLocation.Manual;
        Background = new SolidColorBrush(Color.FromRgb(245, 246, 248));
        Content = rows;
        Build();
        Loaded += (_, _) =>
        {
            // Docks the window bottom-centre in the work area, shrinking it if the area is
            // smaller. For a 1024×768 area at the origin: Width 820, Left (1024−820)/2 = 102, Top
            // 768−320 = 448.
            var area = SystemParameters.WorkArea;
            Width = Math.Min(820, area.Width); Height = Math.Min(320, area.Height);
            Left = area.Left + ((area.Width - Width) / 2);
            Top = area.Bottom - Height;
        };
    }

    private void Build()
    {
        // Clearing first lets the case toggle rebuild every row without piling up duplicate
        // buttons.
        rows.Children.Clear();
        string[] lines = {"1234567890", "qwertyuıopğü", "asdfghjklşi", "zxcvbnmöç.,@"};
        foreach (var line in lines)
        {
            var grid = new UniformGrid { Rows = 1, Columns = line.Length };
            foreach (char ch in line)
            {
                // Turkish casing maps 'i' to 'İ' and 'ı' to 'I', which the invariant culture would
                // not do.
                char c = upper ? char.ToUpper(ch, System.Globalization.CultureInfo.GetCultureInfo("tr-TR")) : ch;
                string value = c.ToString();
                // value is a fresh local on each pass, so every button's lambda inserts its own
                // character.
                Add(grid, value, () => Insert(value));
            }
            rows.Children.Add(grid);
        }
        var bottom = new UniformGrid { Rows = 1, Columns = 4 };
        Add(bottom, "BÜYÜK / küçük", () => { upper = !upper; Build(); });
        Add(bottom, "BOŞLUK", () => Insert(" "));
        Add(bottom, "⌫ SİL", Backspace);
        // Hands focus back to the target before the keyboard closes.
        Add(bottom, "TAMAM", () => { Target?.Focus(); Close(); });
        rows.Children.Add(bottom);
    }

    private static void Add(Panel panel, string label, Action action)
    {
        // Non-focusable buttons keep the click from moving focus off the target.
        var button = new Button { Content = label, Focusable = false, IsTabStop = false, Height = 48, Margin = new Thickness(3), FontSize = 20, Background = new SolidColorBrush(Color.FromRgb(255,237,213)) };
        button.Click += (_, _) => action();
        panel.Children.Add(button);
    }

    private void Insert(string value)
    {
        if (Target is TextBox tb && !tb.IsReadOnly && tb.IsEnabled)
        {
            int start = tb.SelectionStart;
            // The text length after replacing the selection is checked against MaxLength (0 means
            // unlimited). Example: MaxLength 10, 10 characters with 2 selected, inserting 1 gives
            // 10 − 2 + 1 = 9, so it is allowed.
            if (tb.MaxLength > 0 && tb.Text.Length - tb.SelectionLength + value.Length > tb.MaxLength) return;
            // Replaces the selection, or inserts at the caret when nothing is selected, then puts
            // the caret just after the new text.
            tb.SelectedText = value;
            tb.CaretIndex = start + value.Length;
        }
        else if (Target is PasswordBox pb && pb.IsEnabled)
        {
            // A PasswordBox has no usable caret here, so characters are always appended at the
            // end.
            if (pb.MaxLength == 0 || pb.Password.Length + value.Length <= pb.MaxLength) pb.Password += value;
        }
    }

    private void Backspace()
    {
        if (Target is TextBox tb && !tb.IsReadOnly && tb.IsEnabled)
        {
            // A selection is deleted as a whole; otherwise the single character before the caret
            // is removed, and nothing happens at position 0.
            if (tb.SelectionLength > 0) tb.SelectedText = "";
            else if (tb.CaretIndex > 0)
            {
                int i = tb.CaretIndex;
                tb.Select(i - 1, 1); tb.SelectedText = ""; tb.CaretIndex = i - 1;
            }
        }
        else if (Target is PasswordBox pb && pb.IsEnabled && pb.Password.Length > 0)
            pb.Password = pb.Password[..^1];
    }
}
