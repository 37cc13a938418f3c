/*
 * Runs the operator dialogs for reserved orders. They cover what happens when a reserved guest
 * arrives, whether a pending pre-order goes onto a table's open ticket, and what to do with a
 * remaining deposit before a reservation is closed. Each flow reads state through IPosApi and asks
 * the operator through IDialogService. Each returns null or false when the operator declines or a
 * handled step fails, leaving the manual "transfer to ticket" path. AfterTableOpenedAsync and
 * WarnPendingBeforePaymentAsync share PendingForAsync to find untransferred pre-orders and
 * AddToOrderAsync to transfer one and reload the ticket. Exceptions from the API calls in
 * AfterArrivalAsync and SettleDepositBeforeCloseAsync are not caught here.
 */
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Floor;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Reports;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;

namespace Galvotec.Pos.Desktop.ViewModels.Dialogs;

/// <summary>
/// Rezervasyonlu siparişlerde birkaç ek akış: ön siparişin adisyona aktarılması,
/// kapora iadesi, ve masa açılırken eklenmemiş ön siparişin sorulduğu teklif.
/// </summary>
public static class ReservationFlows
{
    /// <summary>
    /// Müşteri gelince ("Geldi"). Ön sipariş zaten aktarıldıysa o adisyon döner; masada
    /// açık adisyon varsa ön siparişin oraya eklenmesi sorulur. Döner: adisyonun id'si.
    /// </summary>
    public static async Task<Guid?> AfterArrivalAsync(
        IPosApi api,
        IDialogService dialogs,
        ReservationDto arrived,
        CancellationToken ct = default)
    {
        // An OrderId already on the reservation means the pre-order was transferred earlier, so
        // that ticket is returned without asking anything.
        if (arrived.OrderId is { } direct)
        {
            return direct;
        }

        // Without a pending open ticket, the flow either offers another table or only explains why
        // no transfer happened; only a successful reseat yields a ticket id.
        if (arrived.PendingTransferOrderId is not { } openOrder)
        {
            // A pending transfer with PreOrderAskTable set sends the operator to pick a free table
            // instead.
            if (arrived is { PreOrderTransferPending: true, PreOrderAskTable: true })
            {
                return await SeatElsewhereAsync(api, dialogs, arrived, ct);
            }

            // A message is shown only when a non-empty reason exists; otherwise null is returned
            // silently. The hint text depends on whether the reservation has a table.
            if (arrived is { PreOrderTransferPending: true, PreOrderTransferReason: { Length: > 0 } reason })
            {
                await dialogs.ShowMessageAsync(
                    "Ön sipariş",
                    $"Ön sipariş adisyona eklenemedi: {reason}" + Environment.NewLine +
                    (arrived.TableId is not null
                        ? "Masayı kasadan açınca ön siparişi bu adisyona eklemek isteyip istemediğiniz sorulur."
                        : "Ön sipariş penceresinden \"Adisyona aktar\"ı kullanın."));
            }

            return null;
        }

        // The open ticket is loaded only to show its number and table name in the question.
        var order = await api.GetOrderAsync(openOrder, ct);

        // HasPreOrder picks the wording: without a pre-order, only deducting the deposit on this
        // ticket is offered. The table name falls back from the ticket to the reservation, then to
        // a dash.
        var question = string.Format(
            Money.Turkish,
            arrived.HasPreOrder
                ? "Bu masada açık adisyon var (Adisyon {0} · {1}). Ön sipariş bu adisyona eklensin mi?"
                : "Bu masada açık adisyon var (Adisyon {0} · {1}). Kapora bu adisyonda düşülsün mü?",
            order.OrderNo,
            order.TableName ?? arrived.TableName ?? "-");

        // Declining leaves the pre-order untransferred and returns null after telling the operator
        // how to transfer it later.
        if (!await dialogs.ConfirmAsync("Ön sipariş", question, okText: "Evet, ekle", cancelText: "Hayır"))
        {
            await dialogs.ShowMessageAsync(
                "Ön sipariş",
                "Ön sipariş aktarılmadı. Sonra ön sipariş penceresinden \"Adisyona aktar\" ile aktarabilirsiniz.");
            return null;
        }

        // confirmOtherTable is false because the target is the ticket already open on the
        // reservation's table. If the response has no OrderId, the known open ticket id is
        // returned.
        var moved = await api.TransferPreOrderAsync(arrived.Id, openOrder, confirmOtherTable: false, ct: ct);
        return moved.OrderId ?? openOrder;
    }

    /// <summary>
    /// Ön siparişin masası kullanılamıyorsa ya da masa yoksa: boş masalar listelenir,
    /// seçilen masaya ön sipariş oturtulur ve açılan adisyonun id'si döner.
    /// </summary>
    private static async Task<Guid?> SeatElsewhereAsync(
        IPosApi api,
        IDialogService dialogs,
        ReservationDto arrived,
        CancellationToken ct)
    {
        // A null reason becomes empty text so the formatted question still builds.
        var reason = arrived.PreOrderTransferReason ?? string.Empty;
        // When a held table name exists it is shown through TableLabel, e.g. a held name "5"
        // appears as "masa 5".
        var question = arrived.TableName is { Length: > 0 } held
            ? string.Format(Money.Turkish, "{0} için {1} şu an kullanılamıyor ({2}). Hangi masaya oturtalım?", arrived.CustomerName, TableLabel(held), reason)
            : string.Format(Money.Turkish, "{0} için masa yok ({1}). Hangi masaya oturtalım?", arrived.CustomerName, reason);

        var floor = await api.GetFloorAsync(ct);
        // Candidates are active tables in active areas that are marked Empty, have no current
        // order, and are not the reservation's own table. Each name gets its area prefix, e.g.
        // area "A" and table "3" become "A · 3". The `with` copy leaves the floor records
        // unchanged.
        var free = floor.Areas
            .Where(a => a.IsActive)
            .SelectMany(a => a.Tables
                .Where(t => t.IsActive && t.Status == TableStatus.Empty && t.CurrentOrderId is null && t.Id != arrived.TableId)
                .Select(t => t with { Name = $"{a.Name} · {t.Name}" }))
            .ToList();
        // With no free table, the question is shown together with the manual fallback, and nothing
        // is seated.
        if (free.Count == 0)
        {
            await dialogs.ShowMessageAsync(
                "Ön sipariş",
                $"{question}{Environment.NewLine}Şu an boş masa yok. Müşteriyi oturttuğunuzda ön sipariş penceresinden \"Adisyona aktar\"ı kullanın.");
            return null;
        }

        // Tiles use the area-prefixed names built above; a null pick means the operator cancelled.
        var table = await dialogs.PickTileAsync(question, free, t => t.Name);
        if (table is null)
        {
            await dialogs.ShowMessageAsync(
                "Ön sipariş",
                "Ön sipariş aktarılmadı. Sonra ön sipariş penceresinden \"Adisyona aktar\" ile aktarabilirsiniz.");
            return null;
        }

        try
        {
            // confirmOtherTable is true because the chosen table differs from the reservation's
            // own. The returned OrderId is passed through as is.
            var seated = await api.SeatPreOrderAsync(arrived.Id, table.Id, confirmOtherTable: true, ct: ct);
            return seated.OrderId;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // Cancellation still propagates; any other failure is reported and null is returned so
            // the operator can transfer manually.
            await dialogs.ShowMessageAsync(
                "Ön sipariş",
                $"Ön sipariş adisyona eklenemedi: {ErrorTranslator.Translate(e)}{Environment.NewLine}Ön sipariş penceresinden \"Adisyona aktar\"ı kullanın.");
            return null;
        }
    }

    /// <summary>
    /// Adds a "masa " prefix unless the name already starts with it, compared case-insensitively
    /// under Turkish casing rules: "Masa 4" stays, "4" becomes "masa 4".
    /// </summary>
    private static string TableLabel(string name) =>
        name.StartsWith("masa", true, Money.Turkish) ? name : $"masa {name}";

    /// <summary>
    /// Masa açıldıktan sonra, bu masada adisyona eklenmemiş ön sipariş varsa onu bu
    /// adisyona eklemeyi teklif eder. Eklendiyse yenilenmiş adisyon, yoksa <c>null</c> döner.
    /// </summary>
    public static async Task<OrderDto?> AfterTableOpenedAsync(
        IPosApi api,
        IDialogService dialogs,
        OrderDto order,
        CancellationToken ct = default)
    {
        // Lookup failures yield an empty list, so this offer never blocks opening the table.
        var pending = await PendingForAsync(api, order, ct);
        if (pending.Count == 0)
        {
            return null;
        }

        UntransferredPreOrderDto? pick;
        // A single pending pre-order gets a yes/no question; several get a picker, where
        // cancelling gives null.
        if (pending.Count == 1)
        {
            var p = pending[0];
            pick = await dialogs.ConfirmAsync(
                "Ön sipariş",
                $"{PendingText(p)} — ön siparişi bu adisyona ekleyelim mi?",
                okText: "Evet, ekle",
                cancelText: "Hayır")
                ? p
                : null;
        }
        else
        {
            pick = await dialogs.PickAsync(
                "Bu masada adisyona eklenmemiş ön sipariş var. Hangisi bu adisyona eklensin?",
                pending,
                PendingText);
        }

        // Null means nothing was added: the operator declined, or the transfer failed and was
        // already reported.
        return pick is null ? null : await AddToOrderAsync(api, dialogs, pick, order, ct);
    }

    /// <summary>
    /// Masa <b>zaten açıkken</b> bekleyen bir ön sipariş varsa gösterilen, ödemeyi
    /// başlatmadan hemen önceki hatırlatma. Kullanıcı ön siparişi ekleyip
    /// eklemeyeceğine burada karar verir. Eklendiyse yenilenmiş adisyon döner
    /// (ödeme akışı onunla sürer).
    /// </summary>
    public static async Task<OrderDto?> WarnPendingBeforePaymentAsync(
        IPosApi api,
        IDialogService dialogs,
        IApprovalService approvals,
        OrderDto order,
        CancellationToken ct = default)
    {
        var pending = await PendingForAsync(api, order, ct);
        if (pending.Count == 0)
        {
            return null;
        }

        // All pending customer names are joined with commas into one warning.
        var names = string.Join(", ", pending.Select(p => p.CustomerName));
        var choice = await dialogs.ChooseAsync(
            "Ön sipariş",
            $"Bu masada adisyona eklenmemiş ön sipariş var: {names}. Servis edildiyse hesaba girmedi.",
            ["Devam et", "Bu ön sipariş hesaba eklenmeyecek", "Adisyona ekle"],
            primaryIndex: 0);
        // Choosing 0 (continue) or closing the dialog ends the reminder, and payment proceeds with
        // the unchanged ticket. Choice 1 dismisses and 2 adds.
        if (choice is not (1 or 2))
        {
            return null;
        }

        // Dismissing or adding acts on one pre-order at a time; with several, the operator picks
        // which one.
        var pick = pending.Count == 1
            ? pending[0]
            : await dialogs.PickAsync(
                "Bu masada adisyona eklenmemiş ön sipariş var. Hangisi bu adisyona eklensin?",
                pending,
                PendingText);
        if (pick is null)
        {
            return null;
        }

        // Dismissal never changes the ticket, so null is returned and payment continues with the
        // current order.
        if (choice == 1)
        {
            await DismissAsync(api, dialogs, approvals, pick, ct);
            return null;
        }

        return await AddToOrderAsync(api, dialogs, pick, order, ct);
    }

    /// <summary>
    /// Kullanıcı siparişe eklenmeyeceğini söylediyse ön siparişi kapatır. Kaporası
    /// olan ön sipariş burada sonlandırılamaz: önce kaporanın iade edilmesi ya da
    /// ön siparişin adisyona eklenmesi gerekir.
    /// </summary>
    private static async Task DismissAsync(
        IPosApi api,
        IDialogService dialogs,
        IApprovalService approvals,
        UntransferredPreOrderDto pick,
        CancellationToken ct)
    {
        // A positive remaining deposit blocks dismissal; only a message with the amount formatted
        // in TRY is shown.
        if (pick.DepositRemaining > 0)
        {
            await dialogs.ShowMessageAsync(
                "Ön sipariş",
                $"{pick.CustomerName} için {Money.Format(pick.DepositRemaining, "TRY")} kapora alınmış. Ön sipariş hesaba eklenmeyecekse önce kaporayı ön sipariş penceresinden iade edin ya da ön siparişi müşterinin adisyonuna ekleyin.");
            return;
        }

        var reason = await dialogs.AskReasonAsync(
            "Ön sipariş neden hesaba eklenmeyecek?",
            PreOrderTexts.DismissReasonPresets,
            required: true);
        // An empty or whitespace reason ends the flow without calling the server.
        if (string.IsNullOrWhiteSpace(reason))
        {
            return;
        }

        try
        {
            // The dismissal runs under the OrderVoid permission. The approval service supplies the
            // PIN passed to the API call, and the reason is sent trimmed.
            var outcome = await approvals.RunAsync(
                Permission.OrderVoid,
                "Ön siparişi hesaba eklememe",
                pin => api.DismissPreOrderAsync(pick.ReservationId, reason.Trim(), pin, ct));
            // Confirmation is shown only when the approval completed; otherwise nothing is
            // reported.
            if (outcome.Completed)
            {
                await dialogs.ShowMessageAsync(
                    "Ön sipariş",
                    $"{pick.CustomerName}: ön sipariş hesaba eklenmeyecek olarak kaydedildi. Bu uyarı bir daha gösterilmez.");
            }
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // Non-cancellation errors are shown as translated text instead of being rethrown.
            await dialogs.ShowMessageAsync("Ön sipariş", ErrorTranslator.Translate(e));
        }
    }

    private static async Task<IReadOnlyList<UntransferredPreOrderDto>> PendingForAsync(
        IPosApi api,
        OrderDto order,
        CancellationToken ct)
    {
        // Only dine-in tickets with a table are checked; others return an empty list without an
        // API call.
        if (order.Type != OrderType.DineIn || order.TableId is null)
        {
            return [];
        }

        try
        {
            return await api.GetPendingPreOrdersAsync(order.Id, ct);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // Errors become an empty list so the prompts are simply skipped; cancellation still
            // propagates.
            return [];
        }
    }

    private static async Task<OrderDto?> AddToOrderAsync(
        IPosApi api,
        IDialogService dialogs,
        UntransferredPreOrderDto pick,
        OrderDto order,
        CancellationToken ct)
    {
        try
        {
            // The ticket is reloaded after the transfer so callers continue with its updated
            // contents.
            await api.TransferPreOrderAsync(pick.ReservationId, order.Id, confirmOtherTable: false, ct: ct);
            return await api.GetOrderAsync(order.Id, ct);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // Sessizce yutmak, ön siparişi bir daha göstermeden kaybolmasına yol açıyordu.
            await dialogs.ShowMessageAsync(
                "Ön sipariş",
                $"Ön sipariş bu adisyona eklenemedi: {ErrorTranslator.Translate(e)} Adisyon açık; ön sipariş penceresinden \"Adisyona aktar\" ile yeniden deneyebilirsiniz.");
            return null;
        }
    }

    /// <summary>
    /// Label used by both the yes/no question and the picker. It shows the customer and the local
    /// reservation time as HH:mm, and adds the remaining deposit only when it is positive.
    /// </summary>
    private static string PendingText(UntransferredPreOrderDto p) =>
        p.DepositRemaining > 0
            ? string.Format(Money.Turkish, "{0} · {1:HH:mm} · {2} kapora", p.CustomerName, p.ReservedFor.ToLocalTime(), Money.Format(p.DepositRemaining, "TRY"))
            : string.Format(Money.Turkish, "{0} · {1:HH:mm}", p.CustomerName, p.ReservedFor.ToLocalTime());

    /// <summary>
    /// Rezervasyon kapatılmadan önce kalan kapora: iade edilsin mi, kasada mı kalsın sorulur.
    /// </summary>
    /// <returns>Devam edilsin mi (kapatma akışı sürsün mü).</returns>
    public static async Task<bool> SettleDepositBeforeCloseAsync(
        IPosApi api,
        IDialogService dialogs,
        Guid reservationId,
        CancellationToken ct = default)
    {
        var reservation = await api.GetPreOrderAsync(reservationId, ct);
        var deposit = reservation?.Deposit;
        // A missing reservation or deposit, an already refunded deposit, or nothing remaining lets
        // closing continue without asking.
        if (deposit is null || deposit.Refunded || deposit.Remaining <= 0)
        {
            return true;
        }

        var choice = await dialogs.ChooseAsync(
            "Kapora (nakit avans)",
            $"{Money.Format(deposit.Remaining, "TRY")} kapora alınmış.",
            ["İade et", "Kasada kalsın"],
            primaryIndex: 0);
        // A closed dialog returns false so the caller stops the close flow.
        if (choice is not (0 or 1))
        {
            // İptal: hiçbir şey kapatılmamış olur.
            return false;
        }

        // Only a refund calls the API; keeping the deposit in the till needs no call. Refund
        // errors propagate to the caller.
        if (choice == 0)
        {
            await api.RefundDepositAsync(reservationId, ct);
        }

        return true;
    }
}
