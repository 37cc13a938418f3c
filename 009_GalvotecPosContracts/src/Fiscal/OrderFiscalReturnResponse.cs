using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using Galvotec.Pos.Contracts.Orders;

namespace Galvotec.Pos.Contracts.Fiscal;

/// <summary>
/// Domaine: complète la mutation fiscale avec la commande, le montant espèces à rendre et le numéro du document de retour.
/// </summary>
public sealed record OrderFiscalReturnResponse(OrderDto Order, FiscalReturnDto Record, string Message, decimal CashToGive, bool HasCardRefund, string ReturnDocumentNo);
