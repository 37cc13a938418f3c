namespace Galvotec.Pos.Desktop.ViewModels.Reports;

/// <summary>
/// One executive filter-choice entry — a report value paired with the label
/// the operator sees.
/// </summary>
public sealed record ExecChoice<T>(T Value, string Text)
{
    /// <summary>Filtre uygulanmayan "Tümü" seçeneği (değeri varsayılan, nullable türlerde null).</summary>
    public static ExecChoice<T> All { get; } = new(default!, "Tümü");

    /// <inheritdoc />
    public override string ToString() => Text;
}
