using System.ComponentModel.DataAnnotations;
using Galvotec.Pos.Contracts.Orders;

namespace Galvotec.Pos.Contracts.Floor;

/// <summary>
/// Area create/update payload. A null ServiceChargePercent or TimeCharge means no setting at the
/// area level.
/// </summary>
public sealed record AreaRequest
{
    /// <summary>
    /// Must be 1 to 60 characters after binding; an empty default fails validation.
    /// </summary>
    [Required, StringLength(60, MinimumLength = 1)]
    public string Name { get; init; } = string.Empty;
    public int SortOrder { get; init; }

    /// <summary>
    /// Default servis bedeli yüzdesi. Null ise POS'ta bedel uygulanmaz.
    /// </summary>
    [Range(0, 100)]
    public decimal? ServiceChargePercent { get; init; }

    public bool IsActive { get; init; } = true;

    /// <summary>
    /// Bu kat için varsayılan zaman ücretlendirme ayarı. Null → ayar yok.
    /// </summary>
    public AreaTimeChargeRequest? TimeCharge { get; init; }
}
