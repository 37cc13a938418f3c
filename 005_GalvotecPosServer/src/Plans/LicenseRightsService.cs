/*
 * Builds the usage table of license rights for a licensed server that is not on a trial. Each
 * right gets a used count, an allowed total, the amount carried over from the package rights and a
 * purchase link. UsageAsync reads the current license state and runs one grouped query over active
 * devices. It takes each total from the package rights, the plan limit service or the license's
 * module flags, and Row assembles each entry and adds an over-limit note. Null means no table: no
 * license, a trial, or a paid plan whose rights are not loaded.
 */
using Galvotec.Pos.Contracts.Licensing;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Data;
using Galvotec.Pos.Licensing;
using Galvotec.Pos.Server.Integration.Printing;
using Microsoft.EntityFrameworkCore;
using static Galvotec.Pos.Core.Common.DomainMessages;

namespace Galvotec.Pos.Server.Plans;

public sealed class LicenseRightsService
{
    private readonly Galvotec.Pos.Server.Integration.Licensing.ServerLicense _license;

    private readonly PlanLimitService _plans;

    private readonly PrintingHost _printing;

    /// <summary>
    /// Optional; when it is absent the fiscal row reports zero devices in use.
    /// </summary>
    private readonly Galvotec.Pos.Server.Integration.Fiscal.FiscalRuntime? _fiscal;

    public const string AccountUrl = "https://hesap.example/hesabim";

    public LicenseRightsService(
        Galvotec.Pos.Server.Integration.Licensing.ServerLicense license,
        PlanLimitService plans,
        PrintingHost printing,
        Galvotec.Pos.Server.Integration.Fiscal.FiscalRuntime? fiscal = null)
    {
        _license = license;
        _plans = plans;
        _printing = printing;
        _fiscal = fiscal;
    }

    public async Task<IReadOnlyList<LicenseRightUsageDto>?> UsageAsync(
        PosDbContext db, CancellationToken ct)
    {
        LicenseStatus current = _license.Current;
        if (current.License is null || current.IsTrial)
        {
            return null;
        }
        PackageRights? rights = _license.Rights;
        bool ucretsiz = _license.IsFreePlan;
        // A free plan goes on without package rights, and its totals fall back: desktops to 1,
        // printers to the plan limit or null, the rest to 0 or null.
        if (rights is null && !ucretsiz)
        {
            return null;
        }
        // Paid licenses link to the account page; a free plan prefers the trial purchase link and
        // uses the account page when that is null.
        string purchaseUrl = !ucretsiz
            ? AccountUrl
            : _license.TrialPurchaseUrl ?? AccountUrl;
        IReadOnlyDictionary<string, int> carried = rights?.Carried
            ?? new Dictionary<string, int>();
        // One grouped query counts active devices per kind, so each row's lookup below runs in
        // memory instead of querying once per kind.
        var devices = await db.Devices
            .AsNoTracking()
            .Where(d => d.IsActive)
            .GroupBy(d => d.Kind)
            .Select(g => new { g.Key, Count = g.Count() })
            .ToListAsync(ct);
        // A kind with no active device is missing from the grouping and counts as 0.
        int DeviceUsed(DeviceKind kind)
        {
            return devices.FirstOrDefault(d => d.Key == kind)?.Count ?? 0;
        }

        // Despite its name this computes a row's total: 0 when the given module is not licensed,
        // the limit when it is positive, otherwise null. Example: a licensed kitchen display
        // module with KitchenDisplays 0 gives null, and an unlicensed one gives 0 whatever the
        // limit.
        int? WaiterUsed(LicenseModule? module, int limit)
        {
            if (module is not null
                && !_license.Has(module.Value))
            {
                return 0;
            }
            return limit > 0
                ? limit
                : null;
        }

        // The admin seat and delivery rows have a null used count, so they never get an over-limit
        // note. The printer total takes the plan limit first and uses the package value only when
        // that limit is null. The fiscal row counts 1 in use only when the fiscal runtime runs in
        // device mode and the module is licensed.
        return new List<LicenseRightUsageDto>
        {
            Row(LicenseCodes.RightDevices,
                L(54),
                DeviceUsed(DeviceKind.Desktop),
                rights?.Desktops > 0
                    ? rights.Desktops
                    : ucretsiz
                        ? 1
                        : null,
                carried, purchaseUrl,
                L(10)),
            Row(LicenseCodes.RightWaiterTerminals,
                L(76),
                DeviceUsed(DeviceKind.Kiosk),
                WaiterUsed(LicenseModule.WaiterTerminal, rights?.WaiterTerminals ?? 0),
                carried, purchaseUrl,
                L(57)),
            Row(LicenseCodes.RightAdminSeats,
                L(37),
                null,
                WaiterUsed(LicenseModule.OwnerApp, rights?.OwnerApps ?? 0),
                carried, purchaseUrl,
                L(37)),
            Row(LicenseCodes.RightPrinters,
                L(79),
                Galvotec.Pos.Server.Integration.Printing.PrinterQuota
                    .PhysicalCount(_printing.Settings),
                _plans.PrinterLimit
                    ?? (rights?.Printers > 0
                        ? rights.Printers
                        : null),
                carried, purchaseUrl,
                L(38)),
            Row(LicenseCodes.RightFiscalDevices,
                L(58),
                _fiscal?.EffectiveMode == Galvotec.Pos.Contracts.Connections.FiscalMode.Device
                && _license.Has(LicenseModule.FiscalDevice)
                    ? 1
                    : 0,
                WaiterUsed(LicenseModule.FiscalDevice, rights?.FiscalDevices ?? 0),
                carried, purchaseUrl,
                L(15)),
            Row(LicenseCodes.RightKdsDisplays,
                L(11),
                DeviceUsed(DeviceKind.KitchenDisplay),
                WaiterUsed(LicenseModule.KitchenDisplay, rights?.KitchenDisplays ?? 0),
                carried, purchaseUrl,
                L(55)),
            Row(LicenseCodes.RightDelivery,
                L(59),
                null,
                WaiterUsed(LicenseModule.Delivery, rights?.DeliveryChannels ?? 0),
                carried, purchaseUrl,
                L(2))
        };
    }

    /// <summary>
    /// Numbered hidden strings of the rights rows. Their texts are not recovered: each returns its
    /// own name, "L" followed by the number.
    /// </summary>
    private static string L(int id) => nameof(L) + id.ToString(System.Globalization.CultureInfo.InvariantCulture);

    private static LicenseRightUsageDto Row(
        string type, string title, int? used, int? total,
        IReadOnlyDictionary<string, int> carried, string purchaseUrl,
        string noun)
    {
        // The note is built only when both counts are known and used exceeds total. It joins the
        // hidden strings with total, noun, used and noun, so used 3 and total 2 embed 2 before 3.
        string? note = used is not null && total is not null && used.Value > total.Value
            ? L(42) + total.Value + L(2) + noun + L(28) + used.Value + L(51) + noun + L(53)
            : null;
        // The carried amount is the value stored under this row's type code, or 0 when the code is
        // absent.
        return new(
            type, title, used, total,
            carried.TryGetValue(type, out int first) ? first : 0,
            purchaseUrl, note);
    }
}
