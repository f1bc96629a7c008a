using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using CYVATIX.Data;
using CYVATIX.Models;
using Microsoft.EntityFrameworkCore;

namespace CYVATIX.Services;

/// <summary>
/// One line of a weighing ticket. WeighingTicket.LinesJson holds a list of these in the default
/// (PascalCase) JSON form.
/// </summary>
public sealed class WeighingTicketLine
{
    public int ProductId { get; set; }
    public string Name { get; set; } = "";
    public decimal Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal Total { get; set; }
    public string Note { get; set; } = "";
}

/// <summary>
/// A weighing ticket as sent to and returned from the main register's
/// /api/weighing-ticket/save|claim|paid routes.
/// </summary>
public sealed class WeighingTicketPayload
{
    public string Code { get; set; } = "";
    public string Terminal { get; set; } = "";
    public decimal Amount { get; set; }
    public List<WeighingTicketLine> Lines { get; set; } = [];
}

/// <summary>
/// Weighing tickets (tartım fişi) live only in the ANA KASA database. The *Main methods work on
/// it directly; Save, Claim and MarkPaid do the same on the main register and go through the
/// main register's REST routes on an EK KASA.
/// Status: 0 basıldı, 1 alındı, 2 ödendi, 3 iptal.
/// </summary>
public static class WeighingTicketService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    public static WeighingTicketPayload Save(List<WeighingTicketLine> lines)
    {
        var payload = new WeighingTicketPayload { Terminal = DatabaseSettingsService.Current.TerminalName ?? "", Lines = lines, Amount = lines.Sum(x => x.Total) };
        return GalrelixRestClient.IsClient ? Forward("/api/weighing-ticket/save", payload) : SaveMain(payload);
    }

    public static WeighingTicketPayload Claim(string code, int orderId)
    {
        var payload = new WeighingTicketPayload { Code = (code ?? "").Trim(), Terminal = DatabaseSettingsService.Current.TerminalName ?? "" };
        return GalrelixRestClient.IsClient ? Forward("/api/weighing-ticket/claim", payload) : ClaimCore(payload, orderId > 0 ? orderId : null);
    }

    public static void MarkPaid(string code)
    {
        var payload = new WeighingTicketPayload { Code = (code ?? "").Trim(), Terminal = DatabaseSettingsService.Current.TerminalName ?? "" };
        if (GalrelixRestClient.IsClient) Forward("/api/weighing-ticket/paid", payload); else MarkPaidMain(payload);
    }

    /// <summary>
    /// Stores the lines under a new 14-digit code with status 0 (basıldı).
    /// </summary>
    public static WeighingTicketPayload SaveMain(WeighingTicketPayload payload)
    {
        var lines = payload.Lines ?? [];
        if (lines.Count == 0) throw new InvalidOperationException("Tartım fişinde ürün yok.");
        using var db = new AppDbContext();
        string code;
        do code = DateTime.Now.ToString("yyMMddHHmmss") + Random.Shared.Next(0, 100).ToString("00");
        while (db.WeighingTickets.Any(x => x.Code == code));
        db.WeighingTickets.Add(new WeighingTicket { Code = code, Amount = payload.Amount, LinesJson = JsonSerializer.Serialize(lines), CreatedAt = DateTime.Now, Status = 0, ClaimedTerminal = "" });
        db.SaveChanges();
        return new WeighingTicketPayload { Code = code, Terminal = payload.Terminal ?? "", Amount = payload.Amount, Lines = lines };
    }

    public static WeighingTicketPayload ClaimMain(WeighingTicketPayload payload) => ClaimCore(payload, null);

    /// <summary>
    /// Marks a claimed ticket (status 1) as paid (status 2).
    /// </summary>
    public static WeighingTicketPayload MarkPaidMain(WeighingTicketPayload payload)
    {
        var code = (payload.Code ?? "").Trim();
        using var db = new AppDbContext();
        if (db.Database.ExecuteSqlInterpolated($"UPDATE WeighingTickets SET Status=2, PaidAt={DateTime.Now} WHERE Code={code} AND Status=1") != 1)
            throw new InvalidOperationException("Tartım fişi alınmış durumda değil: " + code);
        return Read(db, code);
    }

    /// <summary>
    /// Only a ticket still in status 0 can be claimed; the single UPDATE lets one register win.
    /// </summary>
    private static WeighingTicketPayload ClaimCore(WeighingTicketPayload payload, int? orderId)
    {
        var code = (payload.Code ?? "").Trim();
        using var db = new AppDbContext();
        if (db.Database.ExecuteSqlInterpolated($"UPDATE WeighingTickets SET Status=1, ClaimedTerminal={payload.Terminal ?? ""}, ClaimedAt={DateTime.Now}, ClaimedOrderId={orderId} WHERE Code={code} AND Status=0") != 1)
            throw new InvalidOperationException("Barkod başka kasada kullanılıyor, ödendi veya geçersiz.");
        return Read(db, code);
    }

    private static WeighingTicketPayload Read(AppDbContext db, string code)
    {
        var ticket = db.WeighingTickets.AsNoTracking().First(x => x.Code == code);
        return new WeighingTicketPayload { Code = ticket.Code, Terminal = ticket.ClaimedTerminal, Amount = ticket.Amount, Lines = JsonSerializer.Deserialize<List<WeighingTicketLine>>(ticket.LinesJson) ?? [] };
    }

    private static WeighingTicketPayload Forward(string path, WeighingTicketPayload payload)
    {
        using var request = GalrelixRestClient.Authorized(DatabaseSettingsService.Current, HttpMethod.Post, path);
        request.Content = JsonContent.Create(payload, options: RestJson.Options);
        using var response = Http.Send(request);
        if (!response.IsSuccessStatusCode)
        {
            string error = "";
            try { error = JsonDocument.Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult()).RootElement.GetProperty("error").GetString() ?? ""; } catch { }
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(error) ? $"ANA KASA tartım fişini kabul etmedi ({(int)response.StatusCode})." : error);
        }
        return response.Content.ReadFromJsonAsync<WeighingTicketPayload>(RestJson.Options).GetAwaiter().GetResult()
            ?? throw new InvalidOperationException("ANA KASA tartım fişi yanıtı boş.");
    }
}
