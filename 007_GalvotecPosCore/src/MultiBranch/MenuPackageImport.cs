/*
 * Records one applied central menu package: its id, version, issue time, key id, payload hash, a
 * summary, and who imported it and when. Every value is set in the constructor, and the setters
 * are private, so nothing on the type changes a row after creation.
 */
using Galvotec.Pos.Core.Common;

namespace Galvotec.Pos.Core.MultiBranch;

/// <summary>Audit row for each applied central menu package (also the monotonic version source).</summary>
public sealed class MenuPackageImport : Entity
{
    private MenuPackageImport()
    { KeyId = string.Empty; PayloadSha256 = string.Empty; ImportedByName = string.Empty; }

    public MenuPackageImport(Guid packageId, long version, DateTimeOffset issuedAt, string keyId,
        string payloadSha256, string summary, DateTimeOffset importedAt, Guid importedByUserId,
        string importedByName)
    {
        PackageId = packageId; Version = version; IssuedAt = issuedAt; KeyId = keyId;
        // A summary longer than 500 characters keeps only its first 500, so 620 characters are
        // stored as 500.
        PayloadSha256 = payloadSha256; Summary = summary.Length > 500 ? summary[..500] : summary;
        ImportedAt = importedAt; ImportedByUserId = importedByUserId; ImportedByName = importedByName;
    }

    public Guid PackageId { get; private set; }
    public long Version { get; private set; }
    public DateTimeOffset IssuedAt { get; private set; }
    public string KeyId { get; private set; }
    public string PayloadSha256 { get; private set; }
    public string Summary { get; private set; }
    public DateTimeOffset ImportedAt { get; private set; }
    public Guid ImportedByUserId { get; private set; }
    public string ImportedByName { get; private set; }
}
