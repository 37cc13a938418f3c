/*
 * Keeps a stored response for each scope key so that a repeated request can be matched to the
 * earlier one, together with a fingerprint and an expiry time. Replace updates the saved response
 * and its linked fiscal job. The configuration makes the scope key unique, encrypts the response
 * JSON and indexes the expiry time.
 */
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Data.Configurations;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Galvotec.Pos.Data.Idempotency;

/// <summary>
/// Aynı isteğin tekrar gönderilmesine karşı, kapsam anahtarı ve parmak izi ile
/// birlikte saklanan yanıt kaydı.
/// </summary>
public sealed class IdempotencyRecord
{
    private IdempotencyRecord()
    {
        ScopeKey = string.Empty;
        Fingerprint = string.Empty;
    }

    public IdempotencyRecord(string scopeKey, string fingerprint, int statusCode, string responseJson,
        DateTimeOffset createdAt, DateTimeOffset expiresAt)
    {
        Id = Ids.New();
        ScopeKey = scopeKey;
        Fingerprint = fingerprint;
        StatusCode = statusCode;
        ResponseJson = responseJson;
        CreatedAt = createdAt;
        ExpiresAt = expiresAt;
    }

    public Guid Id { get; private set; }
    public string ScopeKey { get; private set; }
    public string Fingerprint { get; private set; }
    public int StatusCode { get; private set; }
    public string ResponseJson { get; private set; }
    public DateTimeOffset CreatedAt { get; private set; }
    public DateTimeOffset ExpiresAt { get; private set; }
    public Guid? FiscalJobId { get; private set; }

    /// <summary>
    /// Only the status, the response and the fiscal job link change; the key, fingerprint and both
    /// timestamps stay as they were created.
    /// </summary>
    public void Replace(int statusCode, string responseJson, Guid? fiscalJobId)
    {
        StatusCode = statusCode;
        ResponseJson = responseJson;
        FiscalJobId = fiscalJobId;
    }
}

internal sealed class IdempotencyRecordConfiguration : IEntityTypeConfiguration<IdempotencyRecord>
{
    public void Configure(EntityTypeBuilder<IdempotencyRecord> b)
    {
        b.ToTable("IdempotencyRecords");
        b.HasKey(x => x.Id);

        b.Property(x => x.ScopeKey).HasMaxLength(256).IsRequired();
        // Each fingerprint takes exactly 64 non-Unicode characters, and shorter values are padded.
        b.Property(x => x.Fingerprint).HasMaxLength(64).IsFixedLength().IsUnicode(false).IsRequired();
        b.Property(x => x.ResponseJson).IsEncrypted(4000).HasColumnType("nvarchar(max)");

        // There is one record per scope key, and inserting a duplicate key fails at the database.
        b.HasIndex(x => x.ScopeKey).IsUnique();
        // This index lets expired records be found by a range on ExpiresAt.
        b.HasIndex(x => x.ExpiresAt);
    }
}
