using System.Text.Json.Serialization;

namespace Galvotec.Pos.Contracts.QrMenu;

/// <summary>Bounds for the QR table-request / account-event write surface. Shared by
/// the server validator and tests so limits can't drift.</summary>
public static class QrRequestLimits
{
    /// <summary>
    /// The server validator and the tests both read these bounds. Raising a bound here changes what
    /// requests are accepted.
    /// </summary>
    public const int NoteMaxLength = 140;
    public const int MaxLines = 30;
    public const int MaxQuantity = 20;
    public const int MaxEventsPerBatch = 100;
}

/// <summary>What the customer asked for from the QR table menu. The underlying values
/// are unchanged for wire/DB compatibility; the cashier-facing label is loaded from
/// the local language packs ("qr.kind.*"), so a renamed/added wording needs no code
/// change — and the Bill value means "ask for the bill"/"garsona bildir", never an
/// actual calculation.</summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum QrTableRequestKind
{
    /// <summary>
    /// The converter sends the name, so a rename breaks clients. Bill only signals a request and
    /// never calculates anything.
    /// </summary>
    Waiter = 1,
    Bill = 2,
    Order = 3
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum QrTableRequestStatus
{
    /// <summary>
    /// Pending is 0, so a default-initialised status reads as Pending.
    /// </summary>
    Pending = 0,
    Delivered = 1,
    Accepted = 2,
    Rejected = 3,
    Done = 4,
    Expired = 5
}

/// <summary>Upload state of a QR menu image.</summary>
public enum QrMenuImageState
{
    /// <summary>
    /// None and Off are 0, so an unset field reads as no image and an unpublished menu.
    /// </summary>
    None = 0,
    Pending = 1,
    Uploaded = 2,
    Failed = 3
}

/// <summary>Publication state of the QR menu.</summary>
public enum QrMenuPublishState
{
    Off = 0,
    NotConfigured = 1,
    Published = 2,
    Pending = 3,
    Offline = 4,
    Error = 5
}
