using CommunityToolkit.Mvvm.Input;

namespace Galvotec.Pos.Desktop.ViewModels.Dialogs;

/// <summary>Seçim listesindeki tek bir basılabilir dal.</summary>
public sealed record ChoiceOption(int Index, string Text, bool IsPrimary, bool IsDanger);

/// <summary>
/// Birden fazla dalı olan, ama Tamam / İptal'e sığmayan bir son soru. Dönüş
/// <see cref="ChoiceOption.Index"/> değeridir; çağıran o indekse göre kendi işini yapar.
/// </summary>
public sealed partial class ChoiceDialogViewModel : DialogViewModel<int?>
{
    public ChoiceDialogViewModel(string title, string message, IReadOnlyList<string> choices,
        int primaryIndex, int? dangerIndex, string cancelText) : base(title)
    {
        Message = message;
        CancelText = cancelText;
        // Each option's Index is its position in choices, and this position is what the dialog
        // returns.
        Options = choices
            .Select((c, i) => new ChoiceOption(i, c, i == primaryIndex, i == dangerIndex))
            .ToList();
        PrimaryIndex = primaryIndex;
    }

    public string Message { get; }

    public string CancelText { get; }

    public IReadOnlyList<ChoiceOption> Options { get; }

    public int PrimaryIndex { get; }

    [RelayCommand]
    private void Choose(ChoiceOption? option)
    {
        // A null parameter from the view is ignored and the dialog stays open.
        if (option is not null)
        {
            Close(option.Index);
        }
    }

    /// <summary>
    /// Accepting through the default key returns the primary choice, not a cancel.
    /// </summary>
    public override void Accept() => Close(PrimaryIndex);
}
