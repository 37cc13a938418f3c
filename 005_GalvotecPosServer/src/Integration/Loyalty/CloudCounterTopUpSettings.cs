namespace Galvotec.Pos.Server.Integration.Loyalty;

/// <summary>
/// Cloud taraf <c>/api/loyalty/counter-topup/config</c> cevabının POS tarafındaki ayna kaydı.
/// </summary>
public sealed record CloudCounterTopUpSettings(
    bool Enabled,
    decimal MinAmount,
    decimal MaxAmount,
    decimal ManagerThreshold,
    decimal DailyLimitPerOperator,
    int DailyCountPerOperator,
    int MemberMaxPerHour,
    int VoidWindowMinutes,
    bool AllowCard,
    bool EarnsCampaigns);
