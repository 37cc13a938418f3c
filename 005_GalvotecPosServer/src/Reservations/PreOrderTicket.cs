/*
 * Immutable records hold one reservation pre-order ticket: header details plus lines, each with
 * quantity, modifiers and an optional slot, note and station.
 */
namespace Galvotec.Pos.Server.Reservations;

/// <summary>
/// Callers may omit Kind and Notice, which fall back to Order and null.
/// </summary>
public sealed record PreOrderTicket(
    bool IsPrep,
    string TableName,
    string CustomerName,
    int PartySize,
    DateTimeOffset ReservedFor,
    string SetMenuName,
    string Note,
    IReadOnlyList<PreOrderTicketLine> Lines,
    PreOrderTicketKind Kind = PreOrderTicketKind.Order,
    string? Notice = null);

// PreOrderTicketKind is defined once, in PreOrderTicketKind.cs (Order = 0 is the default kind).

public sealed record PreOrderTicketLine(
    int? SlotNo,
    string Name,
    decimal Quantity,
    IReadOnlyList<string> Modifiers,
    string? Note,
    string? Station);
