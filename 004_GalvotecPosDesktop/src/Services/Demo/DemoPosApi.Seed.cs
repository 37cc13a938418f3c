using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Backup;
using Galvotec.Pos.Contracts.CallerId;
using Galvotec.Pos.Contracts.Delivery;
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Contracts.Floor;
using Galvotec.Pos.Contracts.Licensing;
using Galvotec.Pos.Contracts.MultiBranch;
using Galvotec.Pos.Contracts.Printing;
using Galvotec.Pos.Contracts.Promotions;
using Galvotec.Pos.Contracts.QrMenu;
using Galvotec.Pos.Contracts.Reports.Executive;
using Galvotec.Pos.Contracts.Settings;
using Galvotec.Pos.Contracts.Update;

namespace Galvotec.Pos.Desktop.Services.Demo;

// The seed steps the constructor (DemoPosApi.Constructor.cs) runs, each built on the pieces' own seeders:
// SeedStaffAndFloor and SeedMenu (.SeedMenu.cs), SeedDemoOrders (.SupportAndTrial.cs), SeedDemoPrintOutputs (.Printing.cs),
// SeedAccountData (.ExecReports.cs), SeedEvents (.CallsAndWithdrawals.cs), the promotion catalogue (.ProductBulk.cs) and the stock seed
// (AutoPopulate). Settings start at the contracts' own defaults.
public sealed partial class DemoPosApi
{
    private void SeedReference()
    {
        _settings = new SettingsDto(DemoData.DemoBranchName, I18n.Current.Currency, false, 0m, 6, false, baa.gaz.aoS(), string.Empty,
            string.Empty, 0, SessionContext.AlwaysApproval.ToList());
        ymv = WithDemoModules(Status(LicenseStateCode.Valid, false, true));
        _fiscalCancelPolicy = new FiscalCancelPolicyDto();
        _backupSettings = new BackupSettingsDto(true, "03:00", true, 7, 4, null, false, null, false, 26, null, null, true, null);
        _callerIdSettings = new CallerIdSettingsDto();
        _execReportSettings = new ExecReportSettingsDto(new StaffingRulesDto(6, 40, 1, 1), 50m);
        _cupLabel = new CupLabelSettingsDto();
        _printing = new PrintingSettingsDto();
        _deliverySettings = new DeliveryAutoAcceptDto();
        _promotionSettings = new PromotionSettingsDto();
        _qrMenuSettings = new QrMenuSettingsDto();
        _qrRequestSettings = new QrRequestSettingsDto();
        _reservationSettings = new ReservationSettingsDto(60, 15, 120);
        _branchProfile = new BranchProfileDto(DemoData.DemoBranchCode, DemoData.DemoBranchName, DemoData.DemoSourceBranchName, DemoTenantId,
            null, 0, null, null, null, null, true);
        _updateStatus = new UpdateStatusDto(UpdateState.Idle, _productVersion, _productVersion, "stable", null, Array.Empty<string>(), null, null, null,
            null, null, false);
        SeedStaffAndFloor();
    }

    /// <summary>No piece keeps Z-report fix approvals, so there is nothing to seed for them.</summary>
    private void SeedZReportFixApprovals()
    {
    }

    private void SeedCustomers()
    {
        SeedAccountData();
        SeedEvents();
    }

    private void SeedRetentionCampaigns() => Environments();

    /// <summary>
    /// The sample orders of the seeded menu (.SupportAndTrial.cs) and the print history (.Printing.cs). The delivery
    /// sample of DemoPosApi.LicenseAndDelivery.cs names products of another menu (DemoMenuIndex) and is not run.
    /// </summary>
    private void SeedOrders()
    {
        SeedDemoOrders();
        SeedDemoPrintOutputs();
    }

    /// <summary>With sample orders loaded, each table takes the state of the order open on it.</summary>
    private void SeedFloor(bool withOrders)
    {
        if (!withOrders) return;
        foreach (var t in _tables.Values) RefreshTable(t);
    }

    private void SeedStock() => AutoPopulate(simulate: true);

    /// <summary>A table is occupied while an order is open on it, and asks for the bill once the order does.</summary>
    private DemoTable RefreshTable(DemoTable t)
    {
        t.ActiveOrder = FindOpenOrderForTable(t.Id);
        t.Status = t.ActiveOrder is null ? TableStatus.Empty
            : t.ActiveOrder.BillRequested ? TableStatus.BillRequested : TableStatus.Occupied;
        return t;
    }
}
