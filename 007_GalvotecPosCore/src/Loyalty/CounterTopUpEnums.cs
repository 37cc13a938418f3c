namespace Galvotec.Pos.Core.Loyalty;

/// <summary>Kasadan yüklemenin tahsil biçimi.</summary>
public enum CounterTopUpMethod
{
    Cash = 1,
    Card = 2
}

/// <summary>
/// Requested until the cloud answers; Completed and Voided are final for a repeated answer.
/// </summary>
public enum CounterTopUpStatus
{
    Requested = 1,
    Completed = 2,
    Failed = 3,
    Voided = 4
}
