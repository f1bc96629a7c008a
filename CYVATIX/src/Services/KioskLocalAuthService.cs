/*
 * Logs a kiosk user in through the cloud kiosk login endpoint. On success it stores the user name
 * and the kiosk name returned by the server in the local kiosk settings; the password itself is
 * not stored. Every outcome, including timeouts and other exceptions, comes back as a
 * KioskLocalLoginResult with a Turkish message instead of throwing.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace CYVATIX.Services;

public sealed class KioskLocalLoginResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = "";
    public string Token { get; set; } = "";
    public string BusinessName { get; set; } = "";
    public string KioskName { get; set; } = "KIOSK-1";
}

public static class KioskLocalAuthService
{
    private sealed class LoginDto
    {
        public string Token { get; set; } = "";
        public string BusinessName { get; set; } = "";
        public string KioskName { get; set; } = "";
    }

    /// <summary>
    /// The trailing slash matters: "api/login" resolves to /kiosk/api/login, while without it the
    /// kiosk segment would be replaced.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        BaseAddress = new Uri("https://pos-cloud.example/kiosk/"),
        Timeout = TimeSpan.FromSeconds(10)
    };

    public static async Task<KioskLocalLoginResult> LoginAsync(string userName, string password)
    {
        // A whitespace-only user name becomes empty and is rejected; the password is not trimmed.
        userName = (userName ?? "").Trim();
        password ??= "";
        if (userName.Length < 1 || password.Length < 1)
            return new KioskLocalLoginResult { Message = "Kullanıcı adı ve şifre girin." };

        try
        {
            using var response = await Http.PostAsJsonAsync("api/login", new { userName, password });
            // A 401 is reported as bad credentials or disabled kiosk access, separately from other
            // HTTP failures.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
                return new KioskLocalLoginResult { Message = "KİOSK kullanıcı adı veya şifre hatalı ya da KİOSK yetkisi pasif." };
            if (!response.IsSuccessStatusCode)
                return new KioskLocalLoginResult { Message = $"KİOSK lisans sunucusu yanıt vermedi. HTTP {(int)response.StatusCode}." };

            var dto = await response.Content.ReadFromJsonAsync<LoginDto>();
            // A success status without a token still counts as a failed login.
            if (dto == null || string.IsNullOrWhiteSpace(dto.Token))
                return new KioskLocalLoginResult { Message = "KİOSK oturumu açılamadı." };

            // Load, modify, save keeps the other stored settings such as the password hash and
            // printer; settings are written only after a token was received.
            var cfg = KioskSettingsService.Load();
            cfg.Enabled = true;
            cfg.UserName = userName;
            cfg.KioskName = string.IsNullOrWhiteSpace(dto.KioskName) ? "KIOSK-1" : dto.KioskName.Trim();
            KioskSettingsService.Save(cfg);

            return new KioskLocalLoginResult
            {
                Success = true,
                Token = dto.Token,
                BusinessName = dto.BusinessName ?? "",
                KioskName = cfg.KioskName,
                Message = "KİOSK girişi başarılı."
            };
        }
        catch (TaskCanceledException)
        {
            // Caught before the general handler, so the 10 second client timeout gets its own
            // message.
            return new KioskLocalLoginResult { Message = "KİOSK lisans sunucusuna bağlantı zaman aşımına uğradı." };
        }
        catch (Exception ex)
        {
            return new KioskLocalLoginResult { Message = "KİOSK lisans bağlantısı kurulamadı: " + ex.Message };
        }
    }
}
