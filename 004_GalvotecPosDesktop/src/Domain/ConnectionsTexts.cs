using Galvotec.Pos.Contracts.Connections;

namespace Galvotec.Pos.Desktop.Domain;

/// <summary>Bağlantılar ekranının kartlarında ortak metinler: tarih, boyut, durum türü, yazarkasa bağlantısı.</summary>
public static class ConnectionsTexts
{
    /// <summary>Yerel saatle "dd.MM.yyyy HH:mm"; tarih yoksa "—".</summary>
    public static string Date(DateTimeOffset? at) =>
        at is { } t ? t.ToLocalTime().ToString("dd.MM.yyyy HH:mm", Money.Turkish) : "—";

    /// <summary>1024 tabanlı, bir ondalık: 1.572.864 bayt "1,5 MB".</summary>
    public static string Size(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double value = bytes;
        var i = 0;
        while (value >= 1024 && i < units.Length - 1) { value /= 1024; i++; }
        return (i == 0 ? value.ToString("0", Money.Turkish) : value.ToString("0.#", Money.Turkish)) + " " + units[i];
    }

    /// <summary>Kartın renk türü (Success, Info, Warning, Error, Muted).</summary>
    public static string StateKind(ConnectionState state) => state switch
    {
        ConnectionState.Connected => "Success",
        ConnectionState.Info => "Info",
        ConnectionState.Warning or ConnectionState.Locked => "Warning",
        ConnectionState.Error => "Error",
        _ => "Muted",
    };

    public static string ModeText(FiscalMode mode) => mode switch
    {
        FiscalMode.Device => "Yazarkasa",
        FiscalMode.NoDevice => "Yazarkasasız satış",
        _ => "Eğitim (simülatör)",
    };

    /// <summary>Cihazın bildirdiği bağlantı durumu; boşsa "bağlantı bilinmiyor".</summary>
    public static string LinkState(string? state) =>
        string.IsNullOrWhiteSpace(state) ? "bağlantı bilinmiyor" : state;

    public static string LinkText(FiscalLink link) => link switch
    {
        FiscalLink.Serial => "Seri port (COM)",
        FiscalLink.UsbCom => "USB (sanal COM)",
        FiscalLink.Tcp => "Ağ (TCP/IP)",
        _ => "Bulut",
    };
}
