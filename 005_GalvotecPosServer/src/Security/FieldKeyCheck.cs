/*
 * Checks at startup that the field-encryption key can still decrypt the database's encrypted
 * columns. If a seal setting exists, its stored ciphertext must decrypt to the fixed marker text.
 * Otherwise, each column marked with the encryption annotation gives up one non-null value to
 * test. Only if no probed value fails is a newly protected marker saved as the seal. Both failure
 * paths throw the exception built by Error, which names the data directory.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Galvotec.Pos.Core.Settings;
using Galvotec.Pos.Data;
using Galvotec.Pos.Data.Security;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Galvotec.Pos.Server.Security;

/// <summary>
/// Açılışta alan şifreleme anahtarının veritabanındaki şifreli sütunlarla uyumlu olduğunu doğrular.
/// Kayıtlı bir doğrulama mührü varsa o çözülüp <see cref="Known"/> ile karşılaştırılır; uyumsuzsa
/// hata fırlatılır. Mühür yoksa her şifreli sütundan bir değer çözülmeye çalışılır; biri bile
/// çözülemezse hata fırlatılır, aksi halde mühür yazılır.
/// </summary>
public static class FieldKeyCheck
{
    /// <summary>Sağlama mührünün tutulduğu entegrasyon ayarı anahtarı.</summary>
    public const string SettingKey = "security.field-key-check";
    /// <summary>
    /// Plaintext that goes into the seal; a decrypted seal must equal it by ordinal string
    /// equality.
    /// </summary>
    private const string Known = "galvotec-field-key-check-v1";
    /// <summary>
    /// Model annotation name; a property counts as encrypted only when this annotation's value is
    /// boolean true.
    /// </summary>
    private const string Prefix = "Galvotec:Encrypted";

    /// <param name="dataDirectory">Hatada gösterilecek veri klasörü.</param>
    public static async Task VerifyAsync(PosDbContext db, IFieldProtector protector, string dataDirectory,
        ILogger logger, CancellationToken ct = default)
    {
        IntegrationSetting? saved = await db.IntegrationSettings
            .FirstOrDefaultAsync(x => x.Key == SettingKey, ct);
        if (saved is not null)
        {
            // ValueJson holds the ciphertext as a JSON string, the same form the seal is written
            // in below.
            string? protectedValue = JsonSerializer.Deserialize<string>(saved.ValueJson);
            // A seal that fails to decrypt and one that decrypts to other text both mean the key
            // differs.
            if (!TryUnprotect(protector, protectedValue, out string? known) || known != Known)
                throw Error(dataDirectory);
            // When the seal is valid, the column probes are skipped.
            return;
        }

        foreach ((string table, string column) in EncryptedColumns(db))
        {
            if (!SafeIdentifier(table) || !SafeIdentifier(column))
                continue; // yalnız derleme sabiti model metadatası; ek olarak savunmacı

            // Table and column names are placed straight into the SQL, so the identifier check
            // above limits them to letters, digits and underscore. TOP (1) is added only on SQL
            // Server, and FirstOrDefaultAsync takes the first row either way; an all-null column
            // yields null and passes.
            string? probe = await db.Database.SqlQueryRaw<string>(
                    $"SELECT {(db.Database.IsSqlServer() ? "TOP (1) " : "")}[{column}] AS Value FROM [{table}] WHERE [{column}] IS NOT NULL")
                .FirstOrDefaultAsync(ct);
            // A value without the protected prefix also fails here, since TryUnprotect rejects it.
            if (probe is not null && !TryUnprotect(protector, probe, out _))
                throw Error(dataDirectory);
        }

        // This point is reached only when no probe failed, so a database with no encrypted data
        // yet is sealed with the current key.
        db.IntegrationSettings.Add(new IntegrationSetting(SettingKey,
            JsonSerializer.Serialize(protector.Protect(Known)), DateTimeOffset.UtcNow, Guid.Empty.ToString()));
        await db.SaveChangesAsync(ct);
        logger.LogInformation("Alan şifreleme anahtarı doğrulaması kaydedildi (okuma başarılı).");
    }

    /// <summary>Şifreli olarak işaretlenmiş özelliklerin tablo/sütun çiftleri.</summary>
    public static IReadOnlyList<(string Table, string Column)> EncryptedColumns(PosDbContext db) =>
        db.Model.GetEntityTypes()
            .SelectMany(e => e.GetProperties()
                .Where(p => p.FindAnnotation(Prefix)?.Value is true && e.GetTableName() is not null)
                .Select(p => (Table: e.GetTableName()!, Column: p.GetColumnName())))
            .Distinct()
            .ToList();

    /// <summary>
    /// Accepts 1 to 128 ASCII letters, digits or underscores; for example, "Order Items" fails
    /// because of its space.
    /// </summary>
    private static bool SafeIdentifier(string value) =>
        value is { Length: > 0 and <= 128 } && value.All(c => char.IsAsciiLetterOrDigit(c) || c == '_');

    private static bool TryUnprotect(IFieldProtector protector, string? value, out string? plain)
    {
        plain = null;
        // Null, empty or unprefixed values are rejected before Unprotect is called.
        if (string.IsNullOrEmpty(value) || !value.StartsWith(AesGcmFieldProtector.Prefix, StringComparison.Ordinal))
            return false;
        // Only CryptographicException and FormatException count as a failed decrypt; any other
        // exception propagates to the caller.
        try
        {
            plain = protector.Unprotect(value);
            return true;
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            return false;
        }
    }

    private static FieldKeyMismatchException Error(string dataDirectory) => new(
        $"Veritabanındaki hassas sütunlar geri şifrelenemiyor: Stringleri isimli veri klasörü eksik anahtar dosyasına ihtiyaç duyuyor. Anahtarı yedekten geri yükleyin ({dataDirectory}), ya da anahtar dosyası hasar gördü / uyumsuz bir anahtarla yedeklendi — bu durumda eksik veriyi geri getirmek mümkün değil.");
}
