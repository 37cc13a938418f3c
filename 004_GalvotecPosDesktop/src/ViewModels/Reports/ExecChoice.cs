namespace Galvotec.Pos.Desktop.ViewModels.Reports;

/// <summary>
/// One executive filter-choice entry — a report value paired with the label
/// the operator sees.
/// </summary>
public sealed record ExecChoice<T>(T Value, string Text)
{
    /// <inheritdoc />
    public override string ToString() => Text;
}
