using Galvotec.Pos.Desktop.ViewModels;

namespace Galvotec.Pos.Desktop.Services.CustomerDisplay;

/// <summary>
/// Local customer-display content for the demo fallback and remote display backends. A shared
/// backend may set <see cref="QrUrl"/> for one social QR; otherwise the display keeps logo, slides
/// and QR local.
/// </summary>
public sealed record CustomerDisplayFallback(
    string? LogoPath,
    IReadOnlyList<CustomerDisplaySlide> Slides,
    string? QrUrl)
{
    /// <summary>
    /// Shared instance with no logo, no slides and no QR, for when no local content is configured.
    /// </summary>
    public static CustomerDisplayFallback Empty { get; } =
        new(null, Array.Empty<CustomerDisplaySlide>(), null);
}
