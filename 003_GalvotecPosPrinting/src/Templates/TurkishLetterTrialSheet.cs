/*
 * Builds a print job that prints one Turkish sample per candidate code page so the user can pick
 * the readable row. Build uses Ascii for the optional printer label and Line for each candidate
 * row, then switches back to code page 0 before the closing text.
 */
using System.Collections.Generic;
using System.Text;
using Galvotec.Pos.Printing.Documents;
using Galvotec.Pos.Printing.EscPos;
using Galvotec.Pos.Printing.Text;

namespace Galvotec.Pos.Printing.Templates;

/// <summary>
/// Yanlış kod sayfasında Türkçe harfler boş/soru işareti olarak basılabiliyor.
/// Her satır farklı bir kod sayfasıyla basılır; kullanıcı doğru okunan satırı seçer.
/// </summary>
public static class TurkishLetterTrialSheet
{
    public const string Sample = "ğüşıöç ĞÜŞİÖÇ";
    public const string Title = "TURKCE HARF DENEMESI";

    public static PrintDocument Build(string? printerLabel = null)
    {
        var doc = new PrintDocument("Türkçe harf denemesi")
            .Center(Title, true);

        if (!string.IsNullOrWhiteSpace(printerLabel))
            doc.Center(Ascii(printerLabel));

        doc.Separator('-')
           .Text("Harfleri dogru okunan satirin harfini ekranda secin:")
           .Feed();

        foreach (var c in TurkishCodePages.TrialCandidates)
            doc.Add(new RawElement(Line(c)));

        // Reselecting page 0 keeps the closing instructions from printing under the last
        // candidate's code page.
        doc.Add(new RawElement(EscPosCommands.SelectCodePage(0)))
           .Feed()
           .Text("Hicbiri dogru degilse ekranda 'Hicbiri' secin.");

        // TextRaster.For may return null, and the image row is then skipped.
        var raster = TextRaster.For(12);
        if (raster is not null)
        {
            doc.Text("Resim olarak:");
            doc.Image(raster.Render("   " + Sample));
        }

        return doc.Separator('-').Cut();
    }

    /// <summary>Geçici aktif kod sayfası + satır etiketi + seçi̇li Türkçe örnek + LF.</summary>
    public static byte[] Line(CodePageCandidate c)
    {
        var b = new List<byte>(32);
        // The buffer selects page 0, then the candidate's number, then writes the ASCII label and
        // the sample encoded with the candidate's page.
        b.AddRange(EscPosCommands.SelectCodePage(0));
        b.AddRange(EscPosCommands.SelectCodePage(c.Number));
        b.AddRange(Encoding.ASCII.GetBytes($"{c.Letter})  "));
        TurkishCodePages.Encode(Sample, c.Page, b);
        b.Add((byte)'\n');
        return b.ToArray();
    }

    public static string Ascii(string s)
    {
        var sb = new StringBuilder(s.Length);
        foreach (var ch in s)
        {
            sb.Append(ch switch
            {
                'ç' => 'c', 'Ç' => 'C',
                'ğ' => 'g', 'Ğ' => 'G',
                'ı' => 'i', 'İ' => 'I',
                'ö' => 'o', 'Ö' => 'O',
                'ş' => 's', 'Ş' => 'S',
                'ü' => 'u', 'Ü' => 'U',
                _ when ch >= ' ' && ch <= '~' => ch,
                _ => '?',
            });
        }
        return sb.ToString();
    }
}
