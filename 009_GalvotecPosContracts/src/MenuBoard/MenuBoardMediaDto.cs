using System.Text.Json.Serialization;

namespace Galvotec.Pos.Contracts.MenuBoard;

/// <summary>
/// One uploaded image or video as listed to the admin UI and the player.
/// </summary>
public sealed record MenuBoardMediaDto
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public MediaKind Kind { get; init; }
    public string ContentType { get; init; } = "";
    public int Width { get; init; }
    public int Height { get; init; }
    public long SizeBytes { get; init; }
    /// <summary>
    /// Null for still images, which have no length of their own.
    /// </summary>
    public int? DurationSeconds { get; init; }

    /// <summary>Same-origin path the player fetches, e.g. <c>/api/menuboard/media/&lt;id&gt;/blob</c>.</summary>
    public string Url { get; init; } = "";
    public DateTimeOffset CreatedAt { get; init; }

    /// <summary>The video's first frame as an image — movies have no still of their own, and a play button in a picker is not a thumbnail.</summary>
    public string? PosterId { get; init; }
    public string? PosterUrl { get; init; }

    /// <summary>
    /// Derived from Width and Height, so it is left out of the JSON; a square item counts as not
    /// portrait.
    /// </summary>
    [JsonIgnore]
    public bool IsPortrait => Height > Width;
}
