/*
 * Opens on-screen input when a text or password box is pressed: a modal numeric keypad for fields
 * judged numeric, and the shared touch keyboard otherwise. Attach registers class-wide mouse-down
 * handlers once. The handlers defer opening through the dispatcher and check
 * TouchKeyboardService.AutoEnabled both before and after the deferral. Static flags stop a second
 * keypad or a duplicate queued open while one is pending or shown.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CYVATIX.Views;

namespace CYVATIX.Services;

/// <summary>Sayı girilen alanları kurulumdan bağımsız olarak numerik tuş takımı ile açar.</summary>
public static class TouchInputBehavior
{
    /// <summary>
    /// Makes repeated Attach calls no-ops, so each class handler is registered only once and fires
    /// only once per press.
    /// </summary>
    private static bool attached;
    private static bool keypadOpen;
    private static bool inputPending;

    public static void Attach()
    {
        if (attached) return;
        attached = true;
        // Passing true for handledEventsToo makes the handler run even when the control has
        // already marked the mouse event as handled.
        EventManager.RegisterClassHandler(typeof(PasswordBox), UIElement.PreviewMouseDownEvent,
            new MouseButtonEventHandler(OnPasswordMouseDown), true);
        EventManager.RegisterClassHandler(typeof(TextBox), UIElement.PreviewMouseDownEvent,
            new MouseButtonEventHandler(OnTextBoxMouseDown), true);
    }

    /// <summary>Şifre alanına dokunulduğunda dokunmatik klavyeyi otomatik açar.</summary>
    private static void OnPasswordMouseDown(object? sender, MouseButtonEventArgs e)
    {
        if (!TouchKeyboardService.AutoEnabled || sender is not PasswordBox box || !box.IsEnabled) return;
        TouchKeyboardService.SetTarget(box);
        // The open is queued so the box's own mouse handling and focus change finish first, and
        // the state is checked again when the queued call runs.
        box.Dispatcher.BeginInvoke(() => { if (TouchKeyboardService.AutoEnabled && box.IsVisible && box.IsEnabled) TouchKeyboardService.Show(); });
    }

    private static void OnTextBoxMouseDown(object? sender, MouseButtonEventArgs e)
    {
        if (!TouchKeyboardService.AutoEnabled ||
            sender is not TextBox box || box.IsReadOnly || !box.IsEnabled || keypadOpen || inputPending) return;
        // Boxes inside the keypad or keyboard windows are skipped, so neither opens over its own
        // input fields.
        if (Window.GetWindow(box) is NumericKeypadWindow or TouchKeyboardWindow) return;
        // inputPending stops repeated presses from queuing more opens until the queued callback
        // has run.
        TouchKeyboardService.SetTarget(box); inputPending = true;
        box.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
        {
            inputPending = false;
            if (!TouchKeyboardService.AutoEnabled || !box.IsVisible || !box.IsEnabled) return;
            if (IsNumeric(box)) ShowNumeric(box); else { TouchKeyboardService.SetTarget(box); TouchKeyboardService.Show(); }
        });
    }

    /// <summary>
    /// A Tag of "numeric" or "text" decides directly. Otherwise any case-insensitive name fragment
    /// decides, so "txtUnitPrice" counts as numeric because it contains "Price".
    /// </summary>
    public static bool IsNumeric(TextBox box)
    {
        var raw = box.Tag?.ToString() ?? "";
        if (raw.Equals("numeric", StringComparison.OrdinalIgnoreCase)) return true;
        if (raw.Equals("text", StringComparison.OrdinalIgnoreCase)) return false;
        var name = box.Name ?? "";
        return new[] { "Price", "Fiyat", "Stock", "Stok", "Amount", "Tutar", "Quantity", "Adet", "Port", "Kdv", "KDV", "Rate",
            "Discount", "Indirim", "Start", "End", "Count", "Gram", "Weight", "Miktar", "Phone", "Telefon",
            "Barcode", "Barkod", "Width", "Height", "Size", "LicenseNumber", "PairingCode" }
            .Any(x => name.Contains(x, StringComparison.OrdinalIgnoreCase));
    }

    public static void ShowNumeric(TextBox box)
    {
        if (!TouchKeyboardService.AutoEnabled) return;
        if (keypadOpen || box.IsReadOnly || !box.IsEnabled || Window.GetWindow(box) is NumericKeypadWindow or TouchKeyboardWindow) return;
        // The touch keyboard is hidden first so it does not stay on top of the modal keypad.
        TouchKeyboardService.Hide();
        keypadOpen = true;
        try
        {
        var keypad = new NumericKeypadWindow(box.Text) { Owner = Window.GetWindow(box) };
        // ShowDialog blocks until the keypad closes. Any result other than true leaves the box
        // unchanged, and the finally block still clears keypadOpen.
        if (keypad.ShowDialog() != true) return;
        // SetCurrentValue keeps any existing binding, and UpdateSource pushes the new text to the
        // source at once instead of waiting for the binding's own trigger.
        box.SetCurrentValue(TextBox.TextProperty, keypad.Value);
        box.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        box.CaretIndex = box.Text.Length;
        }
        finally { keypadOpen = false; }
    }
}
