/*
 * Reads a signed menu package file and turns it into a preview summary, and exports tables as CSV
 * or SpreadsheetML. MenuPackageReader.TryRead parses the outer envelope, checks its format and
 * that the signature fields are present, then base64url-decodes the payload and parses it into
 * counts. It never verifies the signature. PreviewRows and Summary format an import result for
 * display. TableExporter's CellText is shared by the CSV and Excel writers, so both render
 * non-numeric values the same way.
 */
using System.Linq;
using Galvotec.Pos.Desktop.Resources;

namespace Galvotec.Pos.Desktop.Domain
{
    /// <summary>
    /// Paket dosyasının (<see cref="Galvotec.Pos.Contracts.MultiBranch.MenuPackageEnvelope"/>) insan-okunur özeti.
    /// </summary>
    public sealed record MenuPackageInfo(
        Galvotec.Pos.Contracts.MultiBranch.MenuPackageEnvelope Envelope,
        long Version,
        System.Guid PackageId,
        System.Guid TenantId,
        System.DateTime IssuedAt,
        string? Note,
        System.Collections.Generic.IReadOnlyList<string> BranchCodes,
        int CategoryCount,
        int ProductCount,
        int ModifierGroupCount,
        int PriceOverrideCount);

    /// <summary>Import raporundaki tek bir önizleme satırı.</summary>
    public sealed record ImportPreviewRow(string Name, int Count, bool IsWarning = false);

    /// <summary>
    /// Paket dosyasını okur. <c>Payload</c> içeriğini decode eder ama İMZAYI DOĞRULAMAZ;
    /// okuyucu yalnızca format bütünlüğünü ve özet sayıları hazırlar.
    /// </summary>
    public static class MenuPackageReader
    {
        /// <summary>
        /// Web defaults give camelCase, case-insensitive property matching; input nested deeper
        /// than 32 levels makes Deserialize throw a JsonException, which TryRead reports as
        /// not-JSON.
        /// </summary>
        static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new(
            System.Text.Json.JsonSerializerDefaults.Web)
        {
            MaxDepth = 32
        };

        /// <summary>
        /// Paket dosyasını okur ve önizleme özetini verir; null → <paramref name="error"/> doludur.
        /// </summary>
        public static MenuPackageInfo? TryRead(string? text, out string? error)
        {
            // Every early return sets error and returns null, so callers can test the return value
            // alone; on success error stays null.
            error = null;
            if (string.IsNullOrWhiteSpace(text)) { error = Strings.Branch_PkgEmpty; return null; }

            Galvotec.Pos.Contracts.MultiBranch.MenuPackageEnvelope? env;
            try
            {
                // A JSON literal null deserializes to a null envelope rather than throwing, and is
                // caught by the format check below.
                env = System.Text.Json.JsonSerializer.Deserialize<
                    Galvotec.Pos.Contracts.MultiBranch.MenuPackageEnvelope>(text.Trim(), JsonOptions);
            }
            catch (System.Text.Json.JsonException)
            {
                error = Strings.Branch_PkgNotJson;
                return null;
            }

            if (env == null || env.Format != Galvotec.Pos.Contracts.MultiBranch.MenuPackageEnvelope.FormatV1)
            {
                // If the file is a branch report envelope instead of a menu package, the user gets
                // a specific "this is a report" message rather than the generic wrong-format one.
                error = env?.Format == Galvotec.Pos.Contracts.MultiBranch.BranchReportEnvelope.FormatV1
                    ? Strings.Branch_PkgIsReport
                    : Strings.Branch_PkgWrongFormat;
                return null;
            }
            // Only presence is checked here; an envelope with any of key id, signature or payload
            // blank is treated as unsigned.
            if (string.IsNullOrWhiteSpace(env.Kid) || string.IsNullOrWhiteSpace(env.Sig)
                || string.IsNullOrWhiteSpace(env.Payload))
            {
                error = Strings.Branch_PkgUnsigned;
                return null;
            }

            Galvotec.Pos.Contracts.MultiBranch.MenuPackagePayload? payload;
            try
            {
                // Base64UrlDecode throws FormatException on bad base64, and Deserialize throws
                // JsonException on bad UTF-8 JSON; both map to the same payload-invalid error,
                // while any other exception type propagates.
                payload = System.Text.Json.JsonSerializer
                    .Deserialize<Galvotec.Pos.Contracts.MultiBranch.MenuPackagePayload>(Base64UrlDecode(env.Payload), JsonOptions);
            }
            catch (System.Exception ex) when (ex is System.FormatException or System.Text.Json.JsonException)
            {
                error = Strings.Branch_PkgPayloadInvalid;
                return null;
            }
            // Only payload schema 1 is accepted; a different schema number is rejected the same
            // way as an unreadable payload.
            if (payload == null || payload.Schema != 1)
            {
                error = Strings.Branch_PkgPayloadInvalid;
                return null;
            }

            // The original envelope is kept alongside the summary so a later step can still use
            // the signed fields.
            return new MenuPackageInfo(
                env,
                payload.Version,
                payload.PackageId,
                payload.TenantId,
                payload.IssuedAt,
                payload.Note,
                payload.BranchCodes,
                payload.Categories.Count,
                payload.Products.Count,
                payload.ModifierGroups.Count,
                payload.PriceOverrides.Count);
        }

        /// <summary>İmzalanan JSON'ın byte serisini elde etmek için RFC 4648 base64url çözer.</summary>
        public static byte[] Base64UrlDecode(string s)
        {
            // RFC 4648 → base64 standart: 'url-safe' karakterleri aktarıp dolgu ekle.
            string std = s.Trim().Replace('-', '+').Replace('_', '/');
            // The outer % 4 keeps a length that is already a multiple of four from getting four
            // '=' characters. Example: length 22 gives 22 % 4 = 2 and (4 - 2) % 4 = 2 pads, while
            // length 24 gives (4 - 0) % 4 = 0.
            int pad = (4 - (std.Length % 4)) % 4;
            // A length leaving remainder 1 gets three pads and still fails in FromBase64String
            // with a FormatException, because no valid base64 has that length.
            if (pad > 0) std = std.PadRight(std.Length + pad, '=');
            return System.Convert.FromBase64String(std);
        }

        /// <summary>İmzalanan byte serisini zarfın <c>Payload</c> alanına yazmak için base64url kodlar (padding'siz).</summary>
        public static string Base64UrlEncode(byte[] bytes)
        {
            // This is the inverse of Base64UrlDecode. Example: byte 0x01 becomes "AQ==" in
            // standard base64, then "AQ" once the padding is trimmed.
            return System.Convert.ToBase64String(bytes)
                .TrimEnd('=')
                .Replace('+', '-')
                .Replace('/', '_');
        }

        /// <summary>Somut import raporundan önizleme satırları üretir (sıralı, sabit anahtarlar).</summary>
        public static System.Collections.Generic.IReadOnlyList<ImportPreviewRow> PreviewRows(
            Galvotec.Pos.Contracts.MultiBranch.MenuPackageImportResultDto r)
        {
            // The eight fixed rows always come first in this order, whatever the counts. Only
            // deactivated products are flagged, and only when the count is above zero.
            var rows = new System.Collections.Generic.List<ImportPreviewRow>
            {
                new(Strings.Branch_PrvCategoriesCreated, r.CategoriesCreated),
                new(Strings.Branch_PrvCategoriesUpdated, r.CategoriesUpdated),
                new(Strings.Branch_PrvProductsCreated, r.ProductsCreated),
                new(Strings.Branch_PrvProductsUpdated, r.ProductsUpdated),
                new(Strings.Branch_PrvProductsDeactivated, r.ProductsDeactivated, IsWarning: r.ProductsDeactivated > 0),
                new(Strings.Branch_PrvGroupsCreated, r.ModifierGroupsCreated),
                new(Strings.Branch_PrvGroupsUpdated, r.ModifierGroupsUpdated),
                new(Strings.Branch_PrvPriceOverrides, r.PriceOverridesApplied)
            };
            // Each warning becomes its own row after the fixed ones, with Count 0 and the warning
            // flag set.
            rows.AddRange(r.Warnings.Select(w => new ImportPreviewRow(w, 0, IsWarning: true)));
            return rows;
        }

        /// <summary>Sonuç özet metni (üst şerit için).</summary>
        public static string Summary(Galvotec.Pos.Contracts.MultiBranch.MenuPackageImportResultDto r)
            => string.Format(Strings.Branch_PrvSummary,
                r.ProductsCreated + r.CategoriesCreated + r.ModifierGroupsCreated,
                r.ProductsUpdated + r.CategoriesUpdated + r.ModifierGroupsUpdated,
                r.ProductsDeactivated);
    }

    // ============================================================
    // DIŞA AKTARMA — Tabloların CSV (Excel açar) ve Excel XML oluşturucusu.
    // CSV için ';' ayırıcı ve UTF-8 BOM kullanılır.
    // ============================================================

    /// <summary>Dışa aktarım için başlık + satır matrisi.</summary>
    public sealed record ExportTable(string Title,
        System.Collections.Generic.IReadOnlyList<string> Headers,
        System.Collections.Generic.IReadOnlyList<System.Collections.Generic.IReadOnlyList<object?>> Rows);

    /// <summary>
    /// Both formats take the same ExportTable. CellText gives the display text for CSV and for
    /// non-numeric Excel cells, while numeric Excel cells bypass it.
    /// </summary>
    public static class TableExporter
    {
        /// <summary>
        /// Headers are already strings and only pass through Csv quoting. Row values pass through
        /// CellText first and then through Csv.
        /// </summary>
        public static string ToCsv(ExportTable t)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine(string.Join(';', t.Headers.Select(Csv)));
            foreach (var row in t.Rows) sb.AppendLine(string.Join(';', row.Select(v => Csv(CellText(v)))));
            return sb.ToString();
        }

        /// <summary>UTF-8 BOM'lü baytlar — Excel'in Türkçe karakterleri doğru okuması için.</summary>
        public static byte[] ToCsvBytes(ExportTable t)
        {
            // The three-byte UTF-8 preamble is prepended to the encoded text; GetBytes itself adds
            // no BOM.
            var pre = System.Text.Encoding.UTF8.GetPreamble();
            return pre.Concat(System.Text.Encoding.UTF8.GetBytes(ToCsv(t))).ToArray();
        }

        /// <summary>
        /// A value is quoted only when it contains the separator, a quote or a line break, and
        /// inner quotes are doubled. Example: a;b becomes "a;b", and say "x" becomes "say ""x""".
        /// </summary>
        static string Csv(string s)
            => s.IndexOfAny(new[] { ';', '"', '\n', '\r' }) >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;

        // Excel'in tarihi tarih olarak tanıması için ISO (yyyy-MM-dd), sayıları gösterim biçimiyle.
        public static string CellText(object? v) => v switch
        {
            decimal d => d.ToString("N2", Money.Turkish),
            double dd => dd.ToString("N2", Money.Turkish),
            int i => i.ToString(Money.Turkish),
            long l => l.ToString(Money.Turkish),
            System.DateOnly d => d.ToString("yyyy-MM-dd", Money.Turkish),
            System.DateTimeOffset o => o.ToLocalTime().ToString("yyyy-MM-dd HH:mm", Money.Turkish),
            System.DateTime dt => dt.ToString("yyyy-MM-dd HH:mm", Money.Turkish),
            bool b => b ? Strings.Common_Yes : Strings.Common_No,
            null => string.Empty,
            _ => v.ToString() ?? string.Empty
        };

        /// <summary>
        /// Excel'in okuduğu SpreadsheetML XML.
        /// Sayılar hücre tipine göre yazılır (decimal/int/long/double = sayı, diğerleri = String).
        /// </summary>
        public static string ToExcelXml(ExportTable t)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n");
            sb.Append(baa.gaz.aAI());
            sb.Append(baa.gaz.aAi());
            // Sayfa adı en fazla 31 karakter (Excel sınırı) ve XML'e uygun kaçışlı.
            string sheetName = new string(t.Title.Where(c => !baa.gaz.BaE().Contains(c)).Take(31).ToArray());
            // If filtering removes every character of the title, the sheet is named Sheet1.
            sb.Append(baa.gaz.aAJ()).Append(Xml(sheetName.Length == 0 ? "Sheet1" : sheetName)).Append(baa.gaz.aAK());
            foreach (string h in t.Headers)
                sb.Append(baa.gaz.aAk()).Append(Xml(h)).Append(baa.gaz.aAL());
            sb.Append("</Row>");
            foreach (var row in t.Rows)
            {
                sb.Append("<Row>");
                foreach (object? v in row)
                {
                    // Numeric types are written with the invariant culture so the decimal
                    // separator is always '.', unlike the culture-formatted N2 text that CellText
                    // produces for CSV.
                    string? num = v is decimal dd ? dd.ToString(System.Globalization.CultureInfo.InvariantCulture)
                        : v is int ii ? ii.ToString(System.Globalization.CultureInfo.InvariantCulture)
                        : v is long ll ? ll.ToString(System.Globalization.CultureInfo.InvariantCulture)
                        : v is double ddd ? ddd.ToString(System.Globalization.CultureInfo.InvariantCulture)
                        : null;
                    // Any other value, including null, becomes a String cell holding its CellText,
                    // escaped for XML.
                    if (num != null)
                        sb.Append(baa.gaz.aAm()).Append(num).Append(baa.gaz.aAL());
                    else
                        sb.Append("<Cell><Data ss:Type=\"String\">").Append(Xml(CellText(v))).Append(baa.gaz.aAL());
                }
                sb.Append("</Row>");
            }
            sb.Append(baa.gaz.aAn());
            return sb.ToString();
        }

        /// <summary>
        /// Every character that is not a letter or digit becomes '-', and leading and trailing
        /// dashes are trimmed before the date is appended.
        /// </summary>
        public static string SafeFileName(string title, System.DateOnly date)
        {
            // The loop repeats the replacement until the searched text no longer occurs, because a
            // single Replace pass can leave new occurrences behind.
            string s = new string(title.Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray()).Trim('-');
            while (s.Contains(baa.gaz.Xh(), System.StringComparison.Ordinal)) s = s.Replace(baa.gaz.Xh(), baa.gaz.YC(), System.StringComparison.Ordinal);
            return s + baa.gaz.YC() + date.ToString("yyyy-MM-dd");
        }

        /// <summary>
        /// SecurityElement.Escape turns &lt;, &gt;, &amp;, " and ' into entities; its null result
        /// for null input becomes an empty string.
        /// </summary>
        internal static string Xml(string s) => System.Security.SecurityElement.Escape(s) ?? string.Empty;
    }
}
