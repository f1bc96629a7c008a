using System.Net.Http.Json;
using CYVATIX.Data;

namespace CYVATIX.Services;

/// <summary>
/// Tells the GALRELIX cloud that a table's bill was printed, so the table's online QR menu can
/// show that the bill is on its way. Best effort: the bill is already printed, so a cloud that
/// cannot be reached changes nothing for the cashier.
/// </summary>
public static class CloudReceiptPublishedAlertService
{
    private static readonly HttpClient Http = new()
    {
        BaseAddress = new Uri("https://galrelix.example"),
        Timeout = TimeSpan.FromSeconds(8)
    };

    public static async Task NotifyReceiptPublishedAsync(AppDbContext db, int orderId, int tableId, string regionLabel,
        string tableName, decimal total, PrintSettings settings)
    {
        // As with the QR events, only the main register talks to the cloud, and only when the
        // licence allows the online QR menu and names this installation with its key. The table
        // must be one the menu knows: active, as the snapshot sends it.
        if (GalrelixRestClient.IsClient || !db.RestaurantTables.Any(x => x.Id == tableId && x.IsActive)) return;
        var identity = await CloudQrMenuService.GetIdentityAsync().ConfigureAwait(false);
        if (identity == null || new CentralLicenseService().GetCachedStatus()?.OnlineQrMenuEnabled != true) return;
        try
        {
            var id = identity.Value;
            using var message = new HttpRequestMessage(HttpMethod.Post, $"/restoranqr/api/client/events?licenseNumber={Uri.EscapeDataString(id.LicenseNumber)}&installationId={Uri.EscapeDataString(id.InstallationId)}&licenseKey={Uri.EscapeDataString(id.LicenseKey)}")
            {
                Content = JsonContent.Create(new
                {
                    id.LicenseNumber,
                    id.InstallationId,
                    id.LicenseKey,
                    EventType = "receipt",
                    OrderId = orderId,
                    TableId = tableId,
                    RegionLabel = regionLabel,
                    TableName = tableName,
                    Total = total,
                    PrintedAt = DateTime.Now
                })
            };
            CloudQrMenuService.ApplyAuthHeaders(message, id);
            using var response = await Http.SendAsync(message).ConfigureAwait(false);
        }
        catch
        {
        }
    }
}
