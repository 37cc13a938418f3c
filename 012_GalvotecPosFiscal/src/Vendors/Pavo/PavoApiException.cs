using Galvotec.Pos.Fiscal.Models;

namespace Galvotec.Pos.Fiscal.Vendors.Pavo;

/// <summary>
/// Pavo'nun reddettiği istek: <see cref="Code"/> cihazın ErrorCode değeridir; ortak koda
/// <see cref="PavoProtocol.MapError"/> ile çevrilir.
/// </summary>
public sealed class PavoApiException(int code, string message)
    : FiscalException(PavoProtocol.MapError(code), message)
{
    /// <summary>Pavo ErrorCode değeri.</summary>
    public new int Code { get; } = code;

    /// <summary>Müşteriye gösterilecek öneriyle birlikte ortak mali hataya çevirir.</summary>
    public FiscalException ToFiscal() => new(PavoProtocol.MapError(Code),
        PavoProtocol.Hint(Code) is { } hint ? $"{Message} {hint} (Pavo hata {Code})" : $"{Message} (Pavo hata {Code})", this);
}
