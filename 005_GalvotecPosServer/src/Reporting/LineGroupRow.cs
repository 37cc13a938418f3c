namespace Galvotec.Pos.Server.Reporting;

/// <summary>
/// Satıra göre özet kırılımı. <see cref="Gross"/> = satırların iskontosuz
/// KDV dahil toplamı; <see cref="Discount"/> = satır iskontosu;
/// <see cref="DiscountShare"/> = o satıra düşen hesap iskontosu payı;
/// <see cref="Effective"/> = satırın etkin tutarı.
/// </summary>
public sealed record LineGroupRow(
    Guid ProductId,
    string? ProductName,
    decimal TaxRate,
    bool Complimentary,
    decimal Quantity,
    decimal Gross,
    decimal Discount,
    decimal LineTotal,
    decimal Effective,
    decimal DiscountShare);
