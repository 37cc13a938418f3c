namespace Galvotec.Pos.Contracts.Fiscal;

// The numbers in these enums are sent and stored. Renumbering one changes the meaning of
// existing data.

/// <summary>Default (0) produces no document; the plain bill print is enough.</summary>
public enum FiscalDocumentType
{
    Default = 0,
    Receipt = 1,
    EReceipt = 2
}

/// <summary>How the money of a cancelled fiscal receipt goes back.</summary>
public enum FiscalCancelReversalKind
{
    Cash = 1,
    CardVoid = 2,
    CardRefund = 3,
    Other = 9
}

/// <summary>Where a fiscal cancellation was started.</summary>
public enum FiscalCancelSource
{
    Pos = 1,
    Reconciliation = 2,
    Recovery = 3,
    RefundRule = 4
}

/// <summary>The kind of mismatch a reconciliation run found between an order and the device.</summary>
public enum FiscalReconciliationClass
{
    MissingOnDevice = 1,
    AmountMismatch = 2,
    StateMismatch = 3,
    CancelledOnDevice = 4,
    MissingInLokmo = 5
}

/// <summary>What started a reconciliation run.</summary>
public enum FiscalReconciliationTrigger
{
    Manual = 1,
    BeforeZ = 2,
    EndOfDay = 3
}

/// <summary>Device health as the POS reads it; values rise with severity.</summary>
public enum FiscalHealthStatus
{
    Healthy = 0,
    Degraded = 1,
    Unavailable = 2,
    NotConfigured = 3
}

public enum FiscalJobKind
{
    Payment = 1,
    PartPayment = 2,
    Closure = 3,
    DeliveryClose = 4
}

public enum FiscalJobStatus
{
    Queued = 1,
    Running = 2,
    Completed = 3,
    Failed = 4,
    Rejected = 5,
    Unresolved = 6,
    Orphaned = 7,
    Crashed = 8
}

/// <summary>How a receipt number reads: a real fiscal number, an information slip or training.</summary>
public enum ReceiptNumberKind
{
    Fiscal = 1,
    Information = 2,
    Training = 3
}

/// <summary>
/// What the simulator does on the next print; each fault mirrors one the simulated device can
/// inject.
/// </summary>
public enum FiscalSimulationScenario
{
    Success = 0,
    PaperOut = 1,
    CoverOpen = 2,
    ConnectionLost = 3,
    CardDeclined = 4,
    CardCancelled = 5
}
