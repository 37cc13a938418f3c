namespace Galvotec.Pos.Licensing;

/// <summary>
/// The licence's fiscal (yazarkasa) link at the evaluation time. Legacy: the licence carries no link
/// end date, so the link never counts down. Active: the link may drive the fiscal device.
/// </summary>
public sealed record FiscalLinkState(
    bool Active,
    bool Legacy,
    DateTime? Until,
    FiscalLinkBasis Basis,
    int Devices,
    bool EDocumentSuspended);

public static class FiscalLinkPolicy
{
    /// <summary>
    /// Null when the evaluated modules hold no fiscal module, so no link exists. A trial never has
    /// an active link.
    /// </summary>
    public static FiscalLinkState? Evaluate(LicensePayload license, IReadOnlyCollection<LicenseModule> modules, DateTime trustedNow, bool isTrial)
    {
        if (!modules.Contains(LicenseModule.FiscalDevice))
        {
            return null;
        }

        var fs = license.FiscalServices ?? FiscalServices.None;
        var legacy = fs.LinkUntil is null;
        return new FiscalLinkState(
            Active: !isTrial && (legacy || trustedNow < fs.LinkUntil),
            Legacy: legacy,
            Until: fs.LinkUntil,
            Basis: fs.LinkBasis,
            Devices: fs.LinkDevices,
            EDocumentSuspended: fs.EDocument == EDocumentServiceStatus.Suspended);
    }

    /// <summary>
    /// A closed link, or one ending within the renewal warning window, gives a warning; a legacy link
    /// never does.
    /// </summary>
    public static string? Warning(FiscalLinkState? link, DateTime trustedNow)
    {
        if (link is not { Legacy: false, Until: { } until })
        {
            return null;
        }

        if (!link.Active)
        {
            return "Yazar kasa bağlantısının süresi doldu; fiş kesilemez.";
        }

        var days = (int)Math.Ceiling((until - trustedNow).TotalDays);
        return days <= Evaluation.LicenseTermPolicy.RenewalWarningDays
            ? string.Format(System.Globalization.CultureInfo.InvariantCulture, "Yazar kasa bağlantısının bitmesine {0} gün kaldı.", days)
            : null;
    }
}
