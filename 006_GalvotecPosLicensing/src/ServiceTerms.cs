/*
 * Immutable records for the fiscal and service terms carried in the document: FiscalServices holds
 * the link end date, basis, device count and e-document status, plus an optional list of
 * FiscalDeviceEntitlement entries that each carry a vendor, serial, status and dates.
 */
namespace Galvotec.Pos.Licensing;

/// <summary>
/// Dökümde taşınan mali/hizmet kayıtları.
/// </summary>
public sealed record FiscalServices
{
    /// <summary>No fiscal services carried: no link end date and no devices.</summary>
    public static FiscalServices None { get; } = new();

    public DateTime? LinkUntil { get; init; }
    /// <summary>
    /// Defaults to Paid, so None and any instance that does not set it report a paid basis.
    /// </summary>
    public FiscalLinkBasis LinkBasis { get; init; } = FiscalLinkBasis.Paid;
    public int LinkDevices { get; init; }
    public EDocumentServiceStatus EDocument { get; init; }
    public DateTime? EDocumentUntil { get; init; }
    public IReadOnlyList<FiscalDeviceEntitlement>? Devices { get; init; }
    public int? DeviceGraceDays { get; init; }
}

public sealed record FiscalDeviceEntitlement
{
    public string Vendor { get; init; } = string.Empty;
    public string? Serial { get; init; }
    public FiscalDeviceStatus Status { get; init; }
    public FiscalLinkBasis? Basis { get; init; }
    public DateTime? PaidUntil { get; init; }
    public DateTime? GraceUntil { get; init; }
    public EDocumentServiceStatus? EDocument { get; init; }
}
