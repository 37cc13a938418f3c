/*
 * Voids the selected order line by one of three paths. A pending line that was never saved is
 * removed locally with an undo entry. A saved but unsent line is voided on the server after a
 * confirmation, using a fixed reason. A sent line needs a reason, an optional partial quantity and
 * permission approval. Each server void uses one idempotency token inside RunAsync, so a retry
 * reuses the same key, and the returned order is applied before the auto-cancel check.
 */
using Galvotec.Pos.Contracts;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Desktop.Infrastructure;
using Galvotec.Pos.Desktop.Resources;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;

namespace Galvotec.Pos.Desktop.ViewModels;

public sealed partial class OrderViewModel : PageViewModel, ITextInputTarget
{
    [RelayCommand]
    private async Task VoidLineAsync()
    {
        OrderLineViewModel? line = SelectedLine;
        if (line is null || RejectAwaitingFiscal()) return;
        if (line.IsVoided || !CanVoid) return;

        // Bekleyen (henüz gönderilmemiş) satır yerelde geri alındı: iptal değil,
        // silme. Sunucudaki iptal akışı (ConfirmUnsent, reason=vazgeçildi) yalnız
        // unsent siparişler içindir; sent satır sıradan neden ve miktar akışına gider.
        if (line.IsPending)
        {
            PushUndo(string.Format("{0} çıkarıldı", line.Name));
            Lines.Remove(line);
            // Selection moves to the last remaining pending line, or to null if none remain.
            Select(Lines.LastOrDefault(l => l.IsPending));
            RecalcTotals();
            return;
        }

        if (_order is null || line.LineId is not { } lineId) return;
        if (line.IsSettled)
        {
            ShowToast(Strings.Order_SettledCannotVoid);
            return;
        }

        // When other lines are pending and this saved line is the only one on the server order,
        // the order is saved first without sending to the kitchen; a failed save stops the void.
        if (HasPending && _order.Lines.All(l => l.Id == line.LineId))
        {
            if (!await SaveAsync(sendToKitchen: false)) return;
        }
        // This is checked again after the awaited save, and nothing is sent if no order remains.
        if (_order is null) return;

        if (!line.IsSent)
        {
            if (!await Ctx.Dialogs.ConfirmAsync(
                    Strings.Void_Title,
                    string.Format(Strings.Void_ConfirmUnsent, line.Name))) return;
            // The token and order id are captured outside the lambda, so an error-handler retry of
            // the same work resends with the same key and order.
            IdempotencyToken unsentIdem = IdempotencyToken.New();
            Guid unsentOrder = _order.Id;
            await RunAsync(async ct => ApplyOrder(await SendOnceAsync(
                unsentIdem,
                token => Ctx.Api.VoidLineAsync(unsentOrder, lineId, new VoidLineRequest
                {
                    Reason = Strings.Void_ReasonChanged,
                }, null, token, ct))));
            // Siparişin otomatik iptal edildiği (son satır, 0 kalem) ayrı bilgi verilir.
            await LeaveIfAutoCancelledAsync();
            return;
        }

        string? reason = await Ctx.Dialogs.AskReasonAsync(
            string.Format(Strings.Void_ReasonTitle, line.Name), VoidReasons, required: true);
        if (reason is null) return;

        decimal? quantity = null;
        // A line with quantity 1 is never asked for an amount, so the whole line is voided.
        if (line.Quantity > 1)
        {
            decimal? asked = await Ctx.Dialogs.AskAmountAsync(
                Strings.Void_QuantityTitle, line.Quantity, allowDecimal: true,
                hint: string.Format(Strings.Void_QuantityHint, line.QuantityText));
            if (asked is null) return;
            quantity = asked;
            // For example, quantity 3 with 5 entered is capped to 3.
            if (asked.Value > line.Quantity) quantity = line.Quantity; // fazlası otomatik düşürülür
        }

        Guid orderId = _order.Id;
        IdempotencyToken idem = IdempotencyToken.New();
        // A quantity equal to the line's is sent as null, meaning a full void: for quantity 3,
        // entering 3 sends null and entering 2 sends 2.
        var voidRequest = new VoidLineRequest
        {
            Reason = reason,
            Quantity = quantity is { } q && q < line.Quantity ? q : null,
        };
        await RunAsync(async ct =>
        {
            var result = await Ctx.Approvals.RunAsync(Permission.OrderVoid, Strings.Void_ApprovalAction,
                pin => SendOnceAsync(idem, token => Ctx.Api.VoidLineAsync(orderId, lineId, voidRequest, pin, token, ct)));
            // The order is updated only if the approval finished with a result; a cancelled
            // approval leaves it unchanged.
            if (result.Completed && result.Value is not null) ApplyOrder(result.Value);
        });
        await LeaveIfAutoCancelledAsync();
    }
}
