using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Cash;
using Galvotec.Pos.Contracts.Licensing;
using Galvotec.Pos.Contracts.Loyalty;
using Galvotec.Pos.Desktop.Services.Api;

namespace Galvotec.Pos.Desktop.Services.Demo;

public sealed partial class DemoPosApi : IPosApi, IMenuBoardApi
{
    #region Sadakat — kasada bakiye yükleme (demo)
    public Task<IReadOnlyList<LoyaltyCounterTopUpDto>> ListLoyaltyCounterTopUpsAsync(DateOnly? date, CancellationToken ct = default) =>
        Run<IReadOnlyList<LoyaltyCounterTopUpDto>>(() =>
        {
            Require(Permission.TakePayment, null, false);
            RequireModule(LicensedModule.Loyalty);
            // Without a date, the current business day held in the demo state is used.
            var day = date ?? _today;
            return _counterTopUps.Where(t => t.Dto.BusinessDate == day)
                .OrderBy(t => t.Dto.CreatedAt)
                .Select(t => t.Dto)
                .ToList();
        });

    public Task<LoyaltyCounterTopUpDto> VoidLoyaltyCounterTopUpAsync(Guid id, LoyaltyCounterTopUpVoidRequest r, string approvalPin, CancellationToken ct = default) =>
        Run(() =>
        {
            var approver = Require(Permission.RefundPayment, approvalPin, true);
            RequireModule(LicensedModule.Loyalty);
            var topUp = _counterTopUps.FirstOrDefault(t => t.Dto.Id == id)
                ?? throw Api(baa.gaz.aIm(), baa.gaz.BmK(), HttpStatusCode.NotFound);

            // Voiding twice returns the stored record unchanged, so a retried request books no
            // second cash-out movement.
            if (topUp.Dto.Status == CounterTopUpStatus.Voided)
                return topUp.Dto;
            if (topUp.Dto.Status != CounterTopUpStatus.Completed)
                throw Api(baa.gaz.ZT(), baa.gaz.Bmk(), HttpStatusCode.Conflict);
            // Reasons under five characters after trimming are rejected, so blank or
            // whitespace-padded text cannot pass.
            if (string.IsNullOrWhiteSpace(r.Reason) || r.Reason.Trim().Length < 5)
                throw Api(baa.gaz.BLC(), baa.gaz.BmL(), HttpStatusCode.UnprocessableEntity);

            // Nakit yüklemenin iptali açık kasa oturumu gerektirir.
            if (topUp.Dto.Method == CounterTopUpMethod.Cash && (_activeCashSession is null || _activeCashSession.Status != CashSessionStatus.Open))
                throw Api(baa.gaz.QT(), baa.gaz.Bml(), HttpStatusCode.UnprocessableEntity);

            if (r.ManagerPin.Trim() != baa.gaz.atR())
                throw Api(baa.gaz.Zx(), baa.gaz.Bmi(), HttpStatusCode.Forbidden);

            var windowMinutes = LoyaltySettings().VoidWindowMinutes;
            // A configured window of 0 means the default 15 minutes; a top-up already spent can
            // never be voided, however recent.
            if (topUp.Spent || DateTimeOffset.Now - topUp.Dto.CreatedAt > TimeSpan.FromMinutes(windowMinutes == 0 ? 15 : windowMinutes))
                throw Api(baa.gaz.ZT(), baa.gaz.BmM(), HttpStatusCode.Conflict);

            var now = DateTimeOffset.Now;
            // The cash-out entry is written to the open session so the drawer total drops by the
            // refunded amount; card top-ups touch no drawer.
            if (topUp.Dto.Method == CounterTopUpMethod.Cash && _activeCashSession is not null)
            {
                _activeCashSession.Movements.Add(new CashMovementDto(Guid.NewGuid(), CashMovementType.Out, topUp.Dto.Amount,
                    baa.gaz.Bmm() + topUp.Dto.ReceiptNo + baa.gaz.RP(), CurrentUser().DisplayName, now,
                    null, null, null, null, null, null));
            }

            topUp.Dto = topUp.Dto with
            {
                Status = CounterTopUpStatus.Voided,
                VoidedAt = now,
                VoidReason = r.Reason.Trim(),
                VoidedByName = CurrentUser().DisplayName,
                VoidApprovedByName = approver?.DisplayName,
                PrintCount = topUp.Dto.PrintCount + 1
            };
            return topUp.Dto;
        });

    public Task<LoyaltyCounterTopUpDto> ReprintLoyaltyCounterTopUpAsync(Guid id, CancellationToken ct = default) =>
        Run(() =>
        {
            Require(Permission.TakePayment, null, false);
            var topUp = _counterTopUps.FirstOrDefault(t => t.Dto.Id == id)
                ?? throw Api(baa.gaz.aIm(), baa.gaz.BmK(), HttpStatusCode.NotFound);
            if (topUp.Dto.Status is not (CounterTopUpStatus.Completed or CounterTopUpStatus.Voided))
                throw Api(baa.gaz.ZT(), baa.gaz.Bmk(), HttpStatusCode.Conflict);
            topUp.Dto = topUp.Dto with { PrintCount = topUp.Dto.PrintCount + 1 };
            return topUp.Dto;
        });

    public Task<LoyaltyCounterTopUpDto> AbandonLoyaltyCounterTopUpAsync(Guid id, AbandonCounterTopUpRequest r, string approvalPin, CancellationToken ct = default) =>
        Run(() =>
        {
            Require(Permission.RefundPayment, approvalPin, true);
            var topUp = _counterTopUps.FirstOrDefault(t => t.Dto.Id == id);
            if (topUp is null)
                throw Api(baa.gaz.aIm(), baa.gaz.BmK(), HttpStatusCode.NotFound);
            // Only pending top-ups can be abandoned; completed ones go through void instead.
            if (topUp.Dto.Status != CounterTopUpStatus.Requested)
                throw Api(baa.gaz.ZT(), baa.gaz.BmN(), HttpStatusCode.Conflict);
            if (string.IsNullOrWhiteSpace(r.Reason) || r.Reason.Trim().Length < 5)
                throw Api(baa.gaz.BLC(), baa.gaz.BmL(), HttpStatusCode.UnprocessableEntity);
            topUp.Dto = topUp.Dto with { Status = CounterTopUpStatus.Failed, ErrorCode = baa.gaz.Bmn() };
            return topUp.Dto;
        });

    CounterTopUpSummaryDto BuildCounterTopUpSummary(DateOnly day)
    {
        var all = _counterTopUps.Select(t => t.Dto).Where(t => t.BusinessDate == day).ToList();
        // Voided top-ups stay in the settled totals and are subtracted again as voids, so a 300
        // cash top-up voided later gives Cash 300, VoidCash 300, NetCash 0.
        var settled = all.Where(t => t.Status is CounterTopUpStatus.Completed or CounterTopUpStatus.Voided).ToList();
        var voided = settled.Where(t => t.Status == CounterTopUpStatus.Voided).ToList();

        var cash = SumByMethod(settled, CounterTopUpMethod.Cash);
        var card = SumByMethod(settled, CounterTopUpMethod.Card);
        var voidCash = SumByMethod(voided, CounterTopUpMethod.Cash);
        var voidCard = SumByMethod(voided, CounterTopUpMethod.Card);

        return new CounterTopUpSummaryDto(settled.Count, cash, card, voided.Count, voidCash, voidCard,
            cash - voidCash, card - voidCard, all.Count(t => t.Status == CounterTopUpStatus.Requested));
    }

    CounterTopUpSummaryDto? CounterTopUpSummaryOrNull(DateOnly day)
    {
        // Days without any top-up give no summary at all, unlike the reconciliation, which always
        // builds one even when empty.
        if (!_counterTopUps.Any(t => t.Dto.BusinessDate == day))
            return null;
        return BuildCounterTopUpSummary(day);
    }

    public Task<LoyaltyCounterTopUpReconciliationDto> GetLoyaltyCounterTopUpReconciliationAsync(DateOnly? date, CancellationToken ct = default) =>
        Run(() =>
        {
            Require(Permission.ViewReports, null, false);
            if (!HasModule(LicensedModule.Loyalty) || !_loyaltyEnabled || !_loyaltyKeySet)
                throw Api(baa.gaz.ZU(), baa.gaz.BmO(), HttpStatusCode.ServiceUnavailable);

            var day = date ?? _today;
            var local = BuildCounterTopUpSummary(day);
            if (!LoyaltyOnline)
                return new LoyaltyCounterTopUpReconciliationDto(day, local, null, null, baa.gaz.Bmo());

            // Bulut tarafı demoda yerel özetten türetilir.
            var cloud = local with { UnresolvedCount = 0 };
            // The forced mismatch adds one top-up of 100 cash to the cloud side only, so the
            // comparison below fails.
            if (CounterTopUpCloudMismatch)
                cloud = cloud with { Count = cloud.Count + 1, Cash = cloud.Cash + 100m, NetCash = cloud.NetCash + 100m };

            var matches = local.NetCash == cloud.NetCash && local.NetCard == cloud.NetCard
                && local.Count == cloud.Count && local.VoidCount == cloud.VoidCount;
            // With pending top-ups on the local side the mismatch gets a different note, since
            // those may still settle.
            string? note = matches ? null : local.UnresolvedCount > 0 ? baa.gaz.Bmp() : baa.gaz.BmP();
            return new LoyaltyCounterTopUpReconciliationDto(day, local, cloud, matches, note);
        });
    #endregion
}
