namespace Galvotec.Pos.Core.Orders;

/// <summary>Süre ücreti sayacının durumu (<see cref="LineTimeCharge.State"/>); saklanmaz.</summary>
public enum TimeChargeState
{
    Running = 1,
    Paused = 2,
    Stopped = 3
}

/// <summary>
/// KDV kırılımında yuvarlama: PerRate groups the effective amounts by rate and splits each group
/// once, as the receipt does; PerLine splits every line and sums the rounded parts.
/// </summary>
public enum TaxRounding
{
    PerRate = 0,
    PerLine = 1
}

/// <summary>Faturalı iptalin nereden başlatıldığı.</summary>
public enum FiscalCancelSource
{
    Pos = 1,
    Reconciliation = 2,
    Recovery = 3,
    RefundRule = 4
}

/// <summary>ÖKC uzlaşmasında bulunan uyuşmazlığın sınıfı.</summary>
public enum FiscalReconciliationClass
{
    MissingOnDevice = 1,
    AmountMismatch = 2,
    StateMismatch = 3,
    CancelledOnDevice = 4
}

/// <summary>Uzlaşma koşumunu başlatan.</summary>
public enum FiscalReconciliationTrigger
{
    Manual = 1,
    BeforeZ = 2
}

/// <summary>
/// Bölünmüş hesabın bir parçası: sıra no (1'den), etiket, tutar ve (kalem bölüşümünde) seçilen
/// satırlar.
/// </summary>
public sealed record SplitPart(int No, string Label, decimal Amount, IReadOnlyList<LineSelection> Lines);
