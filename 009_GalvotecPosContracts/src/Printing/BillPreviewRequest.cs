using System.ComponentModel.DataAnnotations;

namespace Galvotec.Pos.Contracts.Printing;

// Everything the settings page knows that changes how a receipt looks — the form's
// current (possibly unsaved) receipt design plus the paper size and code page — so
// the admin can see what a bill will look like before printing one.
public sealed record BillPreviewRequest
{
    /// <summary>
    /// A null Receipt fails validation; when the field is simply left out, the initializer supplies
    /// a default design with every extra switched on.
    /// </summary>
    [Required]
    public BillReceiptSettingsDto Receipt { get; init; } = new();

    /// <summary>
    /// EnumDataType rejects numeric values that name no PrinterPaperWidth member, which plain enum
    /// binding would accept.
    /// </summary>
    [EnumDataType(typeof(PrinterPaperWidth))]
    public PrinterPaperWidth PaperWidth { get; init; } = PrinterPaperWidth.Mm80;

    /// <summary>
    /// Left out, this takes the enum's zero value, as it has no initializer.
    /// </summary>
    [EnumDataType(typeof(PrinterCodePage))]
    public PrinterCodePage CodePage { get; init; }

    // Whether the picked printer can print images at all.
    public bool SupportsImages { get; init; } = true;

    // The "include VAT" switch for the bill.
    public bool ShowVat { get; init; } = true;

    // When set, render at exactly this printable character width rather than the
    // selected preset.
    [Range(24, 64)]
    public int? CharsPerLine { get; init; }
}
