/*
 * Holds Ed25519 public keys by key id, compared ordinally, so the key a manifest names can be
 * looked up. Every constructor path checks that each key is 32 bytes, and a later entry with the
 * same id replaces an earlier one. Production builds the ring from the embedded base64 table,
 * FromBase64 builds it from caller pairs while skipping blank values, and With returns a new ring
 * with one key added or replaced.
 */
using System.Linq;

namespace Galvotec.Update;

/// <summary>
/// Genel imza anahtarları (32 bayt, ham), anahtar kimliğine göre.
/// </summary>
public sealed class UpdateKeyRing
{
    /// <summary>Yalnız dev build'de üretilen güncellemeler.</summary>
    public const string TestKeyId = "galvotec-upd-test";

    /// <summary>Üretim yayın anahtarı.</summary>
    public const string ProductionKeyId = "galvotec-upd-2026a";

    private readonly Dictionary<string, byte[]> _keys;

    public UpdateKeyRing(IEnumerable<KeyValuePair<string, byte[]>> keys)
    {
        _keys = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (var (keyId, publicKey) in keys)
        {
            if (publicKey.Length != 32)
            {
                throw new ArgumentException($"Anahtar {keyId}: 32 bayt olmalı.");
            }
            // Indexer assignment rather than Add, so a repeated id keeps the last key instead of
            // throwing.
            _keys[keyId] = publicKey;
        }
    }

    /// <summary>Yüklü anahtar kimlikleri.</summary>
    public IReadOnlyCollection<string> KeyIds => _keys.Keys;

    public bool IsEmpty => _keys.Count == 0;
    public bool Contains(string keyId) => _keys.ContainsKey(keyId);

    /// <summary>Tanınmayan anahtar kimliğinde null.</summary>
    public byte[]? Find(string keyId) => _keys.TryGetValue(keyId, out var k) ? k : null;

    /// <summary>Yalnız test anahtarı yüklüyse true.</summary>
    public bool IsTestOnly => _keys.Count > 0 && _keys.Keys.All(k => k == TestKeyId);

    /// <summary>
    /// Decoded only when Production is called; a malformed entry would surface there as a
    /// FormatException.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Embedded =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [ProductionKeyId] = "VFnJdI7Y9HKNH4atZt4Z56vBnEaafLn/cD4eGAn9yl4=",
        };

    /// <summary>Base64 anahtarlardan halka; boş değerler atlanır.</summary>
    public static UpdateKeyRing FromBase64(IEnumerable<KeyValuePair<string, string>> keys) =>
        new(keys
            .Where(k => !string.IsNullOrWhiteSpace(k.Value))
            .Select(k => new KeyValuePair<string, byte[]>(k.Key, Convert.FromBase64String(k.Value.Trim()))));

    /// <summary>Gömülü üretim anahtarlarıyla halka.</summary>
    public static UpdateKeyRing Production() =>
        new(Embedded.Select(e => new KeyValuePair<string, byte[]>(e.Key, Convert.FromBase64String(e.Value))).ToList());

    public UpdateKeyRing With(string keyId, byte[] publicKey)
    {
        // The new pair is enumerated last, so it overrides any existing key with the same id; this
        // ring itself is left unchanged.
        return new UpdateKeyRing(_keys.Select(k => k).Append(new KeyValuePair<string, byte[]>(keyId, publicKey)));
    }
}
