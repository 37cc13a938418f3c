/*
 * Pairs a report preset with its display name, looked up once in the constructor, and carries a
 * selection flag that can be bound and observed.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Galvotec.Pos.Contracts.Reports.Executive;

namespace Galvotec.Pos.Desktop.ViewModels.Reports;

/// <summary>Bir periyot chip'i (Bugün/Bu Hafta/…).</summary>
public sealed partial class PresetChip : ObservableObject
{
    public PresetChip(ReportPreset preset)
    {
        Preset = preset;
        Name   = ReportPeriods.PresetName(preset);
    }

    public ReportPreset Preset { get; }
    public string Name { get; }

    /// <summary>
    /// The toolkit generates a public IsSelected property from this field, and that property raises
    /// change notifications.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;
}
