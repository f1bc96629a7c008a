using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using CYVATIX.Data;
using CYVATIX.Models;
using CYVATIX.Services;

namespace CYVATIX.Tests;

/// <summary>
/// Runs alone: the waiter licence is read from the shared licence cache file, and the LAN service
/// holds the fixed UDP port 48240.
/// </summary>
[CollectionDefinition("Waiter", DisableParallelization = true)]
public class WaiterCollection { }

[Collection("Waiter")]
public class WaiterTests
{
    static async Task<string> Ask(string message)
    {
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var bytes = Encoding.UTF8.GetBytes(message);
        await udp.SendAsync(bytes, bytes.Length, new IPEndPoint(IPAddress.Loopback, LanDiscoveryService.Port));
        using var cts = new CancellationTokenSource(5000);
        return Encoding.UTF8.GetString((await udp.ReceiveAsync(cts.Token)).Buffer);
    }

    [Fact]
    public async Task MainRegisterAnswersDiscoveryAndPairsOnlyWithTheRightCode()
    {
        var settings = new DatabaseSettings { Mode = "Network", Role = "Main", ServiceToken = "TOKEN123", PairingCodeKasa2 = "451203" };
        LanDiscoveryService.StartMain(settings);
        try
        {
            Assert.Equal($"CYVATIX_OFFER_V1|{Environment.MachineName}|127.0.0.1:48241", await Ask("CYVATIX_DISCOVER_V1"));

            var loopback = new IPEndPoint(IPAddress.Loopback, LanDiscoveryService.Port);
            var paired = await LanDiscoveryService.PairAsync(loopback, "451203", "kasa-2", 5000);
            Assert.True(paired.Success);
            Assert.Equal(("127.0.0.1", "GALRELIX-LAN", "KASA-2", "TOKEN123"), (paired.Server, paired.Database, paired.Username, paired.Password));

            var wrong = await LanDiscoveryService.PairAsync(loopback, "000000", "KASA-2", 5000);
            Assert.False(wrong.Success);
            Assert.Equal("", wrong.Password);
            Assert.StartsWith("EK KASA 1 için", wrong.Message);
            // No code was issued for KASA-3.
            Assert.False((await LanDiscoveryService.PairAsync(loopback, "451203", "KASA-3", 5000)).Success);

            // The setup window's pairing goes through the V4 licence check: a licence number that is
            // not the main register's is refused whatever the code.
            var v4 = await LanDiscoveryService.PairRegisterAsync("LISANS-YOK", "KASA-2", "451203", "127.0.0.1", "");
            Assert.NotNull(v4);
            Assert.False(v4!.Success);
            Assert.Equal("Lisans numarası ANA KASA ile eşleşmiyor.", v4.Message);
            Assert.Null(await LanDiscoveryService.PairRegisterAsync("0042", "KASA-2", "451203", "ana-kasa", ""));
        }
        finally
        {
            LanDiscoveryService.StopMain();
        }
    }
}
