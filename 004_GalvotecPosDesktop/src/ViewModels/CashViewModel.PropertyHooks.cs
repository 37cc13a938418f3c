/*
 * Keeps the cash page in step when its observable properties change: the draft count and note
 * follow the inputs, and dependent display values are refreshed.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using Galvotec.Pos.Contracts.Cash;
using Galvotec.Pos.Contracts.Reports;

namespace Galvotec.Pos.Desktop.ViewModels
{
    public sealed partial class CashViewModel : PageViewModel
    {
        partial void OnCountedTotalChanged(decimal value)
        {
            // Per-denomination counts are copied into the draft only when denominations are in
            // use.
            if (!DcUseDenominations) return;
            foreach (DenominationCountViewModel vm in Counts)
                _draft.Denominations[vm.Denomination] = vm.Count;
            NotifyCount();
        }

        /// <summary>
        /// CloseSummaryText derives from CloseResult, so its change is raised here.
        /// </summary>
        partial void OnCloseResultChanged(CashSessionDto? value) => OnPropertyChanged(nameof(CloseSummaryText));

        partial void OnXReportChanged(EndOfDayReportDto? value)
        {
            // A null report leaves PavoRun unchanged.
            if (value is not null) PavoRun = value.FiscalReconciliation;
        }

        partial void OnDayCloseStepChanged(DayCloseStep value) => RebuildSteps();

        partial void OnDcUseDenominationsChanged(bool value) => _draft.UseDenominations = value;

        partial void OnDcNoteChanged(string value) => _draft.Note = value;

        partial void OnShowAdvancedChanged(bool value) => OnPropertyChanged(nameof(ShowManualOpen));
    }
}
