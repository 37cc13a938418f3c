/*
 * Immutable record of one chosen modifier, carried in OrderLineDraft's Modifiers list.
 */
using System;
using Galvotec.Pos.Core.Menu;

namespace Galvotec.Pos.Core.Orders;

public sealed record OrderLineModifierDraft(
    Guid ModifierId,
    string Name,
    ModifierKind Kind,
    decimal PriceDelta);
