/*
 * Collects relative store API paths and checks checkout links: a URL passes only if it is
 * absolute, uses HTTPS, and has a host equal to a listed host or a subdomain of one.
 */
namespace Galvotec.Pos.Server.Integration.Licensing;

public static class StoreRoutes
{
    public const string Modules = "/api/store/modules";
    public const string ModuleQuote = "/api/store/modules/quote";
    public const string RenewalQuote = "/api/store/renewal/quote";
    public const string UpgradeQuote = "/api/store/upgrade/quote";

    public static IReadOnlyList<string> TrustedHosts { get; } = ["store.example", "checkout.store.example"];

    public static bool IsTrustedCheckoutUrl(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? u)) return false;
        if (u.Scheme != Uri.UriSchemeHttps) return false;
        // Matching on "." plus the host blocks lookalikes: evilstore.example fails, while
        // pay.store.example passes.
        return TrustedHosts.Any(h => u.Host.Equals(h, StringComparison.OrdinalIgnoreCase) ||
                                     u.Host.EndsWith("." + h, StringComparison.OrdinalIgnoreCase));
    }
}
