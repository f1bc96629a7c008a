/*
 * Immutable records for pairing results: a main machine's offer, a pairing outcome with connection
 * details, and a binding status check.
 */
using System.Text.Json;
using System.Net;
using System.Net.Sockets;
using CYVATIX.Data;
using Microsoft.EntityFrameworkCore;
using CYVATIX.Models;

namespace CYVATIX.Services;

/// <summary>
/// MainAddress keeps only the IP of Endpoint and drops the port.
/// </summary>
public sealed record LanMainOffer(string MachineName, string Server, IPEndPoint Endpoint)
{
    // The address the OFFER reply came from.
    public string MainAddress => Endpoint.Address.ToString();
}
/// <summary>
/// A failure can set just Success and Message, since every other field defaults to an empty string.
/// </summary>
public sealed record LanPairResult(bool Success, string Message, string Server = "", string Database = "", string Username = "", string Password = "", string InstallationId = "", string TerminalName = "");
public sealed record ClientBindingResult(bool Reachable, bool Active, string Message);
