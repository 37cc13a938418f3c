using System.ComponentModel.DataAnnotations;
using Galvotec.Pos.Contracts.Common;

namespace Galvotec.Pos.Contracts.QrMenu;

/// <summary>
/// Zastosowanie sugestii sortowania: porządek produktów w obrębie wskazanej kategorii.
/// </summary>
public sealed record QrMenuApplyOrderRequest
{
    /// <summary>
    /// Guid.Empty is rejected, so a category must be named explicitly.
    /// </summary>
    [NotEmptyGuid]
    public Guid CategoryId { get; init; }

    /// <summary>
    /// Between 1 and 500 product ids; an empty order is invalid.
    /// </summary>
    [Required]
    [CountRange(1, 500)]
    public List<Guid> ProductIds { get; init; } = new();
}
