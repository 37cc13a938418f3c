/// <summary>
/// Numbered hidden strings (<c>Msg.S(n)</c>). Their texts are not recovered: each returns its own
/// name, "S" followed by the number. The class is partial; other pieces add the named messages.
/// </summary>
public static partial class Msg
{
    public static string S(int id) => nameof(S) + id.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
