namespace Galvotec.Pos.Fiscal.Models;

/// <summary>
/// Fiş bazında değişen başlık bilgileri.
/// </summary>
public sealed record FiscalReceiptHeader
{
    /// <summary>
    /// Harici bir faturalama/işlem takip sistemine ait belge numarası.
    /// </summary>
    public string? ReferenceId { get; init; }

    /// <summary>Fişe eklenecek alıcı/cari bilgisi.</summary>
    public FiscalCustomer? Customer { get; init; }
}
