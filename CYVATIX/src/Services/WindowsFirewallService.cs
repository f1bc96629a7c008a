using System.Diagnostics;

namespace CYVATIX.Services;

/// <summary>
/// Windows Güvenlik Duvarı'nda yerel QR menü portu (TCP 8096) için gelen bağlantı kuralını açar.
/// </summary>
public static class WindowsFirewallService
{
    private const string QrMenuRuleName = "GALRELIX QR Menü";

    public static void EnsureQrMenuRule()
    {
        // The rule is added only when netsh cannot show it, so repeated calls do not pile up copies.
        if (RunNetsh($"advfirewall firewall show rule name=\"{QrMenuRuleName}\"") == 0) return;
        RunNetsh($"advfirewall firewall add rule name=\"{QrMenuRuleName}\" dir=in action=allow protocol=TCP localport={QrMenuHostService.Port}");
    }

    /// <summary>
    /// ANA KASA: yerel ağ veri servisi (TCP 48241) ve kasa keşfi (UDP 48240) için gelen bağlantı
    /// kuralları.
    /// </summary>
    public static void EnsureMainRegisterRules()
    {
        foreach (var (name, protocol, port) in new[] { ("GALRELIX ANA KASA Veri", "TCP", GalrelixRestDataService.DefaultPort), ("GALRELIX ANA KASA Keşif", "UDP", LanDiscoveryService.Port) })
        {
            if (RunNetsh($"advfirewall firewall show rule name=\"{name}\"") == 0) continue;
            RunNetsh($"advfirewall firewall add rule name=\"{name}\" dir=in action=allow protocol={protocol} localport={port}");
        }
    }

    private static int RunNetsh(string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo("netsh", arguments) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true })!;
        process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return process.ExitCode;
    }
}
