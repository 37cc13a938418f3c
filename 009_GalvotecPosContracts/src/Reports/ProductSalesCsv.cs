/*
 * Builds the product sales CSV as one string, and UTF-8 bytes with a BOM, from a
 * `ProductSalesReportDto`. `Build` writes a header row, one row per product line and an optional
 * totals row. Every row goes through `Row`, which escapes each cell and joins the cells with
 * semicolons. Numbers pass through `N`, and product and category names pass through `Text` before
 * escaping. The header and every row get two columns per period, so they always have the same
 * number of columns.
 */
using System.Globalization;
using System.Text;

namespace Galvotec.Pos.Contracts.Reports;

/// <summary>
/// "Ürün Bazlı Satış Raporu"nun RFC 4180 CSV görünümü. Türkçe Excel'in okuması için
/// noktalı virgül ayırıcı + ondalık virgül. Dönem başına iki sütun (adet + tutar),
/// sonunda toplam satırı.
/// </summary>
public static class ProductSalesCsv
{
    /// <summary>
    /// Uses a comma for decimals and no thousands grouping, so 1234.5 becomes "1234,5".
    /// </summary>
    private static readonly NumberFormatInfo Number = new() { NumberDecimalSeparator = ",", NumberGroupSeparator = "", NegativeSign = "-" };

    public static string Build(ProductSalesReportDto report)
    {
        ArgumentNullException.ThrowIfNull(report);

        var sb = new StringBuilder();
        // A null `Periods` is treated as empty, so only the seven fixed columns are written.
        var periods = report.Periods ?? Array.Empty<ProductSalesPeriodDto>();

        var head = new List<string> { "Ürün", "Kategori", "Adet", "Ücretli adet", "İkram adet", "İptal adet", "Tutar" };
        foreach (var p in periods) { head.Add(p.Label + " adet"); head.Add(p.Label + " tutar"); }
        Row(sb, head);

        // The "Ücretli adet" (paid quantity) column is `Quantity` minus `CompQuantity`, e.g. 10
        // sold with 3 complimentary gives 7.
        foreach (var l in report.Lines)
        {
            // Metin alanları "=", "+", "-", "@" ile başlıyorsa Excel onları formül sayar; tek tırnakla öneklenir.
            var cells = new List<string> { Text(l.ProductName), Text(l.CategoryName ?? string.Empty), N(l.Quantity), N(l.Quantity - l.CompQuantity), N(l.CompQuantity), N(l.VoidedQuantity), N(l.Amount) };
            for (var i = 0; i < periods.Count; i++)
            {
                // A missing or short `Cells` list is padded with zero cells. With 3 periods and 2
                // cells, the third period writes "0;0".
                var c = l.Cells is not null && i < l.Cells.Count ? l.Cells[i] : new ProductSalesCellDto(0, 0);
                cells.Add(N(c.Quantity)); cells.Add(N(c.Amount));
            }
            Row(sb, cells);
        }

        // Toplam satırı: ürünler arası toplamlar.
        var t = report.Totals;
        // When `Totals` is null the file ends after the product rows.
        if (t is not null)
        {
            var row = new List<string> { $"Toplam ({t.ProductCount} ürün)", string.Empty, N(t.Quantity), N(t.Quantity - t.CompQuantity), N(t.CompQuantity), N(t.VoidedQuantity), N(t.Amount) };
            for (var i = 0; i < periods.Count; i++)
            {
                var c = t.Cells is not null && i < t.Cells.Count ? t.Cells[i] : new ProductSalesCellDto(0, 0);
                row.Add(N(c.Quantity)); row.Add(N(c.Amount));
            }
            Row(sb, row);
        }
        return sb.ToString();
    }

    /// <summary>UTF-8 + BOM: Excel Türkçe karakterleri doğru okur.</summary>
    public static byte[] ToBytes(ProductSalesReportDto report)
        => new UTF8Encoding(encoderShouldEmitUTF8Identifier: true).GetPreamble().Concat(Encoding.UTF8.GetBytes(Build(report))).ToArray();

    public static string FileName(ProductSalesReportDto report, string prefix = "urun-satis")
        => $"{prefix}-{report.From:yyyyMMdd}-{report.To:yyyyMMdd}.csv";

    /// <summary>
    /// Keeps at most three decimals and drops trailing zeros: 12.50 becomes "12,5" and 1.23456
    /// becomes "1,235".
    /// </summary>
    private static string N(decimal v) => v.ToString("0.###", Number);

    /// <summary>
    /// Empty strings are returned unchanged, and numeric cells never pass through here.
    /// </summary>
    private static string Text(string s) => s.Length > 0 && s[0] is '=' or '+' or '-' or '@' ? "'" + s : s;

    private static void Row(StringBuilder sb, IEnumerable<string> cells)
    {
        // Each cell is escaped before joining, so a semicolon inside a name stays in one column.
        sb.Append(string.Join(';', cells.Select(Escape)));
        // Every row, the last included, ends with CRLF.
        sb.Append("\r\n");
    }

    /// <summary>RFC 4180: ayırıcı/tırnak/satır sonu içerirse tırnaklanır, tırnak ikilenir.</summary>
    private static string Escape(string s)
        => s.IndexOfAny(new[] { ';', '"', '\r', '\n' }) < 0 ? s : "\"" + s.Replace("\"", "\"\"") + "\"";
}
