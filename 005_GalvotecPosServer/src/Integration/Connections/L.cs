using Galvotec.Pos.Core.Common;

/// <summary>
/// Marks UI text: <see cref="Lit"/> passes a literal text through as it is; <see cref="T"/> reads a
/// keyed domain message (falling back to the key) and formats it with the arguments.
/// </summary>
public static class L
{
    public static string Lit(string text) => text;

    public static string T(string key, params object[] args) => DomainMessages.Format(key, args);
}
