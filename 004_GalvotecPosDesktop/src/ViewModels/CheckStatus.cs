namespace Galvotec.Pos.Desktop.ViewModels;

/// <summary>Bir bağlantı kontrolü satırının durumu.</summary>
public enum CheckStatus
{
    Pending,
    Running,
    Ok,
    Info,
    Warning,
    Error
}
