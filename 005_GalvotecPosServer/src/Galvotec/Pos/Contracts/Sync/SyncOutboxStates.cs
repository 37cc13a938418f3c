namespace Galvotec.Pos.Contracts.Sync;

/// <summary>
/// Outbox states of a record the server hands to the cloud, as the desktop shows them
/// (<c>CloudState</c>: "sent", "pending").
/// </summary>
public static class SyncOutboxStates
{
    public const string Pending = "pending";
    /// <summary>The cloud acknowledged the record.</summary>
    public const string Acked = "sent";
}
