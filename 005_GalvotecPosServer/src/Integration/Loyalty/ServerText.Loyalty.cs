using Galvotec.Pos.Core.Common;

namespace Galvotec.Pos.Server.Localization;

/// <summary>
/// The server's shared texts and codes. This piece holds the loyalty counter top-up's: domain
/// codes (as <see cref="ErrorCodes"/> gives them), entity names, operator texts and log templates.
/// Other pieces of the class hold the texts of other features.
/// </summary>
public static partial class ServerText
{
    public const string LoyTopUpDisabled = ErrorCodes.LoyaltyTopUpDisabled;
    public const string LoyTopUpCloudDisabled = ErrorCodes.LoyaltyTopUpDisabled;
    public const string LoyTopUpNotEligible = ErrorCodes.LoyaltyTopUpRejected;
    public const string LoyTopUpLimitExceeded = ErrorCodes.LoyaltyTopUpRejected;
    public const string LoyTopUpManagerRequired = ErrorCodes.LoyaltyTopUpApprovalRequired;
    public const string LoyTopUpNetworkError = ErrorCodes.LoyaltyTopUpUnresolved;
    public const string LoyTopUpNotVoidable = ErrorCodes.LoyaltyTopUpNotVoidable;
    public const string LoyInvalidMethod = ErrorCodes.ValidationFailed;
    public const string LoyAbandonReasonTooShort = "reason_required";
    public const string LoyTopUpAmountNotPositive = ErrorCodes.ValidationFailed;
    public const string CashNeedsShift = ErrorCodes.CashSessionRequired;

    public const string LoyNotFound = "Bakiye yükleme";
    public const string LoyTopUpEntity = "LoyaltyCounterTopUp";

    public const string LoyTopUpLicenseRequired = "Kasadan bakiye yükleme lisansınızda yok.";
    public const string LoyTopUpUnreachable = "Sadakat bulutuna ulaşılamıyor.";
    public const string LoyTopUpCloudDisabledReason = "Kasadan bakiye yükleme sadakat bulutunda kapalı.";
    public const string LoyTopUpCardDisabled = "Kartla bakiye yükleme kapalı.";
    public const string LoyTopUpNotCompleted = "Yalnız tamamlanmış yükleme iptal edilebilir.";
    public const string LoyAbandonRequired = "Yalnız sonucu belirsiz yükleme kapatılabilir.";
    public const string LoyHostedFlowPending = "Sadakat bulutu yanıt vermedi; işlem sonucu bekleniyor.";
    public const string LoyTopUpMismatch = "Bulut ve kasa kayıtları uyuşmuyor.";
    public const string LoyTopUpMismatchUnresolved = "Sonucu belirsiz yüklemeler var; önce onları çözün.";
    public const string LoyTopUpMethodCash = "Nakit";
    public const string LoyTopUpMethodCard = "Kart";
    public const string LoyTopUpVoidMovementNote = "Bakiye yükleme iptali ";
    public const string LoyTopUpPrintFailed = "Bakiye yükleme fişi {ReceiptNo} basılamadı";
}
