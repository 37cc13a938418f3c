/*
 * Read-only row wrapper over one counter top-up record that turns its status, member, method and
 * payment reference into display text and decides which row actions are allowed by status.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Loyalty;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Resources;

namespace Galvotec.Pos.Desktop.ViewModels;

public sealed class CounterTopUpRowViewModel
{
    public CounterTopUpRowViewModel(LoyaltyCounterTopUpDto dto)
    {
        Dto = dto;
    }

    public LoyaltyCounterTopUpDto Dto { get; }

    public Guid Id => Dto.Id;

    public string ReceiptNo => Dto.ReceiptNo;

    public DateTimeOffset CreatedAt => Dto.CreatedAt;

    /// <summary>
    /// A blank or whitespace member name shows as "-".
    /// </summary>
    public string MemberText => string.IsNullOrWhiteSpace(Dto.MemberDisplayName) ? "-" : Dto.MemberDisplayName!;

    public decimal Amount => Dto.Amount;

    /// <summary>
    /// The payment reference is appended after " · " only when present, so a blank reference leaves
    /// just the method label.
    /// </summary>
    public string MethodText => CounterTopUpRules.Method(Dto.Method) + (string.IsNullOrWhiteSpace(Dto.PaymentRef) ? string.Empty : " · " + Dto.PaymentRef);

    public string StatusText => CounterTopUpRules.Status(Dto.Status);

    public string StatusTag => CounterTopUpRules.StatusTag(Dto.Status);

    public string CashierName => Dto.CashierName;

    /// <summary>
    /// Only voided rows with a non-blank void reason show detail text.
    /// </summary>
    public string? DetailText => Dto.Status == CounterTopUpStatus.Voided && !string.IsNullOrWhiteSpace(Dto.VoidReason) ? Dto.VoidReason : null;

    /// <summary>
    /// A requested top-up is shown as uncertain and is the only status that can be abandoned.
    /// </summary>
    public bool IsUncertain => Dto.Status == CounterTopUpStatus.Requested;

    public bool IsFailed => Dto.Status == CounterTopUpStatus.Failed;

    /// <summary>
    /// Reprint covers completed and voided rows, but voiding needs completed.
    /// </summary>
    public bool CanReprint => Dto.Status is CounterTopUpStatus.Completed or CounterTopUpStatus.Voided;

    public bool CanVoid => Dto.Status == CounterTopUpStatus.Completed;

    public bool CanAbandon => Dto.Status == CounterTopUpStatus.Requested;
}
