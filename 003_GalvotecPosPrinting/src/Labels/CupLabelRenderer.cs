/*
 * Turns cup label data and a layout into a 1-bit label image, sizing all text in millimetres that
 * are converted to printer dots. Render and RenderDetailed check their inputs and pass the work to
 * a private Builder. The Builder draws the frame first, which fixes the inner content box. It then
 * tries a fixed list of progressively tighter layouts until the order name can reach its wanted
 * size. The chosen layout is drawn top-down (header, name, separator, drink, options) and
 * bottom-up (note, then footer with counter badge), and each text draw records its box and role
 * beside the bitmap and a logo-printed flag.
 */
using System.Globalization;

namespace Galvotec.Pos.Printing.Labels;

/// <summary>
/// Bardak etiketini çizer (203 dpi = 8 dot/mm).
///
/// Tasarım oranları mm cinsinden; renderer aynı mm değerlerini DotsPerMm ile piksele çevirerek her boyuta aynı
/// biçimde uygular.
/// </summary>
public static class CupLabelRenderer
{
    /// <summary>
    /// Footer timestamps are formatted with these patterns under the invariant culture and tried
    /// from longest to shortest until one fits beside the badge.
    /// </summary>
    public const string DateTimeFormat = "dd.MM.yyyy HH:mm";
    public const string ShortDateTimeFormat = "dd.MM HH:mm";
    public const string TimeFormat = "HH:mm";

    /// <summary>
    /// Returns only the image; the per-text boxes and logo flag from RenderDetailed are dropped.
    /// </summary>
    public static LabelBitmap Render(CupLabelData data, CupLabelLayout layout, LabelFonts? fonts = null)
    {
        return RenderDetailed(data, layout, fonts).Bitmap;
    }

    /// <summary>
    /// Throws ArgumentNullException for null data or layout, and a null font set falls back to
    /// LabelFonts.System. A new Builder is made per call, so no layout state carries over between
    /// labels.
    /// </summary>
    public static CupLabelRendering RenderDetailed(CupLabelData data, CupLabelLayout layout,
        LabelFonts? fonts = null)
    {
        ArgumentNullException.ThrowIfNull(data);
        ArgumentNullException.ThrowIfNull(layout);
        return new Builder(data, layout, fonts ?? LabelFonts.System).Build();
    }

    /// <summary>Sipariş adı ya da boşsa "Sipariş N".</summary>
    public static string NameOrOrder(CupLabelData d) =>
        string.IsNullOrWhiteSpace(d.CustomerName) ? "Sipariş " + d.OrderNo.ToString(CultureInfo.InvariantCulture) : d.CustomerName.Trim();

    /// <summary>
    /// Holds all state for one render. Build reads the inner box set by DrawFrame, so the frame is
    /// drawn before anything is measured.
    /// </summary>
    private sealed class Builder
    {
        /// <summary>
        /// The second baseline lies 0.95 × (ascent − descent) × size below the first, and the
        /// height budget for two lines uses (1 + 0.95) line heights to match.
        /// </summary>
        private const float NameLineAdvance = 0.95f;   // iki satırlı adda satır aralığı

        private readonly CupLabelData _d;
        private readonly CupLabelLayout _l;
        private readonly LabelFonts _f;
        private readonly LabelCanvas _c;
        private readonly float _dpm;
        private readonly bool _narrow;                 // 45 mm altı dar etiket: yazı bir tık küçük
        /// <summary>
        /// True for every style except Classic; it centres the name, drink, option rows and the
        /// side-by-side header pair.
        /// </summary>
        private readonly bool _center;

        /// <summary>
        /// Set only when a logo image is actually drawn, not merely allowed by the layout.
        /// </summary>
        private bool _logoShown;
        private int _left, _top, _right, _bottom;      // İÇ alan (dot) — çerçeve ve stroke payı düşülmüş hâli
        private float _nameSize;                        // çizilen ad boyu (dot) — içecek yazısı buna göre küçülür
        /// <summary>
        /// Every text draw appends an entry here tagged with the current _role, so _role must be
        /// set before each block is drawn.
        /// </summary>
        private readonly List<CupLabelText> _texts = [];
        private string _role = "";

        public Builder(CupLabelData d, CupLabelLayout l, LabelFonts f)
        {
            _d = d; _l = l; _f = f;
            _dpm = l.DotsPerMm;
            _c = new LabelCanvas(l.WidthDots, l.HeightDots);
            _narrow = l.WidthMm < 45;
            _center = l.Style != CupLabelStyle.Classic;
        }

        /// <summary>
        /// Mm keeps fractional dots for font sizes, while Px rounds to whole dots for gaps and
        /// lines; at 8 dots/mm, Px(0.7) = 6 and Px(0.35) = 3.
        /// </summary>
        private float Mm(double mm) => (float)(mm * _dpm);
        private int Px(double mm) => (int)Math.Round(mm * _dpm);
        private int ContentWidth => _right - _left;
        /// <summary>
        /// Never thinner than 2 dots; at 8 dots/mm Px(0.25) is also 2.
        /// </summary>
        private int Stroke => Math.Max(2, Px(0.25));

        // ----- Yerleşim ------------------------------------------------------------------------------------------

        public CupLabelRendering Build()
        {
            // Must run first: it sets _left/_top/_right/_bottom, which ContentWidth and every
            // measurement below depend on.
            DrawFrame();

            // Em sizes are in dots; for example 2.6 mm at 8 dots/mm is 20.8 dots.
            float bodyEm = Mm(_narrow ? 2.35 : 2.6);
            float bizEm = Mm(_narrow ? 2.3 : 2.5);
            float drinkEm = Mm(_narrow ? 3.1 : 3.5);
            float nameMin = Mm(_narrow ? 3.4 : 3.8);
            int gap = Px(0.7);
            int smallGap = Px(0.35);
            int stroke = Stroke;
            // Labels at least 38 mm high allow three option rows, shorter ones two.
            int optionLines = _l.HeightMm >= 38 ? 3 : 2;
            bool hasName = !string.IsNullOrWhiteSpace(_d.CustomerName);

            // Alt satır: sipariş bilgisi + sayaç rozeti
            string? badge = _l.ShowCounter && _d.Count > 1 ? $"{_d.Index}/{_d.Count}" : null;
            float badgeEm = Mm(_narrow ? 2.4 : 2.6);
            (int w, int h) badgeSize = badge == null ? (0, 0) : BadgeSize(badge, badgeEm);
            var footerTexts = FooterCandidates(hasName);
            // The footer band is as tall as the taller of a text line and the badge, and zero when
            // there is neither footer text nor a badge.
            int footerH = footerTexts.Count > 0 || badge != null
                ? (int)MathF.Ceiling(MathF.Max(_f.Regular.LineHeight(bodyEm), badgeSize.h))
                : 0;
            // Only Classic reserves room for a rule above the footer: one stroke plus a gap.
            int footerRule = _l.Style == CupLabelStyle.Classic && footerH > 0 ? Stroke + gap : 0;

            string? note = string.IsNullOrWhiteSpace(_d.FooterNote) ? null : _d.FooterNote!.Trim();
            float noteEm = Mm(_narrow ? 2.2 : 2.4);
            int noteH = (int)MathF.Ceiling(_f.Regular.LineHeight(noteEm));

            // Blank options are dropped and the rest trimmed; the order note is appended as the
            // last option so it wraps together with them.
            var options = _d.Options.Where(o => !string.IsNullOrWhiteSpace(o)).Select(o => o.Trim()).ToList();
            if (!string.IsNullOrWhiteSpace(_d.Note)) options.Add("Not: " + _d.Note!.Trim());
            // Option rows are spaced at 98% of the regular line height, and the same advance is
            // used for both the height budget and the drawing.
            float optionAdvance = _f.Regular.LineHeight(bodyEm) * 0.98f;
            int drinkH = (int)MathF.Ceiling(_f.SemiBold.LineHeight(drinkEm));

            // Sırayla denenen sıkıştırmalar: (üst bant seviyesi, alt not basılsın mı, seçenek satırı sayısı)
            (int level, bool withNote, int lines)[] attempts =
            [
                (0, true, optionLines),
                (0, false, optionLines),
                (1, false, optionLines),
                (2, false, optionLines),
                (2, false, Math.Min(2, optionLines)),
                (2, false, 1),
            ];
            string name = NameOrOrder(_d);
            // BestNameSize with an effectively unlimited height (100000 dots) gives the size
            // limited only by width and NameMax. Capping that at 1.25 × nameMin and taking 98%
            // sets the target, so a short name does not push the header away just to grow past
            // 1.25 × the minimum.
            float wantedName = MathF.Min(nameMin * 1.25f, BestNameSize(name, 100000)) * 0.98f;

            // If no attempt satisfies the name, these keep the values of the last and tightest
            // attempt (no header, no note, one option row), and drawing goes ahead with them even
            // when nameAvail is zero or negative.
            int level = 2, nameAvail = 0, headerH = 0;
            bool showNote = false;
            var optionRows = new List<string>();
            // Attempts go from the most content to the least: first the bottom note is dropped,
            // then the logo shrinks (level 1), then the whole header goes (level 2), then option
            // rows drop to two and then one.
            foreach (var (attemptLevel, withNote, lines) in attempts)
            {
                level = attemptLevel;
                headerH = HeaderHeight(attemptLevel, bizEm);
                showNote = withNote && note != null;
                optionRows = Wrap(_f.Regular, bodyEm, options, ContentWidth, lines);
                // Sums all vertical space except the name band: header plus gap, gap above the
                // separator, separator stroke, gap below it, drink slot, option rows, footer with
                // its gap and optional rule, and the note. What remains of the inner height
                // becomes the name band.
                int used = (headerH > 0 ? headerH + gap : 0)
                         + gap + stroke + gap + drinkH
                         + (optionRows.Count > 0 ? smallGap + (int)MathF.Ceiling(optionRows.Count * optionAdvance) : 0)
                         + (footerH > 0 ? gap + footerRule + footerH : 0)
                         + (showNote ? smallGap + noteH : 0);
                nameAvail = _bottom - _top - used;
                // Stops at the first attempt that leaves a positive band in which BestNameSize
                // reaches the wanted size.
                if (nameAvail > 0 && BestNameSize(name, nameAvail) >= wantedName) break;
            }

            int y = _top;
            if (headerH > 0)
            {
                _role = "header";
                DrawHeader(level, y, headerH, bizEm);
                y += headerH + gap;
            }

            _role = "name";
            // Max(1, …) keeps DrawName's height division positive when the band came out empty,
            // and in that case y moves by zero.
            DrawName(name, y, Math.Max(1, nameAvail), nameMin);
            y += Math.Max(0, nameAvail) + gap;
            DrawSeparator(y);
            y += stroke + gap;

            _role = "drink";
            // The drink size follows the drawn name size but stays between 2.4 mm and drinkEm. For
            // example, at 8 dots/mm a 40-dot name gives 32.8, capped at 28. A 20-dot name gives
            // 16.4, which is raised to 19.2.
            float drinkSize = MathF.Min(drinkEm, MathF.Max(Mm(2.4), _nameSize * 0.82f));
            // Shifts down by half the line-height difference so a smaller drink line stays centred
            // in the drinkH slot reserved at drinkEm.
            DrawDrink(y + (int)((_f.SemiBold.LineHeight(drinkEm) - _f.SemiBold.LineHeight(drinkSize)) / 2f), drinkSize, Mm(2.4));
            y += drinkH;

            if (optionRows.Count > 0)
            {
                _role = "options";
                y += smallGap;
                // The first baseline is the row top plus the ascent at bodyEm, and each later row
                // is optionAdvance lower, matching the height budgeted in the loop.
                float baseline = y + _f.Regular.Ascent * bodyEm;
                foreach (var row in optionRows)
                {
                    DrawAligned(_f.Regular, bodyEm, row, baseline, _center ? 0 : -1);
                    baseline += optionAdvance;
                }
            }

            // The lower blocks are placed upward from the inner bottom, note first and the footer
            // right above it, so they stay anchored to the frame however much the upper blocks
            // used.
            int bottom = _bottom;
            if (showNote)
            {
                _role = "note";
                // The note is cut to one centred line with an ellipsis rather than wrapped; its
                // height was reserved only when showNote is set.
                DrawAligned(_f.Regular, noteEm, Truncate(_f.Regular, noteEm, note!, ContentWidth),
                    bottom - noteH + _f.Regular.Ascent * noteEm, 0);
                bottom -= noteH + smallGap;
            }

            if (footerH > 0)
            {
                _role = "footer";
                int footerTop = bottom - footerH;
                DrawFooter(footerTop, footerH, footerTexts, bodyEm, badge, badgeEm, badgeSize);
                // The Classic rule sits one gap above the footer, matching the Stroke + gap
                // counted in footerRule.
                if (footerRule > 0) _c.HLine(_left, _right, footerTop - gap - Stroke, Stroke);
            }

            return new CupLabelRendering(_c.ToBitmap(), _texts, _logoShown);
        }

        /// <summary>
        /// Stores the ink box rather than the advance box. Horizontal ink limits are added to the
        /// pen x, vertical ones are measured from the baseline, and the current _role labels the
        /// entry.
        /// </summary>
        private void Record(LabelFace face, float size, string text, float penX, float baseline)
        {
            var (ink0, ink1) = TextMetrics.InkX(face.Font, size, text);
            var (ascY, descY) = TextMetrics.InkY(face.Font, size, text);
            _texts.Add(new CupLabelText(_role, text, size, penX + ink0, baseline - ascY, penX + ink1, baseline - descY));
        }

        // ----- Çerçeve ve geometri ------------------------------------------------------------------------------

        private void DrawFrame()
        {
            // Resets the inner box to the margins, then shrinks it by the style's decoration. Any
            // style other than Classic or Modern draws nothing and keeps the bare margin box.
            int W = _l.WidthDots, H = _l.HeightDots, m = _l.MarginDots;
            _left = m; _top = m; _right = W - m; _bottom = H - m;
            switch (_l.Style)
            {
                case CupLabelStyle.Classic:
                    _c.RoundRect(m, m, W - 2 * m, H - 2 * m, Px(1.8), Stroke);
                    int inset = Stroke + Px(1.0);
                    // Content stays one stroke plus 1 mm inside the rounded border on all four
                    // sides.
                    _left += inset; _right -= inset; _top += inset; _bottom -= inset;
                    break;

                case CupLabelStyle.Modern:
                    // Üst iki + alt iki çizgi, arada 0,45 mm aralık; içerik en içteki ikisinin arasına iner.
                    int rim = Math.Max(2, Px(0.45));
                    _c.HLine(m, W - m, m, Stroke);
                    _c.HLine(m, W - m, m + Stroke + rim, Stroke);
                    _c.HLine(m, W - m, H - m - Stroke, Stroke);
                    _c.HLine(m, W - m, H - m - 2 * Stroke - rim, Stroke);
                    // The vertical inset clears both line pairs plus 0.8 mm. There are no side
                    // lines, so only 0.4 mm is taken horizontally. At 8 dots/mm with Stroke 2: rim
                    // = 4 and inner = 4 + 4 + 6 = 14 dots.
                    int inner = 2 * Stroke + rim + Px(0.8);
                    _top += inner; _bottom -= inner;
                    _left += Px(0.4); _right -= Px(0.4);
                    break;
            }
        }

        private void DrawSeparator(int y)
        {
            if (_l.Style == CupLabelStyle.Modern)
            {
                // Modern ayırıcı tam içeriğin ortasında — kısadır (en 36 %).
                int w = (int)(ContentWidth * 0.36);
                int left = _left + (ContentWidth - w) / 2;
                _c.HLine(left, left + w, y, Stroke);
                return;
            }
            _c.HLine(_left, _right, y, Stroke);
        }

        // ----- Üst bant -----------------------------------------------------------------------------------------

        /// <summary>
        /// Logonun çizileceği kutu (en, boy) ya da görünmeyecekse null. Seviye 1'de logo küçültülür, seviye 2'de
        /// hiç basılmaz. Modern'de logo etiketin ortasında durur.
        /// </summary>
        private (int w, int h)? LogoBox(int level)
        {
            // No logo when it is turned off, when there is no image, or at compression level 2.
            if (!_l.ShowLogo || _l.Logo == null || level >= 2) return null;
            // The height cap is the smaller of 22% of the label height and 7 mm (Modern) or 5.5 mm
            // otherwise. For example, a 320-dot-high label at 8 dots/mm gives min(70.4, 44) = 44
            // dots, and level 1 scales that to about 27.3.
            float cap = Math.Min(0.22f * _l.HeightDots, Mm(_l.Style == CupLabelStyle.Modern ? 7.0 : 5.5));
            if (level == 1) cap *= 0.62f;
            float ratio = (float)_l.Logo.Width / _l.Logo.Height;         // kutuyu bozmasın diye oranı korunur
            float maxW = ContentWidth * (_l.Style == CupLabelStyle.Modern ? 0.6f : 0.34f);
            float h = cap, w = h * ratio;
            // A logo too wide for its share of the content width (60% for Modern, 34% otherwise)
            // is scaled down by width, keeping the aspect ratio.
            if (w > maxW) { w = maxW; h = w / ratio; }
            if (h < 6) return null;                                      // çiziyorsa görünür olsun, yoksa hiç
            return ((int)w, (int)h);
        }

        /// <summary>İşletme adı — yalnız ayarda açıksa ve metin gerçekten doluysa.</summary>
        private string? BusinessName => _l.ShowBusinessName && !string.IsNullOrWhiteSpace(_d.BusinessName)
            ? _d.BusinessName!.Trim()
            : null;

        /// <summary>
        /// Üst bandın yüksekliği: logonun kutusu ile işletme adının satırından büyük olanı.
        /// </summary>
        private int HeaderHeight(int level, float bizEm)
        {
            // Must agree with DrawHeader's choices, because Build reserves exactly this height
            // before anything is drawn.
            if (level >= 2) return 0;
            var logo = LogoBox(level);
            var biz = BusinessName;
            if (_l.Style == CupLabelStyle.Modern && logo != null) biz = null;   // Modern'de logo varken ad basılmaz
            float h = 0f;
            if (logo != null) h = logo.Value.h;
            if (biz != null) h = Math.Max(h, _f.SemiBold.LineHeight(bizEm));
            return (int)MathF.Ceiling(h);
        }

        /// <summary>
        /// Modern centres either the logo or the business name, never both. The other styles put
        /// the logo first and the truncated name after it, as a left-aligned or centred pair, each
        /// item centred vertically in the band.
        /// </summary>
        private void DrawHeader(int level, int top, int height, float bizEm)
        {
            var logo = LogoBox(level);
            var biz = BusinessName;

            if (_l.Style == CupLabelStyle.Modern)
            {
                if (logo != null)
                {
                    int lw = logo.Value.w, lh = logo.Value.h;
                    _c.DrawImage(_l.Logo!, _left + (ContentWidth - lw) / 2, top + (height - lh) / 2, lw, lh);
                    _logoShown = true;
                }
                else if (biz != null)
                    DrawAligned(_f.SemiBold, bizEm, Truncate(_f.SemiBold, bizEm, biz, ContentWidth),
                        Baseline(_f.SemiBold, bizEm, top, height), 0);
                return;
            }

            // Klasik: logo solda, adı onun yanına iner; ortalıyken bant ortalıdır.
            int gap = Px(1.2);
            int logoW = logo?.w ?? 0;
            int room = ContentWidth - (logoW > 0 ? logoW + gap : 0);
            // The business name is left out entirely when less than 6 mm of width remains beside
            // the logo.
            string? name = biz != null && room >= Mm(6) ? Truncate(_f.SemiBold, bizEm, biz, room) : null;
            float nameW = name == null ? 0f : InkWidth(_f.SemiBold, bizEm, name);
            int pairW = logoW + (logoW > 0 && name != null ? gap : 0) + (int)MathF.Ceiling(nameW);
            // When centring, the logo, gap and name ink are centred as one pair.
            int x = _center ? _left + (ContentWidth - pairW) / 2 : _left;

            if (logo != null)
            {
                int lw = logo.Value.w, lh = logo.Value.h;
                _c.DrawImage(_l.Logo!, x, top + (height - lh) / 2, lw, lh);
                _logoShown = true;
                x += lw + gap;
            }
            if (name != null) DrawAt(_f.SemiBold, bizEm, name, x, Baseline(_f.SemiBold, bizEm, top, height));
        }

        // ----- Sipariş adı (en büyük) ----------------------------------------------------------------------------

        private float NameMax => Math.Min(0.40f * _l.HeightDots, Mm(10.5));

        /// <summary>
        /// Çizmeden en olanağı: yüksekliğe sığan, tek satıra düşmeyen (ve iki satıra düşünce daha büyük olan) en.
        /// Üst bantla geri çekilebilmek için ayrı hesaplanır — bant kalabalıkken ad yüksekliğe karşı daralır.
        /// </summary>
        private float BestNameSize(string text, int avail)
        {
            // Predicts, without drawing, the largest bold size DrawName could use in avail dots.
            // This is the single-line size limited by height, NameMax and width, or the larger
            // two-line size when splitting helps. Ink width is measured once at size 100 and
            // divided back, assuming it grows in proportion to size.
            var face = _f.Bold;
            float heightPerEm = face.Ascent - face.Descent;      // em başına font metriği
            float hCap = avail / heightPerEm;
            float one = InkWidth(face, 100f, text) / 100f;
            // For example, ink width 500 at size 100 gives one = 5, so ContentWidth 400 limits
            // size to 80. If avail is 60 and ascent − descent is 1.2, height limits it to 50, so
            // fitOne is 50 when NameMax is larger.
            float fitOne = Math.Min(Math.Min(hCap, NameMax), one > 0 ? ContentWidth / one : NameMax);
            var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length > 1)
            {
                var (a, b) = BestSplit(words, s => InkWidth(face, 100f, s) / 100f);
                // Two lines need (1 + NameLineAdvance) line heights and are limited by the wider
                // half of the split chosen by BestSplit.
                fitOne = Math.Max(fitOne, Math.Min(Math.Min(avail / (heightPerEm * (1f + NameLineAdvance)), NameMax),
                                                   ContentWidth / Math.Max(InkWidth(face, 100f, a) / 100f, InkWidth(face, 100f, b) / 100f)));
            }
            return fitOne;
        }

        /// <summary>
        /// Tek satır boyu asgariyi tutuyor ve iki satır ondan %25'ten fazla büyük değilse tek satır; değilse iki
        /// satır asgarinin %85'ini tutuyorsa iki satır; o da olmazsa tek satır %85'i tutuyorsa tek satır basılır.
        /// </summary>
        private void DrawName(string text, int top, int avail, float nameMin)
        {
            // Repeats BestNameSize's measurements, then picks a layout by the rules in the
            // summary; names that meet none of them go to the fallbacks below.
            var face = _f.Bold;
            float heightPerEm = face.Ascent - face.Descent;
            float hCap = avail / heightPerEm;
            float cap = NameMax;
            int maxW = ContentWidth;

            float one = InkWidth(face, 100f, text) / 100f;
            float fitOne = Math.Min(Math.Min(hCap, cap), one > 0 ? maxW / one : cap);

            var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            float hCapTwo = avail / (heightPerEm * (1f + NameLineAdvance));
            float fitTwo = 0f, two = 0f;
            (string a, string b) split = (text, string.Empty);
            if (words.Length > 1)
            {
                split = BestSplit(words, s => InkWidth(face, 100f, s) / 100f);
                two = Math.Min(Math.Min(hCapTwo, cap), maxW / Math.Max(InkWidth(face, 100f, split.a) / 100f, InkWidth(face, 100f, split.b) / 100f));
                fitTwo = two;
            }

            // For example, with nameMin 30, fitOne 32 and a two-line size of 38 stays on one line
            // (38 ≤ 40). A two-line size of 45 moves to two lines instead.
            if (fitOne >= nameMin && two <= fitOne * 1.25f) { DrawSingleName(text, fitOne, top, avail); return; }
            if (words.Length > 1 && fitTwo >= nameMin * 0.85f) { DrawNameLines([split.a, split.b], fitTwo, top, avail); return; }
            if (fitOne >= nameMin * 0.85f) { DrawSingleName(text, fitOne, top, avail); return; }

            // Sığmıyorsa: önce iki satıra yaz, ancak o da tutmuyorsa tek satırı kısaltarak bas —
            // bir kelimeyi ortasından kesmemek için.
            if (words.Length > 1 && hCapTwo >= nameMin * 0.7f)
            {
                // Two-line fallback: the size is 85% of the minimum or what the height allows. The
                // first line holds as many whole leading words as fit, the rest goes to line two,
                // and both are truncated with an ellipsis if still too wide.
                float size = Math.Min(nameMin * 0.85f, hCapTwo);
                string a = words[0]; int k = 1;
                for (; k < words.Length; k++)
                {
                    string trial = a + " " + words[k];
                    if (InkWidth(face, size, trial) > maxW) break;
                    a = trial;
                }
                string tail = string.Join(' ', words.Skip(k));
                DrawNameLines([Truncate(face, size, a, maxW), Truncate(face, size, tail, maxW)], size, top, avail);
                return;
            }
            {
                // Last resort: one line at 85% of the minimum or the height limit, never below 1,
                // truncated to the content width.
                float size = Math.Max(1f, Math.Min(nameMin * 0.85f, hCap));
                DrawSingleName(Truncate(face, size, text, maxW), size, top, avail);
            }
        }

        /// <summary>
        /// Yazıyı iki satıra bölen kelime indeksi — uzun satır en kısa olsun diye.
        /// Tek kelimeli ad bölünemez.
        /// </summary>
        private static (string A, string B) BestSplit(string[] words, Func<string, float> widthPerEm)
        {
            // Tries every split point and keeps the one whose longer half is narrowest; on a tie
            // the earlier split stays. For example, three words with per-em widths 2, 2 and 3 give
            // roughly max(2, 5) after one word and max(4, 3) after two, so the split after two
            // words wins.
            var best = (A: words[0], B: string.Join(' ', words.Skip(1)));
            float bestMax = float.MaxValue;
            for (int k = 1; k < words.Length; k++)
            {
                string a = string.Join(' ', words.Take(k)), b = string.Join(' ', words.Skip(k));
                float m = Math.Max(widthPerEm(a), widthPerEm(b));
                if (m < bestMax) { bestMax = m; best = (a, b); }
            }
            return best;
        }

        private void DrawSingleName(string text, float size, int top, int avail)
        {
            // Centres the actual ink of this string, not the font's line box, so a name without
            // descenders sits in the true middle of the band. It also stores the size, which sets
            // the drink line's size.
            var (ascY, descY) = TextMetrics.InkY(_f.Bold.Font, size, text);
            float h = ascY - descY;
            float baseline = top + (avail - h) / 2f + ascY;      // dikeyde ad bandın tam ortasına iner
            _nameSize = size;
            DrawAligned(_f.Bold, size, text, baseline, _center ? 0 : -1);
        }

        private void DrawNameLines(IReadOnlyList<string> lines, float size, int top, int avail)
        {
            var face = _f.Bold;
            float heightPerEm = face.Ascent - face.Descent;
            // The block height uses font metrics: one full line plus NameLineAdvance for each
            // extra line. For example, size 40 with ascent − descent 1.2 gives 48 + 45.6 = 93.6
            // dots for two lines.
            float block = size * heightPerEm * (1f + NameLineAdvance * (lines.Count - 1));
            _nameSize = size;
            float baseline = top + (avail - block) / 2f + face.Ascent * size;
            foreach (var ln in lines)
            {
                DrawAligned(face, size, ln, baseline, _center ? 0 : -1);
                baseline += size * heightPerEm * NameLineAdvance;
            }
        }

        // ----- İçecek ve seçenekler --------------------------------------------------------------------------------

        private void DrawDrink(int top, float em, float min)
        {
            var face = _f.SemiBold;
            // A missing drink name prints as "-".
            string name = string.IsNullOrWhiteSpace(_d.DrinkName) ? "-" : _d.DrinkName!.Trim();
            var temp = _d.Temperature;
            // Room for the temperature icon plus a 0.9 mm gap, or zero when the temperature is
            // Unknown.
            float IconW(float size) => temp == CupTemperature.Unknown ? 0f : size * 0.78f + Px(0.9);

            float sizeUsed = em;
            while (sizeUsed > min && InkWidth(face, sizeUsed, name) + IconW(sizeUsed) > ContentWidth) sizeUsed -= .5f;
            name = Truncate(face, sizeUsed, name, (int)(ContentWidth - IconW(sizeUsed)));

            // Recentres the baseline for the reduced size inside the line height reserved at em.
            float top2 = top + (face.LineHeight(em) - face.LineHeight(sizeUsed)) / 2f + face.Ascent * sizeUsed;

            float lineW = InkWidth(face, sizeUsed, name) + IconW(sizeUsed);
            float drinkLeft = _center ? _left + (ContentWidth - lineW) / 2f : _left;

            if (temp != CupTemperature.Unknown)
            {
                float icon = sizeUsed * 0.72f;
                // The icon's bottom rests on the text baseline. Hot draws steam, and every other
                // known temperature draws the snowflake.
                float topY = top2 - icon;
                if (temp == CupTemperature.Hot) DrawSteam(drinkLeft, topY, icon);
                else DrawSnowflake(drinkLeft + icon / 2, topY + icon / 2, icon / 2);
                drinkLeft += IconW(sizeUsed);
            }

            DrawAt(face, sizeUsed, name, drinkLeft, top2);
        }

        /// <summary>Üç buhar çizgisi — her biri sinüs dalgası olarak çizilir.</summary>
        private void DrawSteam(float x, float top, float size)
        {
            // Draws three wavy strokes at 22%, 50% and 78% of the icon width. Each has ten
            // segments covering one full sine period with an amplitude of 9% of size, rising from
            // the bottom edge to 8% below the top.
            float lw = Math.Max(2f, size * 0.12f);
            for (int k = 0; k < 3; k++)
            {
                float baseX = x + size * (0.22f + 0.28f * k);
                float px = baseX, py = top + size;
                for (int i = 1; i <= 10; i++)
                {
                    float t = i / 10f;
                    float qx = baseX + MathF.Sin(t * MathF.PI * 2f) * size * 0.09f;
                    float qy = top + size * (1f - t * 0.92f);
                    _c.Line(px, py, qx, qy, lw);
                    px = qx; py = qy;
                }
            }
        }

        /// <summary>Kar tanesi — üç çubuk, her çubuğun iki yanında kollar.</summary>
        private void DrawSnowflake(float cx, float cy, float r)
        {
            // Three bars through the centre at 90°, 150° and 210° give six arms. At 58% of the
            // radius on each side, two branches of 32% length leave at ±45°, turned by 180° on the
            // negative side so every pair opens outward.
            float lw = Math.Max(2f, r * 0.2f);
            for (int k = 0; k < 3; k++)
            {
                float ang = (float)(Math.PI / 2 + k * Math.PI / 3);
                float dx = MathF.Cos(ang), dy = MathF.Sin(ang);
                _c.Line(cx - dx * r, cy - dy * r, cx + dx * r, cy + dy * r, lw);            // çubuk
                foreach (float side in new float[] { -1, 1 })                               // iki yanda kollar
                {
                    float ex = cx + side * dx * r * 0.58f, ey = cy + side * dy * r * 0.58f;
                    foreach (float s in new float[] { -1, 1 })
                    {
                        float a2 = ang + s * MathF.PI / 4 + (side < 0 ? MathF.PI : 0f);
                        _c.Line(ex, ey, ex + MathF.Cos(a2) * r * 0.32f, ey + MathF.Sin(a2) * r * 0.32f, lw);
                    }
                }
            }
        }

        // ----- Alt satır: sipariş bilgisi + sayaç ------------------------------------------------------------------

        /// <summary>
        /// Alt satır adayları, uzundan kısaya: 'Sipariş 94 · 09.10.2025 15:01', 'Sipariş 94 · 09.10 15:01',
        /// 'Sipariş 94 · 15:01'; tarih yoksa yalnız 'Sipariş 94', o da yoksa boş. Sipariş no yalnız ad varken yazılır.
        /// </summary>
        private List<string> FooterCandidates(bool hasName)
        {
            // The order number appears only when a customer name exists, since otherwise
            // NameOrOrder already prints it as the name.
            string? order = _l.ShowOrderNo && hasName ? "Sipariş " + _d.OrderNo.ToString(CultureInfo.InvariantCulture) : null;
            var list = new List<string>();
            // With a send time there are three candidates from long to short; without one there is
            // only the order text, or nothing.
            if (_l.ShowDateTime && _d.SentAt is { } dt)
                foreach (string f in new[] { DateTimeFormat, ShortDateTimeFormat, TimeFormat })
                    list.Add(Compose(order, dt.ToString(f, CultureInfo.InvariantCulture)));
            else if (order != null) list.Add(order);
            return list;
        }

        private static string Compose(string? a, string b) => a == null ? b : a + " · " + b;

        /// <summary>
        /// Sayaç rozeti ölçüsü (koyu kutu + beyaz sayı).
        /// </summary>
        private (int w, int h) BadgeSize(string text, float em)
        {
            // Height is measured on all digits plus the slash, so every badge has the same height
            // whatever its numbers. Width follows the actual text plus 1 mm padding on each side.
            var (ascY, descY) = TextMetrics.InkY(_f.Bold.Font, em, "0123456789/");
            float h = ascY - descY;
            int padX = Px(1.0), padY = Px(0.45);
            return ((int)MathF.Ceiling(InkWidth(_f.Bold, em, text) + 2 * padX), (int)MathF.Ceiling(h + 2 * padY));
        }

        private void DrawFooter(int top, int height, List<string> texts, float em, string? badge, float badgeEm, (int w, int h) badgeSize)
        {
            // The footer text's width leaves out the badge and a 1.2 mm gap before it.
            int badgeW = badge == null ? 0 : badgeSize.w + Px(1.2);
            int avail = _right - _left - badgeW;

            if (texts.Count > 0)
            {
                // Uses the first candidate that fits whole; if none fits, the shortest candidate
                // is truncated.
                string text = texts.FirstOrDefault(t => InkWidth(_f.Regular, em, t) <= avail) ?? Truncate(_f.Regular, em, texts[^1], avail);
                float baseline = Baseline(_f.Regular, em, top, height);
                // Modern'de rozet yoksa satır ortalanır; aksi hâlde sola yaslıdır.
                if (_l.Style == CupLabelStyle.Modern && badge == null) DrawAligned(_f.Regular, em, text, baseline, 0);
                else DrawAt(_f.Regular, em, text, _left, baseline);
            }

            if (badge != null)
            {
                int badgeX = _right - badgeSize.w;
                int badgeY = top + (height - badgeSize.h) / 2;
                _c.FillRoundRect(badgeX, badgeY, badgeSize.w, badgeSize.h, Px(0.9), true);
                var (ascY, descY) = TextMetrics.InkY(_f.Bold.Font, badgeEm, "0123456789/");
                float baseline = badgeY + (badgeSize.h - (ascY - descY)) / 2f + ascY;
                var (ink0, ink1) = TextMetrics.InkX(_f.Bold.Font, badgeEm, badge);
                // Centres the text ink inside the badge horizontally, and vertically by the
                // digit-string height used in BadgeSize.
                _c.DrawText(_f.Bold.Font, badgeEm, badgeX + (badgeSize.w - (ink1 - ink0)) / 2f - ink0, baseline, badge, bold: false);
                // Recorded with the badge box, not the text ink.
                _texts.Add(new CupLabelText("badge", badge, badgeEm, badgeX, badgeY, badgeX + badgeSize.w, badgeY + badgeSize.h));
            }
        }

        // ----- Hizalı yazma — advance değil ink sınırına göre -------------------------------------------------------

        private static float InkWidth(LabelFace face, float size, string text)
        {
            // Width of the visible glyph ink without side bearings, so alignment follows the
            // visible edges.
            var (ink0, ink1) = TextMetrics.InkX(face.Font, size, text);
            return ink1 - ink0;
        }

        /// <summary>
        /// Centres the face's line height in the box and returns the resulting baseline.
        /// </summary>
        private static float Baseline(LabelFace face, float size, int top, int height) =>
            top + (height - face.LineHeight(size)) / 2f + face.Ascent * size;

        private void DrawAt(LabelFace face, float size, string text, float inkLeft, float baseline)
        {
            // InkX's first value is the ink's left offset from the pen, so the pen is moved back
            // by it to put the visible ink exactly at inkLeft.
            var (adv, _) = TextMetrics.InkX(face.Font, size, text);
            _c.DrawText(face.Font, size, inkLeft - adv, baseline, text, bold: true);
            Record(face, size, text, inkLeft - adv, baseline);
        }

        /// <summary>0 ortala, -1 sola, +1 sağa yasla — hizalama GÖRSEL kenara göre, pen konumuna göre değil.</summary>
        private void DrawAligned(LabelFace face, float size, string text, float baseline, int align)
        {
            var (adv, _) = TextMetrics.InkX(face.Font, size, text);
            float w = InkWidth(face, size, text);
            // A negative align puts the ink at the left edge, a positive one at the right edge,
            // and zero centres it in the content box.
            float ink = align switch { < 0 => _left, > 0 => _right - w, _ => _left + (ContentWidth - w) / 2f };
            _c.DrawText(face.Font, size, ink - adv, baseline, text, bold: true);
            Record(face, size, text, ink - adv, baseline);
        }

        // ----- Kırma ---------------------------------------------------------------------------------------------

        private static string Truncate(LabelFace face, float size, string text, int maxWidth)
        {
            // Removes runes from the end until the shortened text plus an ellipsis fits, trimming
            // trailing spaces, middle dots and commas so it never ends on a separator. Working on
            // runes keeps surrogate pairs intact; if even one rune does not fit, only the ellipsis
            // is returned.
            if (InkWidth(face, size, text) <= maxWidth) return text;
            var runes = text.EnumerateRunes().ToList();
            for (int end = runes.Count - 1; end > 0; end--)
            {
                string s = string.Concat(runes.Take(end).Select(r => r.ToString())).TrimEnd(' ', '·', ',') + "…";
                if (InkWidth(face, size, s) <= maxWidth) return s;
            }
            return "…";
        }

        /// <summary>
        /// Packs segments greedily into at most maxLines lines joined by " · ". A segment wider
        /// than the line is first split into word groups; a single word wider than the line stays
        /// one unit and is truncated in the final pass.
        /// </summary>
        private static List<string> Wrap(LabelFace face, float size, IReadOnlyList<string> segments, int width, int maxLines)
        {
            var lines = new List<string>();
            if (segments.Count == 0 || maxLines <= 0) return lines;

            // Segment tek başına bile sığmıyorsa kendi içinde de kelime kelime kırılır
            var units = new List<string>();
            foreach (var s in segments)
            {
                if (InkWidth(face, size, s) <= width) { units.Add(s); continue; }
                string cur = string.Empty;
                foreach (var w in s.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                {
                    string t = cur.Length == 0 ? w : cur + " " + w;
                    if (cur.Length > 0 && InkWidth(face, size, t) > width) { units.Add(cur); cur = w; }
                    else cur = t;
                }
                if (cur.Length > 0) units.Add(cur);
            }

            string line = string.Empty;
            int i = 0;
            for (; i < units.Count; i++)
            {
                string t = line.Length == 0 ? units[i] : line + " · " + units[i];
                if (line.Length > 0 && InkWidth(face, size, t) > width)
                {
                    lines.Add(line);
                    // Reaching maxLines stops packing, and i then points at the first unit that
                    // did not fit.
                    if (lines.Count == maxLines) break;
                    line = units[i];
                    continue;
                }
                line = t;
            }
            if (lines.Count < maxLines && line.Length > 0) { lines.Add(line); i = units.Count; }

            // Remaining units are added to the last line, which is then cut with an ellipsis. For
            // example, with maxLines 2 and units A, B, C, D where A · B fits but A · B · C and C ·
            // D do not, the lines become "A · B" and "C", and the last becomes "C · D" truncated
            // to fit.
            if (i < units.Count && lines.Count > 0)
                lines[^1] = Truncate(face, size, lines[^1] + " · " + string.Join(" · ", units.Skip(i)), width);

            // Truncates any line still wider than width, such as a single overlong word.
            for (int k = 0; k < lines.Count; k++) lines[k] = Truncate(face, size, lines[k], width);
            return lines;
        }
    }
}
