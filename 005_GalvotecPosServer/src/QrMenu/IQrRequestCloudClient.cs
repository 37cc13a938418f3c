/*
 * Cloud channel for QR requests: it waits for a batch of incoming requests, acknowledges updates
 * to them, and reads stats starting from a date.
 */
using Galvotec.Pos.Contracts.QrMenu;

namespace Galvotec.Pos.Server.QrMenu;

public interface IQrRequestCloudClient
{
    bool IsReady { get; }

    Task<QrCloudRequestBatch> WaitRequestsAsync(CancellationToken ct);

    Task<QrCloudAckResult> AckRequestsAsync(IReadOnlyList<QrCloudRequestUpdate> updates, CancellationToken ct);

    Task<QrCloudStats?> GetStatsAsync(DateOnly from, CancellationToken ct);
}
