/*
 * Defines the immutable request and result records exchanged with an e-invoice provider. A caller
 * builds an EInvoiceRequest with an object initializer that sets the four required members, and
 * gets back an EInvoiceResult carrying the success flag, identifiers, status and error details.
 * Both records keep each property in a private readonly field that only an init accessor writes,
 * so the values are fixed once initialization ends. Because they are records, equality is
 * generated over these fields, and list fields compare by reference rather than by content.
 */
using System;
using System.Collections.Generic;
using Galvotec.Pos.Fiscal.Models;

namespace Galvotec.Pos.Fiscal.EInvoice;

/// <summary>
/// e-Fatura/e-Arşiv sağlayıcısına gönderilecek belge talebi: belge türü, müşteri,
/// satırlar, isteğe bağlı fiş indirimi, ödemeler, referans, tarih, para birimi ve notlar.
/// </summary>
public sealed record EInvoiceRequest
{
    /// <summary>
    /// Members marked required must appear in every object initializer, or creation fails to
    /// compile. Unmarked members keep what the constructor sets or their type's default.
    /// </summary>
    private readonly FiscalDocumentKind kind;
    private readonly FiscalCustomer customer;
    private readonly IReadOnlyList<FiscalLine> lines;
    private readonly FiscalAdjustment? receiptDiscount;
    private readonly IReadOnlyList<FiscalPayment> payments;
    private readonly string referenceId;
    private readonly DateTimeOffset issueDate;
    private readonly string currency;
    private readonly IReadOnlyList<string> notes;

    public required FiscalDocumentKind Kind
    {
        get => kind;
        init => kind = value;
    }

    public required FiscalCustomer Customer
    {
        get => customer;
        init => customer = value;
    }

    public required IReadOnlyList<FiscalLine> Lines
    {
        get => lines;
        init => lines = value;
    }

    /// <summary>Tüm fişin ortak indirimi.</summary>
    public FiscalAdjustment? ReceiptDiscount
    {
        get => receiptDiscount;
        init => receiptDiscount = value;
    }

    /// <summary>Belgenin ödemeleri; varsayılan olarak boştur.</summary>
    public IReadOnlyList<FiscalPayment> Payments
    {
        get => payments;
        init => payments = value;
    }

    public required string ReferenceId
    {
        get => referenceId;
        init => referenceId = value;
    }

    /// <summary>
    /// The constructor does not set IssueDate, so when an initializer omits it, it stays
    /// default(DateTimeOffset), which is DateTimeOffset.MinValue.
    /// </summary>
    public DateTimeOffset IssueDate
    {
        get => issueDate;
        init => issueDate = value;
    }

    public string Currency
    {
        get => currency;
        init => currency = value;
    }

    public IReadOnlyList<string> Notes
    {
        get => notes;
        init => notes = value;
    }

    /// <summary>
    /// The constructor runs before any initializer, so Payments and Notes start as empty arrays and
    /// Currency as TRY until an initializer replaces them. ReceiptDiscount stays null when it is
    /// not given.
    /// </summary>
    public EInvoiceRequest()
    {
        payments = Array.Empty<FiscalPayment>();
        currency = "TRY";
        notes = Array.Empty<string>();
    }
}

/// <summary>
/// Every member is optional. An instance with nothing set reports Success false, null strings and
/// the default value of the Status enum.
/// </summary>
public sealed record EInvoiceResult
{
    private readonly bool success;
    private readonly string? documentId;
    private readonly string? documentNo;
    private readonly EInvoiceDocumentStatus status;
    private readonly string? errorCode;
    private readonly string? message;
    private readonly string? pdfUrl;

    public bool Success
    {
        get => success;
        init => success = value;
    }

    public string? DocumentId
    {
        get => documentId;
        init => documentId = value;
    }

    public string? DocumentNo
    {
        get => documentNo;
        init => documentNo = value;
    }

    public EInvoiceDocumentStatus Status
    {
        get => status;
        init => status = value;
    }

    public string? ErrorCode
    {
        get => errorCode;
        init => errorCode = value;
    }

    public string? Message
    {
        get => message;
        init => message = value;
    }

    public string? PdfUrl
    {
        get => pdfUrl;
        init => pdfUrl = value;
    }
}
