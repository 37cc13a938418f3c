namespace Galvotec.Pos.Licensing.Storage;

/// <summary>
/// Anti-rollback state kept beside the licence: the latest times seen, a write counter, the lease
/// granted offline and the offline nonces already used.
/// </summary>
public sealed record SecureState
{
    public Guid LicenseId { get; init; }
    public DateTime LastSeenUtc { get; init; }
    public DateTime MaxIssuedAt { get; init; }
    public long Counter { get; init; }
    public DateTime GrantedLeaseUntil { get; init; }
    public IReadOnlyList<string> UsedOfflineNonces { get; init; } = [];
}
