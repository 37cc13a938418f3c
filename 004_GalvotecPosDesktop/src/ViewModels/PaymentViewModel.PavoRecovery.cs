using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Customers;
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Contracts.Loyalty;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Resources;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;

namespace Galvotec.Pos.Desktop.ViewModels;

public sealed partial class PaymentViewModel
{
    private async Task OfferFiscalCancelAfterReopenAsync()
    {
        var confirmed = await Ctx.Dialogs.ConfirmAsync(
            Strings.Reopen_Title,
            "Bu adisyonun Pavo belgesi var; yeniden açmak için önce fiş iptali yapılır. Fiş iptali penceresi açılsın mı?",
            "Fişi iptal et",
            Strings.Common_Cancel,
            false);
        // Declining leaves the bill as it is. Reopening goes ahead only through the cancellation
        // flow.
        if (confirmed)
            await FiscalCancelAsync();
    }

    /// <summary>
    /// Pavo recovery: when a selected online device is Pavo and the order has a fiscal
    /// attempt that did not resolve, a query on the device decides the
    /// outcome — a completed document closes the order with the device data, a missing
    /// sale allows re-attempting, an unfinished void completes. Returns false when
    /// recovery does not apply, so the caller falls through to Hugin's protocol.
    /// </summary>
    internal async Task<bool> TryPavoRecoveryAsync()
    {
        var order = Order;
        if (order is null || !order.FiscalRecoveryRequired)
            return false;
        // A closed order that already holds a sale key skips the vendor check and goes straight to
        // the query without the choice dialog.
        var closed = order.Status == OrderStatus.Closed && order.FiscalSaleKey is not null;
        // If the vendor check fails or throws, the order is not treated as Pavo, and recovery
        // falls through to the other protocol.
        if (!closed && !await IsPavoDeviceAsync())
            return false;
        // An open order means Pavo left a suspended sale behind: querying is the right thing.
        // When the single POS action never really completed there is nothing to
        // "void" — the cashier would otherwise be offered (and could be talked into) cancelling
        // a sale that simply does not exist. Querying settles whatever is truly there.
        if (!closed)
        {
            var choice = await Ctx.Dialogs.ChooseAsync(
                "Pavo kurtarma",
                "Satışın Pavo'daki durumu sorgulanabilir: tamamlanmışsa adisyon belgeyle kapanır, satış yoksa ödeme yeniden alınır, iptal yarım kaldıysa iptal tamamlanır. " +
                "Satış Pavo'da askıda ve ödemesi eksikse Lokmo eksik ödemeyi ister: Pavo ekranında kart istenebilir, müşteriyi cihaza yönlendirin.",
                new[] { "Pavo'da sorgula", "Diğer kurtarma seçenekleri" }, 0);
            // A dismissed dialog still returns true, so the caller does not go on to the other
            // recovery options.
            if (choice is null)
                return true;
            if (choice == 1)
                return false;
        }
        await QueryPavoAsync(order.Id);
        return true;
    }

    private async Task<bool> IsPavoDeviceAsync()
    {
        try
        {
            var status = await Ctx.Api.GetFiscalStatusAsync(PageToken);
            // The vendor comparison is exact and case-sensitive.
            return status.Vendor == "Pavo";
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TimeoutException or TaskCanceledException)
        {
            return false;
        }
    }

    private async Task QueryPavoAsync(Guid orderId)
    {
        FiscalDeviceQueryResultDto? result = null;
        await RunAsync(async ct =>
        {
            var approval = await Ctx.Approvals.RunAsync(
                Permission.RefundPayment,
                "Pavo'da sorgula",
                pin => Ctx.Api.QueryFiscalDeviceAsync(
                    orderId, new FiscalDeviceQueryRequest { Note = "Kasada \"Pavo'da sorgula\"" }, pin, ct));
            if (approval.Completed)
                result = approval.Value;
        }, "Pavo'da sorgulanıyor… Pavo ekranında kart istenirse müşteri kartı okutsun.");
        // Result stays null when approval was not completed or the run failed. In that case the
        // order is left untouched.
        if (result is null)
            return;

        Apply(result.Order);
        await Ctx.Dialogs.ShowMessageAsync(
            result.Resolved ? "Pavo sorgusu" : "Pavo sorgusu: sonuç bekliyor",
            result.Message,
            isError: !result.Resolved);
        // Completion happens only when the device closed the order and no further recovery is
        // flagged. Otherwise Info shows the message only for resolved outcomes.
        if (result.Order.Status == OrderStatus.Closed && !result.Order.FiscalRecoveryRequired)
            await CompleteAsync(result.Order);
        else
            Info = result.Resolved ? result.Message : null;
    }

    // ---- bekleyen sadakat iadesi (Pavo fiş iptali sonrası) ------------------
    public bool HasPendingLoyaltyRefund => PendingLoyaltyRefunds.Count > 0;

    public string? PendingLoyaltyRefundText => HasPendingLoyaltyRefund
        ? string.Format(
            Money.Turkish,
            "Uygulama bakiyesi iadesi bekliyor: {0} (Pavo fiş iptali). Bakiyeyi müşteriye geri yükleyin.",
            Money.Format(PendingLoyaltyRefunds.Sum(t => t.Amount), "TRY"))
        : null;

    public Task LoyaltyRefundTask { get; private set; } = Task.CompletedTask;

    /// <summary>
    /// Reads run only when the set of Pavo-voided loyalty payment ids changes. The ids are sorted
    /// so the key does not depend on payment order. For example, order X with voids {b, a} gives
    /// "X:a,b".
    /// </summary>
    private async Task RefreshLoyaltyRefundsAsync(OrderDto order)
    {
        var voided = order.Payments
            .Where(p => p.Type == PaymentType.AppBalance && p.IsVoided
                        && p.VoidReason?.StartsWith("Pavo iptal", StringComparison.Ordinal) == true)
            .Select(p => p.Id)
            .OrderBy(id => id)
            .ToList();
        // Keyed by order AND by the void set: a new void on the same order triggers a fresh read.
        var key = voided.Count == 0 ? null : order.Id + ":" + string.Join(",", voided);
        if (key == _loyaltyRefundKey)
            return;
        _loyaltyRefundKey = key;
        if (key is null)
        {
            // With no voided loyalty payments, the pending list is emptied without calling the
            // API.
            PendingLoyaltyRefunds = Array.Empty<LoyaltyTransactionDto>();
            return;
        }
        try
        {
            var txs = await Ctx.Api.GetLoyaltyTransactionsAsync(order.Id, PageToken);
            // A transaction counts as pending only if it failed with "refund_pending" and belongs
            // to one of the voided payments. Transactions without a PaymentId never match.
            PendingLoyaltyRefunds = txs.Where(t =>
                t.Status == LoyaltyTransactionStatus.Failed
                && t.ErrorCode == "refund_pending"
                && t.PaymentId is { } pid && voided.Contains(pid)).ToList();
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TimeoutException or TaskCanceledException)
        {
            // Clearing the key after a failed read lets the next refresh try again instead of
            // matching the stale key and returning early.
            _loyaltyRefundKey = null;
        }
    }

    [RelayCommand]
    private async Task RefundPendingLoyaltyAsync()
    {
        var order = Order;
        if (order is null || !HasPendingLoyaltyRefund)
            return;
        // The secret PIN is asked once and reused for every transaction in the batch. Cancelling
        // this prompt aborts before any refund is attempted.
        var cloudPin = await Ctx.Dialogs.AskSecretPinAsync(Strings.Loy_CloudPinTitle, Strings.Loy_CloudPinHint);
        if (cloudPin is null)
            return;
        var done = 0;
        await RunAsync(async ct =>
        {
            // The list is copied so the loop does not depend on PendingLoyaltyRefunds being
            // reassigned while it runs. A declined approval or a known loyalty error stops the
            // remaining refunds.
            foreach (var tx in PendingLoyaltyRefunds.ToList())
            {
                try
                {
                    var approval = await Ctx.Approvals.RunAsync(
                        Permission.RefundPayment, "Sadakat iadesini yap",
                        async pin => await Ctx.Api.VoidLoyaltyTransactionAsync(
                            order.Id, tx.Id,
                            new LoyaltyVoidRequest { Reason = "Pavo fiş iptali sadakat iadesi", ManagerPin = cloudPin },
                            pin, ct));
                    if (!approval.Completed)
                        return;
                    done++;
                }
                catch (ApiException ex) when (Domain.LoyaltyMessages.For(ex.Code, ex.Detail) is { } message)
                {
                    await Ctx.Dialogs.ShowMessageAsync(Strings.Loy_VoidTitle, message, isError: true);
                    return;
                }
            }
        });
        // The key is cleared so the refresh below always re-reads the server, even though the void
        // set itself has not changed.
        _loyaltyRefundKey = null;
        await RefreshLoyaltyRefundsAsync(order);
        // The success message appears only if at least one void went through and the re-read finds
        // nothing left pending.
        if (done > 0 && !HasPendingLoyaltyRefund)
            Info = "Uygulama bakiyesi müşteriye geri yüklendi.";
    }
}
