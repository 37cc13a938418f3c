using Galvotec.Pos.Contracts.Common;

namespace Galvotec.Pos.Contracts.Floor;

/// <summary>
/// NotEmptyGuid sits on a nullable id, so null still means the oldest Pending reservation is moved.
/// </summary>
public sealed record PreOrderTransferRequest
{
    /// <summary>
    /// Taşınacak rezervasyon. null → en eski Pending rezervasyon.
    /// </summary>
    [NotEmptyGuid]
    public Guid? OrderId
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
