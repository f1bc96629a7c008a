using System.Windows;
using CYVATIX.Views;

namespace CYVATIX.Services;

/// <summary>
/// The program's message boxes. Confirm hands on to ModernConfirmWindow; the others are plain
/// message boxes with the matching icon.
/// </summary>
public static class CyvatixDialog
{
    public static void ShowWarning(string message, string title) =>
        MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Warning);

    public static void ShowInfo(string message, string title) =>
        MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Information);

    /// <summary>
    /// Same icon as ShowInfo; only the caller's title tells them apart.
    /// </summary>
    public static void ShowSuccess(string message, string title) =>
        MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Information);

    /// <summary>
    /// The argument order flips here: ModernConfirmWindow takes the title first.
    /// </summary>
    public static bool Confirm(string message, string title) =>
        ModernConfirmWindow.ShowConfirm(title, message);

    /// <summary>
    /// The title is fixed, so callers pass only the message body.
    /// </summary>
    public static void ShowPaymentSuccess(string message) =>
        MessageBox.Show(message, "ÖDEME ALINDI", MessageBoxButton.OK, MessageBoxImage.Information);

    public static void ShowPartialPaymentSuccess(string message) =>
        MessageBox.Show(message, "KISMİ ÖDEME ALINDI", MessageBoxButton.OK, MessageBoxImage.Information);
}
