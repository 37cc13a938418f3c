namespace Galvotec.Pos.Contracts.Reports.Executive;

/// <summary>
/// An alert for the executive report, with its severity and an optional
/// report tab it points to.
/// </summary>
public sealed record ExecAlertDto(
    string Code,
    ExecAlertSeverity Severity,
    string Text,
    ExecReportTab? Target = null);
