namespace Galvotec.Pos.Contracts.Licensing;

/// <summary>Loyalty cloud key conventions shared by server and clients.</summary>
public static class LoyaltyHelper
{
    /// <summary>Every API key the loyalty cloud issues starts with this prefix.</summary>
    public const string DefaultKeyPrefix = "gly_";
}
