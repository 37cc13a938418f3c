/*
 * Holds one process-wide protector set by Configure. Encrypt, Decrypt and LookupHash delegate to
 * it and throw InvalidOperationException while it is unset.
 */
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Data.Security;

public static class FieldEncryption
{
    private static IFieldProtector? _protector;

    public static bool IsConfigured => _protector is not null;

    public static void Configure(IFieldProtector protector) => _protector = protector ?? throw new ArgumentNullException(nameof(protector));

    internal static string Encrypt(string value) => (_protector ?? throw new InvalidOperationException("Alan şifreleme yapılandırılmadı (FieldEncryption.Configure).")).Protect(value);

    /// <summary>
    /// The prefix is checked first, so unencrypted values pass through even when no protector is
    /// configured.
    /// </summary>
    internal static string Decrypt(string value) => value.StartsWith(AesGcmFieldProtector.Prefix, StringComparison.Ordinal)
        ? (_protector ?? throw new InvalidOperationException("Alan şifreleme yapılandırılmadı (FieldEncryption.Configure).")).Unprotect(value) : value;

    /// <summary>
    /// A null input returns null without needing a protector.
    /// </summary>
    public static string? LookupHash(string? normalized) => normalized is null ? null : (_protector ?? throw new InvalidOperationException("Alan şifreleme yapılandırılmadı.")).LookupHash(normalized);
}
