/*
 * Builds a paginated A4 PDF report with a fluent API and returns the saved bytes. A single
 * vertical cursor `_y` is shared by every block method. Each block first calls `Need` with its
 * height; if that height would pass `Bottom`, a new page is opened, which reprints the running
 * header and resets the cursor. Each page keeps its `XGraphics` open until `Build`. `Build` draws
 * each footer with the final page count, disposes every graphics object and saves the document, so
 * it must be the last call. Every string drawn through `Draw` is also recorded in order and
 * exposed as `WrittenText`.
 */
using System.IO;
using System.Linq;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace Galvotec.Pos.Desktop.Domain.Pdf;

/// <summary>
/// Sade A4 rapor grameri: başlık, paragraf, kart, tablo, grafik ve ısı haritası blokları.
/// Sayfa dönüşünde tablo başlığı yeni sayfada tekrar basılır; hücreler tona göre renklenir,
/// sütun genişlikleri ağırlık oranıyla dağıtılır.
/// </summary>
public sealed class PdfReportBuilder
{
    /// <summary>
    /// Page size in points. In landscape, `Width` and `Height` swap these two values, so portrait
    /// `ContentW` is 595.28 − 80 = 515.28 and landscape `ContentW` is 761.89.
    /// </summary>
    public const double PageW = 595.28;
    public const double PageH = 841.89;
    public const double Margin = 40;
    private const string FontFamily = "Segoe UI";

    private static readonly XColor Ink = C(0x0F4C9E);
    private static readonly XColor InkStrong = C(0x1B1B1B);
    private static readonly XColor InkMuted = C(0x5C5C5C);
    private static readonly XColor Line = C(0xE1E1E1);
    // Tablo başlık zemini ve nötr kart zemini.
    private static readonly XColor Panel = C(0xFAFAFA);
    private static readonly XColor Good = C(0x107C10);
    private static readonly XColor GoodSoft = C(0xDFF6DD);
    private static readonly XColor Bad = C(0xC42B1C);
    private static readonly XColor BadSoft = C(0xFDE7E9);
    private static readonly XColor Warn = C(0x9D5D00);
    private static readonly XColor Amber = C(0xF5A623);
    private static readonly XColor WarnSoft = C(0xFFF4CE);
    private static readonly XColor InfoSoft = C(0xE8F1FB);
    private static readonly XColor GridLine = C(0xEBEBEB);

    /// <summary>
    /// Each call to `NewPage` appends a page here, paired in `_pages` with the graphics object that
    /// draws it.
    /// </summary>
    private readonly PdfDocument _doc = new();
    private readonly List<(PdfPage Page, XGraphics Gfx)> _pages = [];
    private readonly PdfBranding _brand;
    private readonly string _title;
    private readonly IReadOnlyList<string> _subtitleLines;
    private readonly DateTimeOffset _generatedAt;
    private readonly bool _landscape;
    private readonly string _footerNote;

    /// <summary>
    /// Shared vertical cursor in points, measured from the top of the current page. It is reset by
    /// `DrawHeader` and advanced by every block.
    /// </summary>
    private double _y;
    /// <summary>
    /// Null when there is no logo, when the logo bytes do not decode, or after a draw of it has
    /// failed once, so later headers skip it.
    /// </summary>
    private XImage? _logo;

    public PdfReportBuilder(
        PdfBranding brand,
        string title,
        IReadOnlyList<string>? subtitleLines = null,
        DateTimeOffset? generatedAt = null,
        bool landscape = false,
        string footerNote = "Lokmo Kasa")
    {
        _brand = brand;
        _title = title;
        // Null subtitles become an empty list, so the PDF subject and the first-page header simply
        // have no subtitle lines.
        _subtitleLines = subtitleLines ?? [];
        _generatedAt = generatedAt ?? DateTimeOffset.Now;
        _landscape = landscape;
        _footerNote = footerNote;

        _doc.Info.Title = title;
        _doc.Info.Author = brand.BusinessName;
        _doc.Info.Creator = "Lokmo Kasa";
        _doc.Info.Subject = string.Join(" – ", _subtitleLines);
        _doc.Info.CreationDate = _generatedAt.LocalDateTime;

        // The logo must be loaded before the first page, because `NewPage` draws the header right
        // away.
        LoadLogo();
        NewPage(firstPage: true);
    }

    public int PageCount => _pages.Count;
    /// <summary>Belgeye yazılan tüm metin, yazılma sırasıyla.</summary>
    public IReadOnlyList<string> WrittenText => _textSource;
    private readonly List<string> _textSource = [];

    /// <summary>Metni basar; metin özeti için aynı yerde kaydı da tutar.</summary>
    private void Draw(XGraphics gfx, string value, XFont font, XBrush brush, in XRect rect, XStringFormat format)
    {
        // Recording happens before drawing, so `WrittenText` keeps draw order across all pages,
        // including the footers added in `Build`.
        _textSource.Add(value);
        gfx.DrawString(value, font, brush, rect, format);
    }

    // ── Sayfa yönetimi ────────────────────────────────────────────────────

    private void NewPage(bool firstPage = false)
    {
        // Every page gets the same size and orientation. A landscape report swaps the page axes
        // through `Width` and `Height`.
        var page = _doc.AddPage();
        page.Size = PdfSharp.PageSize.A4;
        page.Orientation = _landscape ? PdfSharp.PageOrientation.Landscape : PdfSharp.PageOrientation.Portrait;
        var gfx = XGraphics.FromPdfPage(page);
        _pages.Add((page, gfx));
        DrawHeader(gfx, firstPage);
    }

    /// <summary>
    /// Always the newest page, so blocks draw wherever `Need` last left the cursor. The list is
    /// cleared by `Build`, so no block can be added after it.
    /// </summary>
    private XGraphics Gfx => _pages[^1].Gfx;

    private double Width => _landscape ? PageH : PageW;
    private double Height => _landscape ? PageW : PageH;
    private double ContentW => Width - Margin * 2;
    /// <summary>
    /// Lowest y that content may reach. On portrait this is 841.89 − 40 − 14 = 787.89, which leaves
    /// room above the footer rule that `Build` draws at 799.89.
    /// </summary>
    private double Bottom => Height - Margin - 14;

    private void LoadLogo()
    {
        // An absent or empty logo skips decoding entirely.
        if (_brand.Logo is not { Length: > 0 } bytes)
        {
            return;
        }

        try
        {
            _logo = XImage.FromStream(new MemoryStream(bytes, writable: false));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _logo = null;
        }
    }

    private void DrawHeader(XGraphics gfx, bool full)
    {
        var x = Margin;
        // Header text starts 24 pt from the top edge. The logo square is nudged 2 pt higher so it
        // lines up with the business name.
        var top = 24.0;

        if (_logo is not null)
        {
            try
            {
                const double logoSize = 22;
                gfx.DrawImage(_logo, Margin, top - 2, logoSize, logoSize);
                // When the logo is drawn, the business name shifts right by the 22 pt logo plus an
                // 8 pt gap.
                x += logoSize + 8;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // Clearing the logo here keeps every later page from retrying a draw that already
                // failed.
                _logo = null;
            }
        }

        Draw(gfx, _brand.BusinessName, Font(10.5, bold: true), Brush(InkStrong),
            new XRect(x, top, ContentW * 0.6, 14), XStringFormats.TopLeft);

        // The title is right-aligned across the full content width, so it sits opposite the
        // business name on every page.
        Draw(gfx, _title, Font(9), Brush(InkMuted),
            new XRect(Margin, top + 1, ContentW, 14), XStringFormats.TopRight);

        gfx.DrawLine(new XPen(Line, 1.2), Margin, top + 22, Width - Margin, top + 22);
        // Continuation pages start content at 24 + 34 = 58 pt.
        _y = top + 34;

        // Only the first page continues with the large title and the subtitle lines.
        if (!full)
        {
            return;
        }

        Draw(gfx, _title, Font(20, bold: true), Brush(InkStrong),
            new XRect(Margin, _y, ContentW, 26), XStringFormats.TopLeft);
        _y += 28;

        // Blank subtitle lines are skipped. Each remaining line is wrapped to the content width at
        // 13 pt spacing.
        foreach (var line in _subtitleLines.Where(l => !string.IsNullOrWhiteSpace(l)))
        {
            foreach (var wrapped in Wrap(line, Font(9.5), ContentW))
            {
                Draw(gfx, wrapped, Font(9.5), Brush(InkMuted),
                    new XRect(Margin, _y, ContentW, 13), XStringFormats.TopLeft);
                _y += 13;
            }
        }

        _y += 8;
    }

    /// <summary>Yer kalmadıysa sayfa çevir.</summary>
    private void Need(double height)
    {
        // A block fits when its bottom edge lands at or above `Bottom`. A block taller than a
        // whole page still gets only one new page and then overflows it.
        if (_y + height <= Bottom)
        {
            return;
        }

        NewPage();
    }

    /// <summary>Açıkça sayfa sonu ister.</summary>
    public PdfReportBuilder PageBreak()
    {
        NewPage();
        return this;
    }

    /// <summary>Bloklar arasını açar.</summary>
    public PdfReportBuilder Spacer(double points)
    {
        // The cursor may pass `Bottom` here. The next block's `Need` turns the page.
        _y += points;
        return this;
    }

    /// <summary>Koyu başlık; bölümleri birbirinden ayırır.</summary>
    public PdfReportBuilder Heading(string text)
    {
        // Reserving 34 pt keeps the heading on the same page as at least part of what follows.
        Need(34);
        _y += 6;
        Draw(Gfx, text, Font(12.5, bold: true), Brush(InkStrong),
            new XRect(Margin, _y, ContentW, 18), XStringFormats.TopLeft);
        _y += 19;
        Gfx.DrawLine(new XPen(Line, 0.8), Margin, _y, Width - Margin, _y);
        _y += 6;
        return this;
    }

    public PdfReportBuilder Paragraph(string text, bool muted = false, double size = 9.5)
    {
        var font = Font(size);
        // `Need` runs per wrapped line, so a long paragraph can split across pages. At the default
        // 9.5 pt size, lines advance by 13 pt.
        foreach (var line in Wrap(text, font, ContentW))
        {
            Need(size + 5);
            Draw(Gfx, line, font, Brush(muted ? InkMuted : InkStrong),
                new XRect(Margin, _y, ContentW, size + 4), XStringFormats.TopLeft);
            _y += size + 3.5;
        }

        _y += 3;
        return this;
    }

    /// <summary>Sessiz bilgi kutusu: tonlu zemin ve sol şerit.</summary>
    public PdfReportBuilder Callout(string text, PdfTone tone = PdfTone.Info)
    {
        var font = Font(9);
        // The text is wrapped 20 pt narrower than the content to leave room for the 3 pt stripe
        // and the 12 pt inset.
        var lines = Wrap(text, font, ContentW - 20);
        // For 3 lines the box is 3 × 12.5 + 12 = 49.5 pt tall. The whole box must fit on one page,
        // so it never splits.
        var height = lines.Count * 12.5 + 12;
        Need(height + 4);

        var (soft, ink) = ToneColors(tone);
        Gfx.DrawRectangle(Brush(soft), Margin, _y, ContentW, height);
        Gfx.DrawRectangle(Brush(ink), Margin, _y, 3, height);

        var lineY = _y + 6;
        foreach (var line in lines)
        {
            Draw(Gfx, line, font, Brush(InkStrong),
                new XRect(Margin + 12, lineY, ContentW - 20, 13), XStringFormats.TopLeft);
            lineY += 12.5;
        }

        _y += height + 6;
        return this;
    }

    // ── Neden (açıklama kartları) ────────────────────────────────────────

    /// <summary>
    /// Notları alt alta, her biri kendi tonunda zemin ve sol şeritle basar.
    /// </summary>
    public PdfReportBuilder Notes(IReadOnlyList<PdfNote> notes)
    {
        var font = Font(9.5);
        foreach (var note in notes)
        {
            var wrapped = Wrap(note.Text, font, ContentW - 22);
            // An empty note still reserves one 13 pt line. For example, 2 lines give 2 × 13 + 7 =
            // 33 pt.
            var height = Math.Max(1, wrapped.Count) * 13 + 7;
            Need(height);

            var (soft, ink) = ToneColors(note.Tone);
            // The tinted background is drawn 3 pt shorter than the reserved height, which leaves a
            // gap before the next note.
            Gfx.DrawRectangle(Brush(soft), Margin, _y, ContentW, height - 3);
            Gfx.DrawRectangle(Brush(ink), Margin, _y, 3, height - 3);

            var lineY = _y + 3.5;
            foreach (var line in wrapped)
            {
                Draw(Gfx, line, font, Brush(InkStrong),
                    new XRect(Margin + 12, lineY, ContentW - 20, 13), XStringFormats.TopLeft);
                lineY += 13;
            }

            _y += height;
        }

        _y += 2;
        return this;
    }

    // ── Özet kartlar ──────────────────────────────────────────────────────

    public PdfReportBuilder Cards(IReadOnlyList<PdfCard> cards, int columns = 4)
    {
        if (cards.Count == 0)
        {
            return this;
        }

        var gap = 8.0;
        // With 4 columns on portrait, each card is (515.28 − 3 × 8) / 4 = 122.82 pt wide.
        var width = (ContentW - gap * (columns - 1)) / columns;

        for (var i = 0; i < cards.Count; i += columns)
        {
            // Cards are laid out row by row. Each row reserves 72 pt: a 64 pt card plus an 8 pt
            // gap. A short last row leaves its remaining slots empty.
            Need(72);
            for (var c = 0; c < columns && i + c < cards.Count; c++)
            {
                DrawCard(cards[i + c], Margin + c * (width + gap), _y, width, 64);
            }

            _y += 72;
        }

        return this;
    }

    private void DrawCard(PdfCard card, double x, double y, double width, double height)
    {
        var gfx = Gfx;
        // `ToneColors` maps Neutral to the Info colors, so neutral cards are special-cased to get
        // the panel background instead.
        var (soft, ink) = card.Tone == PdfTone.Neutral
            ? (Panel, Ink)
            : ToneColors(card.Tone);

        gfx.DrawRectangle(new XPen(Line, 0.8), Brush(soft), x, y, width, height);
        gfx.DrawRectangle(Brush(ink), x, y, 3, height);

        Draw(gfx, Fit(card.Label, Font(8.5), width - 16), Font(8.5), Brush(InkMuted),
            new XRect(x + 10, y + 6, width - 14, 11), XStringFormats.TopLeft);
        Draw(gfx, Fit(card.Value, Font(15, bold: true), width - 16), Font(15, bold: true), Brush(InkStrong),
            new XRect(x + 10, y + 19, width - 14, 20), XStringFormats.TopLeft);

        var vy = y + 43;
        var vx = x + 10;
        if (card.DeltaPercent is { } delta)
        {
            // For a card with `LowerIsBetter`, a drop counts as good. For example, a delta of −3
            // is shown in the good color.
            var good = card.LowerIsBetter ? delta <= 0 : delta >= 0;
            // Changes smaller than 0.05 in either direction are treated as flat. They are drawn
            // muted and get no arrow triangle.
            var color = Math.Abs(delta) < 0.05m ? InkMuted : good ? Good : Bad;

            if (Math.Abs(delta) >= 0.05m)
            {
                // A positive delta gets an upward-pointing triangle and a negative one a
                // downward-pointing triangle, each 8 pt wide. The text then shifts 12 pt right.
                XPoint[] triangle = delta > 0
                    ? [new XPoint(vx, vy + 8), new XPoint(vx + 8, vy + 8), new XPoint(vx + 4, vy + 1)]
                    : [new XPoint(vx, vy + 1), new XPoint(vx + 8, vy + 1), new XPoint(vx + 4, vy + 8)];
                gfx.DrawPolygon(Brush(color), triangle, XFillMode.Winding);
                vx += 12;
            }

            // Only positive values get an explicit "+"; negative values already carry their own
            // sign.
            var text = (delta > 0 ? "+" : "") + delta.ToString(Money.Pct, Money.Turkish) + " %";
            Draw(gfx, text, Font(9, bold: true), Brush(color),
                new XRect(vx, vy - 1, 46, 12), XStringFormats.TopLeft);
            // `vx` ends after the delta text, so the hint starts right after it and is trimmed to
            // whatever width is left in the card.
            vx += gfx.MeasureString(text, Font(9, bold: true)).Width + 4;
        }

        if (!string.IsNullOrWhiteSpace(card.Hint))
        {
            Draw(gfx, Fit(card.Hint, Font(8), x + width - vx - 4), Font(8), Brush(InkMuted),
                new XRect(vx, vy, x + width - vx - 4, 11), XStringFormats.TopLeft);
        }
    }

    // ── Tablo ─────────────────────────────────────────────────────────────

    public PdfReportBuilder Table(
        IReadOnlyList<PdfColumn> columns,
        IEnumerable<IReadOnlyList<PdfCell>> rows,
        string? emptyText = null,
        double rowHeight = 17)
    {
        // Column widths are proportional to their weights. For example, weights 2, 1 and 1 on
        // portrait give 257.64, 128.82 and 128.82 pt.
        var total = columns.Sum(c => c.Weight);
        var widths = columns.Select(c => ContentW * c.Weight / total).ToArray();

        void DrawHeaderRow()
        {
            // The header row needs room for itself plus at least one data row, so it is never left
            // alone at the bottom of a page.
            Need(rowHeight * 2 + 4);
            Gfx.DrawRectangle(Brush(Panel), Margin, _y, ContentW, rowHeight + 2);
            Gfx.DrawLine(new XPen(Line, 0.8), Margin, _y + rowHeight + 2, Width - Margin, _y + rowHeight + 2);

            var hx = Margin;
            for (var i = 0; i < columns.Count; i++)
            {
                DrawCell(columns[i].Header, hx, _y + 3, widths[i], columns[i].Align, Font(8.5, bold: true), InkMuted);
                hx += widths[i];
            }

            // The header band is rowHeight + 2 tall. The extra 2 pt leaves a gap below the rule.
            _y += rowHeight + 4;
        }

        DrawHeaderRow();

        var any = false;
        // Rows are enumerated only once, as they are drawn. `any` records whether at least one row
        // arrived.
        foreach (var row in rows)
        {
            any = true;
            // When a row would cross `Bottom`, a new page is started and the column header is
            // repeated before the row.
            if (_y + rowHeight > Bottom)
            {
                NewPage();
                DrawHeaderRow();
            }

            var cx = Margin;
            for (var i = 0; i < columns.Count; i++)
            {
                // A row with fewer cells than columns fills the remaining columns with
                // `default(PdfCell)`. Its null text prints as empty.
                var cell = i < row.Count ? row[i] : default;
                // This mapping differs from `ToneColors`: Warn text uses the darker warn ink, and
                // unmatched tones use strong ink.
                var (soft, ink) = cell.Tone switch
                {
                    PdfTone.Good => (GoodSoft, Good),
                    PdfTone.Bad => (BadSoft, Bad),
                    PdfTone.Warn => (WarnSoft, Warn),
                    PdfTone.Info => (InfoSoft, Ink),
                    _ => (Panel, InkStrong),
                };

                if (cell.Tone != PdfTone.Neutral)
                {
                    Gfx.DrawRectangle(Brush(soft), cx + 1, _y, widths[i] - 2, rowHeight - 1);
                }

                // Text in Bad cells is also bold, so it stands out even without color.
                DrawCell(cell.Text ?? string.Empty, cx, _y + 2, widths[i], columns[i].Align,
                    Font(9, bold: cell.Tone == PdfTone.Bad), ink);
                cx += widths[i];
            }

            Gfx.DrawLine(new XPen(GridLine, 0.6), Margin, _y + rowHeight, Width - Margin, _y + rowHeight);
            _y += rowHeight;
        }

        // The empty text is printed only when no rows arrived and a message was supplied.
        // Otherwise an empty table shows just its header.
        if (!any && emptyText is not null)
        {
            Need(rowHeight);
            Draw(Gfx, emptyText, Font(9), Brush(InkMuted),
                new XRect(Margin + 4, _y + 3, ContentW, 12), XStringFormats.TopLeft);
            _y += rowHeight;
        }

        _y += 6;
        return this;
    }

    /// <summary>Düz metin hücreli tablo: her hücre nötr tonla basılır.</summary>
    public PdfReportBuilder Table(
        IReadOnlyList<PdfColumn> columns,
        IEnumerable<string[]> rows,
        string? emptyText = null,
        double rowHeight = 17)
        => Table(columns,
            rows.Select(r => (IReadOnlyList<PdfCell>)r.Select(s => new PdfCell(s, PdfTone.Neutral)).ToArray()),
            emptyText, rowHeight);

    /// <summary>Tek hücreyi çiz (kesersen "…" koy, taşırma).</summary>
    private void DrawCell(string text, double x, double y, double width, PdfAlign align, XFont font, XColor color)
    {
        // A 4 pt inset on each side keeps text off the cell edges. Overlong text is shortened by
        // `Fit` to end in "…".
        var fitted = Fit(text, font, width - 8);
        var rect = new XRect(x + 4, y, width - 8, 13);
        Draw(Gfx, fitted, font, Brush(color), rect,
            align == PdfAlign.Right ? XStringFormats.TopRight
            : align == PdfAlign.Center ? XStringFormats.TopCenter
            : XStringFormats.TopLeft);
    }

    // ── Grafik ────────────────────────────────────────────────────────────

    /// <summary>
    /// Çizgi grafik: eksen değerlerini verilen formatla basar, çok etiket varsa seyreltir.
    /// </summary>
    public PdfReportBuilder LineChart(
        string title,
        IReadOnlyList<string> xLabels,
        IReadOnlyList<PdfSeries> series,
        Func<decimal, string> format,
        double height = 150)
    {
        const double plotX = Margin;
        var plotW = ContentW;

        // Reserves the plot height plus the title and legend band, so a chart never splits across
        // pages.
        Need(height + 34);
        Draw(Gfx, title, Font(10, bold: true), Brush(InkStrong),
            new XRect(Margin, _y, ContentW, 14), XStringFormats.TopLeft);

        // Lejant sağdan sola dizilir.
        var lx = Margin + ContentW;
        // Legend entries are placed right to left, starting from the right margin. Each entry is
        // its measured label, an 18 pt slot holding a 14 pt line sample, and a 10 pt gap.
        for (var s = series.Count - 1; s >= 0; s--)
        {
            var def = series[s];
            var label = def.Name;
            var labelW = Gfx.MeasureString(label, Font(8.5)).Width;
            lx -= labelW;
            Draw(Gfx, label, Font(8.5), Brush(InkMuted),
                new XRect(lx, _y + 1, labelW + 2, 12), XStringFormats.TopLeft);
            lx -= 18;
            Gfx.DrawLine(Stroke(def, s), lx, _y + 7, lx + 14, _y + 7);
            lx -= 10;
        }

        _y += 20;

        // The plot area leaves 52 pt on the left for the value labels and 18 pt at the bottom for
        // the x labels.
        var x0 = plotX + 52.0;
        var x1 = plotX + plotW - 6;
        var y0 = _y + 4;
        var y1 = _y + height - 18;
        // The top of the axis is rounded up to a round number by `NiceStep`. When there is no
        // data, or all values are zero or negative, it is set to 1, which also keeps `Sy` from
        // dividing by zero.
        var max = series.SelectMany(s => s.Values).DefaultIfEmpty(0m).Max();
        max = max <= 0 ? 1 : NiceStep(max);

        // 4 yatay ızgara + eksen etiketi (0, max/4 ... max).
        for (var g = 0; g <= 4; g++)
        {
            // Five gridlines are evenly spaced from the baseline (g = 0) up to the top (g = 4).
            // Each is labelled by the caller's `format` at max × g / 4.
            var gy = y1 - (y1 - y0) * g / 4.0;
            Gfx.DrawLine(new XPen(GridLine, 0.6), x0, gy, x1, gy);
            Draw(Gfx, format(max * g / 4m), Font(7.5), Brush(InkMuted),
                new XRect(Margin, gy - 5, 46, 10), XStringFormats.TopRight);
        }

        // The point count is the longer of the label list and the longest series, so every series
        // shares the same x spacing.
        var n2 = Math.Max(xLabels.Count, series.Select(s => s.Values.Count).DefaultIfEmpty(0).Max());
        // The x labels are thinned to about ten. For example, 31 labels give a step of ceil(3.1) =
        // 4, so every fourth label is drawn.
        var step = Math.Max(1, (int)Math.Ceiling(n2 / 10.0)); // çok gün varsa her günü etiketleme: üst üste biner

        double Sx(int i)
        {
            if (n2 > 1)
            {
                // Points are spread evenly from `x0` to `x1`. With 31 points, index 15 falls
                // exactly at the middle.
                return x0 + (x1 - x0) * i / (n2 - 1);
            }
            // A single point is centred, since spreading it would divide by zero.
            return (x0 + x1) / 2;
        }

        double Sy(decimal v) => y1 - (y1 - y0) * (double)(v / max);
        XPoint P(decimal v, int i) => new(Sx(i), Sy(v));

        for (var i = 0; i < xLabels.Count; i += step)
        {
            Draw(Gfx, xLabels[i], Font(7.5), Brush(InkMuted),
                new XRect(Sx(i) - 24, y1 + 4, 48, 10), XStringFormats.TopCenter);
        }

        // Series are drawn in reverse order, so the first series is drawn last and lies on top.
        for (var s = series.Count - 1; s >= 0; s--)
        {
            var def = series[s];
            var pts = def.Values.Select(P).ToArray();
            if (pts.Length >= 2)
            {
                Gfx.DrawLines(Stroke(def, s), pts);
            }
            else if (pts.Length == 1)
            {
                // A one-value series cannot form a line, so it is drawn as a 5 pt dot.
                Gfx.DrawEllipse(Brush(PieColor(def, s)), pts[0].X - 2.5, pts[0].Y - 2.5, 5, 5);
            }
        }

        _y += height + 6;
        return this;
    }

    /// <summary>Soluk seri ince, kesikli seri kesik çizgiyle çizilir.</summary>
    private static XPen Stroke(PdfSeries def, int sectorIndex)
    {
        // Muted series are drawn with a 1.1 pt line instead of 1.8 pt. The index picks the color
        // through `PieColor`.
        var pen = new XPen(PieColor(def, sectorIndex), def.Muted ? 1.1 : 1.8);
        if (def.Dashed)
        {
            pen.DashStyle = XDashStyle.Dash;
        }

        return pen;
    }

    /// <summary>İlk seri kurumsal renkte, diğerleri amber; soluk seri gri.</summary>
    private static XColor PieColor(PdfSeries def, int sectorIndex)
    {
        if (def.Muted)
        {
            return C(0x9A9A9A);
        }

        // Only index 0 gets the main ink color; every later series shares the amber color.
        return sectorIndex == 0 ? Ink : Amber;
    }

    // ── Isı haritası ────────────────────────────────────────────────────

    /// <summary>
    /// Gün×saat ısı haritası: values[satır(gün), sütun(saat)]; hücreler açık tondan
    /// kurumsal renge doğru değerin en büyüğe oranıyla boyanır.
    /// </summary>
    public PdfReportBuilder Heatmap(
        string title,
        IReadOnlyList<string> rowLabels,
        IReadOnlyList<string> colLabels,
        decimal[,] values,
        string legendLow = "az",
        string legendHigh = "çok")
    {
        var rows = rowLabels.Count;
        var cols = colLabels.Count;
        if (rows == 0 || cols == 0)
        {
            return this;
        }

        const double rowLabelW = 44;
        // Cells are at most 30 pt wide. For example, 24 hour columns on portrait shrink each cell
        // to (515.28 − 44) / 24 = 19.64 pt.
        var cellW = Math.Min(30, (ContentW - rowLabelW) / cols);
        const double cellH = 16;

        // The block height covers the title, the column labels, the rows and the legend, so the
        // whole heatmap stays on one page.
        var blockH = 32 + rows * cellH + 20;
        Need(blockH);

        Draw(Gfx, title, Font(10, bold: true), Brush(InkStrong),
            new XRect(Margin, _y, ContentW, 14), XStringFormats.TopLeft);
        _y += 18;

        // The scan starts from 0, so negative values never raise `max`. If every value is 0 or
        // less, every cell gets t = 0.
        var max = 0m;
        for (var r = 0; r < rows; r++)
        {
            for (var c = 0; c < cols; c++)
            {
                // `values` must be at least rows × cols in size, because it is indexed by the
                // label counts.
                max = Math.Max(max, values[r, c]);
            }
        }

        for (var c = 0; c < cols; c++)
        {
            Draw(Gfx, colLabels[c], Font(7.5), Brush(InkMuted),
                new XRect(Margin + rowLabelW + c * cellW, _y, cellW, 10), XStringFormats.TopCenter);
        }

        _y += 12;

        for (var r = 0; r < rows; r++)
        {
            Draw(Gfx, rowLabels[r], Font(8.5), Brush(InkMuted),
                new XRect(Margin, _y + 2, Margin, 12), XStringFormats.TopLeft);

            for (var c = 0; c < cols; c++)
            {
                // Each cell is shaded by its share of the largest value. For example, 30 out of a
                // maximum of 60 gives t = 0.5.
                var t = max <= 0 ? 0.0 : (double)(values[r, c] / max);
                Gfx.DrawRectangle(Brush(HeatCell(t)),
                    Margin + rowLabelW + c * cellW + 0.5, _y + 0.5, cellW - 1, cellH - 1);
            }

            _y += cellH;
        }

        _y += 5;

        // Soldan sağa koyulaşan açıklama dizisi.
        var lx = Margin + rowLabelW;
        Draw(Gfx, legendLow, Font(7.5), Brush(InkMuted), new XRect(lx, _y, 30, 10), XStringFormats.TopLeft);
        // Five legend swatches show t = 0, 0.25, 0.5, 0.75 and 1. They start 26 pt after the low
        // label and are 16 pt apart.
        for (var i = 0; i < 5; i++)
        {
            Gfx.DrawRectangle(Brush(HeatCell(i / 4.0)), lx + 26 + i * 16, _y + 1, 15, 8);
        }

        Draw(Gfx, legendHigh, Font(7.5), Brush(InkMuted),
            new XRect(lx + 26 + 80 + 4, _y, Margin, 10), XStringFormats.TopLeft);
        _y += 16;

        return this;
    }

    // ── Kat planı ───────────────────────────────────────────────────────

    /// <summary>
    /// Kat planının 2D projeksiyonu: kutular koordinatlarına göre `maxHeight` içine sığan
    /// ölçeğe oturtulur, toplam tutarın en büyüğe oranıyla boyanır; kutu hep 58×30 pt çizilir.
    /// </summary>
    public PdfReportBuilder FloorLayout(
        string title,
        IReadOnlyList<(double X, double Y, string Name, string Detail, decimal Total)> boxes,
        double maxHeight = 300)
    {
        if (boxes.Count == 0)
        {
            return this;
        }

        var minX = boxes.Min(b => b.X);
        var minY = boxes.Min(b => b.Y);
        // Spans are at least 1, so boxes that share one coordinate do not cause a division by
        // zero.
        var spanX = Math.Max(1, boxes.Max(b => b.X) - minX);
        var spanY = Math.Max(1, boxes.Max(b => b.Y) - minY);

        const double pad = 62;
        const double titleH = 34;
        // The scale is the smaller of the two fits. For example, a span of 400 × 200 with
        // maxHeight 300 gives min(453.28 / 400, 266 / 200) = 1.133. The 62 pt padding keeps the
        // fixed 58 pt box width inside the margin.
        var scale = Math.Min((ContentW - pad) / spanX, (maxHeight - titleH) / spanY);
        // The extra 34 pt leaves room for the 30 pt box at the lowest position.
        var innerH = spanY * scale + 34;

        Need(18 + innerH + 8);
        Draw(Gfx, title, Font(10, bold: true), Brush(InkStrong),
            new XRect(Margin, _y, ContentW, 14), XStringFormats.TopLeft);
        _y += 18;

        var max = boxes.Max(b => b.Total);
        foreach (var b in boxes)
        {
            var rel = max <= 0 ? 0.0 : (double)(b.Total / max);
            var x = Margin + (b.X - minX) * scale;
            var y = _y + (b.Y - minY) * scale;

            Gfx.DrawRectangle(new XPen(Line, 0.6), Brush(HeatCell(rel)), x, y, 58, 30);

            // At 55% of the maximum or more, the cell is dark enough that white text is used.
            var text = rel >= 0.55 ? XColors.White : InkStrong;
            Draw(Gfx, Fit(b.Name, Font(8, bold: true), 54), Font(8, bold: true), Brush(text),
                new XRect(x + 2, y + 3, 54, 11), XStringFormats.TopLeft);
            Draw(Gfx, Fit(b.Detail, Font(7.5), 54), Font(7.5), Brush(text),
                new XRect(x + 2, y + 15, 54, 11), XStringFormats.TopLeft);
        }

        _y += innerH + 8;
        return this;
    }

    // ── Çubuk liste ──────────────────────────────────────────────────────

    /// <summary>
    /// Yatay çubuk liste: her satırda etiket, en büyüğe oranlı çubuk ve değer metni.
    /// </summary>
    public PdfReportBuilder BarList(string title, IReadOnlyList<PdfBar> bars)
    {
        if (bars.Count == 0)
        {
            return this;
        }

        const double labelW = 150;
        const double valueW = 120;
        var trackW = ContentW - labelW - valueW;
        // The title is kept with up to four bars. After that, each bar checks for its own 17 pt.
        Need(24 + Math.Min(bars.Count, 4) * 17);

        Draw(Gfx, title, Font(10, bold: true), Brush(InkStrong),
            new XRect(Margin, _y, ContentW, 14), XStringFormats.TopLeft);
        _y += 18;

        // A non-positive maximum is replaced by 1, so the ratios stay finite.
        var max = bars.Max(b => b.Value);
        if (max <= 0)
        {
            max = 1;
        }

        foreach (var bar in bars)
        {
            Need(17);
            Draw(Gfx, Fit(bar.Label, Font(9), labelW - 8), Font(9), Brush(InkStrong),
                new XRect(Margin, _y + 1, labelW - 6, 12), XStringFormats.TopLeft);

            // Every bar is at least 1.5 pt wide, so zero values remain visible on the track.
            var width = Math.Max(1.5, trackW * (double)(bar.Value / max));
            // Neutral bars are special-cased to the main ink color, since `ToneColors` would give
            // them the Info ink.
            var fill = bar.Tone == PdfTone.Neutral ? Ink : ToneColors(bar.Tone).Ink;

            Gfx.DrawRectangle(Brush(InfoSoft), labelW + Margin, _y + 2, trackW, 9);
            Gfx.DrawRectangle(Brush(fill), labelW + Margin, _y + 2, width, 9);

            Draw(Gfx, Fit(bar.ValueText + (bar.Detail is null ? string.Empty : " · " + bar.Detail), Font(8.5), valueW - 4), Font(8.5), Brush(InkMuted),
                new XRect(labelW + Margin + trackW + 6, _y + 1, valueW - 6, 12), XStringFormats.TopLeft);

            _y += 16;
        }

        _y += 6;
        return this;
    }

    // ── Kutular ──────────────────────────────────────────────────────────

    /// <summary>
    /// Kutular ikişerli yan yana; bir satırdaki kutular en uzun listeye göre eşit boyda.
    /// Her kutu başlık, açıklama ve en fazla 6 öğe listeler.
    /// </summary>
    public PdfReportBuilder Quadrants(IReadOnlyList<(string Title, string Description, IReadOnlyList<string> Items, PdfTone Tone)> boxes)
    {
        if (boxes.Count == 0)
        {
            return this;
        }

        var twoUp = (ContentW - 8) / 2;

        for (var i = 0; i < boxes.Count; i += 2)
        {
            var row = boxes.Skip(i).Take(2).ToList();
            const int shown = 6; // kutu en fazla bu kadarını listeler, gerisini "… +n"
            const double itemH = 11.5;

            // Both boxes in a row share the tallest height. For 10 items, min(6, 10) gives 36 + 6
            // × 11.5 + 6 = 111 pt. An empty list still reserves one line, for the dash.
            var rowH = row.Select(b => 36 + Math.Min(shown, Math.Max(1, b.Items.Count)) * itemH + 6).Max();
            Need(rowH + 8);

            for (var c = 0; c < row.Count; c++)
            {
                var (title, description, items, tone) = row[c];
                var x = Margin + c * (twoUp + 8);
                var (bgSoft, bgInk) = ToneColors(tone);

                Gfx.DrawRectangle(new XPen(Line, 0.8), Brush(bgSoft), x, _y, twoUp, rowH);
                Gfx.DrawRectangle(Brush(bgInk), x, _y, 3, rowH);

                Draw(Gfx, title, Font(10, bold: true), Brush(InkStrong),
                    new XRect(x + 10, _y + 5, twoUp - 14, 13), XStringFormats.TopLeft);
                Draw(Gfx, Fit(description, Font(8), twoUp - 16), Font(8), Brush(InkMuted),
                    new XRect(x + 10, _y + 19, twoUp - 14, 11), XStringFormats.TopLeft);

                var iy = _y + 34;
                if (items.Count == 0)
                {
                    Draw(Gfx, "—", Font(8.5), Brush(InkMuted),
                        new XRect(x + 10, iy, twoUp - 14, 11), XStringFormats.TopLeft);
                }

                var itemFont = Font(8.5);
                foreach (var item in items.Take(shown))
                {
                    Draw(Gfx, Fit(item, itemFont, twoUp - 18), itemFont, Brush(InkStrong),
                        new XRect(x + 10, iy, twoUp - 14, 11), XStringFormats.TopLeft);
                    iy += itemH;
                }

                // Items beyond the first six are summarised in one line with the remaining count.
                if (items.Count > shown)
                {
                    Draw(Gfx, $"… +{items.Count - shown} fiş", Font(8), Brush(InkMuted),
                        new XRect(x + 10, iy, twoUp - 14, 11), XStringFormats.TopLeft);
                }
            }

            _y += rowH + 8;
        }

        return this;
    }

    // ── İmza ──────────────────────────────────────────────────────────────

    public PdfReportBuilder Signatures(params string[] labels)
    {
        Need(70);
        _y += 22;
        // Signature lines share the width with 30 pt gaps between them. For example, three labels
        // on portrait get (515.28 − 60) / 3 = 151.76 pt each.
        var boxW = (ContentW - 30 * (labels.Length - 1)) / labels.Length;
        for (var i = 0; i < labels.Length; i++)
        {
            var x = Margin + i * (boxW + 30);
            Gfx.DrawLine(new XPen(InkMuted, 0.8), x, _y + 34, x + boxW, _y + 34);
            Draw(Gfx, labels[i], Font(8.5), Brush(InkMuted),
                new XRect(x, _y + 38, boxW, 12), XStringFormats.TopLeft);
        }

        _y += 56;
        return this;
    }

    /// <summary>Etiket-değer çiftlerini kolonlu ızgaraya yatır (Table gerektirmeyen özet bloklar için).</summary>
    public PdfReportBuilder KeyValues(IReadOnlyList<(string Label, string Value)> pairs, int columns = 2)
    {
        // Each column takes an equal share of the content width, and each row of pairs advances by
        // 28 pt.
        var colW = ContentW / columns;
        for (var i = 0; i < pairs.Count; i += columns)
        {
            Need(30);
            for (var c = 0; c < columns && i + c < pairs.Count; c++)
            {
                var (key, value) = pairs[i + c];
                var x = Margin + c * colW;
                Draw(Gfx, key, Font(8), Brush(InkMuted),
                    new XRect(x, _y, colW - 8, 10), XStringFormats.TopLeft);
                Draw(Gfx, Fit(value, Font(10), colW - 10), Font(10), Brush(InkStrong),
                    new XRect(x, _y + 10, colW - 8, 14), XStringFormats.TopLeft);
            }

            _y += 28;
        }

        return this;
    }

    // ── Çıktı ───────────────────────────────────────────────────────────

    public byte[] Build()
    {
        // The page count is read before the loop, because the "page / total" footer needs the
        // final number.
        var pages = _pages.Count;
        for (var i = 0; i < pages; i++)
        {
            var gfx = _pages[i].Gfx;
            // The footer sits 4 pt below the bottom margin, and its rule is 6 pt above the footer
            // text.
            var bottom = Height - Margin + 4;
            gfx.DrawLine(new XPen(Line, 0.8), Margin, bottom - 6, Width - Margin, bottom - 6);

            Draw(gfx, _footerNote + " · " + _generatedAt.LocalDateTime.ToString(Money.DateLong, Money.Turkish), Font(7.5), Brush(InkMuted),
                new XRect(Margin, bottom, ContentW * 0.7, 10), XStringFormats.TopLeft);
            Draw(gfx, $"Sayfa {i + 1} / {pages}", Font(7.5), Brush(InkMuted),
                new XRect(Margin, bottom, ContentW, 10), XStringFormats.TopRight);
            // Each page's graphics object is disposed here, which ends drawing on that page before
            // the document is saved.
            gfx.Dispose();
        }

        _pages.Clear();
        _logo?.Dispose();

        using var ms = new MemoryStream();
        // The stream is left open so that `ToArray` can still read it after saving.
        _doc.Save(ms, closeStream: false);
        return ms.ToArray();
    }

    // ── Yardımcılar ─────────────────────────────────────────────────────

    private static XFont Font(double size, bool bold = false) => new(FontFamily, size, bold ? XFontStyleEx.Bold : XFontStyleEx.Regular);
    private static XBrush Brush(XColor color) => new XSolidBrush(color);
    /// <summary>
    /// Splits a 0xRRGGBB integer into its three bytes by shifting and masking. The result is fully
    /// opaque.
    /// </summary>
    private static XColor C(int rgb) => XColor.FromArgb((rgb >> 16) & 0xFF, (rgb >> 8) & 0xFF, rgb & 0xFF);

    /// <summary>
    /// Neutral and Info both fall into the default arm. Warn pairs its soft background with the
    /// amber ink.
    /// </summary>
    private static (XColor Soft, XColor Ink) ToneColors(PdfTone tone) => tone switch
    {
        PdfTone.Good => (GoodSoft, Good),
        PdfTone.Bad => (BadSoft, Bad),
        PdfTone.Warn => (WarnSoft, Amber),
        _ => (InfoSoft, Ink),
    };

    /// <summary>Açık zeminden (t=0) kurumsal renge (t=1).</summary>
    private static XColor HeatCell(double t)
    {
        // Out-of-range ratios are clamped, so each channel stays between its two end values.
        t = Math.Clamp(t, 0, 1);
        return XColor.FromArgb(
            LerpChannel(243, 15, t),
            LerpChannel(247, 76, t),
            LerpChannel(252, 158, t));
    }

    /// <summary>
    /// Rounds a value up to the next step of 1, 1.5, 2, 2.5, 3, 4, 5, 6, 8 or 10 times its power of
    /// ten. For example, 730 has magnitude 100, so the result is 800.
    /// </summary>
    private static decimal NiceStep(decimal value)
    {
        var magnitude = (decimal)Math.Pow(10, Math.Floor(Math.Log10((double)value)));
        decimal[] steps = [1, 1.5m, 2, 2.5m, 3, 4, 5, 6, 8, 10];
        foreach (var step in steps)
        {
            if (step * magnitude >= value)
            {
                return step * magnitude;
            }
        }

        return value;
    }

    private string Fit(string value, XFont font, double width)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        var gfx = _pages[^1].Gfx;
        // Text that already fits is returned unchanged, without an ellipsis.
        if (gfx.MeasureString(value, font).Width <= width)
        {
            return value;
        }

        // A binary search over prefix lengths finds the longest prefix that still fits once "…" is
        // appended. `mid` rounds up so that `low = mid` always makes progress.
        var low = 0;
        var high = value.Length;
        while (low < high)
        {
            var mid = (low + high + 1) / 2;
            var candidate = value[..mid] + "…";
            if (gfx.MeasureString(candidate, font).Width <= width)
            {
                low = mid;
            }
            else
            {
                high = mid - 1;
            }
        }

        // If not even one character fits, only "…" is returned. Trailing spaces are trimmed before
        // the ellipsis.
        return low <= 0 ? "…" : value[..low].TrimEnd() + "…";
    }

    /// <summary>Metni kelime sınırlarından, verilen genişliğe sığan satırlara böler.</summary>
    private List<string> Wrap(string text, XFont font, double width)
    {
        var gfx = _pages[^1].Gfx;
        var lines = new List<string>();
        // Carriage returns are removed and each newline starts a new paragraph. A null text, or an
        // empty paragraph, yields a single empty line.
        foreach (var paragraph in (text ?? string.Empty).Replace("\r", string.Empty).Split('\n'))
        {
            var current = string.Empty;
            foreach (var word in paragraph.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                var candidate = current.Length == 0 ? word : current + " " + word;
                // The first word of a line is always accepted, so a word wider than the limit gets
                // a line of its own rather than being broken.
                if (gfx.MeasureString(candidate, font).Width <= width || current.Length == 0)
                {
                    current = candidate;
                }
                else
                {
                    lines.Add(current);
                    current = word;
                }
            }

            lines.Add(current);
        }

        return lines;
    }

    /// <summary>
    /// Linear blend rounded to the nearest integer. For example, from 243 to 15 at t = 0.5 gives
    /// 243 − 114 = 129.
    /// </summary>
    private static int LerpChannel(int from, int to, double t) => (int)Math.Round(from + (to - from) * t);
}
