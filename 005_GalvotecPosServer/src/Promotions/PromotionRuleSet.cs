/*
 * Holds a branch's promotion rules, engine options and version. Each flag is true when at least
 * one rule uses the matching daily, staff, first-order or membership condition.
 */
using Galvotec.Pos.Core.Promotions;

namespace Galvotec.Pos.Server.Promotions;

public sealed record PromotionRuleSet(IReadOnlyList<PromotionRule> Rules, PromotionEngineOptions Options, string BranchCode, long Version)
{
    public bool NeedsDailyUsage => Rules.Any(r => r.MaxUsesPerDay > 0);
    public bool NeedsStaffUsage => Rules.Any(r => r.StaffDailyLimitCount > 0 || r.StaffDailyLimitAmount > 0);
    public bool NeedsCustomerHistory => Rules.Any(r => r.FirstOrderOnly);
    public bool NeedsMember => Rules.Any(r => r.RequiresLoyaltyMember);
}
