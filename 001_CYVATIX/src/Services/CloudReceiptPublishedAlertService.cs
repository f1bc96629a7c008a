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
        var central = new CentralLicenseService();
        var status = central.GetCachedStatus();
        // Without a licence the cloud knows, there is no menu to tell.
        if (status == null || string.IsNullOrWhiteSpace(status.LicenseNumber)) return;
        try
        {
            using var response = await Http.PostAsJsonAsync("/onlineqrmenu/api/receipt-published", new
            {
                status.LicenseNumber,
                InstallationId = central.GetInstallationId(),
                OrderId = orderId,
                TableId = tableId,
                RegionLabel = regionLabel,
                TableName = tableName,
                Total = total,
                PrintedAt = DateTime.Now
            }).ConfigureAwait(false);
        }
        catch
        {
        }
    }
}
