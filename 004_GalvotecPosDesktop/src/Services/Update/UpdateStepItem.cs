namespace Galvotec.Pos.Desktop.Services.Update;

/// <summary>One line of the update progress screen: a step, its text and its state.</summary>
public sealed partial class UpdateStepItem(UpdateStep step, string text) : ObservableObject
{
    public UpdateStep Step { get; } = step;

    public string Text { get; } = text;

    [ObservableProperty]
    private UpdateStepState state;
}
