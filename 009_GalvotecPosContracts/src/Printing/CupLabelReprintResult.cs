/*
 * Carries the number of cup labels produced by a label reprint.
 */
namespace Galvotec.Pos.Contracts.Printing;

public sealed record CupLabelReprintResult(int LabelCount);
