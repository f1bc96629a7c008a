/*
 * Starts a new copy of the running executable through the shell, using the app base directory as
 * its working directory. Only then does it shut the WPF application down. If the path is missing
 * or the start fails, it throws and this instance keeps running.
 */
using System;

namespace CYVATIX.Services;

public static class ApplicationRestartService
{
    public static void RestartAfterRestore()
    {
        var executable = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(executable))
            throw new InvalidOperationException("GALRELIX RESTORAN çalıştırma dosyası bulunamadı. Programı manuel açın.");
        if (System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = executable,
            UseShellExecute = true,
            WorkingDirectory = AppContext.BaseDirectory
        }) == null)
            throw new InvalidOperationException("Program yeniden başlatılamadı. Programı manuel açın.");
        System.Windows.Application.Current.Shutdown();
    }
}
