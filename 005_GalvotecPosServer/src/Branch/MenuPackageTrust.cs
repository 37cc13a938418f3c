using System.Collections.Concurrent;
using Galvotec.Pos.Licensing.Crypto;

namespace Galvotec.Pos.Server.Branch;

/// <summary>
/// Trusted origin keys for branch-side menu-package verification. Resolution is
/// <see cref="LicenseKeyRing"/> (the embedded key roster) first; development keys are honoured
/// ONLY when development keys are allowed.
/// </summary>
public sealed class MenuPackageTrust
{
    private readonly ConcurrentDictionary<string, byte[]> _development = new(StringComparer.Ordinal);
    private readonly bool _allowDevelopmentKeys;

    public MenuPackageTrust(bool allowDevelopmentKeys) => _allowDevelopmentKeys = allowDevelopmentKeys;

    public bool TryGetKey(string kid, out byte[] publicKey)
    {
        // The roster is consulted first, so a development entry can never replace a roster key
        // with the same kid.
        if (LicenseKeyRing.Default.TryGetKey(kid, out publicKey))
        {
            return true;
        }

        if (_allowDevelopmentKeys && _development.TryGetValue(kid, out var dev))
        {
            publicKey = dev;
            return true;
        }

        // On failure the out value is an empty array, not null.
        publicKey = Array.Empty<byte>();
        return false;
    }
}
