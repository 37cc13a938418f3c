using Galvotec.Pos.Contracts.Orders;

namespace Galvotec.Pos.Contracts.Fiscal;

/// <summary>
/// Returned after a fiscal reconciliation item is resolved. Order and Cancellation are nullable, so
/// a result may carry either, both or neither, and Message is always present for display.
/// </summary>
public sealed record FiscalReconciliationResolveResultDto(
    FiscalReconciliationItemDto Item,
    OrderDto? Order,
    FiscalCancellationDto? Cancellation,
    string Message);

/// <summary>
/// Snapshot of the fiscal printer at CheckedAt. BankEodWithZ defaults to null, which means unknown
/// rather than false, and the simulator is the only source that sets it.
/// </summary>
public sealed record FiscalStatusDto(
    string Vendor,
    string DeviceId,
    bool IsSimulator,
    bool IsConfigured,
    FiscalHealthStatus Health,
    string Description,
    string ConnectionState,
    bool Busy,
    bool PaperOut,
    bool PaperLow,
    bool CoverOpen,
    bool ReceiptOpen,
    bool ZReportRequired,
    int? CurrentZNo,
    int? LastReceiptNo,
    string? EkuNo,
    DateTimeOffset CheckedAt,
    /// <summary>
    /// Only the simulator can report this.
    /// For real printers the stack does not know unless/until the terminal persists it.
    /// </summary>
    bool? BankEodWithZ = null)
{
    /// <summary>
    /// Alias utile pour la console/kiosk.
    /// Même valeur que LastReceiptNo, mais nommée.
    /// </summary>
    public string? LastDocumentNo { get; init; }

    /// <summary>
    /// True si le simulateur indique qu'il n'y a pas d'EKU/PTM configuré.
    /// </summary>
    public bool NoEku { get; init; }
}

/// <summary>
/// Etat de la clôture banque/EFT pour un sim TP650EKU.
/// </summary>
public sealed record BankEodStatusDto(
    bool Supported,
    bool Pending,
    DateOnly? BusinessDate,
    string Message,
    DateTimeOffset? At);
