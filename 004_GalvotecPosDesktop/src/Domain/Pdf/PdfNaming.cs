/*
 * Builds a PDF file name from a title and a date range. The title is lowercased with the
 * Money.Turkish culture, Turkish letters are mapped to ASCII, and any other non-alphanumeric
 * character becomes a hyphen. Hyphen runs are then collapsed, and one or two invariant yyyyMMdd
 * stamps are appended.
 */
namespace Galvotec.Pos.Desktop.Domain.Pdf;

public static class PdfNaming
{
    /// <summary>
    /// Dosya adı: baslik-YYYYMMDD.pdf ya da baslik-YYYYMMDD-YYYYMMDD.pdf
    /// Başlığı dosya adı için güvenli hale getirir (Türkçe harfleri sadeleştirir).
    /// </summary>
    public static string FileName(string title, DateOnly from, DateOnly to)
    {
        // For example, "Günlük Rapor" becomes "gunluk-rapor". Non-ASCII letters that are not
        // listed also become hyphens. An empty title leaves the name starting with "-".
        var safe = new string(title.ToLower(Money.Turkish).Select(ch => ch switch
        {
            'ı' => 'i', 'ğ' => 'g', 'ü' => 'u', 'ş' => 's', 'ö' => 'o', 'ç' => 'c', 'i' => 'i',
            _ => char.IsLetterOrDigit(ch) && ch < 128 ? ch : '-'
        }).ToArray()).Trim('-');
        while (safe.Contains("--")) safe = safe.Replace("--", "-");
        // Equal dates give a single stamp; otherwise two stamps are joined with a hyphen.
        var range = from == to
            ? from.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture)
            : from.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture) + "-" + to.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
        return safe + "-" + range + ".pdf";
    }
}
