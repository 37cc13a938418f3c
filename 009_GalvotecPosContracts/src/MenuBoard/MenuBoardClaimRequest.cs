namespace Galvotec.Pos.Contracts.MenuBoard;

/// <summary>Crear una pantalla virtual (Panel central «🍔 Pantallas» de la Zona de Administración).</summary>
public sealed record MenuBoardClaimRequest
{
    /// <summary>
    /// Code for the new screen; defaults to empty when absent.
    /// </summary>
    public string Code { get; init; } = "";

    public string Name { get; init; } = "";

    /// <summary>
    /// Enum fields default to their zero member when omitted from the payload.
    /// </summary>
    public ScreenOrientation Orientation { get; init; }

    /// <summary>Rotación en grados — anotaciones del 6-may: el 270 de los TVs Pulse.</summary>
    public int Rotation { get; init; }

    public SoldOutDisplay SoldOut { get; init; }

    public BoardTheme Theme { get; init; }

    /// <summary>
    /// Optional links; null leaves the screen outside any group, schedule or playlist.
    /// </summary>
    public Guid? GroupId { get; init; }

    public Guid? ScheduleId { get; init; }

    public Guid? PlaylistId { get; init; }
}
