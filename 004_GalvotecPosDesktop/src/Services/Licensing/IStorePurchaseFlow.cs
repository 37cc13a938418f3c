using Galvotec.Pos.Contracts.Licensing;

namespace Galvotec.Pos.Desktop.Services.Licensing;

/// <summary>The store purchase, renewal and licence check flow.</summary>
public interface IStorePurchaseFlow
{
    StoreQuoteDto? LastQuote { get; }

    Task<bool> PurchaseAsync(Func<CancellationToken, Task<StoreQuoteDto>> quote, CancellationToken ct);

    Task<LicenseCheckOutcome> CheckAsync(CancellationToken ct);

    bool OpenTrialPurchasePage();
}
