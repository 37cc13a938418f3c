using System.Text.Json.Serialization;

namespace Galvotec.Pos.Server.QrMenu;

/// <summary>
/// Because this is a record, equality compares PendingDeletes by list reference, not by contents,
/// so two states holding the same tombstones compare unequal unless they share one list. Properties
/// are init-only, so changes are made by copying with `with`.
/// </summary>
public sealed record QrMenuPublishStateRecord
{
    /// <summary>
    /// Unset fields deserialize as null, so readers must handle a missing version, time or link.
    /// </summary>
    public string? PublishedVersion { get; init; }
    public DateTimeOffset? PublishedAt { get; init; }
    public DateTimeOffset? ConfirmedAt { get; init; }
    public string? PublishedSlug { get; init; }
    public string? MenuUrl { get; init; }
    public DateTimeOffset? LastAttemptAt { get; init; }
    /// <summary>
    /// LastErrorCode can be null while LastError is set, so branch on the code only when it is
    /// present.
    /// </summary>
    public string? LastError { get; init; }
    /// <summary>
    /// Machine-readable companion to LastError. Null on success or when the
    /// failure has no specific code (e.g. transport-level HTTP failure).
    /// Documented values: <c>wrong_tenant</c>, <c>restaurant_deleted</c>,
    /// <c>version_conflict</c>, <c>exceeds_cap:menu_items</c>.
    /// </summary>
    public string? LastErrorCode { get; init; }

    /// <summary>
    /// True when the most recent sync attempt could not reach the hosted
    /// endpoint — no response, 5xx, or 429. Ownership is still held from the
    /// last confirmation, so the link stays visible and the teammate
    /// distinguishes "Website reachable, awaiting check" from "Website offline,
    /// ownership retained". False after any definitive response or on success.
    /// </summary>
    public bool Offline { get; init; }

    /// <summary>
    /// Deleted-record tombstones awaiting a successful push. Each slot
    /// (<c>tenantMenus:current</c>, <c>boardAssignments:&lt;boardId&gt;</c>)
    /// is enqueued only after its own confirmed delete and is drained only
    /// when the same slot succeeds. Lets a move/rename/replace remove the
    /// old slot without a snapshot-wide restore being able to resurrect
    /// records that were already deleted locally.
    /// </summary>
    public List<string> PendingDeletes { get; init; } = new();

    /// <summary>
    /// Board-only publish: the Page was unpublished (or is a 'none' → 'page'
    /// variant switch) but the tenant still has sticky boards. The tenant menu
    /// slot must be left alone; only board slots flip. Cleared on success.
    /// </summary>
    public bool BoardOnly { get; init; }
}
