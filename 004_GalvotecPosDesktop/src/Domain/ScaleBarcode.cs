/*
 * Builds the scale's PLU table as semicolon-separated text. PluProducts selects active, weighed
 * products that have a scale code and orders them, and PluCsv writes one row per product.
 */
using Galvotec.Pos.Contracts.Menu;

namespace Galvotec.Pos.Desktop.Domain;

public static class ScaleBarcode
{
    /// <summary>EAN-13 barkodu limiti.</summary>
    public const int Length = 13;

    /// <summary>Terazi programı menü ürünlerini PLU tablosuna buradan alır (satır: PLU;AD;FİYAT;KDV).</summary>
    public static string PluCsv(IEnumerable<ProductDto> products)
    {
        // tr-TR uses a comma as the decimal separator, so a price of 149.5 becomes "149,50" and a
        // tax of 10 becomes "10".
        var tr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
        var sb = new System.Text.StringBuilder("# Lokmo terazi ürün tablosu (PLU;AD;FİYAT_KG;KDV)\n");
        foreach (var p in PluProducts(products))
        {
            sb.Append(p.ScalePlu).Append(';')
              .Append(Csv(p.Name)).Append(';')
              .Append(p.Price.ToString("0.00", tr)).Append(';')
              .Append(p.TaxRatePercent.ToString("0.##", tr))
              .Append("\r\n");
        }
        return sb.ToString();
    }

    /// <summary>Terazi ürün tablosuna girecek ürünler.</summary>
    public static IReadOnlyList<ProductDto> PluProducts(IEnumerable<ProductDto> products) =>
        products
            .Where(p => p.IsActive && p.IsWeighed && !string.IsNullOrWhiteSpace(p.ScalePlu))
            .OrderBy(p => long.TryParse(p.ScalePlu, out var n) ? n : long.MaxValue)
            .ThenBy(p => p.Name, StringComparer.Ordinal)
            .ToList();

    /// <summary>
    /// A name is quoted only when it holds ;, ", CR or LF, and inner quotes are doubled.
    /// </summary>
    private static string Csv(string s) =>
        s.IndexOfAny([';', '"', '\r', '\n']) < 0 ? s : "\"" + s.Replace("\"", "\"\"") + "\"";
}
