namespace Galvotec.Pos.Desktop.ViewModels.Reports;

using Galvotec.Pos.Contracts.Reports.Executive;

/// <summary>5.7 — genel bakış tepe dikdörtgenindeki uyarı satırı; Target ilgili sekmeye kısayoldur.</summary>
public sealed record ExecAlertRow(string Text, ExecTone Tone, ExecReportTab? Target, string SeverityText)
{
    /// <summary>Satırın bir sekmeye kısayolu var mı.</summary>
    public bool HasTarget => Target is not null;
}
