/*
 * Holds the fixed English texts the insights publisher uses as disabled reasons, log lines and
 * cloud exception messages. Entries with named placeholders such as {Status} are structured
 * logging templates filled from the logger's arguments in order. The {0} entry is a composite
 * format string filled with string.Format.
 */
namespace Galvotec.Pos.Contracts.Insights;

public static class InsightsMessages
{
    public const string LinkDisabled = "Web device not connected.";
    public const string LinkModuleNotLicensed = "Web device module is not licensed.";
    public const string ModuleNotConfigured = "Web device module is not configured.";
    public const string ModuleNoKeys = "Web device module has no registered signing key.";
    public const string PublisherTickFailed = "Web device analytics publisher failed.";
    public const string SnapshotRejected = "Cloud rejected the analytics snapshot with status {Status} code {Code}.";
    public const string DayCloseRejected = "Cloud rejected the day close for {Date} with status {Status} code {Code}.";
    public const string DayCloseDuplicate = "Cloud already holds the day close for {Date} (status {Status} code {Code}).";
    public const string FiscalProbeFailed = "Fiscal status is unavailable while probing.";
    public const string CloudOwnResponseInvalid = "Cloud returned an empty response.";
    public const string CloudResponseInvalid = "Cloud response is not valid JSON.";
    public const string CloudErrorFormat = "Cloud error {0}.";
    public const string CloudUnreachable = "Cloud did not respond.";
}
