namespace Galvotec.Pos.Licensing.Crypto;

/// <summary>
/// The INTEGRITY trust keys: public keys that verify <i>publisher</i> documents — the media evidence
/// manifest and component update manifests (updates.md §4.3/§6.3) — not a license, which has its own
/// ring. Only public keys ship here.
/// </summary>
public static class IntegrityKeyRing
{
    public const string DevKeyEnvironmentVariable = "GALVOTEC_INTEGRITY_DEV_PUBKEY";

    /// <summary>Built-in publisher public keys (public KEYS only, never seeds).</summary>
    internal static readonly IReadOnlyList<(string Kid, string PublicBase64)> LoadedInteg = [
        (ht.jo.GM(), ht.jo.Gm()),
    ];

    /// <summary>
    /// Lazy builds the ring once per process, thread-safely, on first use.
    /// </summary>
    private static readonly Lazy<LicenseKeyRing> DefaultRing = new(BuildDefault);

    /// <summary>The process-wide default integrity public-key ring.</summary>
    public static LicenseKeyRing Default => DefaultRing.Value;

    private static LicenseKeyRing BuildDefault()
    {
        var entries = new List<KeyValuePair<string, byte[]>>();
        foreach (var (kid, b64) in LoadedInteg)
        {
            try
            {
                // A key that decodes but is not 32 bytes long is dropped silently by the
                // LicenseKeyRing constructor.
                entries.Add(new KeyValuePair<string, byte[]>(kid, Convert.FromBase64String(b64)));
            }
            catch (FormatException)
            {
                // A malformed built-in key is skipped rather than failing startup.
            }
        }
        return new LicenseKeyRing(entries);
    }
}
