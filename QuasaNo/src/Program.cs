/*
 * Chooses a mode from command-line switches: "/uninstall" uninstalls, "/update" silently updates
 * the folder named by "/target=", and anything else opens the installer window. Uninstall is
 * checked first, so it wins if both switches are given.
 */
namespace QuasaNo;

internal static class Program
{
    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        var args = Environment.GetCommandLineArgs().Skip(1).ToArray();
        if (args.Any(a => a.Equals("/uninstall", StringComparison.OrdinalIgnoreCase)))
        {
            UninstallSupport.Uninstall();
            return;
        }

        if (args.Any(a => a.Equals("/update", StringComparison.OrdinalIgnoreCase)))
        {
            var target = args.FirstOrDefault(a => a.StartsWith("/target=", StringComparison.OrdinalIgnoreCase));
            // Substring(8) drops the eight-character "/target=" prefix and then surrounding quotes
            // are trimmed, so /target="C:\App" yields C:\App.
            var value = target?.Substring(8).Trim().Trim('"') ?? "";
            if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException("Güncelleme hedef klasörü belirtilmedi.");
            SilentUpdate(Path.GetFullPath(value));
            return;
        }

        Application.Run(new InstallerForm());
    }

    static void SilentUpdate(string target)
    {
        // A drive root such as C:\ equals its own path root and is refused.
        if (target == Path.GetPathRoot(target)) throw new IOException("Disk köküne güncelleme yapılamaz.");
        // Silent mode has no window, so progress reports are discarded.
        var noop = new Progress<(int percent, string message)>(_ => { });
        var missing = InstallerForm.InstallPrerequisitesForUpdate(noop);
        InstallerForm.ExtractForUpdate(target, noop);
        // Missing prerequisites don't stop extraction; they are only listed in a note file in the
        // target folder, and a failed write is ignored.
        if (missing.Count > 0)
        {
            try
            {
                File.WriteAllText(Path.Combine(target, "GALRELIX_GMP3_EKSIK_BILESENLER.txt"),
                    "GMP3 icin gerekli eksik Microsoft VC++ paketleri:\n" + string.Join("\n", missing) + "\nBu paketler kurulu degilse GMP3 calismayabilir.\n");
            }
            catch { }
        }
    }
}
