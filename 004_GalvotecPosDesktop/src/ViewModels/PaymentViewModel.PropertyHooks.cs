/*
 * Hooks that run when the payment screen's generated observable properties change: each one raises
 * change notifications for dependent display properties, or calls Recalc when the change can
 * affect the payment state. A new order also starts a loyalty-refund refresh, a split-kind change
 * starts an asynchronous rebuild unless suppressed, and part selection keeps exactly one split
 * part marked as selected.
 */
using System.Text.Json;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Customers;
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Contracts.Loyalty;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Views;

namespace Galvotec.Pos.Desktop.ViewModels;

public sealed partial class PaymentViewModel : PageViewModel, ITextInputTarget
{
    partial void OnOrderChanged(OrderDto? value)
    {
        OnPropertyChanged(nameof(IsPavoClosed));
        OnPropertyChanged(nameof(CanFiscalCancel));
        OnPropertyChanged(nameof(ShowReopen));
        // The refresh is not awaited; the running task is kept in LoyaltyRefundTask, and a null
        // order leaves the previous task in place.
        if (value is not null)
            LoyaltyRefundTask = RefreshLoyaltyRefundsAsync(value);
    }

    partial void OnSelectedTypeChanged(PaymentType value)
    {
        // Example: with Due 150 and 200 typed, switching to a non-cash type clears the keypad,
        // while with Cash the 200 is kept.
        if (value != PaymentType.Cash && Keypad.Value is { } v && v > Due)
            Keypad.Clear();

        LoyaltyError = null;
        Recalc();
    }

    partial void OnSelectedMealCardChanged(MealCardType? value) => Recalc();

    partial void OnSelectedCustomerChanged(CustomerSummaryDto? value) => Recalc();

    partial void OnQrTokenChanged(string value)
    {
        // A new token discards the earlier loyalty attempt and member, so stale member data is not
        // reused.
        _loyaltyAttempt = null;
        if (Member is not null)
            Member = null;
        LoyaltyError = null;
        Recalc();
    }

    partial void OnSplitChanged(SplitKind value)
    {
        // While _suppressSplitRebuild is set, Split can be assigned without rebuilding the parts.
        if (_suppressSplitRebuild)
            return;
        _ = RebuildSplitAsync();
    }

    partial void OnSelectedPartChanged(SplitPartViewModel? oldValue, SplitPartViewModel? newValue)
    {
        // Klik na již zaplacenou (zelenou, disabled) kartu → přepnout na první neuhrazenou.
        if (newValue is { IsPaid: true })
        {
            var pending = SplitParts.FirstOrDefault(x => !x.IsPaid);
            if (pending is not null)
            {
                // Example: C selected, A paid, B unpaid; clicking A deselects C and A, then
                // assigns B, whose re-entrant hook selects B. With no unpaid part, the paid part
                // is selected below.
                if (oldValue is not null && !ReferenceEquals(oldValue, pending))
                    oldValue.IsSelected = false;
                newValue.IsSelected = false;
                SelectedPart = pending; // re-entrantní volání OnSelectedPartChanged
                return;
            }
        }

        if (oldValue is not null)
            oldValue.IsSelected = false;
        if (newValue is not null)
            newValue.IsSelected = true;

        // An amount typed for one part is not carried over to the next.
        Keypad.Clear();
        Recalc();
    }

    partial void OnFiscalRecoveryTextChanged(string value) => Recalc();

    partial void OnIsCompletedChanged(bool value) => OnPropertyChanged(nameof(ShowOffline));

    partial void OnOkcElapsedSecondsChanged(int value) => OnPropertyChanged(nameof(OkcElapsedText));

    partial void OnOkcMaxSecondsChanged(int value)
    {
        OnPropertyChanged(nameof(OkcElapsedText));
        OnPropertyChanged(nameof(OkcTimeoutSeconds));
    }

    partial void OnDocumentTypeChanged(FiscalDocumentType value) => Recalc();
    partial void OnBuyerChanged(FiscalDocumentRequest value) => Recalc();

    partial void OnLoyaltyAvailableChanged(bool value) => OnPropertyChanged(nameof(ShowEarn));

    partial void OnMemberChanged(LoyaltyMemberDto? value)
    {
        OnPropertyChanged(nameof(MemberText));
        OnPropertyChanged(nameof(MemberBalanceText));
        OnPropertyChanged(nameof(MemberDetailText));
        Recalc();
    }

    partial void OnLoyaltyPendingChanged(bool value) => Recalc();

    partial void OnMethodChoiceRequiredChanged(bool value) => Recalc();
}
