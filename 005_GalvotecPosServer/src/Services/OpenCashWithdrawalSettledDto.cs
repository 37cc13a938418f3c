/*
 * Positional record carrying a Guid and three decimal amounts, Spent, Returned and Extra.
 */
namespace Galvotec.Pos.Server.Services;

public sealed record OpenCashWithdrawalSettledDto(
    Guid Id,
    decimal Spent,
    decimal Returned,
    decimal Extra);
