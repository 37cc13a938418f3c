using System;
using System.ComponentModel.DataAnnotations;

namespace Galvotec.Pos.Contracts.Orders;

/// <summary>Način plačevanja — vsaka vrstica predstavlja ločeno plačilo.</summary>
public sealed record PaymentDto(
    Guid Id,
    PaymentType Type,
    MealCardType? MealCardType,
    decimal Amount,
    decimal Tendered,         // koliko je stranka dala (za gotovino)
    decimal ChangeGiven,
    Guid? CustomerId,
    string? Reference,
    string UserName,
    DateTimeOffset CreatedAt,
    bool IsVoided,
    string? VoidReason,
    string? FiscalReceiptNo = null,
    int? FiscalZNo = null,           // Z-poročilo, v katerem je bon
    string? FiscalEkuNo = null,
    string? CardAuthCode = null,     // avtorizacijska koda terminala
    string? CardMaskedPan = null,    // maskirana številka kartice
    string? CardBankName = null,     // ime banke kartice
    string? ExternalTransactionId = null,
    bool IsDeposit = false,
    bool OwnReceipt = false,
    string? FiscalSaleKey = null,
    string? FiscalSaleNumber = null
);

/// <summary>Vsota davkov na posamezno stopnjo za zaključenje.</summary>
public sealed record TaxLineDto(
    decimal RatePercent,
    decimal GrossAmount,
    decimal NetAmount,
    decimal TaxAmount
);
