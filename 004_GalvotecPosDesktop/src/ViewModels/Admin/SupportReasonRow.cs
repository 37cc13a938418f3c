using Galvotec.Pos.Contracts.Health;
using Galvotec.Pos.Desktop.Domain;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

/// <summary>Sağlık sebebi ile bilinen çözümü yan yana gösterir.</summary>
/// <param name="Issue">Bilinen varsa hazır çözüm; yoksa null.</param>
public sealed record SupportReasonRow(HealthReason Reason, KnownIssue? Issue)
{
    public string Text => Reason.Text;
    /// <summary>
    /// Only the Red level is flagged; every other level shows as not red.
    /// </summary>
    public bool IsRed => Reason.Level == HealthLevel.Red;

    /// <summary>Bilinen sorunun çözüm adımları; yoksa null.</summary>
    public string? FixText => Issue?.StepsText;

    /// <summary>Bilinen sorunun otomatik düzeltme işi; yoksa null.</summary>
    public string? AutoFix => Issue?.AutoFix;
}
