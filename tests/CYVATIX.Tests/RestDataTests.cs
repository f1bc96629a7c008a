using CYVATIX.Data;
using CYVATIX.Services;

namespace CYVATIX.Tests;

public class RestDataTests
{
    static List<WeighingTicketLine> Lines() =>
    [
        new WeighingTicketLine { ProductId = 1, Name = "Kuzu Pirzola", Quantity = 0.45m, UnitPrice = 900m, Total = 405m, Note = "" },
        new WeighingTicketLine { ProductId = 2, Name = "Köfte", Quantity = 0.30m, UnitPrice = 600m, Total = 180m, Note = "Acılı" }
    ];

    [Fact]
    public void WeighingTicketIsSavedClaimedOnceAndPaid()
    {
        var saved = WeighingTicketService.Save(Lines());
        Assert.Matches("^[0-9]{14}$", saved.Code);
        Assert.Equal(585m, saved.Amount);

        var claimed = WeighingTicketService.Claim(saved.Code, 42);
        Assert.Equal(2, claimed.Lines.Count);
        Assert.Equal("Köfte", claimed.Lines[1].Name);
        Assert.Equal(0.30m, claimed.Lines[1].Quantity);
        using (var db = new AppDbContext())
        {
            var row = db.WeighingTickets.Single(x => x.Code == saved.Code);
            Assert.Equal(1, row.Status);
            Assert.Equal(42, row.ClaimedOrderId);
            Assert.Equal("KASA-1", row.ClaimedTerminal);
        }

        // The second register scanning the same code is refused.
        var second = Assert.Throws<InvalidOperationException>(() => WeighingTicketService.ClaimMain(new WeighingTicketPayload { Code = saved.Code, Terminal = "KASA-2" }));
        Assert.Contains("başka kasada", second.Message);

        WeighingTicketService.MarkPaid(saved.Code);
        using (var db = new AppDbContext())
        {
            var row = db.WeighingTickets.Single(x => x.Code == saved.Code);
            Assert.Equal(2, row.Status);
            Assert.NotNull(row.PaidAt);
            Assert.Equal("KASA-1", row.ClaimedTerminal);
        }
        // A paid ticket can be neither claimed nor paid again.
        Assert.Throws<InvalidOperationException>(() => WeighingTicketService.Claim(saved.Code, 43));
        Assert.Throws<InvalidOperationException>(() => WeighingTicketService.MarkPaid(saved.Code));
    }

    [Fact]
    public void UnclaimedOrEmptyWeighingTicketIsRefused()
    {
        Assert.Throws<InvalidOperationException>(() => WeighingTicketService.Save([]));

        var saved = WeighingTicketService.SaveMain(new WeighingTicketPayload { Terminal = "WEBPC", Lines = Lines(), Amount = 585m });
        Assert.Throws<InvalidOperationException>(() => WeighingTicketService.MarkPaidMain(new WeighingTicketPayload { Code = saved.Code }));
        using var db = new AppDbContext();
        Assert.Equal(0, db.WeighingTickets.Single(x => x.Code == saved.Code).Status);
    }
}
