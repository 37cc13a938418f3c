using Galvotec.Pos.Contracts.Common;

namespace Galvotec.Pos.Contracts.Floor;

/// <summary>
/// Moves the waiting reservation to the table where the arriving guest actually sat.
/// </summary>
public sealed record PreOrderSeatRequest
{
    /// <summary>
    /// Gelen müşteri hangi masada. Bekleyen rezervasyon bu masaya taşınır.
    /// </summary>
    [NotEmptyGuid]
    public Guid TableId
    {
        get;
        init;
    }

    /// <summary>Hedef masada AKTİF siparişin varsa false → 409.</summary>
    public bool ConfirmOtherTable
    {
        get;
        init;
    }
}
