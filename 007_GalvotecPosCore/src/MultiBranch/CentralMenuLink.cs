namespace Galvotec.Pos.Core.MultiBranch;

/// <summary>
/// Maps a central menu id to the local catalog id on a branch.
/// </summary>
public sealed class CentralMenuLink
{
    /// <summary>
    /// Parameterless constructor for materialisation only; no validation runs on either path.
    /// </summary>
    private CentralMenuLink() { }
    public CentralMenuLink(CentralMenuKind kind, Guid centralId, Guid localId)
    { Kind = kind; CentralId = centralId; LocalId = localId; }

    public CentralMenuKind Kind { get; private set; }
    public Guid CentralId { get; private set; }
    public Guid LocalId { get; private set; }
}
