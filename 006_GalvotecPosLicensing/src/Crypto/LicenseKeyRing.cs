namespace Galvotec.Pos.Licensing.Crypto;

/// <summary>
/// The set of trusted license public keys (licensing.md §4.3). Only PUBLIC keys are ever present; the
/// private seed never ships. A license names its <c>kid</c>; the ring resolves that kid to a 32-byte
/// public key for verification.
/// </summary>
public sealed class LicenseKeyRing
{
    public const string DevKeyEnvironmentVariable = "GALVOTEC_LICENSE_DEV_PUBKEY";

    private readonly Dictionary<string, byte[]> keysByKid;

    internal LicenseKeyRing(IEnumerable<KeyValuePair<string, byte[]>> keys)
    {
        // Key ids are matched case-sensitively. For a duplicate kid, the last entry wins.
        keysByKid = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (var (kid, publicKey) in keys)
        {
            if (!string.IsNullOrWhiteSpace(kid) && publicKey is { Length: Ed25519Crypto.KeySize })
                keysByKid[kid] = [.. publicKey];
        }
    }

    /// <summary>The process-wide default ring (built-in public keys).</summary>
    public static LicenseKeyRing Default => DefaultRing.Value;

    public IReadOnlyCollection<string> KeyIds => keysByKid.Keys;

    public bool IsEmpty => keysByKid.Count == 0;

    public bool TryGetKey(string kid, out byte[] publicKey)
    {
        if (keysByKid.TryGetValue(kid, out var key))
        {
            // Hands out the stored array itself, not a copy.
            publicKey = key;
            return true;
        }

        // On a miss the out value is an empty array, never null.
        publicKey = [];
        return false;
    }

    private static readonly Lazy<LicenseKeyRing> DefaultRing = new(BuildDefault);

    private static LicenseKeyRing BuildDefault()
    {
        var entries = new List<KeyValuePair<string, byte[]>>();
        foreach (var (kid, b64) in KeyRingData.LoadedKeys)
        {
            try
            {
                entries.Add(new KeyValuePair<string, byte[]>(kid, Convert.FromBase64String(b64)));
            }
            catch (FormatException)
            {
                // A malformed built-in key is skipped rather than failing startup.
            }
        }
        return new LicenseKeyRing(entries);
    }

    /// <summary>Parses <c>kid:base64;kid2:base64</c> from a raw environment value.</summary>
    internal static IEnumerable<KeyValuePair<string, byte[]>> ParseEnvironmentValue(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            yield break;

        // The format is kid:base64 entries split by ';'; blanks are dropped and surrounding spaces
        // trimmed.
        foreach (var part in value.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var idx = part.IndexOf(':');
            // An entry with no ':' or an empty kid (':' first) is skipped.
            if (idx <= 0)
                continue;

            byte[]? key = null;
            try
            {
                key = Convert.FromBase64String(part[(idx + 1)..]);
            }
            catch (FormatException)
            {
                // Malformed entries are skipped; the rest of the ring stays usable.
            }

            // Only 32-byte keys are yielded. Base64 of the wrong length is dropped without error.
            if (key is { Length: Ed25519Crypto.KeySize })
                yield return new KeyValuePair<string, byte[]>(part[..idx], key);
        }
    }
}

/// <summary>
/// The trust data the build ships: public keys ONLY — the private seed never ships.
/// </summary>
internal static class KeyRingData
{
    internal static readonly IReadOnlyList<(string Kid, string PublicBase64)> LoadedKeys = [
        (ht.jo.GN(), ht.jo.Gn()),
    ];
}
