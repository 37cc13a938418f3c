/*
 * Holds the request, the result and the live handle of a fiscal job. A handle keeps fixed job data
 * along with a mutable phase and device-started flag, a cancellation source and a
 * TaskCompletionSource whose task callers await for the FiscalJobResult. ToDto turns a handle into
 * a snapshot for clients, and For rebuilds a handle from a stored FiscalJob row.
 */
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Data.Fiscal;

namespace Galvotec.Pos.Server.Integration.Fiscal;

public sealed record FiscalJobRequest(
    Guid OrderId,
    FiscalJobKind Kind,
    OpContext Context,
    Guid? PaymentId = null);

/// <summary>
/// Value and Error sit outside the positional fields, so they are set only through init.
/// </summary>
public sealed record FiscalJobResult(
    FiscalJobStatus Status,
    string? ErrorCode,
    string? ErrorMessage,
    string? ReceiptNo,
    int? HttpStatus,
    string? Json)
{
    public object? Value { get; init; }
    public DomainException? Error { get; init; }
}

public sealed class FiscalJobHandle
{
    private readonly CancellationTokenSource cancel = new();
    /// <summary>
    /// RunContinuationsAsynchronously keeps the code that completes the job from running its
    /// awaiters' continuations inline on its own thread.
    /// </summary>
    private readonly TaskCompletionSource<FiscalJobResult> done = new(TaskCreationOptions.RunContinuationsAsynchronously);

    internal FiscalJobHandle(Guid id, Guid orderId, int orderNo, string tableName, FiscalJobKind kind, Guid? paymentId,
        int cardPaymentCount, int expectedMaxSeconds, DateTimeOffset startedAt, Guid? requestedByDeviceId)
    {
        Id = id; OrderId = orderId; OrderNo = orderNo;
        TableName = tableName; Kind = kind; PaymentId = paymentId;
        CardPaymentCount = cardPaymentCount;
        ExpectedMaxSeconds = expectedMaxSeconds; StartedAt = startedAt;
        RequestedByDeviceId = requestedByDeviceId;
    }

    public Guid Id { get; }
    public Guid OrderId { get; }
    public int OrderNo { get; }
    public string TableName { get; }
    public FiscalJobKind Kind { get; }
    public Guid? PaymentId { get; }
    public int CardPaymentCount { get; }
    public int ExpectedMaxSeconds { get; }
    public DateTimeOffset StartedAt { get; }
    public Guid? RequestedByDeviceId { get; }

    public string Phase { get; internal set; } = FiscalJob.PhasePreparing;

    public bool DeviceStarted { get; internal set; }

    internal FiscalReceiptOutcome? DeviceOutcome { get; set; }

    internal CancellationTokenSource Cancel => cancel;

    internal TaskCompletionSource<FiscalJobResult> Done => done;
    public Task<FiscalJobResult> Completion => Done.Task;

    /// <summary>
    /// Without a result the DTO reports Queued with the current Phase and no end time; with one it
    /// reports PhaseCompleted and now as the end. Elapsed seconds are truncated and clamped at
    /// zero: StartedAt 10:00:00 and now 10:00:42.7 give 42, and a now earlier than StartedAt gives
    /// 0.
    /// </summary>
    public FiscalJobDto ToDto(DateTimeOffset now, FiscalJobResult? result = null)
        => new(Id, OrderId, OrderNo, Kind, result?.Status ?? FiscalJobStatus.Queued,
            result is null ? Phase : FiscalJob.PhaseCompleted, CardPaymentCount, ExpectedMaxSeconds,
            (int)Math.Max(0, (now - StartedAt).TotalSeconds), StartedAt,
            result is null ? null : now, result?.ErrorCode, result?.ErrorMessage, result?.ReceiptNo, PaymentId);

    /// <summary>
    /// DeviceStarted is set for every stored phase other than preparing, so a reloaded job that has
    /// passed preparation counts as having reached the device.
    /// </summary>
    internal static FiscalJobHandle For(FiscalJob row, string tableName) => new(row.Id, row.OrderId, row.OrderNo, tableName,
        (FiscalJobKind)row.Kind, row.PaymentId, row.CardPaymentCount, row.ExpectedMaxSeconds, row.StartedAt, row.RequestedByDeviceId)
    { Phase = row.Phase, DeviceStarted = row.Phase != FiscalJob.PhasePreparing };
}
