/*
 * Defines a format choice (Id, Name) and an observable row that pairs a selected format with
 * editable prefix text.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

public sealed record ScaleFormatChoice(string Id, string Name);

public sealed partial class ScaleRuleRow : ObservableObject
{
    [ObservableProperty] private ScaleFormatChoice? _format;
    [ObservableProperty] private string _prefixes = string.Empty;
}
