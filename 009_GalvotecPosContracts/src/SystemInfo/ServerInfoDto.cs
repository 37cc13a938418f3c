namespace Galvotec.Pos.Contracts.SystemInfo;

using Galvotec.Pos.Contracts.Licensing;

/// <summary>
/// Public, anonymous — the bootstrap call of every client (pairing flow). The
/// pinned CertificateSha256 authenticates the TLS channel itself.
/// </summary>
public sealed record ServerInfoDto(
    string Version,
    DateTimeOffset ServerTime,
    DateOnly BusinessDate,
    string RestaurantName,
    bool HttpsEnabled,
    string CertificateSha256,
    bool SetupRequired,
    LicenseSummaryDto? License = null,
    string? ProductVersion = null,
    string? BuildCommit = null,
    Guid? ServerId = null,
    string? BusinessName = null,
    IReadOnlyList<string>? LanAddresses = null,
    bool? PairingSupported = null,
    bool? EInvoiceConfigured = null,
    bool? QuickPinLogin = null,
    bool? FiscalDeviceIssuesEDocument = null   // placanja idu preko fiskalnog uredjaja; terminal preskace slanje u NBS/ePorezna
    );
