using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace CYVATIX.Services;

/// <summary>
/// Caller ID listener. The Android bridge calls GET /android/caller?phone=05…; a fixed-line
/// device sends the number as a plain TCP line. GET /discover answers "GALRELIX_CALLER_ID" for
/// the system diagnostics. CallReceived(phone, source) is raised on the connection's thread.
/// </summary>
public sealed class CallerIdService : IDisposable
{
    public event Action<string, string>? CallReceived;
    private TcpListener? listener;
    private CancellationTokenSource? cts;

    public void Start(string ip, int port)
    {
        if (listener != null) return;
        var address = IPAddress.TryParse(ip, out var parsed) ? parsed : IPAddress.Any;
        var started = new TcpListener(address, port);
        // Binds here, so a busy port throws SocketException (AddressAlreadyInUse) to the caller.
        started.Start();
        listener = started;
        cts = new CancellationTokenSource();
        _ = AcceptLoop(started, cts.Token);
    }

    private async Task AcceptLoop(TcpListener server, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                var client = await server.AcceptTcpClientAsync(token);
                _ = Task.Run(() => HandleClient(client), token);
            }
            catch { break; }
        }
    }

    private void HandleClient(TcpClient client)
    {
        using (client)
        using (var stream = client.GetStream())
        {
            try
            {
                stream.ReadTimeout = 5000;
                using var reader = new StreamReader(stream, Encoding.UTF8, false, 1024, leaveOpen: true);
                var first = reader.ReadLine();
                if (string.IsNullOrWhiteSpace(first)) return;
                var parts = first.Split(' ');
                // A request line (ending in HTTP/x.y) is answered whatever its method; only other
                // lines are numbers.
                if (parts.Length < 2 || (parts[0] != "GET" && !Regex.IsMatch(parts[^1], @"^HTTP/\d\.\d$")))
                {
                    // Fixed-line device: the line is the number.
                    CallReceived?.Invoke(first.Trim(), "Sabit Hat");
                    return;
                }
                while (!string.IsNullOrEmpty(reader.ReadLine())) { }
                var path = parts[1].Split('?')[0];
                var query = HttpUtility.ParseQueryString(parts[1].Contains('?') ? parts[1][(parts[1].IndexOf('?') + 1)..] : "");
                if (path == "/discover") { Write(stream, 200, "GALRELIX_CALLER_ID"); return; }
                if (path == "/android/caller")
                {
                    var phone = (query["phone"] ?? "").Trim();
                    if (phone.Length == 0) { Write(stream, 400, "phone gerekli"); return; }
                    Write(stream, 200, "OK");
                    CallReceived?.Invoke(phone, "Android");
                    return;
                }
                Write(stream, 404, "Bulunamadı");
            }
            catch { }
        }
    }

    private static void Write(Stream stream, int status, string body)
    {
        var bytes = Encoding.UTF8.GetBytes(body);
        var reason = status == 200 ? "OK" : status == 400 ? "Bad Request" : "Not Found";
        var head = Encoding.ASCII.GetBytes($"HTTP/1.1 {status} {reason}\r\nContent-Type: text/plain; charset=utf-8\r\nContent-Length: {bytes.Length}\r\nConnection: close\r\n\r\n");
        stream.Write(head);
        stream.Write(bytes);
        stream.Flush();
    }

    public void Dispose()
    {
        try { cts?.Cancel(); } catch { }
        try { listener?.Stop(); } catch { }
        listener = null;
        cts?.Dispose();
        cts = null;
    }
}
