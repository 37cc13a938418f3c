using System.ComponentModel.DataAnnotations;
using Galvotec.Pos.Contracts.Common;

namespace Galvotec.Pos.Contracts.Printing;

// What the settings endpoints speak: the whole printing package behind one GET/PUT, no
// matter which part the UI edits.
public sealed record PrintingSettingsDto
{
    /// <summary>
    /// CountRange from Common bounds the list to between zero and twenty printers, so an empty list
    /// is valid.
    /// </summary>
    [CountRange(0, 20)]
    public List<PrinterDefinitionDto> Printers { get; init; } = [];

    [Required]
    public PrinterRoutingDto Routing { get; init; } = new();

    public bool PreviewOnly { get; init; }

    // The "include VAT" switch on the bill receipt.
    public bool BillShowsVat { get; init; } = true;

    /// <summary>
    /// Nullable, so a missing value stays distinguishable from an explicit false.
    /// </summary>
    public bool? PhoneTicketShowsNumber { get; init; }

    public BillReceiptSettingsDto Receipt { get; init; } = new();

    public string? Source { get; init; }
}
