using System.Net.Http.Json;
using Galvotec.Pos.Contracts.Licensing;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Licensing;
using Galvotec.Pos.Licensing.Client;
using Galvotec.Pos.Licensing.Crypto;

namespace Galvotec.Pos.Server.Integration.Licensing;

/// <summary>
/// The licence store over the store HTTP client. Requests carry the device request signed by the
/// server licence; a checkout link is handed on only when it points at a trusted store host.
/// </summary>
public sealed class HttpStoreClient(HttpClient http, ServerLicense license, ILogger<HttpStoreClient> logger) : IStoreClient
{
    public async Task<StoreCatalog> GetModulesAsync(CancellationToken ct)
    {
        var cloud = await SendAsync<StoreCloudModules>(StoreRoutes.Modules, null, ct);
        var currency = cloud.Currency ?? MoneyMath.DefaultCurrency;
        var items = new List<StoreCatalogItem>();
        foreach (var m in cloud.Modules)
        {
            // Modules this build does not know are left out of the catalogue.
            if (!Enum.TryParse<LicenseModule>(m.Module, true, out var module) || !Enum.IsDefined(module))
                continue;
            items.Add(new StoreCatalogItem(module,
                string.IsNullOrWhiteSpace(m.DisplayName) ? ModuleCatalog.DisplayName(module) : m.DisplayName,
                m.Description ?? ModuleTexts.Description(module),
                m.AnnualPrice, m.Currency ?? currency, m.AnnualPriceGross));
        }
        return new StoreCatalog(items, currency);
    }

    public async Task<StoreQuoteDto> GetModuleQuoteAsync(LicenseModule module, CancellationToken ct)
        => ToDto(StoreQuoteKind.ModuleActivation,
            await SendAsync<StoreCloudQuote>(StoreRoutes.ModuleQuote, new { module = module.ToString() }, ct));

    public async Task<StoreQuoteDto> GetRenewalQuoteAsync(CancellationToken ct)
        => ToDto(StoreQuoteKind.LicenseUpgrade, await SendAsync<StoreCloudQuote>(StoreRoutes.RenewalQuote, new { }, ct));

    public async Task<StoreQuoteDto> GetUpgradeQuoteAsync(Edition edition, CancellationToken ct)
        => ToDto(StoreQuoteKind.LicenseUpgrade,
            await SendAsync<StoreCloudQuote>(StoreRoutes.UpgradeQuote, new { edition = edition.ToString() }, ct));

    private static StoreQuoteDto ToDto(StoreQuoteKind kind, StoreCloudQuote q)
    {
        LicensedModule? module = Enum.TryParse<LicensedModule>(q.Module, true, out var m) && Enum.IsDefined(m) ? m : null;
        var trusted = StoreRoutes.IsTrustedCheckoutUrl(q.CheckoutUrl);
        return new StoreQuoteDto(kind, module, q.Edition, q.Title ?? q.Module ?? q.Edition ?? kind.ToString(),
            q.Amount, q.Currency, q.PeriodEndsAt, q.Description,
            trusted ? q.CheckoutUrl : null, trusted ? q.CheckoutExpiresAt : null);
    }

    /// <summary>GET when there is no body, otherwise POST; both signed for the route.</summary>
    private async Task<T> SendAsync<T>(string route, object? body, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(body is null ? HttpMethod.Get : HttpMethod.Post, route.TrimStart('/'));
        if (body is not null)
            request.Content = JsonContent.Create(body, body.GetType(), options: CanonicalJson.Options);
        if (license.CreateSignedDeviceRequest(route) is { } signed)
            request.Headers.TryAddWithoutValidation(LicenseManager.DeviceRequestHeader, LicenseManager.EncodeDeviceRequestHeader(signed));

        HttpResponseMessage sent;
        try
        {
            sent = await http.SendAsync(request, ct);
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
        {
            logger.LogInformation("Store unreachable ({Type}).", ex.GetType().Name);
            throw new DomainException(ErrorCodes.StoreOffline);
        }

        using var response = sent;
        if (!response.IsSuccessStatusCode)
        {
            logger.LogInformation("Store answered {Status} on {Route}.", (int)response.StatusCode, route);
            throw new DomainException(ErrorCodes.StoreRequestFailed, (int)response.StatusCode);
        }
        return await response.Content.ReadFromJsonAsync<T>(CanonicalJson.Options, ct)
            ?? throw new DomainException(ErrorCodes.StoreRequestFailed);
    }
}
