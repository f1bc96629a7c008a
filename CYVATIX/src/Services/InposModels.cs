/*
 * Immutable records carrying sale lines, sale and test results, and paid/unpaid splits; they
 * compare by value.
 */
using System.Net.Http;

namespace CYVATIX.Services;

public sealed record OkcTestResult(bool Success, string Message);

public sealed record InposSaleLine(int ProductId, string Name, decimal UnitPrice, decimal Quantity, decimal VatRate);

public sealed record InposSaleResult(bool Success, string Message, string SaleState = "");

public sealed record InposPaymentCollections(
    IReadOnlyList<InposSaleLine> Paid,
    IReadOnlyList<InposSaleLine> Unpaid,
    decimal PaidAmount,
    decimal UnpaidAmount);
