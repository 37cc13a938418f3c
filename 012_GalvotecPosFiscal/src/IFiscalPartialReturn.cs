using Galvotec.Pos.Fiscal.Models;

namespace Galvotec.Pos.Fiscal;

/// <summary>Bir satışın kısmi iadesini yapan sağlayıcı sözleşmesi.</summary>
public interface IFiscalPartialReturn
{
    /// <summary>
    /// Returns its own result type rather than FiscalResult.
    /// </summary>
    Task<FiscalPartialReturnResult> PartialReturnAsync(FiscalPartialReturnRequest request, CancellationToken ct = default);
}
