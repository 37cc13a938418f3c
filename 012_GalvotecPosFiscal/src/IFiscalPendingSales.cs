using Galvotec.Pos.Fiscal.Models;

namespace Galvotec.Pos.Fiscal;

/// <summary>Yarım kalan satışları listeleyen, terk eden, sorgulayan ve yeniden
/// yükleyen sözleşme.</summary>
public interface IFiscalPendingSales
{
    /// <summary>Bekleyen (kapanmamış) satışları listeler.</summary>
    Task<IReadOnlyList<FiscalPendingSale>> ListPendingSalesAsync(CancellationToken ct = default);

    /// <summary>Satış numarası/sipariş numarası ile eşleşen bekleyen satışı terk eder.</summary>
    Task<FiscalPendingSale> AbandonPendingSaleAsync(string saleNumber, string orderNo, string reason, CancellationToken ct = default);

    /// <summary>Satış numarası/sipariş numarası ile eşleşen bekleyen satışın durumunu sorgular.</summary>
    Task<FiscalPendingSale> CheckPendingSaleAsync(string saleNumber, string orderNo, CancellationToken ct = default);

    /// <summary>Bekleyen satışı <paramref name="receipt"/> ile yeniden yükler.</summary>
    Task<FiscalSaleInfo?> ResumePendingSaleAsync(FiscalReceipt receipt, CancellationToken ct = default);
}
