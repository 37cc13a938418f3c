/*
 * Appends a printer test section: a line of Turkish letters, an instruction line, then one ASCII
 * ruler for each entry of Widths.
 */
using System.Globalization;
using System.Text;
using Galvotec.Pos.Printing.Documents;
using Galvotec.Pos.Printing.EscPos;
using Galvotec.Pos.Printing.Text;

namespace Galvotec.Pos.Printing.Templates;

public static class PrinterTestSheet
{
    public const string TurkishLine = "ÇĞİÖŞÜ çğıöşü";

    /// Test sayfasında basılan cetvel genişlikleri (karakter): 58mm (32), 42 ve 80mm (48).
    /// Her cetvel tam olarak o genişliktedir.
    public static readonly IReadOnlyList<int> Widths = [TextLayout.Width58mm, 42, TextLayout.Width80mm];

    public static string Ruler(int width)
    {
        var label = width.ToString(CultureInfo.InvariantCulture);
        // The label, the dashes and the closing '|' add up to exactly width characters: 32 gives
        // "32", then 29 dashes, then "|".
        return label + new string('-', width - label.Length - 1) + "|";
    }

    public static PrintDocument AppendTo(PrintDocument d)
    {
        d.Text(TurkishLine);
        d.Text("Tek satırda biten en uzun çizgi sizin sütun sayınızdır:");
        // Each ruler is added as raw ASCII bytes followed by a 0x0A line feed.
        foreach (var w in Widths) d.Add(new RawElement([.. Encoding.ASCII.GetBytes(Ruler(w)), 0x0A]));
        return d;
    }
}
