namespace Galvotec.Pos.Desktop.Domain;

/// <summary>Reasons the server gives for a feature being unavailable.</summary>
public static class ApiReasons
{
    /// <summary>Why counter top-up is locked (LoyaltyCounterTopUpSettingsDto.LockReason).</summary>
    public static class Counter
    {
        public const string ModuleOff = "loyalty_topup_license_required";
        public const string TerminalNotConfigured = "loyalty_topup_disabled";
        public const string TerminalDisabled = "loyalty_topup_cloud_disabled";
    }
}
