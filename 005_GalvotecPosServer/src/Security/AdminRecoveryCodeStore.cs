/*
 * Generates, checks and stores a single admin recovery code, keeping its state as JSON in one
 * settings row. Generate makes the code shown to the user, and Normalize makes user input
 * comparable by uppercasing it and removing spaces and hyphens. Hash and Verify use PBKDF2-SHA256
 * and a self-describing "v1.iter.salt.hash" string, so callers must normalize a code before
 * hashing or verifying it. LoadAsync and SaveAsync read and write the State record. CreateAsync
 * chains Generate, Normalize, Hash and SaveAsync, and it returns the plaintext code without
 * storing it.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using Galvotec.Pos.Core.Settings;
using Galvotec.Pos.Data;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Security;

/// <summary>
/// Awaryjny kod dostępu do panelu admina. Stan żyje w tabeli
/// <see cref="IntegrationSetting"/>.
/// </summary>
public sealed class AdminRecoveryCodeStore
{
    public const string SettingKey = "security.admin-recovery-code";
    public static readonly TimeSpan Lockout = TimeSpan.FromMinutes(30);
    public const int MaxFailures = 5;
    public static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>Stan kodu w bazie. Hash PBKDF2: "v1.<iter>.<sól b64>.<hash b64>".</summary>
    public sealed record State(string? Hash, DateTimeOffset? CreatedAt, string? CreatedBy,
        int Failed, DateTimeOffset? LockedUntil);

    public static string Generate()
    {
        // Each of the 24 characters is drawn uniformly from a 31-symbol alphabet, which gives
        // about 119 bits of entropy; GetInt32 avoids modulo bias.
        Span<char> raw = stackalloc char[24];
        const string alphabet = "23456789ABCDEFGHJKMNPQRSTUVWXYZ"; // bez 0/O, 1/I/L
        for (var i = 0; i < raw.Length; i++)
        {
            raw[i] = alphabet[RandomNumberGenerator.GetInt32(alphabet.Length)];
        }
        var sb = new StringBuilder();
        // Six groups of four are joined by hyphens, giving a 29-character code such as
        // "ABCD-EFGH-JKMN-PQRS-TUVW-XYZ2".
        for (var i = 0; i < raw.Length / 4; i++)
        {
            if (i > 0) sb.Append('-');
            sb.Append(raw.Slice(i * 4, 4));
        }
        return sb.ToString();
    }

    /// <summary>
    /// For example, "abcd-efgh ijkl" becomes "ABCDEFGHIJKL", and null becomes an empty string.
    /// </summary>
    public static string Normalize(string? code)
        => new(((code ?? string.Empty).ToUpperInvariant()).Where(c => c != ' ' && c != '-').ToArray());

    public static bool LooksValid(string? code)
    {
        var normalized = Normalize(code);
        return normalized.Length == 24 && normalized.All("23456789ABCDEFGHJKMNPQRSTUVWXYZ".Contains);
    }

    private const int Iterations = 200_000;

    public static string Hash(string normalized)
    {
        // A fresh 16-byte salt on every call means the same code never produces the same stored
        // string twice.
        var salt = RandomNumberGenerator.GetBytes(16);
        var key = Rfc2898DeriveBytes.Pbkdf2(normalized, salt, Iterations, HashAlgorithmName.SHA256, 32);
        return $"v1.{Iterations}.{Convert.ToBase64String(salt)}.{Convert.ToBase64String(key)}";
    }

    public static bool Verify(string normalized, string? stored)
    {
        if (string.IsNullOrEmpty(stored)) return false;
        var parts = stored.Split('.');
        // The iteration count comes from the stored string, not the constant, so existing hashes
        // still verify if Iterations changes.
        if (parts.Length != 4 || parts[0] != "v1" || !int.TryParse(parts[1], out var iterations)) return false;
        try
        {
            var salt = Convert.FromBase64String(parts[2]);
            var key = Convert.FromBase64String(parts[3]);
            // The derived length matches the stored key, and FixedTimeEquals takes the same time
            // wherever the bytes differ.
            var candidate = Rfc2898DeriveBytes.Pbkdf2(normalized, salt, iterations, HashAlgorithmName.SHA256, key.Length);
            return CryptographicOperations.FixedTimeEquals(candidate, key);
        }
        catch (FormatException)
        {
            // Corrupt base64 in the stored value counts as a failed match rather than an
            // exception.
            return false;
        }
    }

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static async Task<State> LoadAsync(PosDbContext db, CancellationToken ct)
    {
        var raw = await db.IntegrationSettings.AsNoTracking()
            .Where(s => s.Key == SettingKey)
            .Select(s => s.ValueJson)
            .FirstOrDefaultAsync(ct);
        // A missing row, blank text, invalid JSON or a JSON null all give the same empty state: no
        // hash, zero failures and no lock, so Verify returns false for it.
        if (string.IsNullOrWhiteSpace(raw)) return new State(null, null, null, 0, null);
        try
        {
            return JsonSerializer.Deserialize<State>(raw, Json) ?? new State(null, null, null, 0, null);
        }
        catch (JsonException)
        {
            return new State(null, null, null, 0, null);
        }
    }

    /// <summary>
    /// Zapis auto-tworzy wiersz ustawienia, gdy go jeszcze nie ma.
    /// </summary>
    public static async Task SaveAsync(PosDbContext db, State state, DateTimeOffset now, string? by = null, CancellationToken ct = default)
    {
        var json = JsonSerializer.Serialize(state, Json);
        // This query is tracked, unlike the one in LoadAsync, so the changes made by row.Set are
        // written by SaveChangesAsync.
        var row = await db.IntegrationSettings.FirstOrDefaultAsync(s => s.Key == SettingKey, ct);
        if (row is null)
        {
            db.IntegrationSettings.Add(new IntegrationSetting(SettingKey, json, now, by!));
        }
        else
        {
            row.Set(json, now, by!);
        }
        await db.SaveChangesAsync(ct);
    }

    /// <summary>Generuje nowy kod, zapisuje hash i blokady, zwraca kod do pokazania.</summary>
    public static async Task<(string Code, DateTimeOffset CreatedAt)> CreateAsync(
        PosDbContext db, string by, DateTimeOffset now, CancellationToken ct)
    {
        var code = Generate();
        // The new state replaces any previous hash and resets Failed to 0 and LockedUntil to null.
        await SaveAsync(db, new State(Hash(Normalize(code)), now, by, 0, null), now, by, ct);
        return (code, now);
    }
}
