/*
 * Holds the printer routing settings as string maps for stations, categories and channels, plus
 * optional receipt, delivery and report printer names and a default station that starts as Mutfak.
 */
using System.ComponentModel.DataAnnotations;
using Galvotec.Pos.Contracts.Common;

namespace Galvotec.Pos.Contracts.Printing;

public sealed record PrinterRoutingDto
{
    /// <summary>
    /// Keys compare case-insensitively, so keys that differ only in letter case share one entry.
    /// </summary>
    [CountRange(0, 50)]
    public Dictionary<string, string> Stations { get; init; } =
        new(StringComparer.OrdinalIgnoreCase);

    [CountRange(0, 200)]
    public Dictionary<string, string> CategoryStations { get; init; } =
        new(StringComparer.OrdinalIgnoreCase);

    [Required, StringLength(40)]
    public string DefaultStation { get; init; } = "Mutfak";

    [StringLength(40)]
    public string? ReceiptPrinter { get; init; }

    [StringLength(40)]
    public string? DeliveryPrinter { get; init; }

    [StringLength(40)]
    public string? ReportPrinter { get; init; }

    /// <summary>
    /// Uses the default comparer, so its keys are case-sensitive, and it has no count attribute.
    /// </summary>
    public Dictionary<string, string> ChannelPrinters { get; init; } = new();
}
