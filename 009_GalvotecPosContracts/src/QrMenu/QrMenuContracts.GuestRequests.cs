/*
 * Immutable records for guest requests at QR menu tables, table capabilities and event batches;
 * they hold data and define no methods of their own.
 */
namespace Galvotec.Pos.Contracts.QrMenu;

using System;
using System.Collections.Generic;

public sealed record QrGuestRequestAccepted(Guid RequestId, string Kind, string Status, DateTimeOffset AcceptedAt, decimal? DisplayTotal, bool Offline, bool Duplicate);
public sealed record QrGuestRequestState(Guid RequestId, string Kind, string Status, string Message, DateTimeOffset UpdatedAt, bool Offline);
public sealed record QrTableCapabilities(bool Waiter, bool Bill, bool Ordering, bool Open, bool Online, string OpenHours);
public sealed record QrMenuEvent(string T, Guid Id, string K);
public sealed record QrMenuEventBatch
{
    /// <summary>
    /// Starts empty, so a batch created without setting E holds zero events instead of null.
    /// </summary>
    public List<QrMenuEvent> E { get; init; } = new();
}
