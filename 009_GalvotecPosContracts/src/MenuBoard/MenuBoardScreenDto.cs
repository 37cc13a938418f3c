namespace Galvotec.Pos.Contracts.MenuBoard;

/// <summary>
/// What the admin UI sees about a paired screen. Includes whether the screen is online —
/// the whole point of the heartbeat.
/// </summary>
public sealed record MenuBoardScreenDto
{
    public Guid Id { get; init; }
    public string Name { get; init; } = "";
    public ScreenOrientation Orientation { get; init; }
    /// <summary>
    /// Stored as given; nothing in this record limits it to particular angles.
    /// </summary>
    public int Rotation { get; init; }
    public SoldOutDisplay SoldOut { get; init; }
    public BoardTheme Theme { get; init; }
    public Guid? GroupId { get; init; }
    public Guid? ScheduleId { get; init; }
    public Guid? PlaylistId { get; init; }
    public DateTimeOffset PairedAt { get; init; }
    /// <summary>
    /// Null until the screen has sent its first heartbeat after pairing.
    /// </summary>
    public DateTimeOffset? LastSeenAt { get; init; }
    /// <summary>
    /// Computed by the server when the record is built, so it reflects the last heartbeat at that
    /// moment and goes stale in the UI.
    /// </summary>
    public bool Online { get; init; }

    /// <summary>
    /// The version the server currently serves. <c>null</c> when no playlist is assigned.
    /// </summary>
    public string? ContentVersion { get; init; }

    /// <summary>
    /// True when the player reported the same version the server serves — the screen is showing
    /// what it should. The error screen counts as up to date, because there is nothing newer to
    /// fetch until someone changes something.
    /// </summary>
    public bool UpToDate { get; init; }

    /// <summary>
    /// The .apk build the screen is running — null until it has reported once, and null on a
    /// browser player, which has no native build. Different from everything above, which
    /// describes what we <i>serve</i>; this is what the screen in the aisle <i>sends back</i>.
    /// </summary>
    public string? PlayerVersion { get; init; }

    /// <summary>Which platform engine the screen is actually using.</summary>
    public string? PlayerKind { get; init; }

    /// <summary>
    /// Reported by the player, like PlayerVersion; null until it has sent one.
    /// </summary>
    public string? NowPlaying { get; init; }
    public string? LastError { get; init; }
    /// <summary>
    /// Reported pixel size; both stay null until the player sends them.
    /// </summary>
    public int? Width { get; init; }
    public int? Height { get; init; }
}
