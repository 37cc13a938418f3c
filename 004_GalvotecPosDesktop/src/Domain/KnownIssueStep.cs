namespace Galvotec.Pos.Desktop.Domain;

using baa;

/// <summary>Ett numrerat åtgärdssteg för ett känt fel.</summary>
public sealed record KnownIssueStep(int Number, string Text)
{
    /// <summary>
    /// The number followed by a fixed suffix, formatted with the current culture since ToString has
    /// no culture argument.
    /// </summary>
    public string NumberText => Number.ToString() + gaz.QF();
}
