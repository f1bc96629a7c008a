/*
 * Runs a UDP service on the main register that answers discovery, login, pairing and binding-check
 * datagrams, and also provides the client-side calls that send those datagrams and read the
 * replies. StartMain binds one shared UdpClient and starts a receive loop. The loop matches each
 * datagram by its prefix and checks it against the newest customer registration, the stored
 * settings and, for V4 pairing and binding checks, the central licence status, then replies to the
 * sender's endpoint. _mainSync keeps StartMain and StopMain from overlapping, and
 * _pairSettingsSync serializes saving the active client id. A client calls DiscoverAsync to
 * collect offers, pairs with the chosen endpoint, and later calls ValidateClientBindingAsync to
 * confirm the binding still holds.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CYVATIX.Data;

namespace CYVATIX.Services;

public static class LanDiscoveryService
{
    /// <summary>
    /// Pads numeric licence numbers to four digits so equivalent spellings compare equal: " 42 "
    /// parses to 42 and becomes "0042", the same as "0042" itself. Null becomes empty. Non-numeric
    /// values and numbers outside 0..9999 are only trimmed.
    /// </summary>
    static string NormalizeLicenseNo(string value)
    {
        string v = (value ?? "").Trim();
        if (int.TryParse(v, out int n) && n >= 0 && n <= 9999)
            return n.ToString("D4");
        return v;
    }

    /// <summary>
    /// Every client request is sent to this port, and discovery offers advertise Port + 1 as the
    /// connection port.
    /// </summary>
    public const int Port = 48240;
    static readonly object _mainSync = new();
    static readonly object _pairSettingsSync = new();
    /// <summary>
    /// _cts and _mainUdp are both set while listening and both null after StopMain or a failed
    /// bind, and IsRunning requires both plus an uncancelled token.
    /// </summary>
    static CancellationTokenSource? _cts;
    static UdpClient? _mainUdp;

    public static bool IsRunning => _mainUdp != null && _cts != null && !_cts.IsCancellationRequested;

    /// <summary>
    /// Connecting a UDP socket sends nothing, but it makes the OS choose a route and bind a local
    /// endpoint, so the address returned is one the remote can reach even on a host with several
    /// networks. If that fails or gives a wildcard address, the method falls back to the first
    /// non-loopback IPv4 address of the host name, and then to loopback.
    /// </summary>
    static IPAddress GetLocalAddressForRemote(IPEndPoint remote)
    {
        try
        {
            using var s = new UdpClient(remote.AddressFamily);
            s.Connect(remote.Address, remote.Port);
            if (s.Client.LocalEndPoint is IPEndPoint ep && !IPAddress.Any.Equals(ep.Address) && !IPAddress.IPv6Any.Equals(ep.Address))
                return ep.Address;
        }
        catch { }

        try
        {
            return Dns.GetHostAddresses(Dns.GetHostName())
                .FirstOrDefault(x => x.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(x))
                ?? IPAddress.Loopback;
        }
        catch { return IPAddress.Loopback; }
    }

    /// <summary>
    /// An iterator that yields the limited broadcast address first and then the directed broadcast
    /// of each IPv4 address on every up, non-loopback interface. Duplicates are dropped by their
    /// string form.
    /// </summary>
    static IEnumerable<IPAddress> GetBroadcastAddresses()
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (seen.Add(IPAddress.Broadcast.ToString())) yield return IPAddress.Broadcast;
        foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (ni.OperationalStatus != OperationalStatus.Up || ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            // An interface whose properties throw is skipped, so one bad adapter does not stop the
            // enumeration.
            IPInterfaceProperties props; try { props = ni.GetIPProperties(); } catch { continue; }
            foreach (var ua in props.UnicastAddresses)
            {
                if (ua.Address.AddressFamily != AddressFamily.InterNetwork || ua.IPv4Mask == null) continue;
                var ip = ua.Address.GetAddressBytes(); var mask = ua.IPv4Mask.GetAddressBytes();
                if (ip.Length != 4 || mask.Length != 4) continue;
                var b = new byte[4];
                for (int i = 0; i < 4; i++) b[i] = (byte)(ip[i] | (mask[i] ^ 255));
                var bb = new IPAddress(b);
                if (seen.Add(bb.ToString())) yield return bb;
            }
        }
    }

    /// <summary>
    /// Returns without rebinding when already listening. The settings passed in are captured for
    /// the login, V3, V2 and V1 handlers, while the V4 and binding handlers reload settings from
    /// storage on each request.
    /// </summary>
    public static void StartMain(DatabaseSettings settings)
    {
        lock (_mainSync)
        {
            if (_mainUdp != null && _cts is { IsCancellationRequested: false }) return;
            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            try
            {
                // Binding to all interfaces on the fixed port throws if the port is taken. The
                // catch then rolls both fields back to null, so IsRunning stays false, and
                // rethrows to the caller.
                _mainUdp = new UdpClient(new IPEndPoint(IPAddress.Any, Port));
                _mainUdp.EnableBroadcast = true;
            }
            catch
            {
                try { _mainUdp?.Dispose(); } catch { }
                _mainUdp = null;
                _cts.Dispose();
                _cts = null;
                throw;
            }

            // The loop keeps this local reference, so StopMain can null the field while disposing
            // the socket still makes the pending receive fail, and the cancelled token ends the
            // loop.
            var udp = _mainUdp;
            _ = Task.Run(async () =>
            {
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        var receive = await udp.ReceiveAsync(token);
                        // The whole datagram is decoded as UTF-8 and matched by exact text or by
                        // an ordinal prefix. A datagram that matches nothing gets no reply.
                        var text = Encoding.UTF8.GetString(receive.Buffer);
                        if (text == "CYVATIX_DISCOVER_V1")
                        {
                            var serverIp = GetLocalAddressForRemote(receive.RemoteEndPoint);
                            // The offer has the form prefix|machine name|ip:port. DiscoverAsync
                            // keeps parts[1] as the name and parts[2] as the advertised endpoint
                            // text.
                            var offer = $"CYVATIX_OFFER_V1|{Environment.MachineName}|{serverIp}:{Port + 1}";
                            var b = Encoding.UTF8.GetBytes(offer);
                            await udp.SendAsync(b, receive.RemoteEndPoint, token);
                        }
                        else if (text.StartsWith("CYVATIX_LOGIN_V1|", StringComparison.Ordinal))
                        {
                            // The login message is prefix|register|base64 licence|…, and the
                            // register name is upper-cased before the check.
                            var parts = text.Split('|');
                            string registerName = parts.Length > 1 ? parts[1].Trim().ToUpperInvariant() : "";
                            string sLic;
                            string r;
                            try
                            {
                                // Invalid base64 throws FormatException and falls to the catch
                                // below, which sends the generic failure reply.
                                sLic = parts.Length > 2 ? Encoding.UTF8.GetString(Convert.FromBase64String(parts[2])) : "";
                                using var db = new AppDbContext();
                                // The licence to compare is the CustomerRegistrations row with the
                                // highest Id. An empty table leaves lic null, so licenseOk is
                                // false.
                                var lic = db.CustomerRegistrations.OrderByDescending(x => x.Id).FirstOrDefault();
                                bool licenseOk = lic != null && string.Equals(NormalizeLicenseNo(lic.LicenseNumber), NormalizeLicenseNo(sLic), StringComparison.OrdinalIgnoreCase);
                                // Only KASA-2 through KASA-6 are accepted, and the reply texts
                                // call these EK KASA 1 to 5.
                                bool registerOk = registerName is "KASA-2" or "KASA-3" or "KASA-4" or "KASA-5" or "KASA-6";
                                if (licenseOk && registerOk)
                                {
                                    var cloudId = new CentralLicenseService();
                                    // The success reply has seven fields: prefix, server address,
                                    // fixed LAN label, register, service token, installation id
                                    // and register again. LoginPairAsync requires at least seven.
                                    r = $"CYVATIX_LOGIN_OK_V1|{GetLocalAddressForRemote(receive.RemoteEndPoint)}|GALRELIX-LAN|{registerName}|{settings.ServiceToken}|{cloudId.GetInstallationId()}|{registerName}";
                                }
                                else if (!licenseOk)
                                {
                                    r = "CYVATIX_LOGIN_FAIL_V1|Lisans numarası yanlış.";
                                }
                                else
                                {
                                    r = "CYVATIX_LOGIN_FAIL_V1|Geçersiz ek kasa seçimi.";
                                }
                            }
                            catch { r = "CYVATIX_LOGIN_FAIL_V1|Lisans veya şifre doğrulanamadı."; }
                            var b = Encoding.UTF8.GetBytes(r);
                            await udp.SendAsync(b, receive.RemoteEndPoint, token);
                        }
                        else if (text.StartsWith("GALRELIX_PAIR_V4|", StringComparison.Ordinal))
                        {
                            // Merkez lisans/demo kontrolü uzun sürebilir; UDP döngüsünü bekletirse
                            // aynı anda gelen iki EK KASA çakışır.
                            // Paket alındıktan hemen sonra bağlantı denetimi bağımsız göreve alınır;
                            // böylece iki kasa birlikte bağlanabilir.
                            _ = Task.Run(async () =>
                            {
                                try
                            {
                                // The V4 message is prefix|base64 licence|register|pairing
                                // code|client id, where the client id is the sender's terminal id
                                // from PairWithLicenseAsync. Each task captures the receive and
                                // text of its own loop iteration.
                                var parts = text.Split('|');
                                string r;
                                try
                                {
                                    string sLic = parts.Length > 1 ? Encoding.UTF8.GetString(Convert.FromBase64String(parts[1])) : "";
                                    string terminalName = parts.Length > 2 ? parts[2].Trim().ToUpperInvariant() : "";
                                    string sCode = parts.Length > 3 ? parts[3].Trim() : "";
                                    string clientId = parts.Length > 4 ? parts[4].Trim() : "";
                                    using var db = new AppDbContext();
                                    var lic = db.CustomerRegistrations.OrderByDescending(x => x.Id).FirstOrDefault();
                                    bool licenseOk = lic != null && string.Equals(NormalizeLicenseNo(lic.LicenseNumber), NormalizeLicenseNo(sLic), StringComparison.OrdinalIgnoreCase);
                                    bool terminalOk = terminalName is "KASA-2" or "KASA-3" or "KASA-4" or "KASA-5" or "KASA-6";
                                    // Reloading settings here means pairing codes changed after
                                    // StartMain still apply.
                                    var liveSettings = DatabaseSettingsService.Load();
                                    string expectedCode = terminalOk ? liveSettings.GetPairingCode(terminalName) : "";
                                    // The code must be non-blank and match exactly with case. An
                                    // invalid register leaves expectedCode empty, so codeOk is
                                    // false.
                                    bool codeOk = !string.IsNullOrWhiteSpace(expectedCode) && string.Equals(expectedCode, sCode, StringComparison.Ordinal);
                                    var central = new CentralLicenseService();
                                    bool panelOk = false;
                                    string centralError = "EK KASA merkez lisans panelinde açık değil.";
                                    // When Kasa0067Exception.IsLicense0067 accepts the stored
                                    // licence, the central server is not queried, and panelOk
                                    // comes only from Kasa0067Exception.IsExtraRegister1.
                                    if (licenseOk && terminalOk && Kasa0067Exception.IsLicense0067(lic?.LicenseNumber))
                                    {
                                        panelOk = Kasa0067Exception.IsExtraRegister1(terminalName);
                                        if (!panelOk)
                                            centralError = "0067 için yalnız EK KASA 1 açıktır.";
                                    }
                                    else if (licenseOk && terminalOk)
                                    {
                                        try
                                        {
                                            var st = await central.GetStatusAsync(false);
                                            // The slot comes from the register name, so KASA-4
                                            // gives 4, and an unparsable name gives 99, which
                                            // exceeds any limit. MaxRegisters is clamped to 1..6.
                                            // With MaxRegisters 3, KASA-2 and KASA-3 pass and
                                            // KASA-4 fails (4 > 3). With 0, the clamp gives 1,
                                            // which rejects every KASA-n because n is at least 2.
                                            int neededSlot = int.TryParse(terminalName.Replace("KASA-", ""), out int s) ? s : 99;
                                            panelOk = st != null && st.CanUse && neededSlot <= Math.Clamp(st.MaxRegisters, 1, 6);
                                            if (st == null)
                                                centralError = "Merkez lisans sunucusuna ulaşılamadı. EK KASA doğrulanamadı.";
                                            else if (!st.CanUse)
                                                centralError = "Lisans/demo aktif değil. EK KASA bağlanamaz.";
                                            else if (!panelOk)
                                                centralError = terminalName.Replace("KASA-2","EK KASA 1").Replace("KASA-3","EK KASA 2").Replace("KASA-4","EK KASA 3").Replace("KASA-5","EK KASA 4").Replace("KASA-6","EK KASA 5") + " lisans panelinde açık değil.";
                                        }
                                        catch
                                        {
                                            panelOk = false;
                                            centralError = "Merkez lisans sunucusuna ulaşılamadı. EK KASA doğrulanamadı.";
                                        }
                                    }
                                    // Pairing succeeds only when all four checks pass and a client
                                    // id was sent. Failures are reported in a fixed order:
                                    // licence, then register, then panel, then code.
                                    if (licenseOk && terminalOk && codeOk && panelOk && !string.IsNullOrWhiteSpace(clientId))
                                    {
                                        // The load, change and save run under the lock, so two
                                        // registers pairing at the same time cannot overwrite each
                                        // other's client ids. Loading inside the lock picks up a
                                        // save made by the other task. The new id replaces the one
                                        // stored for that register, and the binding check compares
                                        // against it later.
                                        lock (_pairSettingsSync)
                                        {
                                            var freshSettings = DatabaseSettingsService.Load();
                                            freshSettings.SetActiveClientId(terminalName, clientId);
                                            DatabaseSettingsService.Save(freshSettings);
                                        }
                                        // Uses the token from the settings reloaded for this
                                        // request, not the one captured at start.
                                        r = $"GALRELIX_PAIR_OK_V4|{GetLocalAddressForRemote(receive.RemoteEndPoint)}|GALRELIX-LAN|{terminalName}|{liveSettings.ServiceToken}|{central.GetInstallationId()}|{terminalName}";
                                    }
                                    else if (!licenseOk)
                                        r = "GALRELIX_PAIR_FAIL_V4|Lisans numarası ANA KASA ile eşleşmiyor.";
                                    else if (!terminalOk)
                                        r = "GALRELIX_PAIR_FAIL_V4|Geçersiz EK KASA seçimi.";
                                    else if (!panelOk)
                                        r = "GALRELIX_PAIR_FAIL_V4|" + centralError;
                                    else
                                        r = "GALRELIX_PAIR_FAIL_V4|" + terminalName.Replace("KASA-2","EK KASA 1").Replace("KASA-3","EK KASA 2").Replace("KASA-4","EK KASA 3").Replace("KASA-5","EK KASA 4").Replace("KASA-6","EK KASA 5") + " için bağlantı kodu eşleşmiyor.";
                                }
                                catch { r = "GALRELIX_PAIR_FAIL_V4|Lisans, EK KASA no veya bağlantı kodu doğrulanamadı."; }
                                var b = Encoding.UTF8.GetBytes(r);
                                // A failed send is swallowed by the outer catch, so the background
                                // task does not fault.
                                await udp.SendAsync(b, receive.RemoteEndPoint, token);
                            }
                            catch (Exception)
                            {
                            }

                            }, token);
                        }
                        else if (text.StartsWith("GALRELIX_BIND_VALIDATE_V1|", StringComparison.Ordinal))
                        {
                            _ = Task.Run(async () =>
                            {
                                try
                                {
                                    var parts = text.Split('|');
                                    // The binding message is prefix|register|client id.
                                    string terminalName = parts.Length > 1 ? parts[1].Trim().ToUpperInvariant() : "";
                                    string currentClientId = parts.Length > 2 ? parts[2].Trim() : "";
                                    string expectedClientId = DatabaseSettingsService.Load().GetActiveClientId(terminalName);
                                    // The binding is active only when both ids are non-blank and
                                    // equal by ordinal comparison. Once another computer pairs the
                                    // same register, the stored id differs and the reply becomes
                                    // REPLACED.
                                    bool isActive = !string.IsNullOrWhiteSpace(currentClientId)
                                        && !string.IsNullOrWhiteSpace(expectedClientId)
                                        && string.Equals(expectedClientId, currentClientId, StringComparison.Ordinal);
                                    string permissionMessage = "Bu EK KASA numarası başka bir bilgisayara devredildi.";
                                    // When this condition holds, isActive keeps the result of the
                                    // id comparison and no central query is made.
                                    if (isActive && Kasa0067Exception.IsExtraRegister1(terminalName)
                                        && Kasa0067Exception.IsLocalMain0067())
                                    {
                                        // 0067 tek uzatma şifresinde EK KASA 1 lisans panelinde kapalıysa bile çalışır.
                                        // Merkez erişim hatası bu yolu kilitlememeli.
                                    }
                                    else if (isActive)
                                    {
                                        try
                                        {
                                            var status = await new CentralLicenseService().GetStatusAsync(false);
                                            int neededSlot = int.TryParse(terminalName.Replace("KASA-", ""), out int s) ? s : 99;
                                            // Applies the same slot-against-clamped-MaxRegisters
                                            // rule as V4 pairing, so a register that passed
                                            // pairing can later fail here if the licence panel
                                            // lowers the limit.
                                            if (!(status != null && status.CanUse && neededSlot <= Math.Clamp(status.MaxRegisters, 1, 6)))
                                            {
                                                isActive = false;
                                                permissionMessage = status == null
                                                    ? "Merkez lisans sunucusuna ulaşılamadı. EK KASA yetkisi doğrulanamadı."
                                                    : "Bu EK KASA lisans panelinde kapalı.";
                                            }
                                        }
                                        catch
                                        {
                                            isActive = false;
                                            permissionMessage = "Merkez lisans sunucusuna ulaşılamadı. EK KASA yetkisi doğrulanamadı.";
                                        }
                                    }
                                    // Every inactive outcome, whether an id mismatch, a panel
                                    // denial or an unreachable server, uses the REPLACED prefix
                                    // with its own message.
                                    string resp = isActive
                                        ? "GALRELIX_BIND_OK_V1"
                                        : "GALRELIX_BIND_REPLACED_V1|" + permissionMessage;
                                    var b = Encoding.UTF8.GetBytes(resp);
                                    await udp.SendAsync(b, receive.RemoteEndPoint, token);
                                }
                                catch (Exception) { }
                            }, token);
                        }
                        else if (text.StartsWith("GALRELIX_PAIR_V3|", StringComparison.Ordinal))
                        {
                            // The V3 message is prefix|base64 licence|code and names no register.
                            // The register is the first of KASA-2..6 whose non-blank code matches,
                            // so a code shared by several registers resolves to the lowest one.
                            // Codes come from the settings captured at start.
                            var parts = text.Split('|');
                            string r;
                            try
                            {
                                string sLic = parts.Length > 1 ? Encoding.UTF8.GetString(Convert.FromBase64String(parts[1])) : "";
                                string sCode = parts.Length > 2 ? parts[2].Trim() : "";
                                using var db = new AppDbContext();
                                var lic = db.CustomerRegistrations.OrderByDescending(x => x.Id).FirstOrDefault();
                                bool licenseOk = lic != null && string.Equals(NormalizeLicenseNo(lic.LicenseNumber), NormalizeLicenseNo(sLic), StringComparison.OrdinalIgnoreCase);
                                string assigned = "";
                                foreach(var reg in new[]{"KASA-2","KASA-3","KASA-4","KASA-5","KASA-6"})
                                    if(!string.IsNullOrWhiteSpace(settings.GetPairingCode(reg)) && settings.GetPairingCode(reg)==sCode){ assigned=reg; break; }
                                if (licenseOk && !string.IsNullOrWhiteSpace(assigned))
                                {
                                    var cloudId = new CentralLicenseService();
                                    r = $"GALRELIX_PAIR_OK_V3|{GetLocalAddressForRemote(receive.RemoteEndPoint)}|GALRELIX-LAN|{assigned}|{settings.ServiceToken}|{cloudId.GetInstallationId()}|{assigned}";
                                }
                                else if (!licenseOk) r = "GALRELIX_PAIR_FAIL_V3|Lisans numarası ANA KASA ile eşleşmiyor.";
                                else r = "GALRELIX_PAIR_FAIL_V3|Bağlantı kodu yanlış.";
                            }
                            catch { r = "GALRELIX_PAIR_FAIL_V3|Lisans no veya bağlantı kodu doğrulanamadı."; }
                            var b = Encoding.UTF8.GetBytes(r);
                            await udp.SendAsync(b, receive.RemoteEndPoint, token);
                        }
                        else if (text.StartsWith("CYVATIX_PAIR_V2|", StringComparison.Ordinal))
                        {
                            // The V2 message is prefix|register|code, and only the pairing code
                            // from the settings captured at start is compared. An unknown register
                            // name gives an empty expected code and fails.
                            var parts = text.Split('|');
                            string terminalName = parts.Length > 1 ? parts[1].Trim().ToUpperInvariant() : "";
                            string sCode = parts.Length > 2 ? parts[2].Trim() : "";
                            string expected = settings.GetPairingCode(terminalName);
                            string r;
                            if (!string.IsNullOrWhiteSpace(expected) && sCode == expected)
                            {
                                var cloudId = new CentralLicenseService();
                                r = $"CYVATIX_PAIR_OK_V2|{GetLocalAddressForRemote(receive.RemoteEndPoint)}|GALRELIX-LAN|{terminalName}|{settings.ServiceToken}|{cloudId.GetInstallationId()}|{terminalName}";
                            }
                            else r = "CYVATIX_PAIR_FAIL_V2|" + terminalName.Replace("KASA-2","EK KASA 1").Replace("KASA-3","EK KASA 2").Replace("KASA-4","EK KASA 3").Replace("KASA-5","EK KASA 4").Replace("KASA-6","EK KASA 5") + " için eşleştirme kodu yanlış veya bu kasa lisans panelinden açılmamış.";
                            var b = Encoding.UTF8.GetBytes(r);
                            await udp.SendAsync(b, receive.RemoteEndPoint, token);
                        }
                        else if (text.StartsWith("CYVATIX_PAIR_V1|", StringComparison.Ordinal))
                        {
                            // Everything after the V1 prefix is treated as the code, and it is
                            // always checked against KASA-2. The success reply has six fields,
                            // with no trailing register.
                            string sCode = text["CYVATIX_PAIR_V1|".Length..].Trim();
                            string expected = settings.GetPairingCode("KASA-2");
                            string r;
                            if (!string.IsNullOrWhiteSpace(expected) && sCode == expected)
                            {
                                var cloudId = new CentralLicenseService();
                                r = $"CYVATIX_PAIR_OK_V1|{GetLocalAddressForRemote(receive.RemoteEndPoint)}|GALRELIX-LAN|KASA-2|{settings.ServiceToken}|{cloudId.GetInstallationId()}";
                            }
                            else r = "CYVATIX_PAIR_FAIL_V1|EK KASA 1 eşleştirme kodu yanlış.";
                            var b = Encoding.UTF8.GetBytes(r);
                            await udp.SendAsync(b, receive.RemoteEndPoint, token);
                        }
                    }
                    catch (OperationCanceledException) { break; }
                    catch { await Task.Delay(250, token); }
                }
            }, token);
        }
    }

    /// <summary>
    /// Cancels first so the loop sees cancellation, then disposes the socket to abort the pending
    /// receive. Calling it when not running only leaves both fields null.
    /// </summary>
    public static void StopMain()
    {
        lock(_mainSync)
        {
            try { _cts?.Cancel(); } catch { }
            try { _mainUdp?.Dispose(); } catch { }
            try { _cts?.Dispose(); } catch { }
            _mainUdp = null; _cts = null;
        }
    }

    /// <summary>
    /// Sends the discover message from one ephemeral socket, so every reply comes back to that
    /// socket. The targets are the broadcast addresses, then each host of every interface's /24,
    /// then loopback so a main register on the same machine also answers. Offers are collected only
    /// after all sends, so the total time is the sending time plus timeoutMs.
    /// </summary>
    public static async Task<List<LanMainOffer>> DiscoverAsync(int timeoutMs = 1800)
    {
        var results = new List<LanMainOffer>();
        using var udp = new UdpClient(0) { EnableBroadcast = true };
        var msg = Encoding.UTF8.GetBytes("CYVATIX_DISCOVER_V1");
        foreach (var addr in GetBroadcastAddresses())
        {
            try { await udp.SendAsync(msg, msg.Length, new IPEndPoint(addr, Port)); } catch { }
        }

        // Bazı Wi‑Fi modemlerde UDP broadcast istemci modunda bile engelleniyor.
        // Bu yüzden ayrıca kısa süreli bir /24 tarama yapılır.
        foreach (var iface in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (iface.OperationalStatus != OperationalStatus.Up || iface.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            IPInterfaceProperties props; try { props = iface.GetIPProperties(); } catch { continue; }
            foreach (var ua in props.UnicastAddresses)
            {
                if (ua.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                var b = ua.Address.GetAddressBytes();
                // Skips loopback and 169.254.x.x link-local addresses.
                if (b[0]==127 || (b[0]==169 && b[1]==254)) continue;
                // The first three octets are taken as the network whatever the mask is, and up to
                // 253 unicast sends go out per address, skipping this host.
                for(int host=1; host<=254; host++)
                {
                    if(host==b[3]) continue;
                    try{ var target=new IPAddress(new[]{b[0],b[1],b[2],(byte)host}); await udp.SendAsync(msg,msg.Length,new IPEndPoint(target,Port));}catch{}
                }
            }
        }
        try{ await udp.SendAsync(msg,msg.Length,new IPEndPoint(IPAddress.Loopback,Port));}catch{}

        var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (DateTime.UtcNow < until)
        {
            // Each receive waits at least 50 ms, so with 30 ms left it still waits 50 ms. When the
            // wait runs out, the OperationCanceledException ends the loop.
            int remaining = (int)Math.Max(50, (until - DateTime.UtcNow).TotalMilliseconds);
            using var cts = new CancellationTokenSource(remaining);
            try
            {
                var r = await udp.ReceiveAsync(cts.Token);
                var parts = Encoding.UTF8.GetString(r.Buffer).Split('|');
                // An offer needs at least three fields and the exact prefix, and a second reply
                // from an IP already listed is ignored. LanMainOffer gets the name, the advertised
                // endpoint text and the actual sender endpoint.
                if (parts.Length >= 3 && parts[0] == "CYVATIX_OFFER_V1" && !results.Exists(x => x.Endpoint.Address.Equals(r.RemoteEndPoint.Address)))
                    results.Add(new LanMainOffer(parts[1], parts[2], r.RemoteEndPoint));
            }
            catch(OperationCanceledException) { break; }
            catch(SocketException) { continue; }
            catch { continue; }
        }
        return results;
    }

    /// <summary>
    /// Sends to endpoint.Address at Port and ignores endpoint.Port. A null terminalName throws
    /// before anything is sent. The first datagram to arrive is used, and a timeout or any receive
    /// error becomes a failure result.
    /// </summary>
    public static async Task<LanPairResult> LoginPairAsync(IPEndPoint endpoint, string licenseNumber, string password, string terminalName, int timeoutMs = 12000)
    {
        using var udp = new UdpClient(0);
        // The licence and password are base64-encoded, so a '|' in them cannot split the message
        // fields.
        string sLic = Convert.ToBase64String(Encoding.UTF8.GetBytes((licenseNumber ?? "").Trim()));
        string sPass = Convert.ToBase64String(Encoding.UTF8.GetBytes(password ?? ""));
        var msg = Encoding.UTF8.GetBytes($"CYVATIX_LOGIN_V1|{terminalName.Trim().ToUpperInvariant()}|{sLic}|{sPass}");
        await udp.SendAsync(msg, msg.Length, new IPEndPoint(endpoint.Address, Port));
        using var cts = new CancellationTokenSource(timeoutMs);
        try
        {
            var r = await udp.ReceiveAsync(cts.Token);
            var parts = Encoding.UTF8.GetString(r.Buffer).Split('|');
            if (parts.Length >= 7 && parts[0] == "CYVATIX_LOGIN_OK_V1")
                return new LanPairResult(true, "Lisans doğrulandı.", parts[1], parts[2], parts[3], parts[4], parts[5], "");
            return new LanPairResult(false, parts.Length > 1 ? parts[1] : "Lisans doğrulanamadı.", "", "", "", "", "", "");
        }
        catch { return new LanPairResult(false, "ANA KASA yanıt vermedi.", "", "", "", "", "", ""); }
    }

    /// <summary>
    /// The register name and code are sent as plain text, so a '|' in either one would shift the
    /// fields the server reads. The terminal id sent as the client id is what the main register
    /// stores and later checks in binding validation.
    /// </summary>
    public static async Task<LanPairResult> PairWithLicenseAsync(IPEndPoint endpoint, string licenseNumber, string code, string terminalName, int timeoutMs = 12000)
    {
        using var udp = new UdpClient(0);
        string sLic = Convert.ToBase64String(Encoding.UTF8.GetBytes((licenseNumber ?? "").Trim()));
        string registerName = (terminalName ?? "").Trim().ToUpperInvariant();
        string terminalId = new CentralLicenseService().GetTerminalId();
        var msg = Encoding.UTF8.GetBytes($"GALRELIX_PAIR_V4|{sLic}|{registerName}|{(code ?? "").Trim()}|{terminalId}");
        await udp.SendAsync(msg, msg.Length, new IPEndPoint(endpoint.Address, Port));
        using var cts = new CancellationTokenSource(timeoutMs);
        try
        {
            var r = await udp.ReceiveAsync(cts.Token);
            var parts = Encoding.UTF8.GetString(r.Buffer).Split('|');
            if (parts.Length >= 7 && parts[0]=="GALRELIX_PAIR_OK_V4")
                return new LanPairResult(true, "Lisans, EK KASA no ve sabit bağlantı kodu doğrulandı.", parts[1], parts[2], parts[3], parts[4], parts[5], parts[6]);
            return new LanPairResult(false, parts.Length>1?parts[1]:"Lisans no / bağlantı kodu doğrulanamadı.","","","","","","");
        }
        catch { return new LanPairResult(false, "ANA KASA yanıt vermedi.", "", "", "", "", "", ""); }
    }


    public static async Task<ClientBindingResult> ValidateClientBindingAsync(string server,string terminalName,int timeoutMs=12000)
    {
        try
        {
            string host=(server??"").Trim(); int comma=host.IndexOf(','); if(comma>=0) host=host[..comma];
            if(!System.Net.IPAddress.TryParse(host,out var target)) return new ClientBindingResult(false,true,"ANA KASA IP adresi okunamadı.");
            string currentId=new CentralLicenseService().GetTerminalId();
            using var udp=new UdpClient(0);
            var msg=Encoding.UTF8.GetBytes("GALRELIX_BIND_VALIDATE_V1|"+(terminalName??"").Trim().ToUpperInvariant()+"|"+currentId);
            await udp.SendAsync(msg,msg.Length,new IPEndPoint(target,Port));
            using var cts=new CancellationTokenSource(timeoutMs);
            var r=await udp.ReceiveAsync(cts.Token); string answer=Encoding.UTF8.GetString(r.Buffer);
            // The first flag is true only when a recognised reply arrives. The second is false
            // only when the main register explicitly answers REPLACED.
            if(answer.StartsWith("GALRELIX_BIND_OK_V1",StringComparison.Ordinal)) return new ClientBindingResult(true,true,"EK KASA bağlantısı aktif.");
            if(answer.StartsWith("GALRELIX_BIND_REPLACED_V1",StringComparison.Ordinal)) return new ClientBindingResult(true,false,answer.Split('|').Length>1?answer.Split('|')[1]:"EK KASA başka bilgisayara devredildi.");
            return new ClientBindingResult(false,true,"ANA KASA beklenmeyen doğrulama yanıtı gönderdi.");
        }
        catch
        {
            // Erişim hatası reddedilme sayılmaz.
            return new ClientBindingResult(false,true,"ANA KASA geçici olarak yanıt vermedi.");
        }
    }

    /// <summary>
    /// Private IPv4 ranges 10/8, 172.16/12 and 192.168/16.
    /// </summary>
    public static bool IsLikelyLanIp(string? address)
    {
        if (!IPAddress.TryParse((address ?? "").Trim(), out var ip) || ip.AddressFamily != AddressFamily.InterNetwork) return false;
        var b = ip.GetAddressBytes();
        return b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168);
    }

    /// <summary>
    /// Pairs the register through the V4 licence pairing with the main register at mainAddress
    /// ("ip" or "ip:port"); null when the address is not an IP.
    /// </summary>
    public static async Task<LanPairResult?> PairRegisterAsync(string license, string target, string code, string mainAddress, string serviceToken)
    {
        var host = (mainAddress ?? "").Trim().Split(':')[0];
        if (!IPAddress.TryParse(host, out var ip)) return null;
        return await PairWithLicenseAsync(new IPEndPoint(ip, Port), license, code, target);
    }

    public static async Task<LanPairResult> PairAsync(IPEndPoint endpoint, string code, string terminalName, int timeoutMs = 12000)
    {
        using var udp = new UdpClient(0);
        // Uses the V2 format, which carries no licence.
        var msg = Encoding.UTF8.GetBytes("CYVATIX_PAIR_V2|" + terminalName.Trim().ToUpperInvariant() + "|" + code.Trim());
        await udp.SendAsync(msg, msg.Length, new IPEndPoint(endpoint.Address, Port));
        using var cts = new CancellationTokenSource(timeoutMs);
        try
        {
            var r = await udp.ReceiveAsync(cts.Token);
            var parts = Encoding.UTF8.GetString(r.Buffer).Split('|');
            if (parts.Length >= 7 && parts[0] == "CYVATIX_PAIR_OK_V2")
                return new LanPairResult(true, "Bağlantı bilgileri alındı.", parts[1], parts[2], parts[3], parts[4], parts[5], "");
            // Also accepts a six-field V1 success reply. Both success forms fill the same five
            // connection fields and leave the last one empty.
            if (parts.Length >= 6 && parts[0] == "CYVATIX_PAIR_OK_V1")
                return new LanPairResult(true, "Bağlantı bilgileri alındı.", parts[1], parts[2], parts[3], parts[4], parts[5], "");
            return new LanPairResult(false, parts.Length > 1 ? parts[1] : "Eşleştirme başarısız.", "", "", "", "", "", "");
        }
        catch { return new LanPairResult(false, "Ana kasa yanıt vermedi.", "", "", "", "", "", ""); }
    }
}
