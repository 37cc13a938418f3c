/*
 * Builds a URL query string from a report filter and any extra key/value pairs. Null or empty
 * values are skipped and each value is escaped. The first kept pair starts with '?' and the rest
 * with '&'.
 */
using System.Globalization;
using System.Text;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Reports.Executive;

namespace Galvotec.Pos.Desktop.Services.Api;

/// <summary>
/// Executive rapor query-string'lerinin tek kurallı üretimi. Boş/null
/// değerler atlanır, tarihler yerel DateOnly (UTC kayması yok), GUID ve enum
/// invariant.
/// </summary>
public static class ExecQuery
{
    public static string Build(ExecReportFilter f, params (string Key, string? Value)[] extra)
    {
        var sb = new StringBuilder();
        void AppendParam(string key, string? value)
        {
            if (string.IsNullOrEmpty(value)) return;
            // The separator is chosen from the buffer length, so a skipped value never leaves a
            // stray '&'. Keys are appended unescaped.
            sb.Append(sb.Length == 0 ? '?' : '&').Append(key).Append('=').Append(Uri.EscapeDataString(value));
        }

        // The fixed yyyy-MM-dd pattern with the invariant culture keeps the date text the same on
        // any machine locale.
        AppendParam("from", f.From.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        AppendParam("to", f.To.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        AppendParam("compare", f.Compare.ToString());
        AppendParam("granularity", f.Granularity.ToString());
        AppendParam("areaId", f.AreaId?.ToString());
        AppendParam("categoryId", f.CategoryId?.ToString());
        AppendParam("userId", f.UserId?.ToString());
        AppendParam("paymentType", f.PaymentType?.ToString());
        AppendParam("fromHour", f.FromHour?.ToString(CultureInfo.InvariantCulture));
        AppendParam("toHour", f.ToHour?.ToString(CultureInfo.InvariantCulture));
        // Extra pairs follow the filter fields in the given order and use the same empty-value
        // skip.
        foreach (var (k, v) in extra) AppendParam(k, v);
        return sb.ToString();
    }
}
