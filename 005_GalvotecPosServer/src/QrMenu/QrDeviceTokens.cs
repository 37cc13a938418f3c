/*
 * Holds a device's QR request toggles and opening window as immutable records, turns them into
 * contract options only when some toggle is on, and converts minutes to and from "hh:mm"; a second
 * record holds optional category image data.
 */
using Galvotec.Pos.Contracts.QrMenu;

namespace Galvotec.Pos.Server.QrMenu;

public sealed record QrRequestSettingsRecord
{
    public bool WaiterCall { get; init; }

    public bool Bill { get; init; }

    public bool Ordering { get; init; }

    public bool OrderApprovalRequired { get; init; } = true;

    /// <summary>
    /// Minutes after midnight, as Parse yields 0 to 1439; Format(570) gives "09:30".
    /// </summary>
    public int? OpenFromMinutes { get; init; }

    public int? OpenToMinutes { get; init; }

    [System.Text.Json.Serialization.JsonIgnore]
    public bool Any => WaiterCall || Bill || Ordering;

    /// <summary>
    /// Returns null when all three toggles are off, and OrderApprovalRequired is never copied over.
    /// </summary>
    public QrMenuRequestOptions? ToOptions()
        => Any
            ? new QrMenuRequestOptions
            {
                WaiterCall = WaiterCall,
                Bill = Bill,
                Ordering = Ordering,
                OpenFromMinutes = OpenFromMinutes,
                OpenToMinutes = OpenToMinutes,
            }
            : null;

    /// <summary>"hh:mm". Null → null.</summary>
    public static string? Format(int? minutes)
        => (minutes ?? 0) is var m && minutes is { } ? $"{m / 60:00}:{m % 60:00}" : null;

    /// <summary>Tolka "hh:mm". Ogiltig/null → null.</summary>
    public static int? Parse(string? hhmm)
        => hhmm is { Length: 5 }
           && int.TryParse(hhmm.Substring(0, 2), out int h) && int.TryParse(hhmm.Substring(3), out int m)
           && h is >= 0 and < 24 && m is >= 0 and < 60
            ? h * 60 + m
            : null;
}

/// <summary>
/// Requires exactly five characters and leaves the middle one unchecked, so "24:00" fails and
/// "09-30" gives 570.
/// </summary>
public sealed record QrCategoryMeta
{
    public QrImageRef? Image { get; init; }

    /// <summary>
    /// IsEmpty is true here, since Image is null.
    /// </summary>
    public static QrCategoryMeta Empty { get; } = new();

    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsEmpty => Image is null;
}
