namespace Galvotec.Pos.Contracts.Licensing;

/// <summary>
/// ЕЕ-миний нэг төхөөрөмжийн төлөв.
/// </summary>
public sealed record FiscalDeviceDto(
    string? Vendor,
    string? Serial,
    string? Status,
    bool Closed,
    int? DaysLeft,
    DateTime? GraceUntil,
    string? Warning);
