/*
 * Immutable record carrying one kitchen ticket line: product, portion, quantity, modifiers, note,
 * guest number and void reason.
 */
using Galvotec.Pos.Contracts.Orders;

namespace Galvotec.Pos.Contracts.Realtime;

/// <summary>
/// The last three parameters are optional, defaulting to null or false, so callers may omit them.
/// </summary>
public sealed record KitchenTicketLine(
    Guid LineId,
    string ProductName,
    string PortionName,
    decimal Quantity,
    IReadOnlyList<string> Modifiers,
    string? Note,
    int? GuestNo,
    string? VoidReason,
    IReadOnlyList<KitchenModifierDto>? ModifierDetails = null,
    bool IsComplimentary = false,
    // Ek istasyonlar.
    IReadOnlyList<string>? ExtraStations = null);
