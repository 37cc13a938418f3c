namespace Galvotec.Pos.Licensing.Tamper;

/// <summary>
/// Outcome of verifying the signed file-hash manifest. KeyId / Version mirror the manifest's
/// declared envelope; Details holds further messages.
/// </summary>
public sealed record ManifestCheck(
    ManifestStatus Status,
    string? KeyId,
    string? Version,
    IReadOnlyList<string> Details)
{
    /// <summary>
    /// True when the status is <see cref="ManifestStatus.Valid"/>.
    /// </summary>
    public bool IsValid => Status == ManifestStatus.Valid;
}
