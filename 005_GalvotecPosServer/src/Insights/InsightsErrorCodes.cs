namespace Galvotec.Pos.Server.Insights;

/// <summary>Error codes the insights cloud answers with that the publisher acts on.</summary>
public static class InsightsErrorCodes
{
    /// <summary>The cloud already holds this day close; counts as delivered.</summary>
    public const string DuplicateDayClose = "duplicate_day_close";

    /// <summary>The cloud refused the body itself; resending the same payload fails again.</summary>
    public const string PayloadRejected = "payload_rejected";
}
