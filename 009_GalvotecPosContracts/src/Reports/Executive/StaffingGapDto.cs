/*
 * Describes a staffing shortfall over a slot range on one weekday, with display text.
 */
namespace Galvotec.Pos.Contracts.Reports.Executive;

public sealed record StaffingGapDto(
    int Weekday,
    int FromSlot,
    int ToSlot,
    int Recommended,
    double Actual,
    int Missing,
    string Text);
