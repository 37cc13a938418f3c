namespace Galvotec.Pos.Server.Integration.Fiscal;

/// <summary>The fiscal gateway's fixed texts and receipt number parts.</summary>
public static class FiscalServiceStrings
{
    /// <summary>The vendor name of Pavo devices, as <c>FiscalVendor.ToString()</c> gives it.</summary>
    public const string PavoVendor = "Pavo";

    /// <summary>Prefix of receipt numbers the simulator gives; <c>FiscalReceiptNumbering</c> reads it as a simulator number.</summary>
    public const string Prefix = global::Galvotec.Pos.Contracts.Fiscal.FiscalReceiptNumbering.SimulatorPrefix;
    public const string ReceiptNoPrefix = "F";
    public const string ZNoSeparator = "-";

    public const string AbortNotSupported = "Yazarkasa ödeme iptalini desteklemiyor; beklenen bir ödeme yok.";
    public const string BuyerInfoLost = "Alıcı bilgileri fişe yazılmadı: yazarkasa e-belge düzenlemiyor.";
    public const string DeviceCannotCancel = "Yazarkasa fiş iptalini desteklemiyor.";
    public const string DeviceCannotPartialReturn = "Yazarkasa kısmi iadeyi desteklemiyor.";
    public const string DeviceHasNoSales = "Yazarkasa bekleyen satış tutmuyor.";
    public const string DeviceNoBankEod = "Yazarkasa banka gün sonunu desteklemiyor.";
    public const string LinkClosedAction = "Yazarkasa bağlantısı kapalı; bu işlem yazarkasa bağlantısı açıldıktan sonra yapılabilir.";
    public const string NotInLicense = " lisansınızda yok.";
    public const string SimulatorNotAllowed = "Yazarkasa simülatörü bu ortamda kullanılamaz; gerçek bir yazarkasa seçin.";
}

/// <summary>Keys of the fiscal gateway's report and log words.</summary>
public enum MessageKey
{
    Completed,
    DeviceDidNotRespond,
    DocumentCompleted,
    DocumentNotIssued,
    EInvoiceNotRegistered,
    ReceiptWord,
    WarningSeparator,
    XReportWord,
    ZReportWord,
}

/// <summary>The texts of <see cref="MessageKey"/>.</summary>
public static class FiscalMessages
{
    public static string Get(MessageKey key) => key switch
    {
        MessageKey.Completed => "tamamlandı",
        MessageKey.DeviceDidNotRespond => "Yazarkasa yanıt vermedi.",
        MessageKey.DocumentCompleted => "tamamlandı",
        MessageKey.DocumentNotIssued => "E-belge düzenlenemedi: ",
        MessageKey.EInvoiceNotRegistered => " numaralı e-belge yazarkasaya kaydedilemedi: ",
        MessageKey.ReceiptWord => "iptal edildi",
        MessageKey.WarningSeparator => " · ",
        MessageKey.XReportWord => "X raporu",
        MessageKey.ZReportWord => "Z",
        _ => key.ToString(),
    };
}

/// <summary>The server's fiscal error codes; codes shared with the domain come from ErrorCodes.</summary>
public static class PosErrorCodes
{
    public const string FiscalBusy = global::Galvotec.Pos.Core.Common.ErrorCodes.FiscalBusy;
    public const string FiscalOrderBusy = global::Galvotec.Pos.Core.Common.ErrorCodes.FiscalInProgress;
    public const string FiscalDeviceStumble = global::Galvotec.Pos.Core.Common.ErrorCodes.FiscalFailed;
    public const string FiscalUnresolvedPayment = global::Galvotec.Pos.Core.Common.ErrorCodes.FiscalRecoveryRequired;
    public const string FiscalShuttingDown = "fiscal_shutting_down";
    public const string FiscalRejected = "fiscal_rejected";
    public const string FiscalCrashed = "fiscal_crashed";
}
