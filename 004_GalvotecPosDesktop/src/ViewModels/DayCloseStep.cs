namespace Galvotec.Pos.Desktop.ViewModels;

/// <summary>Gün kapanış sihirbazının adımı; sıra akışın sırasıdır (adımlar büyüklükle karşılaştırılır).</summary>
public enum DayCloseStep
{
    None,
    Check,
    Count,
    Fiscal,
    Summary
}

/// <summary>Eski gün sonu akışının adımı.</summary>
public enum EndOfDayStep
{
    None,
    Review,
    Running,
    Summary
}

/// <summary>Günü kapatmanın önünde duran maddenin türü.</summary>
public enum DayCloseIssueKind
{
    OpenOrder,
    PartlyPaid,
    AwaitingReceipt,
    FiscalRecovery,
    OtherRegisterOpen,
    TopUpUnresolved,
    Fiscal,
    PreOrder
}
