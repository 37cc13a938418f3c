namespace Galvotec.Pos.Desktop.Services.Demo;

/// <summary>Yazarkasa sonucunun demo modda nasıl taklit edileceği (ekran turu ve testler seçer).</summary>
public enum DemoFiscalScenario
{
    None,
    Success,
    Failure,
    Failed,
    Busy,
    CardDeclined,
    RecoveryRequired,
    NotConfigured,
    CustomerRequired
}

/// <summary>Pavo ödeme cihazının demo modda vereceği cevap.</summary>
public enum DemoPavoScenario
{
    None,
    Failed,
    Partial,
    CardRefund,
    ReturnRequired
}
