namespace Galvotec.Pos.Server.Integration.Delivery;

/// <summary>The states of a product's availability on one delivery channel (ledger rows and DTOs).</summary>
public static class DeliveryTimingSlots
{
    /// <summary>The relay is not running; no state is known.</summary>
    public const string Inactive = "inactive";
    /// <summary>The POS state has not been sent yet.</summary>
    public const string Unsent = "unsent";
    /// <summary>Sent, but the channel has not confirmed it (queued or the item is unmapped there).</summary>
    public const string Pending = "pending";
    public const string Rejected = "rejected";
    public const string Ok = "ok";
    /// <summary>The relay's simulation channel, which keeps no state.</summary>
    public const string NotApplicable = "n/a";
}

/// <summary>Reasons a delivery menu or availability operation went wrong.</summary>
public static class DeliveryMenuIssue
{
    /// <summary>The relay refused the operation without saying why.</summary>
    public const string ContractViolation = "Kanal köprüsü işlemi reddetti.";
}
