namespace Galvotec.Pos.Contracts.Purchasing;

/// <summary>Lifecycle state of a purchase draft.</summary>
public enum PurchaseDraftStatus
{
    /// <summary>
    /// These are stored and sent as numbers, so values must not be renumbered. Sent and Received
    /// were appended after Cancelled.
    /// </summary>
    Open = 1,
    Posted = 2,
    Cancelled = 3,
    Sent = 4,
    Received = 5
}
