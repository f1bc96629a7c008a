using System.IO;
using System.Windows;
using System.Windows.Media;

namespace CYVATIX.Services;

/// <summary>
/// Ekran uyum profili: auto, small, medium, large. Seçim profil klasöründe saklanır; ana pencere
/// ve diyaloglar GetFactor ile ölçeklenir.
/// </summary>
public static class DisplayLayoutProfileService
{
    private static string FilePath => Path.Combine(TestModeService.ProfileFolder, "display-layout-profile.txt");

    public static event Action? ProfileChanged;

    public static string Profile
    {
        get
        {
            try { return File.Exists(FilePath) ? File.ReadAllText(FilePath).Trim() : "auto"; }
            catch { return "auto"; }
        }
    }

    public static void SetProfile(string profile)
    {
        Directory.CreateDirectory(TestModeService.ProfileFolder);
        File.WriteAllText(FilePath, profile);
        ProfileChanged?.Invoke();
    }

    /// <summary>
    /// large orijinal boyut (1), medium 0.9, small 0.8. auto, ana pencerenin tasarım boyutu
    /// 1280 × 800'e göre küçültür, 0.8'in altına inmez ve büyütmez.
    /// </summary>
    public static double GetFactor(double width, double height) => Profile switch
    {
        "large" => 1d,
        "medium" => 0.9d,
        "small" => 0.8d,
        _ => width > 0 && height > 0 ? Math.Clamp(Math.Min(width / 1280d, height / 800d), 0.8d, 1d) : 1d
    };

    /// <summary>
    /// Ana pencere dışındaki pencerelerin içeriğini çalışma alanına göre ölçekler.
    /// </summary>
    public static void ApplyDialogScale(Window window)
    {
        if (window == Application.Current?.MainWindow || window.Content is not FrameworkElement content) return;
        var factor = GetFactor(SystemParameters.WorkArea.Width, SystemParameters.WorkArea.Height);
        if (factor < 0.999) content.LayoutTransform = new ScaleTransform(factor, factor);
    }
}
