namespace Galvotec.Pos.Server.Health;

/// <summary>Entity type and end reasons the health endpoints write for remote support sessions.</summary>
public static class Audit
{
    /// <summary>Entity type of the support-session audit rows.</summary>
    public const string Cihaz = "Device";
    public const string Auto = "auto";
    public const string SureBitti = "expired";
    public const string Degistirildi = "replaced";
    public const string KullaniciDurdurdu = "user-stopped";
    public const string Admin = "admin";
    /// <summary>The session goes through the Galvotec support link.</summary>
    public const string Galvotec = "galvotec";
    public const string YerelKanal = "local";
}
