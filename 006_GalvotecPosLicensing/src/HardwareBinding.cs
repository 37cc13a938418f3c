namespace Galvotec.Pos.Licensing;

/// <summary>
/// Donanım parmak izi bağlaması. <see cref="MinMatch"/> kadar bileşen eşleşmesi gerekir
/// (varsayılan 3).
/// </summary>
public sealed record HardwareBinding
{
    /// <summary>
    /// Number of entries in Components that must match; three unless the license sets it.
    /// </summary>
    public int MinMatch { get; init; } = 3;

    public IReadOnlyDictionary<string, string> Components { get; init; } =
        new Dictionary<string, string>();
}
