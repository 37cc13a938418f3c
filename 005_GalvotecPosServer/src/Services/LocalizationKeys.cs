namespace Galvotec.Pos.Server.Services;

/// <summary>
/// Message keys of the server's fiscal-cancel checks. A key is resolved by
/// <see cref="Galvotec.Pos.Core.Common.DomainMessages"/>; a key with no text there comes back as
/// itself, so each key is its own name.
/// </summary>
internal static class LocalizationKeys
{
    internal static class Server
    {
        internal static class E
        {
            public const string FiscalCancelAfterDailyReport = nameof(FiscalCancelAfterDailyReport);
            public const string FiscalCancelByYou = nameof(FiscalCancelByYou);
            public const string FiscalCancelCashSessionClosed = nameof(FiscalCancelCashSessionClosed);
            public const string FiscalCancelNoDesk = nameof(FiscalCancelNoDesk);
            public const string FiscalCancelNoDevice = nameof(FiscalCancelNoDevice);
            public const string FiscalCancelNoDeviceNoFiscal = nameof(FiscalCancelNoDeviceNoFiscal);
            public const string FiscalCancelNoDevicePurged = nameof(FiscalCancelNoDevicePurged);
            public const string FiscalCancelNoDeviceTitle = nameof(FiscalCancelNoDeviceTitle);
            public const string FiscalCancelOwnerApprovalSuffix = nameof(FiscalCancelOwnerApprovalSuffix);
            public const string FiscalCancelPartPaymentPending = nameof(FiscalCancelPartPaymentPending);
            public const string FiscalCancelRecoverPrintFirst = nameof(FiscalCancelRecoverPrintFirst);
            public const string FiscalCancelRecoveryGeneric = nameof(FiscalCancelRecoveryGeneric);
            public const string FiscalCancelRecoveryRequired = nameof(FiscalCancelRecoveryRequired);
        }
    }
}
