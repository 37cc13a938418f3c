using Galvotec.Pos.Desktop.Domain;

namespace Galvotec.Pos.Desktop.Services;

public sealed partial class LicenseState
{
    /// <summary>Grace days are known only while the licence is in its grace period.</summary>
    public bool ShowGraceBand => GraceDaysLeft is not null;

    /// <summary>The licence renews through a dealer (a renewal date is known).</summary>
    private bool UsesRenewal => Renewal?.RenewsAt is not null;

    /// <summary>Selling is held back because the fiscal device's link is closed.</summary>
    public bool CraftFiscalRestricted => FiscalDeviceClosed;
}
