using System.ComponentModel.DataAnnotations;
using Galvotec.Pos.Contracts.Common;

namespace Galvotec.Pos.Contracts.Floor;

public sealed record ReservationRequest
{
    /// <summary>Null = klijent još nije odabrao sto (floating). Odabira taj sto uz/umesto izmene.</summary>
    [NotEmptyGuid]
    public Guid? TableId { get; init; }

    /// <summary>
    /// Required rejects null, empty and whitespace-only names.
    /// </summary>
    [Required, StringLength(100, MinimumLength = 1)]
    public string CustomerName { get; init; } = string.Empty;

    /// <summary>
    /// Only digits, spaces, plus, parentheses and hyphens pass; null or empty is accepted, so a
    /// phone number is optional.
    /// </summary>
    [StringLength(20), RegularExpression(@"^[0-9 +()\-]*$")]
    public string? Phone { get; init; }

    /// <summary>
    /// Values outside 1 to 99 fail validation; the default of 2 applies when the field is omitted.
    /// </summary>
    [Range(1, 99)]
    public int PartySize { get; init; } = 2;

    public DateTimeOffset ReservedFor { get; init; }

    /// <summary>Null = koristi podrazumevani lead salona.</summary>
    [Range(0, 720)]
    public int? LockLeadMinutes { get; init; }

    [StringLength(300)]
    public string? Note { get; init; }
}
