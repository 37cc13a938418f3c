/*
 * Carries one quote: its kind, optional module or edition, the amount and currency, an optional
 * period end, and a checkout link with an optional expiry.
 */
namespace Galvotec.Pos.Server.Integration.Licensing;

/// <summary>
/// Ценова сметка от лицензния сървър.
/// </summary>
public sealed record StoreCloudQuote
{
    public string Kind { get; init; } = "";
    public string? Module { get; init; }
    public string? Edition { get; init; }
    public string? Title { get; init; }
    public decimal Amount { get; init; }
    public string Currency { get; init; } = "";
    public DateTime? PeriodEndsAt { get; init; }
    public string? Description { get; init; }
    /// <summary>
    /// Defaults to empty, which StoreRoutes.IsTrustedCheckoutUrl rejects because it is not an
    /// absolute URI.
    /// </summary>
    public string CheckoutUrl { get; init; } = "";
    public DateTime? CheckoutExpiresAt { get; init; }
}
