namespace Galvotec.Pos.Printing.EscPos;

using Galvotec.Pos.Printing.Text;

public static class EscPosCommands
{
    public const byte ESC = 0x1B;
    public const byte GS = 0x1D;
    public const byte LF = 0x0A;
    public const byte FS = 0x1C;

    /// <summary>ESC @ — iç durumu sıfırlar.</summary>
    public static readonly byte[] Initialize = [ESC, (byte)'@'];

    /// <summary>FS . — Kanji karakter modunu kapatır.</summary>
    public static readonly byte[] CancelKanji = [FS, (byte)'.'];

    /// <summary>
    /// The enum's numeric value is sent as n, so its members must match ESC a's 0/1/2.
    /// </summary>
    public static byte[] Align(TextAlign align) => [ESC, (byte)'a', (byte)align];

    public static byte[] Bold(bool on) => [ESC, (byte)'E', on ? (byte)1 : (byte)0];

    public static byte[] Underline(bool on) => [ESC, (byte)'-', on ? (byte)1 : (byte)0];

    public static byte[] Inverse(bool on) => [GS, (byte)'B', on ? (byte)1 : (byte)0];

    /// <summary>
    /// TextSize is cast directly into GS !'s width and height nibbles.
    /// </summary>
    public static byte[] Size(TextSize size) => [GS, (byte)'!', (byte)size];

    /// <summary>ESC t n — ham kod sayfası seçimi (sayfa numaraları modele özeldir).</summary>
    public static byte[] SelectCodePage(byte n) => [ESC, (byte)'t', n];

    public static byte[] FeedLines(int n) => [ESC, (byte)'d', (byte)Math.Clamp(n, 0, 255)];

    /// <summary>GS V — m=0 tam, m=1 kısmi; m=65 (66) besleme + kesim.</summary>
    public static byte[] Cut(bool partial, int feedLines = 0) => feedLines > 0
        ? [GS, (byte)'V', partial ? (byte)66 : (byte)65, (byte)Math.Clamp(feedLines, 0, 255)]
        : [GS, (byte)'V', partial ? (byte)1 : (byte)0];

    /// <summary>ESC p — çekmece itme darbesi (t: 0/1 pin, on/off ms/2).</summary>
    public static byte[] KickDrawer(int pin = 0, byte onTime = 25, byte offTime = 250)
        => [ESC, (byte)'p', pin == 0 ? (byte)0 : (byte)1, onTime, offTime];

    /// <summary>ESC B — zil; tekrar sayısı ve süre 1–9 aralığına sınırlanır.</summary>
    public static byte[] BeepEscB(int times, int duration) =>
        [ESC, (byte)'B', (byte)Math.Clamp(times, 1, 9), (byte)Math.Clamp(duration, 1, 9)];
}
