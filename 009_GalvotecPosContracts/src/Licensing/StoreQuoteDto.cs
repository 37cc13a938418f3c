/*
 * Immutable record for a priced quote: amount, currency, optional module or edition, and an
 * optional checkout link with its expiry.
 */
namespace Galvotec.Pos.Contracts.Licensing;

public sealed record StoreQuoteDto(
    StoreQuoteKind Kind,
    LicensedModule? Module,
    string? Edition,
    string Title,
    decimal Amount,
    string Currency,
    DateTime? PeriodEndsAt,
    string? Description,
    string? CheckoutUrl,
    DateTime? CheckoutExpiresAt);
