using System.ComponentModel;
using Galvotec.Pos.Contracts.Licensing;
using Galvotec.Pos.Desktop.Domain;

namespace Galvotec.Pos.Desktop.Services;

/// <summary>
/// What the app currently believes about the device's licence. A condition, not a
/// lock (#199): the shell never takes the login away from this - the code POSTs it,
/// branches on it, and asks this object what the write buttons should do. Nothing
/// downstream talks to the licencing service.
/// </summary>
public interface ILicenseState : INotifyPropertyChanged
{
    /// <summary>
    /// Update overloads set these from a raw code, the summary or the status dto; implementations
    /// raise PropertyChanged so bound views refresh.
    /// </summary>
    LicenseStateCode State { get; }
    string? Message { get; }
    /// <summary>True for Active and PendingOfflineSettlement: the till works.</summary>
    bool IsOperational { get; }
    /// <summary>Grace, Degraded, or Suspended: the gate narrows but the till stays usable.</summary>
    bool IsRestricted { get; }

    /// <summary>
    /// The live fact the chip family renders from (#461 LIC-035). Beside <see
    /// cref="State"/>, never replacing it: this object's users still need which
    /// condition is in force.
    /// </summary>
    LicenseBand Band { get; }

    /// <summary>The text shown for <see cref="Band"/>.</summary>
    string BandText { get; }

    /// <summary>True when <see cref="Band"/> is not Licensed - the one switch that
    /// decides whether condition chrome exists at all.</summary>
    bool ShowBand { get; }

    /// <summary>True for Owner and ShopAdmin - the only people who can fix a licence (#462).</summary>
    bool CanManage { get; }

    /// <summary>The modules the licence catalogues.</summary>
    IReadOnlySet<LicensedModule> Modules { get; }

    /// <summary>
    /// The advanced-report gate - the one outcome for 1019 and, from the same
    /// snapshot, for the client.
    /// </summary>
    bool CanAdvancedReport { get; }

    /// <summary>True once the module manifest is in hand AND the licence catalogues <paramref name="module"/>.</summary>
    bool HasModule(LicensedModule module);

    void Update(LicenseStateCode state, string? message, bool isOperational, bool isRestricted);
    void Update(LicenseSummaryDto summary);
    void Update(LicenseStatusDto status);

    /// <summary>
    /// Called for every ApiException the handler sees, so a 402/403 that arrives
    /// from any screen moves the indicator - the till does not wait to be asked. A
    /// non-licence code is ignored.
    /// </summary>
    void ObserveError(string code, string? detail);

    bool IsTrial { get; }
    int? TrialDaysLeft { get; }
    bool IsAccessible { get; }
    /// <summary>False but SALES/returns allowed: month-end into the OPENING read only.</summary>
    bool CanCloseOut { get; }
    int? GraceDaysLeft { get; }
    string? PurchaseUrl { get; }
    Guid? LicenseId { get; }
    LicenseBlockerKind Blocker { get; }
    bool ShowTrialBand { get; }
    string TrialBandText { get; }
    bool TrialBandUrgent { get; }
    bool ShowGraceBand { get; }
    string GraceBandText { get; }

    /// <summary>The NEAREST expiry, or the trial's end when that is nearer.</summary>
    int? MembershipDaysLeft => null;

    /// <summary>
    /// Precedes trial copy in MainViewModel (a shop mid-grace still gets "süre
    /// doluyor").
    /// </summary>
    bool ShowRenewalBand => false;
    /// <summary>GRC-027; empty exactly when <see cref="ShowRenewalBand"/> is false.</summary>
    string RenewalBandText => string.Empty;
    /// <summary>Only inside 3 days.</summary>
    bool RenewalBandUrgent => false;

    /// <summary>True once the fiscal link is closed.</summary>
    bool FiscalLinkClosed => false;
    /// <summary>Friendly notice text: days left, or the closed notice. Null = no fact.</summary>
    string? FiscalLinkNotice => null;
    /// <summary>Operator confirmed the notice.</summary>
    void DismissFiscalLinkNotice()
    {
    }

    /// <summary>True for a free plan. A paid plan must NOT read as free.</summary>
    bool IsFreePlan => false;

    /// <summary>The device-scoped closed-link notice. Null when no fact is in force.</summary>
    string? FiscalDeviceWarning => null;
    /// <summary>One place to ask "is THIS device's tax link dead".</summary>
    bool FiscalDeviceClosed => false;

    /// <summary>Recipe-cost editing is denied while cards stay usable, so the
    /// affordance must not lie.</summary>
    bool RecipeCostLocked => false;

    /// <summary>Plan notice text, or null when there is none.</summary>
    string? PlanNotice => null;

    /// <summary>The renewal record, or null when there is none.</summary>
    LicenseRenewalDto? Renewal => null;
    /// <summary>Days left until renewal, or null when unknown.</summary>
    int? RenewalDaysLeft => null;

    /// <summary>True when sales are locked by the licence.</summary>
    bool SalesLocked => false;
}
