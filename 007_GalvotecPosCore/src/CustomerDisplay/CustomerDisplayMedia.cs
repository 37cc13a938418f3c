/*
 * Describes one stored media file for the customer display. The constructor takes its id from the
 * caller. It trims and validates the file name, content type and stored name, throwing
 * validation_failed when one is blank. Kind, size, hash, sort order and creation time are stored
 * as given. IsLogo compares Kind with KindLogo, and MoveTo changes only the sort order.
 */
using Galvotec.Pos.Core.Common;

namespace Galvotec.Pos.Core.CustomerDisplay;

/// <summary>
/// Müşteri ekranı medyası. <c>StoredName</c> saklanan dosyanın adı, <c>Sha256</c> içeriğin özeti.
/// </summary>
public sealed class CustomerDisplayMedia : Entity
{
    /// <summary>Logo türü.</summary>
    public const int KindLogo = 3;

    /// <summary>
    /// Sets the required strings to empty so they are non-null when the object is created without
    /// arguments.
    /// </summary>
    private CustomerDisplayMedia() { FileName = string.Empty; ContentType = string.Empty; StoredName = string.Empty; }

    public CustomerDisplayMedia(Guid id, int kind, string fileName, string contentType, long sizeBytes,
                                string storedName, string sha256, int sortOrder, DateTimeOffset createdAt)
    {
        // Replaces the Guid that Entity generated with the caller's id.
        Id = id;
        Kind = kind;
        // Limits are applied after trimming: 80 characters for the file name, 40 for the content
        // type and 80 for the stored name. An over-long value throws text_too_long.
        FileName = RequireText(fileName, "validation_failed", 80);    // kullanıcıya gösterilen ad
        ContentType = RequireText(contentType, "validation_failed", 40);
        SizeBytes = sizeBytes;
        StoredName = RequireText(storedName, "validation_failed", 80);
        // Stored without trimming or validation.
        Sha256 = sha256;
        SortOrder = sortOrder;
        CreatedAt = createdAt;
    }

    public int Kind { get; private set; }
    public string FileName { get; private set; }
    public string ContentType { get; private set; }
    public long SizeBytes { get; private set; }
    public string StoredName { get; private set; }
    public string Sha256 { get; private set; }
    public int SortOrder { get; private set; }
    public DateTimeOffset CreatedAt { get; private set; }

    public bool IsLogo => Kind == KindLogo;

    public void MoveTo(int sortOrder) => SortOrder = sortOrder;
}
