using Galvotec.Pos.Fiscal.Models;

namespace Galvotec.Pos.Fiscal.Vendors;

/// <summary>
/// GMP-3'e özgü işlem sarmalı — FBD servis protokolünden (FB-1) KASITLI olarak farklı tip ağacı: GMP-3 oturumu tamamen
/// ayrı bir TCP bağlantısı (3.1.0 §2.2), FBD yok; tek-aktif-istek kuralı gereği (§3.5) işlemler seri sırayla gider.
/// GmpFiscalSession bunu servis protokolüne adapte eder.
/// </summary>
public abstract record GmpOperation
{
    /// <summary>
    /// Cases are nested sealed records, so equality is by value and callers match on the case type.
    /// </summary>
    public sealed record Status : GmpOperation;                                                  // 3.1.0 §3.7 DSETUP

    /// <summary>Kasiyer oturumu açar — 3.2.0 `0E {id, 0x1E, pin}` (M8): ilk iş, aksi hâlde alt işlerde ERR 4.</summary>
    public sealed record CashierLogin(string CashierId, string Pin) : GmpOperation;              // 3.1.0 §3.2.2

    /// <summary>
    /// A receipt is meant to run BeginReceipt, AddLine, Discount, Subtotal, Payment, then
    /// CloseReceipt or VoidReceipt.
    /// </summary>
    public sealed record BeginReceipt(FiscalReceiptHeader Header) : GmpOperation;                // MULTI_MAIN_INFOR

    /// <summary>
    /// DepartmentNo is sent beside the line; this record does not check its range.
    /// </summary>
    public sealed record AddLine(FiscalLine Line, int DepartmentNo) : GmpOperation;              // MULTI_DETAIL_INFOR; kaptan = AmountAfterDiscount (FB-4)

    public sealed record Discount(FiscalAdjustment Adjustment) : GmpOperation;                   // DISCOUNT_RATE veya DISCOUNT_AMOUNT

    public sealed record Subtotal : GmpOperation;                                                // TOTAL_CAL; dönüş = kaptan

    public sealed record Payment(FiscalPayment Value) : GmpOperation;                            // PAY_RECEIVE_MONEY

    /// <summary>
    /// An empty FooterLines list is allowed by the type.
    /// </summary>
    public sealed record CloseReceipt(IReadOnlyList<string> FooterLines) : GmpOperation;         // MULTI_CLOSE_COMMAND

    /// <summary>
    /// Reason may be null.
    /// </summary>
    public sealed record VoidReceipt(string? Reason) : GmpOperation;                             // MULTI_END_CANCEL_COMMAND

    public sealed record XReport : GmpOperation;                                                 // 3.1.0 §3.10.2 (PERIOD_FINANCIAL_REPORT; RESIDUAL yorumu 3.10.3)

    public sealed record ZReport : GmpOperation;                                                 // STATISTIC_* (E-GMP3-03)

    public sealed record PrintInfoReceipt(InfoReceipt Receipt) : GmpOperation;                   // PRINT_TEXT (müşteri DESKTOP)
}
