using System.Net;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Auth;
using Galvotec.Pos.Contracts.Backup;
using Galvotec.Pos.Contracts.CustomerDisplay;
using Galvotec.Pos.Contracts.Delivery;
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Contracts.Floor;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Contracts.Licensing;
using Galvotec.Pos.Contracts.MultiBranch;
using Galvotec.Pos.Contracts.Loyalty;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Printing;
using Galvotec.Pos.Contracts.Reports.Executive;
using Galvotec.Pos.Contracts.Settings;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Services.Api;
using ell = Galvotec.Pos.Desktop.Services.Demo.DemoPosApi.DemoOrder;

namespace Galvotec.Pos.Desktop.Services.Demo;

public sealed partial class DemoPosApi : IPosApi, IMenuBoardApi
{
    private IReadOnlyList<LoginUserDto> GetLoginUsers()
        => yrk.Values
            .Where(u => u.yyd)
            .OrderBy(u => u.yyb)
            .Select(u => new LoginUserDto(u.A, u.yyb, yrl[u.yyc].yyg))
            .ToList();

    private SecuritySettingsDto GetSecuritySettings()
    {
        A(Permission.ManageSettings, null, false);
        return SecuritySettings;
    }

    private ScaleBarcodeSettingsDto GetScaleBarcodeSettings()
    {
        A(Permission.ManageSettings, null, false);
        // Falls back to the standard defaults while no scale barcode settings are stored.
        return ykz ?? ScaleBarcodeStandard.Default;
    }

    private IReadOnlyList<CategoryDto> GetCategories()
        => yrf.Values.OrderBy(c => c.SortOrder).ToList();

    private IReadOnlyList<ProductDto> GetProducts()
        => yrg.Values.OrderBy(p => p.SortOrder).ThenBy(p => p.Name).ToList();

    private IReadOnlyList<TaxRateDto> GetTaxRates()
        => yre.Values.ToList();

    private IReadOnlyList<ModifierGroupDto> GetModifierGroups()
        => yrh.Values.OrderBy(g => g.SortOrder).ToList();

    private FloorDto GetFloor()
    {
        i();
        return new FloorDto(
            yri.Values
                .Where(a => a.IsActive)
                .OrderBy(a => a.SortOrder)
                .Select(area => area with
                {
                    Tables = yrj.Values
                        .Where(t => t.a == area.Id && t.yyo)
                        .OrderBy(t => t.yyn)
                        .Select(t => A(A(t)))
                        .ToList()
                })
                .ToList(),
            false);
    }

    private CupLabelSettingsDto GetCupLabelSettings()
    {
        A(Permission.ManageSettings, null, false);
        return yla;
    }

    private CupLabelRuntimeDto GetCupLabelRuntime()
    {
        i();
        CupLabelSettingsDto settings = yla;
        // When cup labels are disabled the product list is not built at all.
        if (!settings.Enabled)
            return CupLabelRuntimeDto.Disabled;
        return new CupLabelRuntimeDto(
            true,
            settings.AskCustomerName,
            yrg.Values
                .Where(p => settings.IsLabeled(p.Id, p.CategoryId))
                .Select(p => p.Id)
                .ToList());
    }

    private CustomerDisplayConfigDto GetCustomerDisplayConfig()
    {
        i();
        return K();
    }

    private BackupIntegrityDto VerifyBackupIntegrity()
    {
        A(Permission.ManageSettings, null, false);
        return DemoIntegrity;
    }

    private BackupIntegrityDto AcknowledgeBackupIncident()
    {
        A(Permission.ManageSettings, null, false);
        if (DemoIntegrity is not null)
            DemoIntegrity = DemoIntegrity with { RecoveryState = null, RecoveryMessage = null };
        return DemoIntegrity;
    }

    private ModifierGroupDto GetModifierGroup(Guid id) => yrh[id];

    private IReadOnlyList<TableDto> GetHiddenTables()
    {
        A(Permission.ManageFloor, null, false);
        return yrj.Values
            .Where(t => !t.yyo && ylm.Contains(t.A))
            .OrderBy(t => t.yyn)
            .ThenBy(t => t.yyl)
            .Select(t => A(t))
            .ToList();
    }

    private ExecReportSettingsDto GetExecReportSettings()
    {
        A(Permission.ViewReports, null, false);
        return yln;
    }

    private ExecFilterOptionsDto GetExecFilterOptions()
    {
        A(Permission.ViewReports, null, false);
        // With the empty-options flag set, the three lists are empty, but the remaining values are
        // still filled so callers can rely on them.
        if (EmptyExecFilterOptions)
        {
            return new ExecFilterOptionsDto(
                Array.Empty<FilterOptionDto>(),
                Array.Empty<FilterOptionDto>(),
                Array.Empty<FilterOptionDto>(),
                ykq, 5, N());
        }

        return new ExecFilterOptionsDto(
            yri.Values.OrderBy(a => a.SortOrder).Select(a => new FilterOptionDto(a.Id, a.Name)).ToList(),
            yrf.Values.OrderBy(c => c.SortOrder).Select(c => new FilterOptionDto(c.Id, c.Name)).ToList(),
            yrk.Values.OrderBy(u => u.yyb, StringComparer.CurrentCulture).Select(u => new FilterOptionDto(u.A, u.yyb)).ToList(),
            ykq, 5, N());
    }

    private void EnsureInventoryAccess()
    {
        A(Permission.ViewReports, null, false);
        if (!InventoryActive)
            throw A(baa.gaz.QM(), baa.gaz.awv(), HttpStatusCode.Forbidden);
    }

    internal static string FormatAmount(decimal value)
        => Math.Round(value, 2).ToString(baa.gaz.aEp(), ylt);

    private IReadOnlyList<DeliveryCourierDto> GetDeliveryCouriers()
    {
        B(LicensedModule.Delivery);
        i();
        W();
        return ylw.ToList();
    }

    private BranchSyncStatusDto GetBranchSyncStatus()
    {
        B(false);
        return O();
    }

    private BranchSyncStatusDto SyncBranch()
    {
        B(false);
        BranchSyncs++;
        ylz = DateTimeOffset.Now;
        // The second timestamp and the clear run only when entries are queued, so syncing with an
        // empty queue only updates the first timestamp.
        if (ymb.Count > 0)
        {
            yma = DateTimeOffset.Now;
            ymb.Clear();
        }
        return O();
    }

    private PendingMenuPackageDto? GetPendingMenuPackage()
    {
        B(false);
        string? path = ylx;
        // An unset path and an unreadable package both count as no pending package, so callers get
        // null rather than an error.
        MenuPackageInfo? package = path is null ? null : MenuPackageReader.TryRead(path, out _);
        if (package is null)
            return null;

        MenuPackageImportResultDto? preview = null;
        string? error = null;
        // A failing dry run does not fail the whole call: the error detail is returned next to a
        // null preview so the pending package can still be shown.
        try
        {
            preview = A(new ImportMenuPackageRequest { Package = package.Envelope, DryRun = true });
        }
        catch (ApiException ex)
        {
            error = ex.Detail;
        }
        return new PendingMenuPackageDto(package.PackageId, package.Version, package.IssuedAt, yly ?? DateTimeOffset.Now, preview, error, null, null);
    }

    private MenuPackageImportResultDto ApplyPendingMenuPackage()
    {
        B(true);
        string? path = ylx;
        MenuPackageInfo? package = path is null ? null : MenuPackageReader.TryRead(path, out _);
        // Applying with nothing pending is reported as not found, unlike the read, which returns
        // null.
        if (package is null)
            throw A(baa.gaz.aIm(), baa.gaz.awW(), HttpStatusCode.NotFound);

        MenuPackageImportResultDto result = A(new ImportMenuPackageRequest { Package = package.Envelope, DryRun = false });
        // The pending package is cleared only after a non-dry-run import returns; if the import
        // throws, the path stays set so the package can be retried or discarded.
        ylx = null;
        return result;
    }

    private void DiscardPendingMenuPackage()
    {
        B(false);
        ylx = null;
    }

    private FiscalStatusDto GetFiscalStatus()
    {
        i();
        bool configured = FiscalScenario != DemoFiscalScenario.NotConfigured;
        // Health has three states: NotConfigured when no fiscal scenario is set, Warning when ymj
        // is set, else Healthy.
        FiscalHealthStatus health = !configured
            ? FiscalHealthStatus.NotConfigured
            : ymj ? FiscalHealthStatus.Degraded : FiscalHealthStatus.Healthy;
        return new FiscalStatusDto(
            DemoPavo ? baa.gaz.atq() : baa.gaz.aPM(),
            baa.gaz.aww(),
            true,
            configured,
            health,
            configured ? (ymj ? baa.gaz.awY() : baa.gaz.awx()) : baa.gaz.awX(),
            configured ? baa.gaz.xx() : baa.gaz.xz(),
            false,
            false,
            ymj,
            false,
            yrm.Values.Any(x => x.yzy),
            false,
            ykp + 1,
            yko - 1,
            baa.gaz.aRc(),
            DateTimeOffset.Now,
            DemoPavo
                ? !string.Equals(yjc.GetValueOrDefault(baa.gaz.aPe()), baa.gaz.aPF(), StringComparison.OrdinalIgnoreCase)
                : null);
    }

    private FiscalReportDto GetFiscalXReport()
    {
        A(Permission.ViewReports, null, false);
        // The X report covers only closed orders whose yzi value equals ykq.
        return A(false, ykp + 1, yrm.Values.Where(o => o.yzk == OrderStatus.Closed && o.yzi == ykq).ToList());
    }

    private decimal GetOrderTotal(ell order) => b(order).Total;

    private IEnumerable<TaxLineDto> GetOrderTaxLines(ell order) => c(order).TaxBreakdown;

    private decimal GetOrderDiscount(ell order) => b(order).Discount;

    private PrintingSettingsDto GetPrintingSettings()
    {
        A(Permission.ManageSettings, null, false);
        return ymn;
    }

    private PrinterScanResultDto ScanPrinters()
    {
        A(Permission.ManageSettings, null, false);
        return new PrinterScanResultDto(DemoScanResult.ToList());
    }

    private LicenseStatusDto GetLicenseStatus()
        => ymv with { CheckedAt = DateTimeOffset.UtcNow };

    private LicenseStatusDto RefreshLicense()
    {
        A(Permission.ManageSettings, null, false);
        // A refresh never changes a trial, membership-locked or revoked licence, nor any licence
        // when z() holds; the current status is returned unchanged.
        if (z() || ymv.IsTrial || MembershipLocked || ymv.State == LicenseStateCode.Revoked)
            return ymv;
        // Every other state is reset to an active licence, built from A(LicenseStateCode.Valid,
        // false, true, 30).
        ymv = A(A(LicenseStateCode.Valid, false, true, 30));
        return ymv;
    }

    private ModifierGroupDto FindModifierGroup(Guid id) => yrh[id];

    private ModifierGroupDto LookupModifierGroup(Guid id) => yrh[id];

    private DeliveryStatusDto GetDeliveryStatus()
    {
        i();
        DateTimeOffset? stuckSince = DeliveryStuckSince;
        return new DeliveryStatusDto(
            true,
            ymv.Modules.Any(m => m.Module == LicensedModule.Delivery),
            true,
            stuckSince is null ? baa.gaz.xx() : baa.gaz.awy(),
            stuckSince is null ? 0 : 3,
            baa.gaz.awZ(),
            ymy.Values.Count(d => d.A.Status is not (DeliveryOrderStatus.Delivered or DeliveryOrderStatus.Cancelled or DeliveryOrderStatus.Rejected)),
            DateTimeOffset.UtcNow,
            stuckSince,
            stuckSince,
            stuckSince is { } since ? (int)(DateTimeOffset.UtcNow - since).TotalMinutes : null);
    }

    private DeliveryAutoAcceptDto GetDeliveryAutoAccept()
    {
        A(Permission.ManageSettings, null, false);
        return ymz;
    }

    private void EnsureDeliveryPermission()
    {
        A(Permission.ManageSettings, null, false);
    }

    private LoyaltyStatusDto GetLoyaltyStatus()
    {
        i();
        bool licensed = ymv.Modules.Any(m => m.Module == LicensedModule.Loyalty);
        return new LoyaltyStatusDto(
            yjj,
            licensed,
            yjk,
            LoyaltyOnline & licensed && yjj && yjk,
            DateTimeOffset.Now.AddSeconds(-20d),
            DateTimeOffset.Now);
    }

    private WarehouseDto AddWarehouse(string name, WarehouseKind kind, string station, bool isDefault, int sortOrder = 0)
    {
        var warehouse = new WarehouseDto(Guid.NewGuid(), name, kind, station, isDefault, sortOrder, true);
        // An existing warehouse with the same id is overwritten rather than rejected, though a new
        // Guid makes a clash unlikely.
        ynk[warehouse.Id] = warehouse;
        return warehouse;
    }
}
