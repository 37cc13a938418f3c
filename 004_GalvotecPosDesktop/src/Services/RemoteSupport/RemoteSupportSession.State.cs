namespace Galvotec.Pos.Desktop.Services.RemoteSupport;

public sealed partial class RemoteSupportSession
{
    /// <summary>A session is held while the server has given it an id.</summary>
    public bool IsActive => SessionId is not null;
}
