/*
 * Tracks one fiscal operation for an order as a job row. The public constructor starts the job as
 * running in the preparing phase, with its start and heartbeat times set to the given instant.
 * Complete then records the final status, result data and completion time. Status is stored as the
 * int of a FiscalJobStatus, and Phase holds one of the three string constants.
 * FiscalJobConfiguration maps the job and encrypts its result JSON.
 */
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Data.Configurations;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Galvotec.Pos.Data.Fiscal;

/// <summary>
/// Bir siparişe ait mali işlemin (ödeme/iade) durumunu tutan kayıt.
/// </summary>
public sealed class FiscalJob
{
    public const string PhasePreparing = "preparing";

    public const string PhasePrinting = "printing";

    public const string PhaseCompleted = "completed";

    /// <summary>
    /// EF Core can use this parameterless constructor when loading rows; it gives Phase a non-null
    /// value until the stored one is read.
    /// </summary>
    private FiscalJob()
    {
        Phase = PhasePreparing;
    }

    public FiscalJob(
        Guid orderId,
        int orderNo,
        int kind,
        Guid? paymentId,
        int cardPaymentCount,
        int expectedMaxSeconds,
        Guid instanceId,
        Guid requestedByUserId,
        Guid? requestedByDeviceId,
        DateTimeOffset now)
    {
        Id = Ids.New();
        OrderId = orderId;
        OrderNo = orderNo;
        Kind = kind;
        PaymentId = paymentId;
        CardPaymentCount = cardPaymentCount;
        ExpectedMaxSeconds = expectedMaxSeconds;
        InstanceId = instanceId;
        RequestedByUserId = requestedByUserId;
        RequestedByDeviceId = requestedByDeviceId;
        // A newly created job is always running, and IsRunning reads this value back.
        Status = (int)FiscalJobStatus.Running;
        Phase = PhasePreparing;
        StartedAt = now;
        HeartbeatAt = now;
    }

    public Guid Id { get; private set; }
    public Guid OrderId { get; private set; }
    public int OrderNo { get; private set; }
    public int Kind { get; private set; }

    /// <summary>Bir <see cref="FiscalJobStatus"/>.</summary>
    public int Status { get; private set; }

    /// <summary>Bkz. <see cref="PhasePreparing"/> ... <see cref="PhaseCompleted"/>.</summary>
    public string Phase { get; private set; }
    public Guid? PaymentId { get; private set; }
    public int CardPaymentCount { get; private set; }

    public int ExpectedMaxSeconds { get; private set; }

    public Guid InstanceId { get; private set; }

    public Guid RequestedByUserId { get; private set; }
    public Guid? RequestedByDeviceId { get; private set; }

    public DateTimeOffset StartedAt { get; private set; }
    public DateTimeOffset HeartbeatAt { get; private set; }
    public DateTimeOffset? CompletedAt { get; private set; }

    public string? ErrorCode { get; private set; }
    public string? ErrorMessage { get; private set; }
    public string? ReceiptNo { get; private set; }
    public int? ResultStatusCode { get; private set; }
    public string? ResultJson { get; private set; }

    public bool IsRunning => Status == (int)FiscalJobStatus.Running;

    /// <summary>
    /// Sets Phase to completed whatever status is passed and does not check IsRunning, so a later
    /// call overwrites an earlier result.
    /// </summary>
    public void Complete(int status, string? errorCode, string? errorMessage, string? receiptNo,
        int? resultStatusCode, string? resultJson, DateTimeOffset now)
    {
        Status = status;
        Phase = PhaseCompleted;
        // Values are cut to the column limits: a 70-character code keeps its first 64 characters,
        // and a 600-character message keeps its first 500. Null and shorter values pass unchanged.
        ErrorCode = errorCode is { Length: > 64 } ? errorCode[..64] : errorCode;
        ErrorMessage = errorMessage is { Length: > 500 } ? errorMessage[..500] : errorMessage;
        ReceiptNo = receiptNo;
        ResultStatusCode = resultStatusCode;
        ResultJson = resultJson;
        CompletedAt = now;
        HeartbeatAt = now;
    }
}

internal sealed class FiscalJobConfiguration : IEntityTypeConfiguration<FiscalJob>
{
    public void Configure(EntityTypeBuilder<FiscalJob> b)
    {
        b.ToTable("FiscalJobs");
        b.HasKey(x => x.Id);

        // Phase only ever holds the short ASCII constants, stored non-Unicode in at most 20
        // characters.
        b.Property(x => x.Phase).HasMaxLength(20).IsUnicode(false).IsRequired();
        b.Property(x => x.ErrorCode).HasMaxLength(64).IsUnicode(false);
        b.Property(x => x.ErrorMessage).HasMaxLength(500);
        b.Property(x => x.ReceiptNo).HasMaxLength(50);
        // Result JSON goes through the encryption converter with 4000 as its maximum stored
        // length, in an nvarchar(max) column.
        b.Property(x => x.ResultJson).IsEncrypted(4000).HasColumnType("nvarchar(max)");

        b.HasIndex(x => new { x.OrderId, x.StartedAt });
        b.HasIndex(x => x.Status);
    }
}
