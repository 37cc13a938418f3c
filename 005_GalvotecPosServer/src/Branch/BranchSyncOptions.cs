/*
 * Holds branch sync settings bound from the Branch configuration section, with the defaults shown
 * when keys are absent.
 */
namespace Galvotec.Pos.Server.Branch;

public sealed class BranchSyncOptions
{
    public const string Section = "Branch";
    public bool Enabled { get; set; } = true;
    /// <summary>Merkez sunucu adresi.</summary>
    public string? CloudBaseUrl { get; set; }
    public int PollMinutes { get; set; } = 15;
    public int InitialDelaySeconds { get; set; } = 30;
    public int ReportLookbackDays { get; set; } = 3;
}
