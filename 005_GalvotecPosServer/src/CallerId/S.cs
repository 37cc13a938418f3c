namespace Galvotec.Pos.Server.CallerId;

/// <summary>
/// Stand-in for the hidden-string holder <c>S</c> that the caller-ID service reads and no file of
/// the first commit holds. Its texts are not recovered: every member returns its own name (nameof),
/// so no string is decoded or supplied in their place.
/// </summary>
internal static class S
{
    internal static string uP => nameof(uP);
    internal static string uqp => nameof(uqp);
    internal static string uro => nameof(uro);
    internal static string usp => nameof(usp);
    internal static string utp => nameof(utp);
}
