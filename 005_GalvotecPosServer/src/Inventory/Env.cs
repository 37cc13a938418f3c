namespace Galvotec.Pos.Server.Inventory;

/// <summary>Sunucunun tanıdığı ortam adları (<c>ASPNETCORE_ENVIRONMENT</c>).</summary>
public static class Env
{
    /// <summary>Geliştiricinin kendi makinesindeki kurulum.</summary>
    public const string Local = "Local";
}
