/*
 * Keeps at most one touch keyboard window, tied to a target text or password box, and remembers
 * whether automatic opening is on. The preference is read from a file under local application data
 * when the class is first used, and SetAutoEnabled rewrites it. Show chooses the target and
 * derives the owner window from it. If the owner changes, Show closes the window and creates a new
 * one. Hide and the window's Closed handler both clear the reference, so the next Show builds a
 * fresh window.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CYVATIX.Views;

namespace CYVATIX.Services;

/// <summary>Dokunmatik klavyeyi tek örnekte ve seçilen giriş alanıyla ilişkili tutar.</summary>
public static class TouchKeyboardService
{
    private static readonly string PreferenceFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRATEDOR", "touch_keyboard_auto.txt");
    private static TouchKeyboardWindow? keyboard;
    private static Control? target;
    /// <summary>
    /// A missing or unreadable preference file means automatic mode is off.
    /// </summary>
    private static bool autoEnabled = LoadAutoPreference();
    public static bool AutoEnabled => autoEnabled;

    private static bool autoFocusHandlersInstalled;

    /// <summary>Otomatik moddayken metin/şifre kutuları klavye odağı aldığında dokunmatik klavyeyi açar;
    /// GotKeyboardFocus kullanıldığı için programatik Focus() ile de çalışır.</summary>
    public static void InstallAutoFocusHandlers()
    {
        if (autoFocusHandlersInstalled) return;
        autoFocusHandlersInstalled = true;
        var handler = new KeyboardFocusChangedEventHandler((sender, e) =>
        {
            // The NewFocus check skips focus events that bubble up from child elements, so only
            // the control that actually gained focus proceeds.
            if (!autoEnabled || sender is not Control control || e.NewFocus != control) return;
            var focused = e.NewFocus;
            // Odak hemen başka alana geçebilir; açmadan önce odağın hâlâ aynı alanda olduğu denetlenir.
            control.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (Keyboard.FocusedElement == focused)
                    ShowForFocusedInput(focused);
            }), System.Windows.Threading.DispatcherPriority.Background);
        });
        EventManager.RegisterClassHandler(typeof(TextBox), Keyboard.GotKeyboardFocusEvent, handler, true);
        EventManager.RegisterClassHandler(typeof(PasswordBox), Keyboard.GotKeyboardFocusEvent, handler, true);
    }

    private static bool LoadAutoPreference()
    {
        // Only the exact trimmed content "1" enables automatic mode; any read error counts as
        // disabled.
        try { return File.Exists(PreferenceFile) && File.ReadAllText(PreferenceFile).Trim() == "1"; }
        catch { return false; }
    }

    public static void SetAutoEnabled(bool enabled)
    {
        // The in-memory setting changes even if saving fails, because file errors are swallowed
        // below.
        autoEnabled = enabled;
        if (!enabled) Hide();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PreferenceFile)!);
            File.WriteAllText(PreferenceFile, enabled ? "1" : "0");
        }
        catch { }
    }

    public static void ShowForFocusedInput(IInputElement? focusedElement)
    {
        if (!autoEnabled) return;
        // Read-only text boxes are skipped. Password boxes are checked only for being enabled and
        // visible.
        if (focusedElement is TextBox { IsEnabled: true, IsReadOnly: false, IsVisible: true } focusedTextBox)
        {
            target = focusedTextBox;
            Show();
            return;
        }
        if (focusedElement is PasswordBox { IsEnabled: true, IsVisible: true } focused)
        {
            target = focused;
            Show();
        }
    }

    /// <summary>
    /// Only records the target without opening anything; a later Show still prefers the focused
    /// box.
    /// </summary>
    public static void SetTarget(Control? control) => target = control;

    public static void Hide()
    {
        keyboard?.Close();
        keyboard = null;
    }

    public static void Show()
    {
        // Odakta bir metin/şifre kutusu varsa hedef olarak o alınır.
        if (Keyboard.FocusedElement is Control control and (TextBox or PasswordBox))
            target = control;
        // A disabled or hidden target is dropped, and the keyboard then belongs to the
        // application's main window.
        if (target != null && (!target.IsEnabled || !target.IsVisible)) target = null;
        var owner = target != null ? Window.GetWindow(target) : Application.Current?.MainWindow;
        // The keyboard never opens with the keypad or the keyboard window itself as its owner.
        if (owner is NumericKeypadWindow or TouchKeyboardWindow) return;
        // Sahip pencere değiştiyse klavye yeni pencere için yeniden açılır.
        if (keyboard != null && keyboard.Owner != owner) Hide();
        if (keyboard == null)
        {
            keyboard = new TouchKeyboardWindow { Owner = owner };
            // Clears the field when the window closes by any route, so the next Show creates a new
            // window.
            keyboard.Closed += (_, _) => keyboard = null;
        }
        // When the owner is unchanged, the existing window is reused and only its target is
        // updated.
        keyboard.Target = target;
        keyboard.Show();
    }
}
