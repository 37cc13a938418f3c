/// <summary>
/// Hidden strings of the cash report (month label culture and format, the unnamed-user fallback).
/// Their texts are not recovered: each member returns its own name (nameof).
/// </summary>
public static class SysDiag
{
    public static string jPe => nameof(jPe);
    public static string jPf => nameof(jPf);
    public static string jPg => nameof(jPg);
}
