using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Fiscal.Models;

namespace Galvotec.Pos.Server.Integration.Fiscal;

/// <summary>
/// A receipt attempt as the gateway reports it: the outcome kind, the stamp on success, the
/// approved card (if any) and the error text with the device's code otherwise.
/// </summary>
public sealed record FiscalReceiptOutcome(
    FiscalOutcomeKind Kind,
    FiscalStamp? Stamp,
    CardStamp? Card,
    string? Error,
    FiscalErrorCode ErrorCode = FiscalErrorCode.None)
{
    public bool Success => Kind == FiscalOutcomeKind.Success;

    /// <summary>Every approved card authorisation of the sale, matched to its payment.</summary>
    public IReadOnlyList<CardStamp> Cards { get; init; } = [];

    /// <summary>The device's own key of the sale, for a later cancel.</summary>
    public string? SaleKey { get; init; }

    public IReadOnlyList<string> Warnings { get; init; } = [];
}

/// <summary>An X or Z report run: the document number formatted for the POS and the device's report.</summary>
public sealed record FiscalReportOutcome(
    bool Success,
    string? DocumentNo,
    int? ZNo,
    string? EkuNo,
    FiscalReport? Report,
    string? Error = null,
    FiscalOutcomeKind Kind = FiscalOutcomeKind.Success)
{
    public IReadOnlyList<string> Warnings { get; init; } = [];
}

/// <summary>
/// How resolving an open device receipt went: whether one was open, whether it was resolved,
/// the receipt number it closed under, the error, and a note for the operator.
/// </summary>
public sealed record OpenReceiptResult(
    bool WasOpen,
    bool Success,
    string? ReceiptNo,
    string? Error,
    string? Message = null);
