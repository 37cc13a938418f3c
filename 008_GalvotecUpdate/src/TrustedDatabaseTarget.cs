/*
 * Decides which SQL instance and database an update may touch, reading them from a fixed HKLM
 * installation key through IInstallRegistry rather than from configuration. Problem is the one
 * gate: the instance must be 1–128 characters with no whitespace, semicolon, equals sign, quote or
 * brace, and the database must match the prefix pattern and must not be a system database. Read
 * and Record trim the values and pass them through Problem. EnsureRecordedAsync prefers a stored
 * target; otherwise it checks the configured one, asks the caller's verifier, and stores the
 * target once.
 */
using Microsoft.Win32;
using System.Text.RegularExpressions;

namespace Galvotec.Update;

/// <summary>
/// Hedef KURULUM KAYDINDAN gelir (HKLM\SOFTWARE\GALVOTEC\Adisyon\Kurulum) — config'ten değil.
/// Yalnız Lokmo veritabanlarına dokunulur; sistem veritabanları ve başka adlar reddedilir.
/// </summary>
public static partial class TrustedDatabaseTarget
{
    public const string KeyPath = "SOFTWARE\\GALVOTEC\\Adisyon\\Kurulum";
    public const string InstanceValue = "SqlInstance";
    public const string DatabaseValue = "Database";

    public static readonly IReadOnlySet<string> SystemDatabases = new HashSet<string>(
        ["master", "model", "msdb", "tempdb", "distribution", "mssqlsystemresource"],
        StringComparer.OrdinalIgnoreCase);

    /// <summary>Lokmo'nun adlandırma kuralı: Kod16Pos + en çok 100 harf/rakam/alt çizgi.</summary>
    [GeneratedRegex("^Kod16Pos[A-Za-z0-9_]{0,100}$", RegexOptions.IgnoreCase)]
    private static partial Regex LokmoName();

    /// <summary>sqlcmd -S hedefi için — komut enjeksiyonu yok (boşluk/tırnak/ayraç yok).</summary>
    [GeneratedRegex(@"^[^;=\s'""{}]{1,128}$")]
    private static partial Regex InstanceName();

    /// <summary>
    /// Matching ignores case. For example, Kod16PosMain passes; master fails both the system set
    /// and the pattern; Kod16Pos-1 fails because a hyphen is outside the allowed characters; names
    /// longer than 108 characters fail.
    /// </summary>
    public static bool IsLokmoDatabaseName(string name) =>
        !string.IsNullOrWhiteSpace(name) && !SystemDatabases.Contains(name) && LokmoName().IsMatch(name);

    /// <summary>Neden kabul edilmedi — null = güvenli hedef.</summary>
    public static string? Problem(DatabaseTarget? t)
    {
        if (t is null)
        {
            return "kurulum kaydında hedef veritabanı yok";
        }
        // The instance is checked before the database, so only the first problem is reported; a
        // null instance becomes empty and fails the 1–128 length rule.
        return !InstanceName().IsMatch(t.Instance ?? "")
            ? "geçersiz SQL örneği adı (" + t.Instance + ")"
            : !IsLokmoDatabaseName(t.Database)
                ? "'" + t.Database + "' bir Lokmo veritabanı değil (sistem veritabanı ya da başka ad)"
                : null;
    }

    /// <summary>
    /// Recorded is true only when this call wrote the registry; NotRecordedReason explains why a
    /// usable target came back without being stored.
    /// </summary>
    public sealed record EnsureResult(DatabaseTarget Target, bool Recorded, string? NotRecordedReason);

    /// <summary>
    /// Kayıt varsa ondan okunur. Yoksa yapılandırmadaki hedef doğrulanıp bir kez kaydedilir;
    /// sonraki kurmalar kayıttan okur.
    /// </summary>
    public static async Task<EnsureResult> EnsureRecordedAsync(
        IInstallRegistry registry, DatabaseTarget? current, Func<DatabaseTarget, Task<string?>> verifyExistingLokmo)
    {
        // A stored target wins over the configured one; Read throws if stored values exist but
        // fail Problem, so this method never overwrites an invalid registry entry.
        var recorded = Read(registry);
        if (recorded is not null)
        {
            return new EnsureResult(recorded, Recorded: false, null);
        }

        var problem = Problem(current);
        if (problem is not null)
        {
            throw new UntrustedDatabaseTargetException("Yapılandırmadaki hedef kabul edilmedi: " + problem);
        }

        // Doğrulayıcı bir sebep döndürürse kayıt yazılmaz.
        var verified = await verifyExistingLokmo(current!);
        // A non-null string from the verifier means the database was not confirmed; the configured
        // target is still returned, but nothing is written.
        if (verified is not null)
        {
            return new EnsureResult(current!, false, verified);
        }
        try
        {
            Record(registry, current!);
            return new EnsureResult(current!, Recorded: true, null);
        }
        catch (UnauthorizedAccessException)
        {
            // Missing write permission does not abort the update: the target is used for this run
            // and stays unrecorded, so a later run with enough rights can store it.
            return new EnsureResult(current!, false, "kurulum kaydına yazma izni yok (yönetici/SYSTEM değil)");
        }
        catch (System.Security.SecurityException)
        {
            return new EnsureResult(current!, false, "kurulum kaydına yazma izni yok");
        }
    }

    public static DatabaseTarget? Read(IInstallRegistry registry)
    {
        var instance = registry.GetString(InstanceValue);
        var database = registry.GetString(DatabaseValue);
        // Only when both values are blank is there no record; if just one is blank, the candidate
        // fails Problem and an exception is thrown.
        if (string.IsNullOrWhiteSpace(instance) && string.IsNullOrWhiteSpace(database))
        {
            return null;
        }

        var candidate = new DatabaseTarget(instance?.Trim() ?? "", database?.Trim() ?? "");
        var problem = Problem(candidate);
        if (problem is not null)
        {
            throw new UntrustedDatabaseTargetException("Kurulum kaydındaki hedef geçersiz: " + problem);
        }
        return candidate;
    }

    public static DatabaseTarget Require(IInstallRegistry registry) =>
        Read(registry) ?? throw new UntrustedDatabaseTargetException(
            "Kurulum kaydında hedef veritabanı yok (HKLM\\" + KeyPath +
            "). Kurulum aracı (configure-server) ya da güncellemenin migration adımı yazar.");

    /// <summary>Kurulum/kurum aracı — hedefi DOĞRULAYARAK yaz.</summary>
    public static DatabaseTarget Record(IInstallRegistry registry, DatabaseTarget target)
    {
        // Trimmed before validation so the stored values are exactly the ones that were checked.
        target = new DatabaseTarget(target.Instance?.Trim() ?? "", target.Database?.Trim() ?? "");
        var problem = Problem(target);
        if (problem is not null)
        {
            throw new UntrustedDatabaseTargetException("Hedef kaydedilmedi: " + problem);
        }

        registry.SetString(InstanceValue, target.Instance);
        registry.SetString(DatabaseValue, target.Database);
        return target;
    }
}

/// <summary>Yanlış/olmayan hedefe dokunma REDDİ — kurma iptal, mağaza korunur.</summary>
public sealed class UntrustedDatabaseTargetException : Exception
{
    public UntrustedDatabaseTargetException(string message) : base(message)
    {
    }
}
