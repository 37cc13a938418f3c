#pragma warning disable CS8981 // the holder keeps the lower-case name the code calls

/// <summary>
/// Stand-in for the hidden-string holder <c>ae</c> that the promotion preview calls; the source does
/// not hold it. Its texts are not recovered: the member returns its own name (nameof),
/// whatever index it is given, so no string is decoded or supplied in their place.
/// </summary>
internal static class ae
{
    internal static string r0r(int index) => nameof(r0r);
}
