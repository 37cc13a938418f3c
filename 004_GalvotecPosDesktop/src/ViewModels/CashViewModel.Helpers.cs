/*
 * Helpers for the cash page: a fixed list of note and coin values for counting, count-row
 * creation, the day-close step status, and escaping of CSV cells.
 */
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Cash;
using Galvotec.Pos.Contracts.Reports;
using Galvotec.Pos.Desktop.Domain.Pdf;

namespace Galvotec.Pos.Desktop.ViewModels;

/// <summary>
/// Kasa Yönetimi.
/// </summary>
public sealed partial class CashViewModel : PageViewModel
{
    /// <summary>
    /// Values run from largest to smallest.
    /// </summary>
    public static readonly IReadOnlyList<decimal> Denominations =
        [200, 100, 50, 20, 10, 5, 1, 0.50m, 0.25m, 0.10m, 0.05m];

    /// <summary>
    /// Each row gets RecalcCount as its callback.
    /// </summary>
    private DenominationCountViewModel MakeDenomination(decimal d)
        => new(d, RecalcCount);

    private CancellationToken Ct() => PageToken;
    private Task Reload() => LoadAsync();

    private string DayCloseStepState(DayCloseStep s)
        => DayCloseStep == DayCloseStep.Summary || s < DayCloseStep
            ? "Done"
            : s == DayCloseStep ? "Current" : "Todo";

    // CSV hücresi: formül olarak yorumlanabilecek ilk karakter kaçırılır, tırnaklar ikilenir.
    internal static string CsvField(string v)
    {
        if (v.Length > 0 && "=+-@".Contains(v[0]))
            v = "'" + v;
        return "\"" + v.Replace("\"", "\"\"") + "\"";
    }

    private sealed record ReceiverChoice(Guid? Id, string Name, string Detail);
}
