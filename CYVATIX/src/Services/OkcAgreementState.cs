namespace CYVATIX.Services;

/// <summary>
/// ÖKC / yazarkasa sözleşmesinin kabul kaydı; okc-yazarkasa-sozlesmesi.json olarak saklanır.
/// </summary>
public sealed class OkcAgreementState
{
    public string BusinessName { get; set; } = "";
    public string TaxOffice { get; set; } = "";
    public string TaxNumber { get; set; } = "";
    public DateTime AcceptedAt { get; set; }
    public string AcceptedBy { get; set; } = "";
    public string? AgreementText { get; set; }
    public string Version { get; set; } = "";
    public string? PdfPath { get; set; }
}
