using Galvotec.Pos.Fiscal.Models;

namespace Galvotec.Pos.Fiscal;

/// <summary>Banka/POS gün sonunu yapan sağlayıcı sözleşmesi.</summary>
public interface IFiscalBankEndOfDay
{
    /// <summary>
    /// Returns FiscalResult, the same type as the report calls.
    /// </summary>
    Task<FiscalResult> BankEndOfDayAsync(CancellationToken ct = default);
}
