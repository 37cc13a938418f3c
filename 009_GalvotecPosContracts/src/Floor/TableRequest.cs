using System.ComponentModel.DataAnnotations;
using Galvotec.Pos.Contracts.Common;
using Galvotec.Pos.Contracts.Orders;

namespace Galvotec.Pos.Contracts.Floor;

/// <summary>
/// Single table payload. AreaId must reference an area; an all-empty Guid is rejected.
/// </summary>
public sealed record TableRequest
{
    [NotEmptyGuid]
    public Guid AreaId { get; init; }
    [Required, StringLength(30, MinimumLength = 1)]
    public string Name { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to 4 seats when omitted.
    /// </summary>
    [Range(1, 99)]
    public int Capacity { get; init; } = 4;
    /// <summary>
    /// Ties in SortOrder keep no defined order here.
    /// </summary>
    public int SortOrder { get; init; }

    /// <summary>Salon canvas'ındaki yatay konum (piksel). Default 0.</summary>
    [Range(0, 1000)]
    public int PosX { get; init; }

    /// <summary>Salon canvas'ındaki dikey konum (piksel). Default 0.</summary>
    [Range(0, 1000)]
    public int PosY { get; init; }

    /// <summary>
    /// New tables default to active unless explicitly set false.
    /// </summary>
    public bool IsActive { get; init; } = true;

    /// <summary>
    /// Bu masa için zaman ücretlendirme ayarı.
    /// Null → kat default'u, o da null ise şubenin default'u kullanılır.
    /// </summary>
    public TableTimeChargeRequest? TimeCharge { get; init; }
}
