using System;
using System.Collections.Generic;

namespace Galvotec.Pos.Contracts.Floor;

/// <summary>
/// Một dòng preorder kèm đơn giá và thành tiền. <see cref="FromSetMenu"/>: dòng thuộc một set menu.
/// </summary>
public sealed record PreOrderLineDto(
    Guid Id,
    int? SlotNo,
    Guid ProductId,
    string ProductName,
    Guid? PortionId,
    string? PortionName,
    decimal Quantity,
    IReadOnlyList<Guid>? ModifierIds,
    string ModifierNames,
    string? Note,
    decimal UnitPrice,
    decimal Total,
    bool FromSetMenu
);

/// <summary>
/// Deposit của đơn preorder. <see cref="Amount"/> là số tiền ban đầu khi nhập;
/// <see cref="AppliedAmount"/>/<see cref="Remaining"/> là phần đã trừ vào hóa đơn và phần còn lại;
/// <see cref="CanRefund"/> cho biết deposit có thể được trả lại; <see cref="RefundedAmount"/> là số đã
/// trả khách trực tiếp, không qua hóa đơn.
/// </summary>
public sealed record PreOrderDepositDto(
    decimal Amount,
    string Method,
    DateTimeOffset TakenAt,
    string TakenBy,
    bool Applied,
    bool Refunded,
    decimal AppliedAmount = 0m,
    decimal Remaining = 0m,
    bool CanRefund = false,
    decimal RefundedAmount = 0m
);
