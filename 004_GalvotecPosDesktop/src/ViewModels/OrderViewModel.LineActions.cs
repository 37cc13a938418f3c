/*
 * Line-level and order-level edit commands for the order screen: quantity, comp, line and order
 * discounts, notes, guest number, table move, merge and waiter change. A pending (unsaved) line is
 * edited locally, with an undo entry pushed and totals recalculated where needed. A saved line is
 * changed through the API inside RunAsync, and the returned order replaces local state via
 * ApplyOrder. Comp, discount and transfer commands first call SaveAsync(false) so the server holds
 * every line. Most of them then send the API call through Ctx.Approvals.RunAsync under a
 * permission, which hands the call an approval pin.
 */
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Auth;
using Galvotec.Pos.Contracts.Floor;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Infrastructure;
using Galvotec.Pos.Desktop.Resources;
using Galvotec.Pos.Desktop.Services;
using System.Linq;

namespace Galvotec.Pos.Desktop.ViewModels;

public sealed partial class OrderViewModel : PageViewModel, ITextInputTarget
{
    [RelayCommand]
    private async Task SetQuantityAsync()
    {
        var line = SelectedLine;
        // RejectAwaitingFiscal is consulted only when a line is selected, so with no selection the
        // command just returns.
        if (line != null && RejectAwaitingFiscal()) return;
        if (line is null || !line.IsEditableQuantity || !IsEditable)
        {
            // Among rejected lines, only a line already sent gets a hint to use void; other cases
            // return silently.
            if (line is { IsSent: true }) ShowToast(Strings.Order_UseVoidForSent);
            return;
        }
        // Weighed lines ask for a weight and counted lines for an amount, each prefilled with the
        // current quantity.
        var amount = line.IsWeighed
            ? await Ctx.Dialogs.AskWeightAsync($"{line.Name} — kg", line.Quantity)
            : await Ctx.Dialogs.AskAmountAsync($"{line.Name} — adet", line.Quantity, true);
        // A cancelled dialog (null), a zero or negative value, or an unchanged quantity ends the
        // command without any edit.
        if (amount is not { } q || q <= 0 || q == line.Quantity) return;
        // The sold-out check applies only when raising the quantity, so lowering it on a sold-out
        // product still works.
        if (q > line.Quantity && _menu.IsSoldOut(line.ProductId))
        {
            ShowToast("Tükendi. Satışa açmak için basılı tutun.");
            return;
        }
        // The quantity is capped, so an entry of 12000 is stored as 9999.
        q = Math.Min(q, 9999m);
        if (line.IsPending)
        {
            // The undo entry is pushed before the quantity changes, so undo can restore the
            // previous value.
            PushUndo($"{line.Name} adedi değişti");
            line.Quantity = q;
            RecalcTotals();
            return;
        }
        if (_order == null) return;
        await RunAsync(async ct =>
        {
            // A non-pending line is expected to have a server LineId, which the null-forgiving
            // operator assumes.
            var order = await Ctx.Api.UpdateLineAsync(_order.Id, line.LineId!.Value, new UpdateLineRequest { Quantity = q }, ct);
            ApplyOrder(order);
        });
    }

    private async Task LeaveIfAutoCancelledAsync()
    {
        // Leaves the screen only when the server reports the order as Cancelled and no local
        // pending lines remain.
        if (_order is { Status: OrderStatus.Cancelled } && !HasPending)
            await LeaveFinishedOrderAsync();
    }

    [RelayCommand]
    private async Task CompAsync()
    {
        var line = SelectedLine;
        if (line != null && RejectAwaitingFiscal()) return;
        if (line is null || line.IsVoided || line.IsComp || !CanComp) return;
        // A pending line has no server LineId yet, so it is saved first; a failed save aborts the
        // comp.
        if (line.IsPending && !await SaveAsync(false)) return;
        // SelectedLine is read again after saving, and the command proceeds only if that line now
        // has a LineId.
        line = SelectedLine;
        if (_order is null || line?.LineId is not { } lineId) return;
        var reason = await Ctx.Dialogs.AskReasonAsync(
            string.Format(Strings.Comp_ReasonTitle, line.Name), CompReasons, true);
        if (reason is null) return;

        // The order id is copied before the async lambda, so the API call targets the order that
        // was current when the reason was chosen.
        var orderId = _order.Id;
        await RunAsync(async ct =>
        {
            // The approval runner receives the permission, an action text and a call that takes
            // the approval pin. The order is applied only when the run completed and returned an
            // order.
            var result = await Ctx.Approvals.RunAsync(Permission.Comp,
                string.Format(Strings.Comp_ApprovalAction, line.Name),
                p => Ctx.Api.CompLineAsync(orderId, lineId, new CompRequest { Reason = reason }, p, ct),
                false);
            if (result.Completed && result.Value is { } order) ApplyOrder(order);
        });
    }

    [RelayCommand]
    private async Task DiscountLineAsync()
    {
        var line = SelectedLine;
        if (line != null && RejectAwaitingFiscal()) return;
        if (line is null || line.IsVoided || line.IsComp || !CanDiscount) return;
        if (line.IsPending && !await SaveAsync(false)) return;
        line = SelectedLine;
        if (_order is null || line?.LineId is not { } lineId) return;
        var request = await Ctx.Dialogs.AskDiscountAsync(
            string.Format(Strings.Discount_LineTitle, line.Name), line.Gross,
            Ctx.Session.User?.MaxDiscountPercent);
        if (request is null) return;

        var orderId = _order.Id;
        await RunAsync(async ct =>
        {
            var result = await Ctx.Approvals.RunAsync(Permission.ApplyDiscount,
                string.Format(Strings.Discount_ApprovalAction, line.Name),
                p => Ctx.Api.DiscountLineAsync(orderId, lineId, request, p, ct),
                ExceedsLimit(request, line.Gross));
            if (result.Completed && result.Value is { } order) ApplyOrder(order);
        });
    }

    [RelayCommand]
    private async Task DiscountOrderAsync()
    {
        // The more menu is closed before any check, so it stays closed even when the command
        // aborts.
        IsMoreOpen = false;
        if (RejectAwaitingFiscal()) return;
        if (!CanDiscount || !await SaveAsync(false) || _order == null) return;
        // The order discount is based on the subtotal as the gross amount, both in the dialog and
        // in the limit check.
        var gross = _order.Subtotal;
        var request = await Ctx.Dialogs.AskDiscountAsync(
            Strings.Discount_OrderTitle, gross, Ctx.Session.User?.MaxDiscountPercent);
        if (request is null) return;
        var orderId = _order.Id;
        await RunAsync(async ct =>
        {
            // OrderDiscountFlow handles approval itself; a null result leaves the order as it is.
            var order = await OrderDiscountFlow.ApplyAsync(
                Ctx, orderId, request, gross, Strings.Discount_OrderTitle, ct);
            if (order is not null) ApplyOrder(order);
        });
    }

    /// <summary>
    /// The limit is the session user's MaxDiscountPercent, which is null when no user is signed in.
    /// </summary>
    internal bool ExceedsLimit(DiscountRequest r, decimal gross) =>
        OrderDiscountFlow.ExceedsLimit(Ctx.Session.User?.MaxDiscountPercent, r, gross);

    [RelayCommand]
    private async Task EditNoteAsync()
    {
        var line = SelectedLine;
        if (line is null || line.IsVoided) return;
        // The dialog starts from the pending note for unsaved lines and from the server note
        // otherwise.
        string? current = line.IsPending ? line.Pending.Note : line.Server.Note;
        var note = await Ctx.Dialogs.AskNoteAsync($"{line.Name} — not", current);
        if (note is null) return;
        if (line.IsPending)
        {
            PushUndo($"{line.Name} notu");
            line.SetPendingNote(note);
            return;
        }
        if (_order == null) return;
        await RunAsync(async ct =>
        {
            var order = await Ctx.Api.UpdateLineAsync(_order.Id, line.LineId!.Value, new UpdateLineRequest { Note = note }, ct);
            ApplyOrder(order);
        });
    }

    [RelayCommand]
    private async Task SetGuestAsync()
    {
        var line = SelectedLine;
        if (line is null || line.IsVoided) return;
        var guest = await Ctx.Dialogs.AskGuestAsync($"{line.Name} — kişi", line.GuestNo);
        if (guest is null) return;
        // The guest number is clamped, so 150 becomes 99 and -3 becomes 0.
        var value = Math.Clamp(guest.Value, 0, 99);
        if (line.IsPending)
        {
            PushUndo($"{line.Name} kişisi");
            // For pending lines, 0 is stored as null (no guest); a saved line sends 0 as it is.
            line.SetPendingGuest(value == 0 ? null : value);
            return;
        }
        if (_order == null) return;
        await RunAsync(async ct =>
        {
            var order = await Ctx.Api.UpdateLineAsync(_order.Id, line.LineId!.Value, new UpdateLineRequest { GuestNo = value }, ct);
            ApplyOrder(order);
        });
    }

    private async Task<IReadOnlyList<TableDto>> LoadTablesAsync(CancellationToken ct)
    {
        var floor = await Ctx.Api.GetFloorAsync(ct);
        // Only active tables in active areas are listed, each renamed with its area, so table "5"
        // in area "Garden" shows as "Garden · 5".
        return floor.Areas.Where(a => a.IsActive)
            .SelectMany(a => a.Tables.Where(t => t.IsActive)
                .Select(t => t with { Name = a.Name + " · " + t.Name }))
            .ToList();
    }

    [RelayCommand]
    private async Task MoveTableAsync()
    {
        IsMoreOpen = false;
        if (!CanTransfer || !await SaveAsync(false) || _order == null) return;
        IReadOnlyList<TableDto> tables = [];
        // The tables are assigned inside the lambda; a false result from RunAsync means loading
        // failed, and the command stops.
        if (!await RunAsync(async ct => tables = await LoadTablesAsync(ct))) return;
        // Only empty or reserved tables other than the order's current table are offered as move
        // targets.
        var available = tables.Where(t =>
            (t.Status == TableStatus.Empty || t.Status == TableStatus.Reserved) &&
            t.Id != _order.TableId).ToList();
        var target = await Ctx.Dialogs.PickTileAsync(Strings.Order_MoveTitle, available,
            t => t.Name,
            t => t.Status == TableStatus.Reserved ? DisplayNames.Of(t.Status) : null);
        if (target is null) return;
        bool overrideReservation = false;
        string? floorPin = null;
        // A reserved target needs confirmation and sets OverrideReservation. A user without
        // ManageFloor must also give a pin here; cancelling aborts.
        if (target.Reservation is { } reservation && target.Status == TableStatus.Reserved)
        {
            var time = ReservationTexts.FormatTime(
                TimeOnly.FromDateTime(reservation.ReservedFor.ToLocalTime().DateTime));
            if (!await Ctx.Dialogs.ConfirmAsync(Strings.Order_MoveTitle,
                    string.Format(Money.Turkish, "Bu masa {0}'da {1} adına rezerve, adisyon yine de taşınsın mı?",
                        time, reservation.CustomerName))) return;
            overrideReservation = true;
            if (!Ctx.Session.Has(Permission.ManageFloor))
            {
                floorPin = await Ctx.Dialogs.RequestApprovalAsync(
                    Permission.ManageFloor, "Rezervasyonlu masaya taşı");
                if (floorPin is null) return;
            }
        }

        var orderId = _order.Id;
        await RunAsync(async ct =>
        {
            // A pin from the transfer approval takes precedence, and the floor pin is used when
            // that pin is null.
            var result = await Ctx.Approvals.RunAsync(Permission.OrderTransfer, Strings.Order_MoveTitle,
                pin => Ctx.Api.MoveOrderAsync(orderId,
                    new MoveOrderRequest { TargetTableId = target.Id, OverrideReservation = overrideReservation },
                    pin ?? floorPin, ct), false);
            if (!result.Completed || result.Value is not { } order) return;
            // The stored context takes the new table id, name and type from the moved order before
            // ApplyOrder runs.
            _context = _context with { TableId = order.TableId, TableName = order.TableName, Type = order.Type };
            ApplyOrder(order);
            ShowToast(string.Format(Strings.Order_Moved, order.TableName));
        });
    }

    [RelayCommand]
    private async Task MergeTableAsync()
    {
        IsMoreOpen = false;
        if (RejectAwaitingFiscal()) return;
        if (!CanTransfer || !await SaveAsync(false) || _order == null) return;
        IReadOnlyList<TableDto> tables = [];
        if (!await RunAsync(async ct => tables = await LoadTablesAsync(ct))) return;
        // Merge sources are tables holding an open order other than this one; each tile shows its
        // current total when known.
        var candidates = tables.Where(t => t.CurrentOrderId is { } id && id != _order.Id).ToList();
        var source = await Ctx.Dialogs.PickTileAsync(Strings.Order_MergeTitle, candidates,
            t => t.Name,
            t => t.CurrentTotal is { } total ? Money.Format(total) : null);
        // Dismissing the picker, or a table without an order id, ends the merge.
        if (source?.CurrentOrderId is not { } sourceId) return;
        if (!await Ctx.Dialogs.ConfirmAsync(Strings.Order_MergeTitle,
                string.Format(Strings.Order_MergeConfirm, source.Name, Title))) return;
        var orderId = _order.Id;
        await RunAsync(async ct =>
        {
            var result = await Ctx.Approvals.RunAsync(Permission.OrderTransfer, Strings.Order_MergeTitle,
                p => Ctx.Api.MergeOrderAsync(orderId, new MergeOrderRequest { SourceOrderId = sourceId }, p, ct), false);
            if (result.Completed && result.Value is { } order) ApplyOrder(order);
        });
    }

    [RelayCommand]
    private async Task ChangeWaiterAsync()
    {
        IsMoreOpen = false;
        // Listing the login users needs the current device, so without one the command does
        // nothing.
        if (!CanTransfer || _device.Current is not { } device ||
            !await SaveAsync(false) || _order == null) return;
        IReadOnlyList<LoginUserDto> users = [];
        if (!await RunAsync(async ct => users = await Ctx.Api.GetLoginUsersAsync(device, ct))) return;
        // The order's current waiter is left out of the choices.
        var others = users.Where(u => u.Id != _order.WaiterUserId).ToList();
        var waiter = await Ctx.Dialogs.PickAsync(Strings.Order_WaiterTitle, others, u => u.Name, u => u.RoleName);
        if (waiter is null) return;
        var orderId = _order.Id;
        await RunAsync(async ct =>
        {
            var result = await Ctx.Approvals.RunAsync(Permission.OrderTransfer, Strings.Order_WaiterTitle,
                p => Ctx.Api.ChangeWaiterAsync(orderId,
                    new ChangeWaiterRequest { WaiterUserId = waiter.Id }, p, ct), false);
            if (result.Completed && result.Value is { } order) ApplyOrder(order);
        });
    }
}
