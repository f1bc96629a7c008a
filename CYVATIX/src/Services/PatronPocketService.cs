/*
 * Talks to a license server over HTTP for two client actions: getting a QR entry for the Patron
 * Takip view and creating an account for it. Both public methods build a JSON body that carries
 * the installation id from CentralLicenseService. They post it through one shared HttpClient and
 * try to parse the reply. Every outcome, including thrown exceptions, comes back as a result
 * record rather than escaping. The QR request also needs a license status first, because its body
 * carries the license key.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using System.Net;

namespace CYVATIX.Services;

public static class PatronPocketService
{
    /// <summary>
    /// One static client serves every call. Its 8-second timeout turns a stalled server into an
    /// exception, which the callers' catch blocks report as a failed result.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        BaseAddress = new Uri("https://license.example"),
        Timeout = TimeSpan.FromSeconds(8)
    };

    public static async Task<PatronQrResult> CreateQrAsync()
    {
        try
        {
            var central = new CentralLicenseService();
            var status = await central.GetOrRegisterStatusAsync().ConfigureAwait(false);
            // A null status ends the call before any request is sent, with an empty business name
            // because none is known yet.
            if (status == null)
                return new PatronQrResult(false, "Patron Takip servisine ulaşılamadı.", "", null, "");

            var req = new
            {
                installationId = central.GetInstallationId(),
                licenseKey = status.LicenseKey
            };

            using var response = await Http
                .PostAsJsonAsync("/lisans/api/client/patron-qr", req)
                .ConfigureAwait(false);

            PatronQrApiResponse? data = null;
            // An empty body or one that is not the expected JSON leaves data null, so the fallback
            // texts below are used instead of the parse failing the whole call.
            try
            {
                data = await response.Content.ReadFromJsonAsync<PatronQrApiResponse>()
                    .ConfigureAwait(false);
            }
            catch
            {
            }

            // On an error status the server's message is used if it parsed, otherwise the default
            // text; the business name comes from the license status.
            if (!response.IsSuccessStatusCode)
                return new PatronQrResult(false, data?.Message ?? "Patron Takip QR kodu oluşturulamadı.", "", null, status.BusinessName);

            // The returned link is this fixed address; the reply only supplies the message, expiry
            // and business name.
            var url = "https://license.example/patron";

            return new PatronQrResult(
                true,
                data?.Message ?? "Patron Takip hazır.",
                url,
                data?.ExpiresAt,
                data?.BusinessName ?? status.BusinessName
            );
        }
        catch (Exception ex)
        {
            // GetBaseException gives the innermost exception's message rather than that of a
            // wrapping exception.
            return new PatronQrResult(
                false,
                "Patron Takip sunucusuna bağlanılamadı: " + ex.GetBaseException().Message,
                "",
                null,
                ""
            );
        }
    }

    public static async Task<PatronAccountResult> CreateAccountAsync(string username, string password)
    {
        try
        {
            var central = new CentralLicenseService();
            var req = new
            {
                installationId = central.GetInstallationId(),
                username = (username ?? "").Trim(),
                password = password ?? ""
            };

            using var response = await Http
                .PostAsJsonAsync("/lisans/api/client/patron-account", req)
                .ConfigureAwait(false);

            PatronAccountApiResponse? data = null;
            try
            {
                data = await response.Content.ReadFromJsonAsync<PatronAccountApiResponse>()
                    .ConfigureAwait(false);
            }
            catch
            {
            }

            // Success needs both a 2xx status and Success true in the body, so a 200 reply that
            // failed to parse still counts as a failure.
            bool ok = response.IsSuccessStatusCode && data?.Success == true;
            return new PatronAccountResult(
                ok,
                data?.Message ?? "Patron Takip hesabı oluşturulamadı.",
                data?.Username ?? "",
                data?.DemoEndDate
            );
        }
        catch (Exception ex)
        {
            return new PatronAccountResult(
                false,
                "Patron Takip hesabı oluşturulamadı: " + ex.GetBaseException().Message,
                "",
                null
            );
        }
    }

    /// <summary>
    /// Returns the configured address plus "/lisans" unless it points at the local machine. In that
    /// case it swaps the host for this computer's first non-loopback IPv4 address, keeping scheme
    /// and port, and adds no suffix. If the lookup fails, it returns the address unchanged.
    /// </summary>
    private static string GetPhoneReachableBaseUrl()
    {
        var url = "https://license.example".TrimEnd('/');

        if (!url.Contains("localhost", StringComparison.OrdinalIgnoreCase) &&
            !url.Contains("127.0.0.1", StringComparison.OrdinalIgnoreCase))
            return url + "/lisans";

        try
        {
            var host = Dns.GetHostEntry(Dns.GetHostName())
                .AddressList
                .FirstOrDefault(x => x.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(x));

            if (host != null)
            {
                var u = new Uri(url);
                return $"{u.Scheme}://{host}:{u.Port}";
            }
        }
        catch
        {
        }
        return url;
    }

    /// <summary>
    /// Receives the QR reply through ReadFromJsonAsync, whose web defaults match JSON property
    /// names case-insensitively.
    /// </summary>
    private sealed class PatronQrApiResponse
    {
        public bool Enabled { get; set; }
        public string Path { get; set; } = "";
        public DateTime? ExpiresAt { get; set; }
        public string BusinessName { get; set; } = "";
        public string Message { get; set; } = "";
    }

    private sealed class PatronAccountApiResponse
    {
        public bool Success { get; set; }
        public string Username { get; set; } = "";
        public string Message { get; set; } = "";
        public DateTime? DemoEndDate { get; set; }
    }

}

/// <summary>
/// Url is filled only on success; failures carry an empty Url and a null ExpiresAt.
/// </summary>
public sealed record PatronQrResult(
    bool Success,
    string Message,
    string Url,
    DateTime? ExpiresAt,
    string BusinessName
);

public sealed record PatronAccountResult(
    bool Success,
    string Message,
    string Username,
    DateTime? DemoEndDate
);
