namespace Galvotec.Pos.Printing.Labels;

using Galvotec.Pos.Printing.Documents;

/// <summary>
/// Termo druku (paper cup). Domyślnie: <c>Classic</c> (50x30 mm). Wariant <c>Extended</c>
/// może dodatkowo pokazywać logo.
///
/// Sam payload jest ustalany przez callera. CupLabelLayout przechowuje wyłącznie parametry layoutu.
/// </summary>
public sealed record CupLabelLayout
{
    /// <summary>Szerokość kasety w mm (domyślnie 50).</summary>
    public double WidthMm { get; init; } = 50;

    /// <summary>Wysokość kasety w mm (domyślnie 30).</summary>
    public double HeightMm { get; init; } = 30;

    /// <summary>Rozdzielczość termiczna (DPI). Domyślnie 203.</summary>
    public int Dpi { get; init; } = 203;

    /// <summary>Margines w mm wewnątrz kasety.</summary>
    public double MarginMm { get; init; } = 1.5;

    /// <summary>Wariant layoutu. Domyślnie Classic.</summary>
    public CupLabelStyle Style { get; init; } = CupLabelStyle.Classic;

    /// <summary>Czy pokazywać nazwę sklepu (headline). Domyślnie tak.</summary>
    public bool ShowBusinessName { get; init; } = true;

    /// <summary>Czy pokazywać datę i godzinę pod spodem nagłówka.</summary>
    public bool ShowDateTime { get; init; } = true;

    /// <summary>
    /// Czy pokazywać licznik kubków "N / M". Domyślnie <c>true</c>.
    /// </summary>
    public bool ShowCounter { get; init; } = true;

    /// <summary>
    /// Czy pokazywać numer zamówienia <c>#N</c>. Domyślnie <c>true</c>.
    /// </summary>
    public bool ShowOrderNo { get; init; } = true;

    /// <summary>
    /// Czy pokazywać logo sklepu. Domyślnie <c>false</c>. Konsument podaje własne logo przez
    /// <see cref="Logo"/>.
    /// </summary>
    public bool ShowLogo { get; init; }

    /// <summary>
    /// Logo sklepu jako monochromatyczny bitmap. Konsument odpowiada za załadowanie i
    /// przeskalowanie.
    ///
    /// Null = konsument nie ma logo.
    /// </summary>
    public MonoBitmap? Logo { get; init; }

    /// <summary>Pomocnicza: dots per mm.</summary>
    public float DotsPerMm => Dpi / 25.4f;

    /// <summary>Szerokość kasety w dotach.</summary>
    public int WidthDots => (int)Math.Round(WidthMm * DotsPerMm);

    /// <summary>Wysokość kasety w dotach.</summary>
    public int HeightDots => (int)Math.Round(HeightMm * DotsPerMm);

    /// <summary>Margines w dotach (ograniczony do 0..1/4 krótszego boku kasety).</summary>
    public int MarginDots => (int)Math.Round(Math.Clamp(MarginMm, 0, Math.Min(WidthMm, HeightMm) / 4) * DotsPerMm);
}
