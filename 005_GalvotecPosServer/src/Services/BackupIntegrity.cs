/*
 * Judge compares a backup's per-table row counts against a baseline and flags the backup when any
 * monitored table has lost more than half its rows, after adding back deletions the app itself
 * reported. Tables whose baseline is below their minimum are skipped. The summary class carries
 * the counts, the verdict and the reasons.
 */
namespace Galvotec.Pos.Server.Services;

public sealed class BackupTableCounts
{
    public long Products { get; set; }
    public long Categories { get; set; }
    public long Orders { get; set; }
    public long OrderLines { get; set; }
    public long Payments { get; set; }
    public long Customers { get; set; }
    public long Users { get; set; }
}

// Yedek dosyasının içeriğine dair okunabilir özet.
public sealed class BackupContentSummary
{
    public const int CurrentSchema = 1;

    public int Schema { get; set; } = CurrentSchema;
    public DateTimeOffset TakenAt { get; set; }
    public string? Database { get; set; }
    public BackupTableCounts Counts { get; set; } = new();
    public long? DataBytes { get; set; }
    public long? AuditSequence { get; set; }

    public bool Suspicious { get; set; }

    /// <summary>A summary the integrity rule did not flag.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsSound => !Suspicious;
    public List<string> Reasons { get; set; } = [];

    public string? BaselineFile { get; set; }
    public DateTimeOffset? AcceptedAt { get; set; }
    public string? AcceptedBy { get; set; }
}

// static class: yalnız saf (giriş→çıkış) fonksiyonlar; burada IO/DB yok.
public static class BackupIntegrityRule
{
    public sealed record Table(
        string Label,
        string EntityType,
        int MinimumBaseline,
        Func<BackupTableCounts, long> Get);

    /// <summary>
    /// Each entry pairs a display label, the key looked up in the deletions dictionary, a minimum
    /// baseline below which the table is skipped, and the accessor that reads its count.
    /// </summary>
    public static readonly IReadOnlyList<Table> Monitored =
    [
        new("Ürün", "Product", 10, c => c.Products),
        new("Kategori", "Category", 5, c => c.Categories),
        new("Sipariş", "Order", 20, c => c.Orders),
        new("Sipariş satırı", "OrderLine", 50, c => c.OrderLines),
        new("Ödeme", "Payment", 20, c => c.Payments),
        new("Müşteri", "Customer", 20, c => c.Customers),
    ];

    // Şüpheli: mevcut kayıtlar + uygulamanın sildikleri, baseline'ın yarısından
    // az. Baseline'ı tablonun alt sınırının altında kalan tablolar atlanır.
    public static (bool Suspicious, List<string> Reasons) Judge(
        BackupTableCounts? baseline,
        BackupTableCounts current,
        IReadOnlyDictionary<string, long>? appDeleted)
    {
        var reasons = new List<string>();

        // Without a baseline there is nothing to compare against, so the backup is never flagged.
        if (baseline is null)
            return (false, reasons);

        foreach (var t in Monitored)
        {
            long b = t.Get(baseline);
            if (b < t.MinimumBaseline) continue;
            long c = t.Get(current);

            // A null dictionary or a missing key counts as zero deletions.
            long d = appDeleted != null && appDeleted.TryGetValue(t.EntityType, out long v) ? v : 0;
            // Example: Orders baseline 100, current 30, deleted 15 gives (30+15)*2 = 90 < 100, so
            // it is flagged. With 20 deleted, 100 is not below 100, so it passes. Doubling the
            // left side avoids halving an odd baseline with integer division.
            if ((c + d) * 2 < b)
            {
                reasons.Add($"{t.Label}: {b} kayıttan {c} kalmış");
            }
        }

        // The verdict is true exactly when at least one table produced a reason.
        return (reasons.Count > 0, reasons);
    }
}

public sealed record BackupIntegrityStatus(
    bool Suspicious,
    string? SuspiciousFile,
    DateTimeOffset? SuspiciousAt,
    IReadOnlyList<string> Reasons,
    string? LastSoundFile,
    DateTimeOffset? LastSoundAt);
