using System.ComponentModel.DataAnnotations;
using Galvotec.Pos.Contracts.Fiscal;

namespace Galvotec.Pos.Contracts.Connections;

/// <summary>
/// Whole-settings snapshot returned by /api/v1/connections/fiscal.
/// The cashier app consumes this when it needs more than just the
/// vendor, and the back-office UI renders the admin form from the
/// same shape.
/// </summary>
public sealed record FiscalSettingsDto(
    FiscalMode Mode,
    string? Vendor,
    FiscalLink Link,
    string? PortName,
    int BaudRate,
    string? Host,
    int? Port,
    IReadOnlyList<FiscalDepartmentDto> Departments,
    bool RequireCashierLogin,
    IReadOnlyDictionary<string, string> Extra,
    string? Source,
    DateTimeOffset? UpdatedAt,
    string? UpdatedBy,
    IReadOnlyList<FiscalVendorOptionDto> Vendors,
    FiscalStatusDto Status,
    // True when the Fiscal module is switched on for the company. The
    // back-office only shows the device config once this is true; the
    // cashier does nothing until then.
    bool FiscalModuleEnabled,
    // True when the build carries no licence (trial mode), so the cashier
    // can show the trial banner.
    bool IsTrial,
    // The enforced negative-sale (iptal) policy. Nullable for wire
    // compatibility: peers on an older build omit it, in which case the
    // consumer falls back to the default; producers always fill it.
    FiscalCancelPolicyDto? CancelPolicy = null);

// Anything the POS app sends to the connection server lives under the
// /api/v1/connections/* namespace and ships these DTOs. Kept as plain
// records so the wire contract is trivially serialisable and there's no
// hidden behaviour for a downstream caller to worry about.

/// <summary>
/// Save fiscal-printer connection settings. Anything left null is left
/// untouched on the server (so a back-office tweak of just the port
/// doesn't blow away the previously-saved vendor).
///
/// The cashier app never hits the device directly — it just turns a
/// completed sale into a fiscal job and hands it to the local
/// `Galvotec.Pos.Hardware` service, which runs the vendor driver.
/// This endpoint only records the choice.
/// </summary>
public sealed record UpdateFiscalSettingsRequest
{
    /// <summary>
    /// Mode is a non-nullable value with a default, so a body that omits it reads as Device rather
    /// than "unchanged". The null-means-untouched rule in the summary cannot apply here. The same
    /// holds for Link (UsbCom), BaudRate (115200) and RequireCashierLogin (false). Vendor is
    /// nullable, but it also defaults to "Hugin" when omitted, so only an explicit null leaves it
    /// out. Any partial-update sender must therefore send these fields with their current values,
    /// or the defaults will go through as real choices.
    /// </summary>
    public FiscalMode Mode { get; init; } = FiscalMode.Device;

    /// <summary>
    /// Hardware vendor id — must match a `DriverId` from /api/v1/fiscal/vendors
    /// (Hugin, ExFin, Datecs, DatecsEf, TremolZ, Beko).
    /// </summary>
    [StringLength(20)]
    public string? Vendor { get; init; } = "Hugin";

    /// <summary>How the cashier app talks to the printer — cable, TCP, or via the cloud bridge.</summary>
    public FiscalLink Link { get; init; } = FiscalLink.UsbCom;

    /// <summary>Serial port for cable connections. Empty/null on TCP and Cloud.</summary>
    [StringLength(20)]
    public string? PortName { get; init; }

    /// <summary>Serial baud rate for cable connections.</summary>
    [Range(1200, 921600)]
    public int BaudRate { get; init; } = 115200;

    /// <summary>Hostname or IP address for TCP connections. Empty/null on Cable and Cloud.</summary>
    [StringLength(100)]
    public string? Host { get; init; }

    /// <summary>TCP port number for TCP connections (1-65535). Empty/null on Cable and Cloud.</summary>
    [Range(1, 65535)]
    public int? Port { get; init; }

    /// <summary>
    /// Departments defaults to an empty list, not null, so a body that omits it arrives as an empty
    /// list and cannot signal "leave untouched" the way a null field does. A caller that means to
    /// keep the saved departments has to send them again. The response exposes the same items as a
    /// read-only list.
    /// </summary>
    public List<FiscalDepartmentDto> Departments { get; init; } = [];

    /// <summary>
    /// Require the active cashier to be signed in on the POS register
    /// before the fiscal printer is allowed to ring up a sale.
    /// </summary>
    public bool RequireCashierLogin { get; init; } = false;

    /// <summary>
    /// Free-form vendor extras (e.g. PIN, TCP-host alt, baud). Merged on top of the
    /// existing bag server-side; to remove a key, name it in <see cref="ManagedExtraKeys"/>.
    /// </summary>
    public Dictionary<string, string> Extra { get; init; } = new();

    /// <summary>
    /// The exact <see cref="Extra"/> keys this config manages — i.e. the vendor's
    /// status-extra keys, which the POS shows as setup fields. Because <see cref="Extra"/>
    /// can't say "no entry means delete", the server also deletes any of these keys that
    /// are absent from <see cref="Extra"/>. That keeps the deletion server-side: the POS
    /// knows only the vendor's extra <i>keys</i>, never which of those are real connection
    /// settings versus runtime status the driver wrote back — those stay untouched.
    /// </summary>
    public List<string>? ManagedExtraKeys { get; init; }

    /// <summary>
    /// The one consent flag that authorises leaving a real vendor with no device
    /// attached. Set it only after the operator has been shown the vendor's own
    /// warning and agreed; without it such a save is rejected. The same save is
    /// reachable straight from the API, so the server owns the decision.
    /// </summary>
    public bool AcknowledgeNoDeviceWarning { get; init; } = false;

    /// <summary>
    /// The negative-sale (iptal) policy — whether a cancelled ticket keeps the
    /// device's void audit trail and whether the printed receipt carries the
    /// "Order Cancelled / RIP" stamp. Null = leave the saved policy untouched
    /// (the console's fiscal slice omits it, exactly as it omits the whole
    /// extended shape — see CashierClient.SaveFiscalSettingsAsync). The devices
    /// don't expose either at runtime; both are enforced app-side at the sale's
    /// Complete call. See <see cref="FiscalCancelPolicyDto"/>.
    /// </summary>
    public FiscalCancelPolicyDto? CancelPolicy { get; init; }
}
