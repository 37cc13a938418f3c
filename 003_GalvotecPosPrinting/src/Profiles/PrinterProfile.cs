/*
 * Holds one printer's settings and derives the values that depend on them. DotsPerLine is 384 for
 * Mm58 and 576 for any other paper width. EscPosCodePageNumber uses CodePageCommandNumber when it
 * is set and otherwise asks TurkishCodePages for the default number for CodePage.
 */
using Galvotec.Pos.Printing.Text;

namespace Galvotec.Pos.Printing.Profiles;

public sealed class PrinterProfile
{
    public PaperWidth PaperWidth { get; set; } = PaperWidth.Mm80;
    public CutMode CutMode { get; set; } = CutMode.Partial;
    public int FeedLinesBeforeCut { get; set; } = 4;
    public bool SupportsQr { get; set; } = true;
    public bool SupportsRaster { get; set; } = true;

    public int? CharsPerLine { get; set; }
    public PrinterCodePage CodePage { get; set; }
    public byte? CodePageCommandNumber { get; set; }

    public int DotsPerLine => PaperWidth == PaperWidth.Mm58 ? 384 : 576;
    /// <summary>
    /// An explicit CharsPerLine always wins; otherwise the width is 32 for Mm58 and 48 for anything
    /// else, so Default80 gives 48.
    /// </summary>
    public int Width => CharsPerLine ?? (PaperWidth == PaperWidth.Mm58 ? 32 : 48);

    public BeepStyle BeepStyle { get; set; }
    public string? CustomBeepHex { get; set; }
    public byte EscPosCodePageNumber => CodePageCommandNumber ?? TurkishCodePages.DefaultEscPosNumber(CodePage);

    public static PrinterProfile Default58 => new() { PaperWidth = PaperWidth.Mm58 };
    public static PrinterProfile Default80 => new() { PaperWidth = PaperWidth.Mm80 };

    public bool TextAsImage { get; set; }

    /// <summary>
    /// Splits on spaces, commas and dashes and drops a 0x prefix in any case before parsing base
    /// 16, so "0x1B, 0x42" gives [0x1B, 0x42]. A null or blank string gives an empty array, and a
    /// token that is not hex makes Convert.ToByte throw.
    /// </summary>
    public byte[] ParseCustomBeep()
        => string.IsNullOrWhiteSpace(CustomBeepHex) ? [] :
            CustomBeepHex.Split([' ', ',', '-'], StringSplitOptions.RemoveEmptyEntries)
                .Select(h => Convert.ToByte(h.Replace("0x", string.Empty, StringComparison.OrdinalIgnoreCase), 16)).ToArray();
}
