namespace Galvotec.Pos.Contracts.Health;

/// <summary>
/// Web istemcisinin POS API altında konuştuğu sağlık rotaları. KALICI ADRESLER: yeni sürüm ek
/// alan/endpoint EKLER, ad değiştirmez; eski kasa yeni sunucuyla da, yeni kasa eski sunucuyla
/// da adresleme hatası yapmasın.
/// </summary>
public static class SupportRoutes
{
    /// <summary>
    /// The versioned prefix is part of the permanent addresses; changing it breaks older terminals.
    /// </summary>
    public const string Prefix = "/api/v1/support";
    public const string Health = Prefix + "/health";
    public const string Bundle = Prefix + "/bundle";
    public const string RemoteSessions = Prefix + "/remote-sessions";

    /// <summary>POST /api/v1/support/remote-sessions/{id}/end</summary>
    public static string EndRemoteSession(Guid id) => $"{RemoteSessions}/{id}/end";

    /// <summary>
    /// The id is formatted as the default Guid "D" form, for example
    /// ".../remote-sessions/{guid}/connection".
    /// </summary>
    public static string RemoteSessionConnection(Guid id) => $"{RemoteSessions}/{id}/connection";
    public const string ClientErrors = Prefix + "/client-errors";
}
