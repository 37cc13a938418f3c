using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Licensing;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Infrastructure;
using Galvotec.Pos.Desktop.Services.Api;
using Microsoft.Extensions.Logging;

namespace Galvotec.Pos.Desktop.Services.Licensing;

/// <summary>
/// The store purchase/renewal/upgrade flow. The app itself never takes payment; it directs the
/// owner to the dealer contact shown in the message.
/// </summary>
public sealed class StorePurchaseFlow : IStorePurchaseFlow
{
    private readonly IPosApi api;
    private readonly ISessionContext session;
    private readonly IDialogService dialogs;
    private readonly ILicenseState license;
    private readonly IShellLauncher launcher;
    private readonly ILogger<StorePurchaseFlow> log;

    public StorePurchaseFlow(IPosApi api, ISessionContext session, IDialogService dialogs, ILicenseState license, IShellLauncher launcher, ILogger<StorePurchaseFlow> log)
    {
        this.api = api;
        this.session = session;
        this.dialogs = dialogs;
        this.license = license;
        this.launcher = launcher;
        this.log = log;
    }

    public StoreQuoteDto? LastQuote { get; private set; }

    /// <summary>
    /// Shows the dealer contact in a message; no purchase is made here.
    /// </summary>
    public async Task<bool> PurchaseAsync(Func<CancellationToken, Task<StoreQuoteDto>> quote, CancellationToken ct)
    {
        // A null contact shows the fallback message instead of the dealer line; the quote and
        // token are not used.
        var contact = DealerLicenseRules.DealerContact(license.Renewal);
        await dialogs.ShowMessageAsync(baa.gaz.BjS(), contact is null ? baa.gaz.BjT() : baa.gaz.Bjs() + contact, false);
        // Always false, since no purchase ever happens in the app.
        return false;
    }

    /// <summary>
    /// Manual "Check license now": refreshes the license from the server when signed in with
    /// settings rights, otherwise runs the anonymous status check.
    /// </summary>
    public async Task<LicenseCheckOutcome> CheckAsync(CancellationToken ct)
    {
        // Snapshot taken before Update so the change test compares old and new state; modules are
        // copied into a set so later updates cannot alter it.
        var before = (license.State, license.IsTrial, license.Modules is null ? null : license.Modules.ToHashSet());
        if (session.IsAuthenticated && session.Has(Permission.ManageSettings))
        {
            var status = await api.RefreshLicenseAsync(ct);
            license.Update(status);
            var modules = status.Modules.Select(m => m.Module).ToHashSet();
            // Missing earlier modules count as a change; otherwise module sets are compared
            // ignoring order.
            var changed = before.Item1 != status.State || before.Item2 != status.IsTrial
                || before.Item3 is null || !modules.SetEquals(before.Item3);
            // Accessible when the server allows either selling or viewing data.
            return new(changed, status.Capabilities.CanSell || status.Capabilities.CanViewData,
                status.IsTrial, modules, status.Message);
        }
        // The anonymous check returns no module list, so modules are reported as null and only
        // state and trial flag decide Changed.
        var result = await api.CheckLicenseAsync(ct);
        license.Update(result.License);
        return new LicenseCheckOutcome(
            before.Item1 != result.License.State || before.Item2 != result.License.IsTrial,
            result.License.IsAccessible,
            result.License.IsTrial,
            null,
            result.Message);
    }

    /// <summary>
    /// Opens the trial purchase page, only when its URL is trusted.
    /// </summary>
    public bool OpenTrialPurchasePage()
    {
        var url = license.PurchaseUrl;
        // A URL that fails the trust check, including null, is never opened; the caller gets
        // false.
        if (!TrialRules.IsTrustedUrl(url)) return false;
        launcher.Open(url!);
        return true;
    }
}
