using Galvotec.Pos.Desktop.Resources;
using Galvotec.Pos.Desktop.Services;

namespace Galvotec.Pos.Desktop.ViewModels;

/// <summary>Üst çubuktaki sunucu ve internet göstergelerinin metinleri.</summary>
public static class ConnectionIndicators
{
    public static string ServerOffline(string? serverUrl) =>
        string.IsNullOrWhiteSpace(serverUrl) ? Strings.Conn_Offline : Strings.Conn_Offline + " · " + serverUrl;

    public static string ServerShort(ConnectionState state) => state switch
    {
        ConnectionState.Online => "Sunucu",
        ConnectionState.Reconnecting => "Bağlanıyor",
        ConnectionState.Offline => "Sunucu yok",
        _ => "Sunucu ?",
    };

    public static string ServerToolTip(string connectionText, string serverText) =>
        connectionText + Environment.NewLine + "Sunucu: " + serverText;

    public static string InternetShort(InternetReachability state) => state switch
    {
        InternetReachability.Ok => "İnternet",
        InternetReachability.Offline => "İnternet yok",
        _ => "İnternet ?",
    };

    public static string InternetStatus(InternetReachability state) => state switch
    {
        InternetReachability.Ok => "İnternet bağlantısı var",
        InternetReachability.Offline => "İnternet bağlantısı yok",
        _ => "İnternet bağlantısı denetleniyor",
    };

    public static string InternetToolTip(InternetReachability state) => state switch
    {
        InternetReachability.Offline =>
            "İnternet yok — kasa yerel ağda çalışmayı sürdürür; lisans, yedek ve bulut hizmetleri internet gelince eşitlenir.",
        _ => InternetStatus(state),
    };
}
