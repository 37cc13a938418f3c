namespace Galvotec.Pos.Desktop.Domain;

/// <summary>
/// Bilinen sorun kaydı — kod, başlık, belirti, çözüm adımları, otomatik düzeltme kodu ve rehber.
/// </summary>
public sealed record KnownIssue(
    string Code,
    string Title,
    string Symptom,
    IReadOnlyList<string> Steps,
    string? AutoFix,
    string Guide)
{
    /// <summary>A built-in entry: texts, steps, an optional diagnostic note and technical detail.</summary>
    internal KnownIssue(string code, string title, string symptom, baa.gaw<string> steps,
        string? diagnosticNote = null, string? technicalDetail = null)
        : this(code, title, symptom, (IReadOnlyList<string>)steps, null, string.Empty)
    {
        DiagnosticNote = diagnosticNote;
        TechnicalDetail = technicalDetail;
    }

    public string? DiagnosticNote { get; init; }

    public string? TechnicalDetail { get; init; }

    /// <summary>
    /// Adımların numaralı, satır satır metni.
    /// </summary>
    public string StepsText => string.Join(
        Environment.NewLine,
        Steps.Select((s, i) => $"{i + 1}) {s}"));

    /// <summary>
    /// Null and empty codes both count as having no auto-fix.
    /// </summary>
    public bool HasAutoFix => !string.IsNullOrEmpty(AutoFix);

    /// <summary>
    /// Numbering starts at 1 to match StepsText; an empty Steps list gives an empty list.
    /// </summary>
    public IReadOnlyList<KnownIssueStep> NumberedSteps => Steps.Select((s, i) => new KnownIssueStep(i + 1, s)).ToList();
}
