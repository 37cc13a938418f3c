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

// The seed steps the constructor (DemoPosApi.9.cs) runs, each built on the pieces' own seeders:
// SeedStaffAndFloor and SeedMenu (.45), SeedDemoOrders (.46), SeedDemoPrintOutputs (.15),
// SeedAccountData (.13), SeedEvents (.5), the promotion catalogue (.34) and the stock seed
// (AutoPopulate). Settings start at the contracts' own defaults.
public sealed partial class DemoPosApi
{
    private void SeedReference()
    {
        yrp = new SettingsDto(DemoData.DemoBranchName, I18n.Current.Currency, false, 0m, 6, false, baa.gaz.aoS(), string.Empty,
            string.Empty, 0, SessionContext.AlwaysApproval.ToList());
        ymv = WithDemoModules(Status(LicenseStateCode.Valid, false, true));
        yov = new FiscalCancelPolicyDto();
        yhr = new BackupSettingsDto(true, "03:00", true, 7, 4, null, false, null, false, 26, null, null, true, null);
        yio = new CallerIdSettingsDto();
        yln = new ExecReportSettingsDto(new StaffingRulesDto(6, 40, 1, 1), 50m);
        yla = new CupLabelSettingsDto();
        ymn = new PrintingSettingsDto();
        ymz = new DeliveryAutoAcceptDto();
        ypq = new PromotionSettingsDto();
        yqa = new QrMenuSettingsDto();
        yqi = new QrRequestSettingsDto();
        yra = new ReservationSettingsDto(60, 15, 120);
        yoa = new BranchProfileDto(DemoData.DemoBranchCode, DemoData.DemoBranchName, DemoData.DemoSourceBranchName, DemoTenantId,
            null, 0, null, null, null, null, true);
        ysl = new UpdateStatusDto(UpdateState.Idle, yqk, yqk, "stable", null, Array.Empty<string>(), null, null, null,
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
    /// The sample orders of the seeded menu (.46) and the print history (.15). The delivery
    /// sample of DemoPosApi.16.cs names products of another menu (DemoMenuIndex) and is not run.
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
        foreach (var t in yrj.Values) RefreshTable(t);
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
