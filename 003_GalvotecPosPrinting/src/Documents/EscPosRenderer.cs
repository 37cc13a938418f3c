using Galvotec.Pos.Printing.EscPos;
using Galvotec.Pos.Printing.Profiles;
using Galvotec.Pos.Printing.Text;

namespace Galvotec.Pos.Printing.Documents;

/// <summary>
/// Translates a platform <see cref="PrintDocument"/> into ESC/POS bytes for a
/// concrete <see cref="PrinterProfile"/> — wrapping text to the profile width,
/// honouring double-width sizing, falling back to plain text when the printer has
/// no QR support.
/// </summary>
public static class EscPosRenderer
{
    /// <summary>ESC/POS bytes for <paramref name="document"/> at <paramref name="profile"/>'s width.</summary>
    public static byte[] Render(PrintDocument document, PrinterProfile profile)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(profile);

        var width = profile.Width;
        var b = new EscPosBuilder(profile.CodePage);
        b.Initialize()
            .SelectCodePage(profile.CodePage, profile.EscPosCodePageNumber);

        // Text rasterization is prepared once per render and only when the profile both asks for
        // text as images and supports raster output; otherwise every line prints natively.
        var raster = profile.TextAsImage && profile.SupportsRaster
            ? TextRaster.For(TextRaster.CellWidthFor(profile))
            : null;

        foreach (var element in document.Elements)
        {
            switch (element)
            {
                case TextElement t:
                {
                    // Wrapping uses the halved width for double-width text, so a line fills the
                    // paper once each character prints two cells wide.
                    var w = EffectiveWidth(width, t.Size);
                    b.Align(t.Align);
                    ApplyStyle(b, t.Bold, t.Size, t.Underline, t.Inverse);
                    foreach (var line in TextLayout.Wrap(t.Text, w))
                        // An aligned inverse line is padded to the full width so the
                        // highlight is a solid bar and not a short black box.
                        PrintLine(t.Inverse ? PadInverse(line, w, t.Align) : line, w, t.Align, t.Bold, t.Size, t.Underline, t.Inverse);
                    // Styles are undone in reverse order of ApplyStyle, and only those that were
                    // set, so the next element starts from normal text.
                    ResetStyle(b, t.Bold, t.Size, t.Underline, t.Inverse);
                    // Alignment is returned to left after the element so later elements that never
                    // set alignment are not affected.
                    if (t.Align != TextAlign.Left) b.Align(TextAlign.Left);
                    break;
                }

                case SeparatorElement s:
                    // Separators always span the full profile width in normal size, whatever
                    // styles earlier elements used.
                    PrintLine(TextLayout.Separator(width, s.Char), width, TextAlign.Left, false, TextSize.Normal);
                    break;

                case ColumnsElement cols:
                {
                    var w = EffectiveWidth(width, cols.Size);
                    ApplyStyle(b, cols.Bold, cols.Size, underline: false, inverse: false);
                    foreach (var line in TextLayout.TwoColumns(cols.Left, cols.Right, w))
                        PrintLine(line, w, TextAlign.Left, cols.Bold, cols.Size);
                    ResetStyle(b, cols.Bold, cols.Size, underline: false, inverse: false);
                    break;
                }

                case TableRowElement row:
                {
                    if (row.Bold) b.Bold(true);
                    // Table rows use the full width and never double size, so columns line up
                    // across rows.
                    foreach (var line in TextLayout.Row(row.Columns, row.Values, width))
                        PrintLine(line, width, TextAlign.Left, row.Bold, TextSize.Normal);
                    if (row.Bold) b.Bold(false);
                    break;
                }

                case QrElement qr:
                    if (profile.SupportsQr)
                        b.Align(qr.Align)
                            .QrCode(qr.Data, qr.ModuleSize, qr.Level)
                            .NewLine()
                            .Align(TextAlign.Left);
                    else
                        b.Line(qr.Data); // graceful fallback: render the data as text
                    break;

                case BarcodeElement bc:
                    b.Align(bc.Align)
                        .Barcode(bc.Type, bc.Data, bc.Height, bc.ModuleWidth, bc.Hri)
                        .NewLine()
                        .Align(TextAlign.Left);
                    break;

                case FeedElement f:
                    b.Feed(f.Lines);
                    break;

                case CutElement:
                    // With no cutter, the same feed still advances the paper past the print head
                    // so the document can be torn off.
                    if (profile.CutMode == CutMode.None)
                        b.Feed(profile.FeedLinesBeforeCut);
                    else
                        b.Cut(profile.CutMode == CutMode.Partial, profile.FeedLinesBeforeCut);
                    break;

                case DrawerKickElement k:
                    b.KickDrawer(k.Pin);
                    break;

                case BeepElement h:
                    // Only Standard (ESC B) and Custom produce a beep; any other style emits nothing.
                    if (profile.BeepStyle == BeepStyle.Standard)
                        b.BeepEscB(h.Times, h.Duration);
                    else if (profile.BeepStyle == BeepStyle.Custom)
                        b.Raw(profile.ParseCustomBeep());
                    // Any other beep style → no signal.
                    break;

                case RasterImageElement img:
                    // Images wider than the printable dots, or any image on a non-raster printer,
                    // are dropped silently rather than printed clipped.
                    if (profile.SupportsRaster && img.Image.Width <= profile.DotsPerLine)
                        b.Align(img.Align).RasterImage(img.Image).Align(TextAlign.Left);
                    break;

                case GrandTotalElement t:
                {
                    // Label + value flush to the paper edges on one line, both doubled.
                    // An over-long label is split onto its own lines before the
                    // right-aligned amount row.
                    var dw = EffectiveWidth(width, TextSize.Double);
                    // The grand total is always bold and doubled in both directions, so its usable
                    // width is halved as with other double-width text.
                    ApplyStyle(b, bold: true, TextSize.Double, underline: false, inverse: false);
                    // The one-line form needs label, one space and amount to fit the doubled
                    // width; for example, width 48 gives 24 columns, so an 18-character label and
                    // a 6-character amount need 25 and fall to the split form.
                    if (t.Label.Length + 1 + t.Amount.Length <= dw)
                    {
                        foreach (var line in TextLayout.TwoColumns(t.Label, t.Amount, dw))
                            PrintLine(line, dw, TextAlign.Left, true, TextSize.Double);
                    }
                    else
                    {
                        foreach (var part in TextLayout.SplitLabel(t.Label, dw))
                            PrintLine(part, dw, TextAlign.Left, true, TextSize.Double);
                        PrintLine(TextLayout.Align(t.Amount, dw, TextAlign.Right), dw, TextAlign.Left, true, TextSize.Double);
                    }
                    ResetStyle(b, bold: true, TextSize.Double, underline: false, inverse: false);
                    break;
                }

                case RawElement r:
                    b.Raw(r.Bytes);
                    break;
            }
        }

        return b.ToArray();

        // Print a line: as an image when it needs characters the codepage lacks,
        // else natively. Native alignment is switched off for image lines so the
        // bitmap aligns itself.
        void PrintLine(string line, int w, TextAlign align, bool bold, TextSize size, bool underline = false, bool inverse = false)
        {
            // Lines print natively when no raster was built (profile lacks TextAsImage or
            // SupportsRaster) or the line needs no image; only the image path does its own
            // alignment.
            if (raster == null || !TextRaster.NeedsImage(line))
            {
                b.Line(line);
                return;
            }
            var aligned = TextLayout.Align(line, w, align);
            // The bitmap already carries its padding from TextLayout.Align, so native alignment is
            // reset to left first; otherwise the printer would shift an already-aligned image a
            // second time.
            if (align != TextAlign.Left) b.Align(TextAlign.Left);
            b.RasterImage(raster.Render(aligned, bold, size, underline, inverse));
            // Native alignment is restored after the image so the following native lines of the
            // same element keep the element's alignment.
            if (align != TextAlign.Left) b.Align(align);
        }
    }

    /// <summary>Usable columns are halved when DoubleWidth is set (never below 1).</summary>
    public static int EffectiveWidth(int width, TextSize size) =>
        size.HasFlag(TextSize.DoubleWidth) ? Math.Max(1, width / 2) : width;

    // Non-left inverse lines are aligned and padded to full width before printing.
    private static string PadInverse(string line, int width, TextAlign align) =>
        align == TextAlign.Left ? line : TextLayout.Align(line, width, align).PadRight(width);

    private static void ApplyStyle(EscPosBuilder b, bool bold, TextSize size, bool underline, bool inverse)
    {
        if (bold) b.Bold(true);
        // Size is sent only when it differs from normal, relying on Initialize and the ResetStyle
        // of earlier elements to leave the printer at normal size.
        if (size != TextSize.Normal) b.Size(size);
        if (underline) b.Underline(true);
        if (inverse) b.Inverse(true);
    }

    private static void ResetStyle(EscPosBuilder b, bool bold, TextSize size, bool underline, bool inverse)
    {
        if (inverse) b.Inverse(false);
        if (underline) b.Underline(false);
        if (size != TextSize.Normal) b.Size(TextSize.Normal);
        if (bold) b.Bold(false);
    }
}
