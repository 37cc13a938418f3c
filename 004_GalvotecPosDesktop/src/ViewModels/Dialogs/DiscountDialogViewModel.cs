/*
 * Collects a percent or fixed-amount discount on a given gross total from a keypad, with an
 * optional reason, and returns it as a DiscountRequest. Each keypad change or mode switch
 * recomputes the preview DiscountAmount and whether the discount goes over MaxPercent. Accept
 * checks only that the value is positive and within 100% or the gross, then closes.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Resources;

namespace Galvotec.Pos.Desktop.ViewModels.Dialogs;

public sealed partial class DiscountDialogViewModel : DialogViewModel<DiscountRequest>
{
    public KeypadModel Keypad { get; } = new(allowDecimal: true, maxLength: 10, maxDecimals: 2);

    public IReadOnlyList<string> Reasons { get; } =
        [Strings.Discount_ReasonRegular, Strings.Discount_ReasonStaff, Strings.Discount_ReasonCampaign, Strings.Discount_ReasonComplaint];

    public DiscountDialogViewModel(string title, decimal gross, decimal? maxPercent) : base(title)
    {
        Gross = gross;
        MaxPercent = maxPercent;
        Keypad.Submitted += (_, _) => Accept();
        // Any keypad property change reruns Recalc, so the preview follows typing.
        Keypad.PropertyChanged += (_, _) => Recalc();
    }

    public decimal Gross { get; }
    public decimal? MaxPercent { get; }
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsAmount))] private bool _isPercent = true;
    [ObservableProperty] private string? _reason;
    [ObservableProperty] private decimal _discountAmount;
    [ObservableProperty] private bool _exceedsLimit;
    /// <summary>
    /// Inverse view of IsPercent; setting it flips the mode, which also triggers Recalc.
    /// </summary>
    public bool IsAmount { get => !IsPercent; set => IsPercent = !value; }

    partial void OnIsPercentChanged(bool value) => Recalc();

    [RelayCommand]
    private void SetPercent(string p) { IsPercent = true; Keypad.Text = p; }
    [RelayCommand]
    private void ChooseReason(string r) => Reason = r;

    private void Recalc()
    {
        // An empty keypad counts as zero.
        var v = Keypad.Value ?? 0m;
        // Percent is capped at 100 and rounded, so 15 on a gross of 250 gives 37.50; an amount is
        // capped at the gross.
        DiscountAmount = IsPercent ? Money.Round(Gross * System.Math.Min(v, 100m) / 100m) : System.Math.Min(v, Gross);
        // An amount becomes a percent of gross for the limit check, so 50 on 200 gives 25; a zero
        // gross gives 0 and avoids dividing by zero.
        var pct = IsPercent ? v : Gross <= 0m ? 0m : v / Gross * 100m;
        ExceedsLimit = MaxPercent is { } max && pct > max;
    }

    public override void Accept()
    {
        // Rejects an empty, zero or negative entry.
        if (Keypad.Value is not (decimal v and > 0m)) { Error = Strings.Amount_Invalid; return; }
        if (IsPercent && v > 100m) { Error = Strings.Discount_PercentMax; return; }
        if (!IsPercent && v > Gross) { Error = Strings.Discount_AmountMax; return; }
        Close(new DiscountRequest
        {
            Kind = IsPercent ? DiscountKind.Percent : DiscountKind.Amount,
            Value = v,
            Reason = Reason
        });
    }

    public override bool HandleText(string text) => Keypad.HandleText(text);
    public override bool HandleKey(System.Windows.Input.Key key) => Keypad.HandleKey(key) || base.HandleKey(key);
}
