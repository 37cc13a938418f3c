using Galvotec.Pos.Delivery.Model;

namespace Galvotec.Pos.Delivery.Rules;

/// <summary>
/// Outcome of the auto accept / prep decision, returned as a value.
/// </summary>
public sealed record AutoAcceptDecision(
    bool ShouldAutoAccept,
    int PreparationMinutes,
    IReadOnlyList<string> Reasons);
