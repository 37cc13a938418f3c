using Galvotec.Pos.Fiscal.Models;

namespace Galvotec.Pos.Fiscal;

/// <summary>Cihazdaki satışları sorgulayan ve iptal eden sözleşme.</summary>
public interface IFiscalSaleRegistry
{
    /// <summary><paramref name="saleKey"/> ile belirtilen satışın bilgisini döner.</summary>
    Task<FiscalSaleInfo> GetSaleAsync(string saleKey, CancellationToken ct = default);

    /// <summary><paramref name="request"/> ile belirtilen satışı iptal eder.</summary>
    Task<FiscalCancelResult> CancelSaleAsync(FiscalCancelRequest request, CancellationToken ct = default);
}
