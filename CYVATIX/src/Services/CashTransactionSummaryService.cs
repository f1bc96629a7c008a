using CYVATIX.Data;

namespace CYVATIX.Services;

public static class CashTransactionSummaryService
{
    /// <summary>
    /// Collections (cash, card, meal voucher) in the half-open window [from, to). An empty or
    /// reversed window gives 0, unlike PaymentSummaryService.Calculate, which widens it.
    /// </summary>
    public static decimal Direct(AppDbContext db, DateTime from, DateTime to)
        => to <= from ? 0m : PaymentSummaryService.Calculate(db, from, to).Total;
}
