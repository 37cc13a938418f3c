/*
 * Persistence contract for queued outbound channel commands. EnqueueAsync adds a command and
 * GetDueAsync returns those due at now. Each is then closed by MarkSucceededAsync, rescheduled for
 * nextAttemptAt by MarkFailedAsync, or moved to dead letter. Dead-lettered commands can be listed
 * and requeued later.
 */
using Galvotec.Pos.Delivery.Channels;

namespace Galvotec.Pos.Delivery.Reliability;

public interface IOutboundCommandStore
{
    Task EnqueueAsync(OutboundCommand command, CancellationToken ct = default);
    /// <summary>
    /// max caps how many due commands a single call returns.
    /// </summary>
    Task<IReadOnlyList<OutboundCommand>> GetDueAsync(DateTimeOffset now, int max, CancellationToken ct = default);
    Task MarkSucceededAsync(Guid id, DateTimeOffset at, CancellationToken ct = default);
    Task MarkFailedAsync(Guid id, string error, DateTimeOffset nextAttemptAt, CancellationToken ct = default);
    Task MoveToDeadLetterAsync(Guid id, string error, DateTimeOffset at, CancellationToken ct = default);

    /// <summary>Bayatlık: en yeni niyet ve üzerinde ilerleyişin olup olmadığı.</summary>
    Task<LatestIntentResult> ResolveLatestIntentAsync(OutboundCommand command, DateTimeOffset now, CancellationToken ct = default);

    /// <summary>Bildirim için aynı ürüne ait ilgili komutlar.</summary>
    Task<IReadOnlyList<RelatedCommand>> GetItemCommandsForNoticeAsync(OutboundCommand command, CancellationToken ct = default);

    Task DeferOrderAsync(Guid orderId, DateTimeOffset notBefore, CancellationToken ct = default);
    Task<IReadOnlyList<OutboundCommand>> GetDeadLettersAsync(string? tenantId = null, CancellationToken ct = default);
    Task<bool> RequeueAsync(Guid id, DateTimeOffset now, CancellationToken ct = default);
}
