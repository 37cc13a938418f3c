using System.Text.Json.Serialization;

namespace Galvotec.Pos.Desktop.Infrastructure;

/// <summary>
/// Settings record persisted as JSON; all members are init-only, so changes are made with "with"
/// copies and handed to SaveAsync.
/// </summary>
public sealed record ClientSettings
{
    public string? ServerUrl { get; init; }
    public string? CertificateSha256 { get; init; }
    /// <summary>
    /// Stored as a string name rather than an int via the store's JsonStringEnumConverter.
    /// </summary>
    public ThemeKind Theme { get; init; }

    // Minuten zonder toetsenbord- of muisactiviteit vóór de kassa automatisch
    // via PIN-sluiting wordt vergrendeld. 0 schakelt de auto-lock uit. Default 5 min.
    public int IdleLockMinutes { get; init; } = 5;

    // Settings-overrides voor PosRenderMode en ScreenDensity.
    // RenderModeSetting.Auto / ScreenDensity.Auto laat de runtime zelf detecteren
    // (HasRenderCapability() + InchesDiagonal). Een expliciete waarde (Off /
    // Svg / Pixel, Compact / Standard / Large) overschrijft de auto-detectie.
    public RenderModeSetting RenderMode { get; init; }
    /// <summary>
    /// Auto is the default value, so a missing or older settings file falls back to runtime
    /// detection.
    /// </summary>
    public ScreenDensity ScreenDensity { get; init; }

    // Settings-overrides voor "Look" (Classic/SvgModern) en "Theme" (Light/Dark).
    // null = client laat zich door de server sturen via PreferredLook/PreferredThemeMode
    // van Account/GetMe. Een expliciete waarde overschrijft de server-default voor deze client.
    [JsonConverter(typeof(CamelCaseNullableEnumConverter<AppLook>))]
    public AppLook? AppLook { get; init; }
    /// <summary>
    /// Nullable so that null means no local override; the converter writes camelCase names.
    /// </summary>
    [JsonConverter(typeof(CamelCaseNullableEnumConverter<AppTheme>))]
    public AppTheme? AppTheme { get; init; }

    // Controleer-artikelen met productfoto (grote variant in het product-dialoog).
    // Default aan; off = uitgeschakelde controleer-kaartjes tonen een gekleurde
    // kubus in plaats van de JPG — lichter bij veel artikelen.
    public bool ShowProductPhotos { get; init; } = true;

    // Managed klant-display (tweede scherm). Standaard UIT. Wanneer uit wordt geen extra venster
    // geopend. CustomerDisplayMonitor is legacy (weergave-naam, breekbaar na plugin/unplug); de
    // stabiele voorkeur is CustomerDisplayMonitorId (hardware-ID), gebruikt zodra ze gezet is.
    public bool CustomerDisplayEnabled { get; init; } = false; // historisch: default uit (Settings)
    /// <summary>
    /// Display name only, so it can stop matching after a monitor is unplugged and plugged back in.
    /// </summary>
    public string? CustomerDisplayMonitor { get; init; }
    /// <summary>
    /// Takes precedence over CustomerDisplayMonitor once set; both may be null when no display has
    /// been chosen.
    /// </summary>
    public string? CustomerDisplayMonitorId { get; init; }
    public bool CustomerDisplayImageFill { get; init; }
    [JsonConverter(typeof(CamelCaseNullableEnumConverter<Services.CustomerDisplay.CustomerDisplayLayout>))]
    public Services.CustomerDisplay.CustomerDisplayLayout? CustomerDisplayLayout { get; init; }

    // De "gewenste" kassa-scherm (PrimaryShell). Pakt bij apply dezelfde identiteit+fallback-keten
    // als het klant-display; het scherm waar de PrimaryShell feitelijk op staat is de waarheid.
    public string? PosMonitorId { get; init; }
    /// <summary>
    /// Kept next to PosMonitorId as the name fallback, matching the customer-display chain.
    /// </summary>
    public string? PosMonitorName { get; init; }

    // D125 — Auto-update reminder-state: client X heeft update-naar Y "afgehandeld" vanaf
    // tijdstip Z. Banner verschijnt pas opnieuw lokaal zodra er een nieuwe versie verschijnt
    // (Y groter of gelijk aan huidige UpdateHandledVersion). Geheugen lokaal — no-op voor
    // server-sync omdat de reminder per-device is (kassa-A is rustig, laptop wil nog herinnern).
    public string? UpdateReminderHandledVersion { get; init; }
    /// <summary>
    /// Paired with UpdateReminderHandledVersion; both stay null until a reminder has been handled.
    /// </summary>
    public DateTimeOffset? UpdateReminderHandledAt { get; init; }

    /// <summary>
    /// Derived from ServerUrl and excluded from JSON, so it is never written to or read back from
    /// settings.json.
    /// </summary>
    [JsonIgnore]
    public bool IsConfigured => !string.IsNullOrWhiteSpace(ServerUrl);
}
