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
    /// <summary>
    /// Appends the filter fields in a fixed order, then the extra pairs; any null or empty value is
    /// left out, and if every value is empty the result is an empty string with no '?'.
    /// </summary>
    public static string Build(ExecReportFilter f, params (string Key, string? Value)[] extra)
    {
        var sb = new StringBuilder();
        void AppendParam(string key, string? value)
        {
            if (string.IsNullOrEmpty(value)) return;
            // The first parameter written gets '?' and every later one gets '&'; only values are
            // escaped, so keys are expected to be URL-safe already.
            sb.Append(sb.Length == 0 ? '?' : '&').Append(key).Append('=').Append(Uri.EscapeDataString(value));
        }

        // Invariant culture keeps the date text the same whatever the machine's regional settings
        // are.
        AppendParam(Ui_Texts.dogrulandiNotu, f.From.ToString(Ui_Texts.AA, CultureInfo.InvariantCulture));
        AppendParam(Ui_Texts.receipts, f.To.ToString(Ui_Texts.AA, CultureInfo.InvariantCulture));
        AppendParam(Ui_Texts.cancelled, f.Compare.ToString());
        AppendParam(Ui_Texts.AAFM, f.Granularity.ToString());
        AppendParam(Ui_Texts.fastLogin_ErrorText, f.AreaId?.ToString());
        AppendParam(Ui_Texts.AAFN, f.CategoryId?.ToString());
        AppendParam(Ui_Texts.AAFO, f.UserId?.ToString());
        AppendParam(Ui_Texts.callback, f.PaymentType?.ToString());
        AppendParam(Ui_Texts.AAFP, f.FromHour?.ToString(CultureInfo.InvariantCulture));
        AppendParam(Ui_Texts.AAFQ, f.ToHour?.ToString(CultureInfo.InvariantCulture));
        // Extra pairs follow the same skip rule, and a key that repeats a filter key is written a
        // second time.
        foreach (var (k, v) in extra) AppendParam(k, v);
        return sb.ToString();
    }
}
