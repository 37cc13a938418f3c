using Galvotec.Pos.Core.Common;

namespace Galvotec.Pos.Server.Services;

// Key holders of the services: operation names, audit and event kinds, message keys. The code
// names them and the source does not hold them; each key is its own name (a message key
// with no text is shown as itself, see Galvotec.Pos.Core.Common.DomainMessages).

internal static class OrderPermissions
{
    public const string Edit = nameof(Edit);
    public const string ViewFiscal = nameof(ViewFiscal);
    public const string ViewOperational = nameof(ViewOperational);
}

internal static class OrderAudit
{
    public const string PaymentAborted = nameof(PaymentAborted);
    public const string TableOrderEdited = nameof(TableOrderEdited);
}

internal static class OperationName
{
    public const string FiscalReversal = nameof(FiscalReversal);
    public const string OrderCancel = nameof(OrderCancel);
}

internal static class AuditActions
{
    public const string CashRegisterUpdated = nameof(CashRegisterUpdated);
    public const string OrderOperationRejected = nameof(OrderOperationRejected);
    public const string OrderReopen = nameof(OrderReopen);
    public const string OrderReopened = nameof(OrderReopened);
    public const string OwnerAccountUpdated = nameof(OwnerAccountUpdated);
    public const string PaymentSystemReversalPending = nameof(PaymentSystemReversalPending);
    public const string PaymentSystemReversed = nameof(PaymentSystemReversed);
    public const string Settings = nameof(Settings);
}

internal static class OrderEventTypes
{
    public const string BillRequested = nameof(BillRequested);
}

internal static class CancelReasons
{
    public const string FullyVoided = nameof(FullyVoided);
}

internal static class OrdersResources
{
    public const string TableIsReservedFmt = nameof(TableIsReservedFmt);
    public const string TableNotFoundFmt = nameof(TableNotFoundFmt);
    public const string WaiterNotFoundFmt = nameof(WaiterNotFoundFmt);
}

internal static class DomainErrors
{
    public const string CloudTransactionNotFound = nameof(CloudTransactionNotFound);
    public const string LoyaltyIntegrationUnavailable = nameof(LoyaltyIntegrationUnavailable);
    public const string LoyaltyManagerPinRequired = nameof(LoyaltyManagerPinRequired);
    public const string LoyaltyNetworkError = nameof(LoyaltyNetworkError);
    public const string LoyaltyPaymentReversalPending = nameof(LoyaltyPaymentReversalPending);
    public const string LoyaltyVoidFailed = nameof(LoyaltyVoidFailed);
    public const string TableOccupied = nameof(TableOccupied);
}

internal static class Errors
{
    internal static class OrderService
    {
        public const string ClosedWithFiscalMismatch = nameof(ClosedWithFiscalMismatch);
        public const string PaidWithFiscalMismatch = nameof(PaidWithFiscalMismatch);
        public const string Risk = nameof(Risk);
    }
}
internal static class SecurityEventKinds
{
    public const string CashOpen = "cash.open";
    public const string CashClose = "cash.close";
    public const string CountVarianceDeposit = "cash.count-variance-deposit";
    public const string OpenFiscalReceiptClosed = "fiscal.open-receipt.closed";
    public const string OpenFiscalReceiptVoided = "fiscal.open-receipt.voided";
}

/// <summary>Texts and codes of the bill and open-receipt flows.</summary>
internal static class BillTexts
{
    public const string OrderBillOperation = "order.bill";
    public const string OrderResolveOpenReceiptOperation = "order.open-receipt.resolve";
    public const string CommonBillReceived = ErrorCodes.OrderNotEditable;
    public const string CommonCustomer = "Müşteri";
    public const string OrderDeliveryAddressNotFound = "Müşteri adresi";
    public const string OrderOpenFiscalReceiptUnresolved = ErrorCodes.FiscalRecoveryRequired;
    public const string OrderRecoverableOrderExists = "{0} nolu adisyonun mali kurtarması bekliyor; önce onu çözün.";
    public const string OrderOpenFiscalReceiptNotFound = "Yazarkasada açık fiş yok.";
    public const string OrderOpenReceiptResolveFailed = ErrorCodes.FiscalFailed;
    public const string OrderFiscalProviderUnknown = "Yazarkasa yanıt vermedi.";
    public const string OrderOpenReceiptVoidedPrefix = "Açık fiş ";
    public const string OrderOpenReceiptVoidedSuffix = " iptal edildi.";
    public const string OrderOpenReceiptClosed = "Açık fiş kapatıldı.";
    public const string ReceiptLogServerCallWarning = "Müşterinin cevapsız çağrıları kapatılamadı.";
}

internal static class AppPermissions
{
    internal static class Events
    {
        public const string CARI_TAHSILAT = "customer.account.payment";
        public const string MUSTERI_EKSTRE = "customer.account.statement";
    }
}

internal static class AppError
{
    public const string CUSTOMER_NOT_FOUND = "Müşteri";
    public const string CASH_SESSION_REQUIRED_FOR_PAYMENT = ErrorCodes.CashSessionRequired;
}

internal static class CashSessionKeys
{
    public const string CashCountPrefix = "cash.count.";
}

/// <summary>The author name written on settings that the server changes by itself.</summary>
internal static class ServerSettingsAuthor
{
    public const string ConfigSyncId = "system:config-sync";
}

internal static class ScaleBarcodeSettings
{
    public const string Key = "menu.scale-barcode";
}

/// <summary>Hidden-string holder: its texts are not recovered; each member returns its own name.</summary>
internal static class AciklamaAciklanmak
{
    public static string zg() => nameof(zg);
}

internal static class PosSecurityEventTypes
{
    public const string Modified = nameof(Modified);
}

internal static class I18nKeys
{
    internal static class Maintenance
    {
        public const string Active = ErrorCodes.MaintenanceMode;
    }
}

/// <summary>Log texts of the automatic day close.</summary>
internal static class ReportText
{
    public const string AutoCloseJoinTimeoutLogFormat = "Otomatik gün sonu: çalışan kapanış {Seconds} saniyede bitmedi.";
    public const string AutoCloseCompletedLogFormat = "Otomatik gün sonu tamamlandı: {Message}";
    public const string AutoCloseBlockedAssertedLogFormat = "Otomatik gün sonu engellendi ({Code}): {Message}";
    public const string AutoCloseRunFailedLog = "Otomatik gün sonu çalışmadı.";
}

internal static class AuditOperations
{
    public const string ZReportAutoCloseRun = "report.z.auto-close";
    public const string DatabaseRecovery = "database.recovery";
}

internal static class DomainErrorCodes
{
    public const string AutoCloseRetryLater = ErrorCodes.DayCloseInProgress;
    public const string DayOpenBlockedByUnclosedDay = ErrorCodes.PreviousDayNotClosed;
    public const string DayOpenBlockedByOpenOrderMessage = ErrorCodes.PreviousDayOpen;
    public const string IncompleteTransaction = ErrorCodes.OpenOrdersExist;
}

internal static class ServerStrings
{
    public const string BusinessDayNotFound = "İş günü";
    public const string GenericNone = "—";
    public const string ReportRangeInvalid = "report_range_invalid";
}

/// <summary>Receipt-number prefixes of receipts that are not on the fiscal device.</summary>
internal static class FiscalReceiptPrefixes
{
    public const string Local = Galvotec.Pos.Contracts.Fiscal.FiscalReceiptNumbering.InformationPrefix;
    public const string Pending = Galvotec.Pos.Contracts.Fiscal.FiscalReceiptNumbering.SimulatorPrefix;
}

internal static class IntegrationSettingKeys
{
    public const string AutoCloseResult = "day.auto-close.last";
}

internal static class DayCloseOperations
{
    public const string ReadStatus = "day.close-status";
}

internal static class ConfigSecurityCatalog
{
    public const string DeviceActor = "fiscal.x-report";
}

internal static class SystemUser
{
    public const string Id = "system";
}

internal static class SecurityEventTypes
{
    public const string ReCloseDay = "day.reclose";
}

/// <summary>Prefix of the zero-based EKU numbering of one vendor's Z reports; its text is not in the
/// files, so it is its own name.</summary>
internal static class ZeroBasedSequence
{
    public const string VendorPrefix = nameof(VendorPrefix);
}

/// <summary>File-name parts of the backup guard's sidecars: the temporary suffix and its pattern.</summary>
internal static class ReskrinV2
{
    public const string Current = ".tmp";
    public const string CurrentWildcard = "*" + Current;
    /// <summary>Hidden log text: not recovered, it is its own name.</summary>
    public const string Obustavljeno = nameof(Obustavljeno);
}

/// <summary>Secret names of the backup keys.</summary>
internal static class AciklamaAnahtarlar
{
    public const string BackupKeyRing = "backup.keyring";
    public const string LegacyBackupPassphrase = "backup.passphrase";
}

/// <summary>Hidden-string holder (log texts): not recovered; each member returns its own name.</summary>
internal static class AmaclamaKayitlari
{
    public static string ZE() => nameof(ZE);
    public static string BM(int id) => nameof(BM) + id.ToString(System.Globalization.CultureInfo.InvariantCulture);
    public static string AV(int id) => nameof(AV) + id.ToString(System.Globalization.CultureInfo.InvariantCulture);
}

internal static class AuditedActions
{
    public const string BackupEncryptionEnabled = "backup.encryption.enabled";
    public const string BackupPassphraseChanged = "backup.passphrase.changed";
    public const string BackupPassphraseChangeFailed = "backup.passphrase.change-failed";
}

internal static class SecurityEventOutcomes
{
    public const string Success = "success";
}
