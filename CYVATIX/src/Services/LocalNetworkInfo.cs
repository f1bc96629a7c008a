using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace CYVATIX.Services;

public static class LocalNetworkInfo
{
    /// <summary>
    /// Çalışan bir ağ kartındaki ilk yerel IPv4 adresi (169.254.x.x hariç). Bulunamazsa veya hata
    /// olursa "127.0.0.1"; çağıranlar bunu "bulunamadı" sayar.
    /// </summary>
    public static string GetLanIp()
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Select(a => a.Address)
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a) && !a.ToString().StartsWith("169.254.", StringComparison.Ordinal))
                ?.ToString() ?? "127.0.0.1";
        }
        catch { return "127.0.0.1"; }
    }
}
