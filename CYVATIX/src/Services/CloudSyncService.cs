/*
 * Probes network, internet and licence-server reachability and reports the register mode from the
 * database settings, alongside the data shapes for cloud QR links. CloudSyncService.SyncAsync
 * returns an already-completed task, and GetLocalPanelUrl returns a fixed address.
 * ConnectivityStatusService.CheckAsync reads the OS network flag, makes two sequential HTTP probes
 * through one shared client, and maps the configured mode text into one of three labels.
 */
using CYVATIX.Data;
using CYVATIX.Models;
using CYVATIX.Services;
using Microsoft.EntityFrameworkCore;
using QRCoder;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Net.Sockets;
using System.Net.NetworkInformation;

using System.Windows;

namespace CYVATIX.Services;

public sealed class CloudSyncService
{
    public Task SyncAsync()
    {
        return Task.CompletedTask;
    }

    public string GetLocalPanelUrl()
    {
        return "https://galrelix.com/patron";
    }
}

public sealed class ConnectivityStatus
{
    public bool NetworkAvailable { get; init; }
    public bool InternetAvailable { get; init; }
    public bool LicenseServerAvailable { get; init; }
    /// <summary>
    /// Same default that CheckAsync falls back to when the mode is unknown or cannot be read.
    /// </summary>
    public string RegisterMode { get; init; } = "TEK KASA";
}

public static class ConnectivityStatusService
{
    /// <summary>
    /// Shared by every CheckAsync call; the 2-second timeout bounds each probe, so a full check
    /// waits about 4 seconds at worst because the probes run one after the other.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(2) };

    public static async Task<ConnectivityStatus> CheckAsync()
    {
        var network = NetworkInterface.GetIsNetworkAvailable();
        var internet = false;
        var license = false;
        // Without a network both probes are skipped and both flags stay false.
        if (network)
        {
            try
            {
                using var response = await Http.GetAsync("https://www.microsoft.com/favicon.ico");
                // Only a success status sets the flag; error codes, timeouts and DNS failures all
                // leave it false through the empty catch.
                internet = response.IsSuccessStatusCode;
            }
            catch { }
            try
            {
                // Runs whatever the first probe returned, so the licence flag can be true while
                // the internet flag is false.
                using var response = await Http.GetAsync("https://galrelix.com/lisans/health");
                license = response.IsSuccessStatusCode;
            }
            catch { }
        }
        var mode = "TEK KASA";
        try
        {
            // A null mode becomes empty, then is trimmed and upper-cased; "ANA" is tested before
            // "EK", so a value containing both maps to "ANA KASA", and anything else or any
            // exception keeps "TEK KASA".
            var dbMode = (DatabaseSettingsService.Current.Mode ?? "").Trim().ToUpperInvariant();
            if (dbMode.Contains("ANA")) mode = "ANA KASA";
            else if (dbMode.Contains("EK")) mode = "EK KASA";
        }
        catch { }
        return new ConnectivityStatus { NetworkAvailable = network, InternetAvailable = internet, LicenseServerAvailable = license, RegisterMode = mode };
    }
}

/// <summary>
/// Plain result holder whose strings and list default to empty rather than null.
/// </summary>
public sealed class CloudQrSyncResult
{
    public bool Ok { get; set; }
    public string StandardMenuUrl { get; set; } = "";
    public string OnlineBaseUrl { get; set; } = "";
    public List<CloudQrTableLink> TableLinks { get; set; } = new();
}

public sealed class CloudQrTableLink
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Url { get; set; } = "";
}
