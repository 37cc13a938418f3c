namespace Galvotec.Pos.Contracts.Update;

/// <summary>API compatibility marker for the update route (§14.8). Every desktop
/// request carries both headers; the server answers two distinct paths — version
/// mismatch → 409 API_VERSION_MISMATCH, client older than the floor → 426
/// CLIENT_UPDATE_REQUIRED.</summary>
public static class PosApiVersion
{
    /// <summary>The API contract version this build speaks.</summary>
    public const int Current = 1;

    /// <summary>Request header (client → server): the API version the client speaks.</summary>
    public const string ApiVersionHeader = "X-ZALVEVEX-Api-Version";

    /// <summary>Request header (client → server): the client's own build version.</summary>
    public const string MinClientVersionHeader = "X-ZALVEVEX-Min-Client-Version";

    /// <summary>Request header: the client kind — "desktop" | "guest-site". Absent = desktop.</summary>
    public const string ClientHeader = "X-ZALVEVEX-Client";

    /// <summary>Response header (server → client): the server's own build version,
    /// so the client can detect a server that updated independently (§14.11).</summary>
    public const string ServerVersionHeader = "X-ZALVEVEX-Server-Version";
}

/// <summary>The levels an immediate, operator-confirmed apply reports through the
/// supervisor progress channel (§14.6). One set of values shared by the server (which writes
/// the progress file) and the desktop (which renders it) — a typo here would
/// otherwise silently show the operator nothing.</summary>
public static class UpdateApplyPhases
{
    /// <summary>Stopping terminals + taking the official backup.</summary>
    public const string Backup = "backup";

    /// <summary>Launching the Velopack updater.</summary>
    public const string Installing = "installing";
}

/// <summary>The update component kinds the version row (§14.11) tracks and whose
/// packages the publisher accepts.</summary>
public static class UpdateComponents
{
    /// <summary>The server backend (k16pos-server<server.exe>).</summary>
    public const string Server = "server";

    /// <summary>The cashier desktop (kod16pos-desktop-<win-x64>Setup.exe).</summary>
    public const string Desktop = "desktop";

    /// <summary>The setup-tools package (setup.exe + backup.exe).</summary>
    public const string SetupTools = "setup-tools";
}

/// <summary>Update endpoint paths. Read/deferral/confirmation plumbing is always on;
/// only applying a selected update is behind the <c>autoUpdateEnabled</c> flag.</summary>
public static class UpdateRoutes
{
    /// <summary>
    /// All update paths share this prefix. Changing it breaks the desktop and the server at once.
    /// </summary>
    public const string Prefix = "/api/v1/updates";
    public const string Status = Prefix + "/status";
    public const string Defer = Prefix + "/defer";
    public const string InstallNow = Prefix + "/install-now";
    /// <summary>
    /// Tonight schedules the install rather than applying it now. Only the apply step itself is
    /// gated by autoUpdateEnabled.
    /// </summary>
    public const string Tonight = Prefix + "/tonight";
    public const string CheckNow = Prefix + "/check-now";
    public const string StartupInstall = Prefix + "/startup-install";
    public const string Offer = Prefix + "/offer";

    /// <summary>Desktop-side package import (multipart upload → backup copy → apply).</summary>
    public const string Packages = Prefix + "/packages";

    /// <summary>Blind-operation fact step: a terminal reports the RESULT of a
    /// flag-gated operation/health check after it ran. The server never executes
    /// these; the terminal's local policy did and telemetry closes the loop.</summary>
    public const string TerminalReport = Prefix + "/terminal-report";

    /// <summary>Blind-operation fact step: a terminal reports its store mode,
    /// time provenance, and cash-control state so the owner can see the store as it
    /// actually is — and act on it — from the same place as update decisions.</summary>
    public const string TerminalStatus = Prefix + "/terminal-status";

    /// <summary>Vitrin-SSS mobil uygulama sürüm bülteni: Play Store'daki
    /// OBS/yayın sürümü vitrinde otomatik güncellensin diye store bağlama raporu
    /// ortak koda GERİ beslenir; CLOUD periyodik çeker. Yerelde (TERMINAL/STANDALONE)
    /// operasyon zaten günceller, istek kabul edilip görmezden gelinir.</summary>
    public const string MobileApps = Prefix + "/mobile-apps";
}

/// <summary>Update-window states the desktop dialog renders. The server owns the
/// transitions; the desktop never guesses a state.</summary>
public enum UpdateState
{
    /// <summary>Nothing cached and not checking — offline / not reachable yet.</summary>
    Idle = 0,

    /// <summary>
    /// Numbers are compared across the server and desktop boundary, so existing values must not
    /// shift. New states should be appended after Disabled.
    /// </summary>
    Downloading = 1,

    /// <summary>Update ready; its publisher-declared window hasn't opened yet.</summary>
    WaitingWindow = 2,

    /// <summary>In window, but the denylist still holds (no guests/open orders/closings).</summary>
    WaitingConditions = 3,

    /// <summary>In window, no conditions — counting down before the apply.</summary>
    WaitingTerminals = 4,

    /// <summary>
    /// Deferred is entered only by an operator deferral on the server side. The desktop renders it
    /// and never derives it.
    /// </summary>
    Deferred = 5,
    Installing = 6,
    Error = 7,
    Disabled = 8,

    /// <summary>A newer version is offered and not yet being installed.</summary>
    UpdateAvailable = 9,
}
