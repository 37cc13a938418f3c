/*
 * Takes payments for the current order and resolves open fiscal receipts. PayAsync checks the
 * selection, sends loyalty-balance payments to their own path and asks for confirmation when a
 * split bill has no selected part. It then builds an AddPaymentRequest and runs SubmitPaymentAsync
 * through RunAsync. HandleOpenReceiptAsync lets the user void or complete an open receipt reported
 * in a message. It sends that choice to the server and retries fiscalisation only if the call
 * succeeded and the order is not cancelled.
 */
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;
using Strings = Galvotec.Pos.Desktop.Resources.Strings;

namespace Galvotec.Pos.Desktop.ViewModels;

public sealed partial class PaymentViewModel : PageViewModel, ITextInputTarget
{
    [RelayCommand]
    private async Task PayAsync()
    {
        if (Split == SplitKind.ByItems && SelectableLines.Any(l => l.IsSelected))
        {
            // Waits for the pending item-selection computation, so SelectedPart reflects the
            // ticked lines before any amount is used.
            await _itemSelection;
            if (SelectedPart is null)
            {
                Info = "Seçilen ürünlerin tutarı hesaplanamadı; seçimi yenileyip yeniden deneyin.";
                return;
            }
        }

        // Recalc runs before the guard, so CanPay and the amounts reflect the current state.
        Recalc();
        if (!CanPay || Order is null)
            return;

        if (IsAppBalance)
        {
            await PayWithLoyaltyAsync();
            return;
        }

        // Keeps the selection in step with the part actually being paid.
        var part = CurrentPart;
        if (part is not null && part != SelectedPart)
            SelectedPart = part;

        // With no part, and either a split or an earlier non-voided payment with its own receipt,
        // the whole remaining Balance goes on one receipt, so the user must confirm.
        if (part is null && (IsSplitting || Order.Payments.Any(x => x is not null && !x.IsVoided && x.OwnReceipt)))
        {
            var payAll = await Ctx.Dialogs.ConfirmAsync(
                "Kalan tüm parçaları tek fişte öde",
                string.Format(Money.Turkish, "Bu hesap bölündü; seçili parça yok. Kalan {0} tutarın tamamı tek fişte alınsın mı?", Money.Format(Balance, "TRY")),
                "Kalanın tamamını öde",
                Strings.Common_Cancel,
                false);
            if (!payAll)
                return;
        }

        // A card payment stops unless ConfirmBankEodBeforeCardAsync returns true.
        if ((SelectedType is PaymentType.CreditCard) && !await ConfirmBankEodBeforeCardAsync())
            return;

        var splitPart = Split != SplitKind.None && part is not null;
        // Lines are sent only for a part that has lines. PartAmount is set only for a part receipt
        // without lines and is capped at Due; for example, AmountToPay 150 and Due 120 give 120.
        var request = new AddPaymentRequest
        {
            Type = SelectedType,
            Amount = AmountToPay,
            MealCardType = IsMealCard ? SelectedMealCard : null,
            CustomerId = IsOnAccount ? SelectedCustomer?.Id : null,
            Lines = part?.Lines is { Count: > 0 } ? part.Lines.ToList() : null,
            CloseWhenPaid = true,
            Document = DocumentForRequest(),
            PartReceipt = splitPart,
            PartAmount = splitPart && part?.Lines is not { Count: > 0 } ? Math.Min(AmountToPay, Due) : null,
        };

        // For device payments, no processing text is passed to RunAsync.
        var viaDevice = SelectedType is PaymentType.CreditCard;
        var orderId = Order.Id;
        // A new idempotency token is made on each PayAsync call. The order id is captured before
        // the asynchronous run.
        var idem = IdempotencyToken.New();
        Info = null;
        CardDeclinedText = null;

        await RunAsync(
            ct => SubmitPaymentAsync(orderId, request, idem, part, splitPart, viaDevice, ct),
            viaDevice ? null : Strings.Pay_Processing,
            null);
    }

    private async Task HandleOpenReceiptAsync(string message)
    {
        // A pending sale offers a single option, index 0, which means void and resend.
        var pendingSale = PavoTexts.IsPendingSale(message);
        int? choice;
        if (pendingSale)
        {
            choice = await Ctx.Dialogs.ChooseAsync(
                "Pavo'da yarım kalan satış",
                message + "\n\nÖdemesi alınmamış yarım satıştan yetkili onayıyla vazgeçilir ve bu adisyonun fişi Pavo'ya yeniden gönderilir. Ödemesi alınmış (kart çekilmiş) satıştan asla vazgeçilmez: onu Pavo ekranında tamamlayın.",
                ["Vazgeç ve yeniden gönder"],
                0,
                null);
        }
        else
        {
            choice = await Ctx.Dialogs.ChooseAsync(
                Strings.OpenReceipt_Title,
                message + "\n\n" + Strings.OpenReceipt_Explain,
                [Strings.OpenReceipt_Void, Strings.OpenReceipt_Complete],
                0,
                null);
        }

        // Returns when the dialog is dismissed or gives any other value, and for a pending sale on
        // anything but 0.
        if (choice is not (0 or 1) || (pendingSale && choice != 0))
            return;

        // Choice 0 maps to Void and 1 maps to Close. A pending sale always uses its fixed note.
        var request = new ResolveOpenReceiptRequest
        {
            Action = choice == 0 ? OpenReceiptAction.Void : OpenReceiptAction.Close,
            Note = pendingSale
                ? "Pavo'daki yarım satıştan kasadan vazgeçildi"
                : choice == 0 ? Strings.OpenReceipt_NoteVoid : Strings.OpenReceipt_NoteComplete,
        };

        // Stays false unless the server call runs and returns true.
        var resolved = false;
        await RunAsync(
            async ct => resolved = await ResolveOpenReceiptOnServerAsync(request, ct),
            Strings.Okc_WaitReceipt,
            null);

        // Retries only when the receipt was resolved and an uncancelled order is loaded.
        if (resolved && Order is { Status: not OrderStatus.Cancelled })
            await RetryFiscalAsync();
    }
}
