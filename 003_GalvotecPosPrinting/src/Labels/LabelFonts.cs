/*
 * Builds the three label text faces (bold, semi-bold, regular) from TrueType fonts, measuring each
 * face's ascent and descent as fractions of the em. The system lookup tries font families in a
 * fixed order, Windows first and then Linux paths, and takes the first family whose fonts load and
 * measure without error. That result, including a null one, is cached in a Lazy, so probing
 * happens only once per process.
 */
using System.Diagnostics.CodeAnalysis;

namespace Galvotec.Pos.Printing.Labels;

/// <summary>
/// Etiket metin yüzü: TrueType font ve em'e göre oranlanmış yükseliş / iniş.
/// </summary>
public sealed class LabelFace
{
    public LabelFace(TrueTypeFont font)
    {
        Font = font;
        float upem = font.UnitsPerEm;
        // Ascent is the highest YMax among accented capitals and tall lowercase letters, and
        // descent is the lowest YMin among descender glyphs; with 2048 units per em and a top of
        // 1900, Ascent is about 0.928.
        var asc = "ÇĞİÖŞÜÂÎÛÉbdfhklt".Select(c => font.Glyph(font.GlyphIndex(c)).YMax)
                       .DefaultIfEmpty(font.Ascender).Max();
        var desc = "çğşÇŞgjpqy()".Select(c => font.Glyph(font.GlyphIndex(c)).YMin)
                        .DefaultIfEmpty(font.Descender).Min();
        Ascent = asc / upem;
        Descent = desc / upem;
    }
    public TrueTypeFont Font { get; }
    public float Ascent { get; }
    public float Descent { get; }
    /// <summary>
    /// With y up, a descent below the baseline is negative, so the subtraction adds both parts:
    /// 0.93 and -0.21 at 20 px give 22.8 px.
    /// </summary>
    public float LineHeight(float sizePx) => (Ascent - Descent) * sizePx;
}

/// <summary>Etiket için kalın, yarı kalın ve normal yüzler.</summary>
public sealed class LabelFonts
{
    public LabelFonts(TrueTypeFont bold, TrueTypeFont semiBold, TrueTypeFont regular)
    {
        Bold = new LabelFace(bold);
        SemiBold = new LabelFace(semiBold);
        Regular = new LabelFace(regular);
    }
    public LabelFace Bold { get; }
    public LabelFace SemiBold { get; }
    public LabelFace Regular { get; }

    /// <summary>Sistem fontlarından yüklenen yüzler (Windows: Segoe/Arial · DejaVu · Liberation).
    /// Hiçbiri yüklenemezse LabelFontsUnavailableException fırlatır.</summary>
    public static LabelFonts System =>
        SystemFonts.Value ?? throw new LabelFontsUnavailableException();

    /// <summary>
    /// Reading the value triggers the full directory probe on first use.
    /// </summary>
    public static bool IsSystemAvailable => SystemFonts.Value != null;

    private static LabelFonts? TryLoadSystem()
    {
        var winDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // An empty Windows folder path falls back to C:\Windows.
        var win = Path.Combine(winDir is { Length: > 0 } ? winDir : @"C:\Windows", "Fonts");
        // aile: (dizin, kalın, yarı-kalın, normal) — önce Windows, sonra Linux aileleri.
        (string Dir, string BoldFile, string SemiBoldFile, string RegularFile)[] aileler =
        [
            (win, "segoeuib.ttf", "seguisb.ttf", "segoeui.ttf"),
            (win, "arialbd.ttf", "arialbd.ttf", "arial.ttf"),
            ("/usr/share/fonts/truetype/dejavu", "DejaVuSans-Bold.ttf", "DejaVuSans-Bold.ttf", "DejaVuSans.ttf"),
            ("/usr/share/fonts/TTF", "DejaVuSans-Bold.ttf", "DejaVuSans-Bold.ttf", "DejaVuSans.ttf"),
            ("/usr/share/fonts/truetype/liberation", "LiberationSans-Bold.ttf", "LiberationSans-Bold.ttf", "LiberationSans-Regular.ttf"),
        ];
        foreach (var (dir, boldFile, semiBoldFile, regularFile) in aileler)
        {
            string P(string f) => Path.Combine(dir, f);
            // Only bold and regular are required; semi-bold is optional.
            if (!File.Exists(P(boldFile)) || !File.Exists(P(regularFile))) continue;

            var bold = TrueTypeFont.TryLoad(P(boldFile), out _);
            if (bold == null) continue;
            // A semi-bold file that is the bold file, missing or unloadable is replaced by the
            // bold font.
            var semiBold = semiBoldFile != boldFile && File.Exists(P(semiBoldFile))
                ? TrueTypeFont.TryLoad(P(semiBoldFile), out _) ?? bold
                : bold;
            var regular = TrueTypeFont.TryLoad(P(regularFile), out _);
            if (regular == null) continue;

            // The face constructors read glyphs, so a corrupt font fails here and the loop moves
            // on to the next family.
            try
            {
                return new LabelFonts(bold, semiBold, regular);
            }
            catch (Exception e) when (e is InvalidDataException or IndexOutOfRangeException)
            {
                // bozuk font dosyası — sonraki aileye geç
            }
        }
        return null;
    }

    /// <summary>
    /// A null result is cached as well, so fonts installed later are not found until restart.
    /// </summary>
    private static readonly Lazy<LabelFonts?> SystemFonts = new(TryLoadSystem);
}

public sealed class LabelFontsUnavailableException : InvalidOperationException
{
    public LabelFontsUnavailableException() : base("Etiket yazı tipi bulunamadı (Segoe UI / Arial). Bardak etiketi basılamadı.") { }
}
