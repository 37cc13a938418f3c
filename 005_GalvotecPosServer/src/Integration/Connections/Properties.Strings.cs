namespace Galvotec.Pos.Server.Properties;

/// <summary>
/// Stand-in for the hidden-string holder <c>Galvotec.Pos.Server.Properties.Strings</c> that the delivery
/// channel accounts read; the source does not hold it. Its texts are not recovered: every
/// member returns its own name (nameof), so no string is decoded or supplied in their place.
/// </summary>
internal static class Strings
{
    internal static string _170fe6bf => nameof(_170fe6bf);
    internal static string _35b8e0f2 => nameof(_35b8e0f2);
    internal static string _364c7332 => nameof(_364c7332);
    internal static string _3eceb6a5 => nameof(_3eceb6a5);
    internal static string _4195cc24 => nameof(_4195cc24);
    internal static string _4d74ae32 => nameof(_4d74ae32);
    internal static string _896d7fb9 => nameof(_896d7fb9);
    internal static string _8a2791e3 => nameof(_8a2791e3);
    internal static string _b2e4839f => nameof(_b2e4839f);
    internal static string _d9ee009c => nameof(_d9ee009c);
    internal static string _e25275a2 => nameof(_e25275a2);
    internal static string _ed81546c => nameof(_ed81546c);
}
