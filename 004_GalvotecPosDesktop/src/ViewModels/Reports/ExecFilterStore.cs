/*
 * Mutable holder for the shared filter state and a pending tab.
 */
using Galvotec.Pos.Contracts.Reports.Executive;

namespace Galvotec.Pos.Desktop.ViewModels.Reports;

public sealed class ExecFilterStore : IExecFilterStore
{
    /// <summary>
    /// Starts null, so it must be assigned before it is read.
    /// </summary>
    public ExecFilterState State { get; set; } = null!;
    public ExecReportTab? PendingTab { get; set; }
}
