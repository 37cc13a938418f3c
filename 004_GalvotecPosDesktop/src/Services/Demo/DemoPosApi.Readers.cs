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

namespace Galvotec.Pos.Desktop.Services.Demo;

public sealed partial class DemoPosApi : IPosApi, IMenuBoardApi
{
    private IReadOnlyList<LoginUserDto> GetLoginUsers()
        => _users.Values
            .Where(u => u.IsActive)
            .OrderBy(u => u.Name)
            .Select(u => new LoginUserDto(u.Id, u.Name, _roles[u.RoleId].Name))
            .ToList();

    private SecuritySettingsDto GetSecuritySettings()
    {
        GetUser(Permission.ManageSettings, null, false);
        return SecuritySettings;
    }

    private ScaleBarcodeSettingsDto GetScaleBarcodeSettings()
    {
        GetUser(Permission.ManageSettings, null, false);
        // Falls back to the standard defaults while no scale barcode settings are stored.
        return _scaleBarcodeSettings ?? ScaleBarcodeStandard.Default;
    }

    private IReadOnlyList<CategoryDto> GetCategories()
        => _categories.Values.OrderBy(c => c.SortOrder).ToList();

    private IReadOnlyList<ProductDto> GetProducts()
        => _products.Values.OrderBy(p => p.SortOrder).ThenBy(p => p.Name).ToList();

    private IReadOnlyList<TaxRateDto> GetTaxRates()
        => _taxRates.Values.ToList();

    private IReadOnlyList<ModifierGroupDto> GetModifierGroups()
        => _modifierGroups.Values.OrderBy(g => g.SortOrder).ToList();

    private FloorDto GetFloor()
    {
        CurrentUser();
        return new FloorDto(
            _demoAreas.Values
                .Where(a => a.IsActive)
                .OrderBy(a => a.SortOrder)
                .Select(area => area with
                {
                    Tables = _tables.Values
                        .Where(t => t.AreaId == area.Id && t.IsActive)
                        .OrderBy(t => t.SortOrder)
                        .Select(t => WithReservation(ToTableDto(t)))
                        .ToList()
                })
                .ToList(),
            false);
    }

    private CupLabelSettingsDto GetCupLabelSettings()
    {
        GetUser(Permission.ManageSettings, null, false);
        return _cupLabel;
    }

    private CupLabelRuntimeDto GetCupLabelRuntime()
    {
        CurrentUser();
        CupLabelSettingsDto settings = _cupLabel;
        // When cup labels are disabled the product list is not built at all.
        if (!settings.Enabled)
            return CupLabelRuntimeDto.Disabled;
        return new CupLabelRuntimeDto(
            true,
            settings.AskCustomerName,
            _products.Values
                .Where(p => settings.IsLabeled(p.Id, p.CategoryId))
                .Select(p => p.Id)
                .ToList());
    }

    private CustomerDisplayConfigDto GetCustomerDisplayConfig()
    {
        CurrentUser();
        return DemoDisplayConfig();
    }

    private BackupIntegrityDto VerifyBackupIntegrity()
    {
        GetUser(Permission.ManageSettings, null, false);
        return DemoIntegrity;
    }

    private BackupIntegrityDto AcknowledgeBackupIncident()
    {
        GetUser(Permission.ManageSettings, null, false);
        if (DemoIntegrity is not null)
            DemoIntegrity = DemoIntegrity with { RecoveryState = null, RecoveryMessage = null };
        return DemoIntegrity;
    }

    private ModifierGroupDto GetModifierGroup(Guid id) => _modifierGroups[id];

    private IReadOnlyList<TableDto> GetHiddenTables()
    {
        GetUser(Permission.ManageFloor, null, false);
        return _tables.Values
            .Where(t => !t.IsActive && _passiveTables.Contains(t.Id))
            .OrderBy(t => t.SortOrder)
            .ThenBy(t => t.Name)
            .Select(t => ToTableDto(t))
            .ToList();
    }

    private ExecReportSettingsDto GetExecReportSettings()
    {
        GetUser(Permission.ViewReports, null, false);
        return _execReportSettings;
    }

    private ExecFilterOptionsDto GetExecFilterOptions()
    {
        GetUser(Permission.ViewReports, null, false);
        // With the empty-options flag set, the three lists are empty, but the remaining values are
        // still filled so callers can rely on them.
        if (EmptyExecFilterOptions)
        {
            return new ExecFilterOptionsDto(
                Array.Empty<FilterOptionDto>(),
                Array.Empty<FilterOptionDto>(),
                Array.Empty<FilterOptionDto>(),
                _today, 5, N());
        }

        return new ExecFilterOptionsDto(
            _demoAreas.Values.OrderBy(a => a.SortOrder).Select(a => new FilterOptionDto(a.Id, a.Name)).ToList(),
            _categories.Values.OrderBy(c => c.SortOrder).Select(c => new FilterOptionDto(c.Id, c.Name)).ToList(),
            _users.Values.OrderBy(u => u.Name, StringComparer.CurrentCulture).Select(u => new FilterOptionDto(u.Id, u.Name)).ToList(),
            _today, 5, N());
    }

    private void EnsureInventoryAccess()
    {
        GetUser(Permission.ViewReports, null, false);
        if (!InventoryActive)
            throw Err(baa.gaz.QM(), baa.gaz.awv(), HttpStatusCode.Forbidden);
    }

    internal static string FormatAmount(decimal value)
        => Math.Round(value, 2).ToString(baa.gaz.aEp(), TurkishCulture);

    private IReadOnlyList<DeliveryCourierDto> GetDeliveryCouriers()
    {
        B(LicensedModule.Delivery);
        CurrentUser();
        EnsureDeliveryPermission();
        return _couriers.ToList();
    }

    private BranchSyncStatusDto GetBranchSyncStatus()
    {
        BmGate(false);
        return BuildBranchSyncStatus();
    }

    private BranchSyncStatusDto SyncBranch()
    {
        BmGate(false);
        BranchSyncs++;
        _lastPullAt = DateTimeOffset.Now;
        // The second timestamp and the clear run only when entries are queued, so syncing with an
        // empty queue only updates the first timestamp.
        if (_reportQueue.Count > 0)
        {
            _lastPushAt = DateTimeOffset.Now;
            _reportQueue.Clear();
        }
        return BuildBranchSyncStatus();
    }

    private PendingMenuPackageDto? GetPendingMenuPackage()
    {
        BmGate(false);
        string? path = _pendingPackageJson;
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
            preview = ImportPackage(new ImportMenuPackageRequest { Package = package.Envelope, DryRun = true });
        }
        catch (ApiException ex)
        {
            error = ex.Detail;
        }
        return new PendingMenuPackageDto(package.PackageId, package.Version, package.IssuedAt, _pendingPackageReceivedAt ?? DateTimeOffset.Now, preview, error, null, null);
    }

    private MenuPackageImportResultDto ApplyPendingMenuPackage()
    {
        BmGate(true);
        string? path = _pendingPackageJson;
        MenuPackageInfo? package = path is null ? null : MenuPackageReader.TryRead(path, out _);
        // Applying with nothing pending is reported as not found, unlike the read, which returns
        // null.
        if (package is null)
            throw Err(baa.gaz.aIm(), baa.gaz.awW(), HttpStatusCode.NotFound);

        MenuPackageImportResultDto result = ImportPackage(new ImportMenuPackageRequest { Package = package.Envelope, DryRun = false });
        // The pending package is cleared only after a non-dry-run import returns; if the import
        // throws, the path stays set so the package can be retried or discarded.
        _pendingPackageJson = null;
        return result;
    }

    private void DiscardPendingMenuPackage()
    {
        BmGate(false);
        _pendingPackageJson = null;
    }

    private FiscalStatusDto GetFiscalStatus()
    {
        CurrentUser();
        bool configured = FiscalScenario != DemoFiscalScenario.NotConfigured;
        // Health has three states: NotConfigured when no fiscal scenario is set, Warning when _simulatePaperLow
        // is set, else Healthy.
        FiscalHealthStatus health = !configured
            ? FiscalHealthStatus.NotConfigured
            : _simulatePaperLow ? FiscalHealthStatus.Degraded : FiscalHealthStatus.Healthy;
        return new FiscalStatusDto(
            DemoPavo ? baa.gaz.atq() : baa.gaz.aPM(),
            baa.gaz.aww(),
            true,
            configured,
            health,
            configured ? (_simulatePaperLow ? baa.gaz.awY() : baa.gaz.awx()) : baa.gaz.awX(),
            configured ? baa.gaz.xx() : baa.gaz.xz(),
            false,
            false,
            _simulatePaperLow,
            false,
            _orders.Values.Any(x => x.FiscalRecoveryRequired),
            false,
            _zReportCount + 1,
            _receiptCounter - 1,
            baa.gaz.aRc(),
            DateTimeOffset.Now,
            DemoPavo
                ? !string.Equals(_fiscalExtra.GetValueOrDefault(baa.gaz.aPe()), baa.gaz.aPF(), StringComparison.OrdinalIgnoreCase)
                : null);
    }

    private FiscalReportDto GetFiscalXReport()
    {
        GetUser(Permission.ViewReports, null, false);
        // The X report covers only closed orders whose BusinessDate value equals _today.
        return BuildFiscalReport(false, _zReportCount + 1, _orders.Values.Where(o => o.Status == OrderStatus.Closed && o.BusinessDate == _today).ToList());
    }

    private decimal GetOrderTotal(DemoOrder order) => Calc(order).Total;

    private IEnumerable<TaxLineDto> GetOrderTaxLines(DemoOrder order) => ToDto(order).TaxBreakdown;

    private decimal GetOrderDiscount(DemoOrder order) => Calc(order).Discount;

    private PrintingSettingsDto GetPrintingSettings()
    {
        GetUser(Permission.ManageSettings, null, false);
        return _printing;
    }

    private PrinterScanResultDto ScanPrinters()
    {
        GetUser(Permission.ManageSettings, null, false);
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

    private ModifierGroupDto FindModifierGroup(Guid id) => _modifierGroups[id];

    private ModifierGroupDto LookupModifierGroup(Guid id) => _modifierGroups[id];

    private DeliveryStatusDto GetDeliveryStatus()
    {
        CurrentUser();
        DateTimeOffset? stuckSince = DeliveryStuckSince;
        return new DeliveryStatusDto(
            true,
            ymv.Modules.Any(m => m.Module == LicensedModule.Delivery),
            true,
            stuckSince is null ? baa.gaz.xx() : baa.gaz.awy(),
            stuckSince is null ? 0 : 3,
            baa.gaz.awZ(),
            _deliveries.Values.Count(d => d.Dto.Status is not (DeliveryOrderStatus.Delivered or DeliveryOrderStatus.Cancelled or DeliveryOrderStatus.Rejected)),
            DateTimeOffset.UtcNow,
            stuckSince,
            stuckSince,
            stuckSince is { } since ? (int)(DateTimeOffset.UtcNow - since).TotalMinutes : null);
    }

    private DeliveryAutoAcceptDto GetDeliveryAutoAccept()
    {
        GetUser(Permission.ManageSettings, null, false);
        return _deliverySettings;
    }

    private void EnsureDeliveryPermission()
    {
        GetUser(Permission.ManageSettings, null, false);
    }

    private LoyaltyStatusDto GetLoyaltyStatus()
    {
        CurrentUser();
        bool licensed = ymv.Modules.Any(m => m.Module == LicensedModule.Loyalty);
        return new LoyaltyStatusDto(
            _loyaltyEnabled,
            licensed,
            _loyaltyKeySet,
            LoyaltyOnline & licensed && _loyaltyEnabled && _loyaltyKeySet,
            DateTimeOffset.Now.AddSeconds(-20d),
            DateTimeOffset.Now);
    }

    private WarehouseDto AddWarehouse(string name, WarehouseKind kind, string station, bool isDefault, int sortOrder = 0)
    {
        var warehouse = new WarehouseDto(Guid.NewGuid(), name, kind, station, isDefault, sortOrder, true);
        // An existing warehouse with the same id is overwritten rather than rejected, though a new
        // Guid makes a clash unlikely.
        _warehouses[warehouse.Id] = warehouse;
        return warehouse;
    }
}
