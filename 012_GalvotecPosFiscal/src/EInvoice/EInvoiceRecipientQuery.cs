/*
 * Immutable value pairing a tax ID with its e-invoice recipient status, plus an optional alias and
 * title.
 */
using Galvotec.Pos.Fiscal.Models;

namespace Galvotec.Pos.Fiscal.EInvoice;

public sealed record EInvoiceRecipientQuery(string TaxId, EInvoiceRecipientStatus Status, string? Alias = null, string? Title = null);
