namespace Galvotec.Pos.Server.Health;

/// <summary>Where an error signature came from; <see cref="ErrorSignatureBook"/> keeps desktop and server apart.</summary>
public static class SignatureOrigin
{
    /// <summary>Errors the desktop client reports.</summary>
    public const string Client = "desktop";
}
