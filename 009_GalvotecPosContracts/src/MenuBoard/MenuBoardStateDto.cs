namespace Galvotec.Pos.Contracts.MenuBoard;

/// <summary>
/// Estado COMPLETO del escaparate en UN aterrizaje (la misma costumbre que
/// los «bootstrap» del resto de ventanas: un solo IPC, una sola
/// fuente) — lo publica Operations (<c>set-menu-board-state</c>) a la BD y de ahí
/// lo refleja a cada ventana abierta.
///
/// <see cref="ScreenQuota"/> es la CAPACIDAD empujada del entorno (Acero
/// §3.4): el contrato NO adivina precios/planes; Operations se la manda al
/// hidratar. <see cref="MenuPublished"/> recoge el flujo «Un momento»
/// del inventario (Puesta al día flujo de edición — anotaciones del 6-may):
/// la mesa de granito no se reparte en caliente.
/// </summary>
public sealed record MenuBoardStateDto
{
    /// <summary>
    /// Every list defaults to empty, so a partial payload never yields a null collection.
    /// </summary>
    public List<MenuBoardScreenDto> Screens { get; init; } = new();

    /// <summary>El cartel ENTERO — VIAJA: cartel def fiel curado + excepciones.</summary>
    public List<MenuBoardPlaylistDto> Playlists { get; init; } = new();

    /// <summary>La agenda ENTERA — VIAJA (Mov.3 y4): la programan Operations/Contracts/persistencia y la leen el contrato y Kernel; quedó colgada cuando la hidratación construía el estado a mano sin ella.</summary>
    public List<MenuBoardScheduleDto> Schedules { get; init; } = new();

    /// <summary>
    /// Media entries counted against MediaBytesUsed and MediaBytesQuota.
    /// </summary>
    public List<MenuBoardMediaDto> Media { get; init; } = new();

    /// <summary>
    /// Movimiento 4b — LOS GRUPOS: por máquina/colegio, en la copia de la
    /// configuración (viajan con ella). Se planchan con el
    /// <c>RemoveMenuBoardGroupCommand</c> que los NOMBRA (NO <c>STATE</c> —
    /// el barrido total que planchaba <c>schedules</c> y <c>groups</c> medio
    /// parque, Watch 4b 28-jun; hoy los resincroniza de nuevo vía WS
    /// al regenerar la carpeta). Las pantallas guardan SOLO el puntero
    /// <c>GroupId</c>.
    /// </summary>
    public List<MenuBoardGroupDto> Groups { get; init; } = new();

    /// <summary>Tope de pantallas que migra este puesto (Acero §3.4: empujado desde fuera; por defecto el plan básico). Marca de creación DE ZONA (Mov.3 y4): la P de «Xp» INSTITUCIONAL de la placa de zona — CREACIÓN, NO lo que luce la placa.</summary>
    public int ScreenQuota { get; init; } = 10;

    /// <summary>Si el cartel del día ya está aprobado para migrar a las pantallas (el visto bueno del gerente en «Un momento»).</summary>
    public bool MenuPublished { get; init; }

    /// <summary>
    /// Server clock at publish time, sent so clients can compare schedule times against one shared
    /// reference instead of their local clocks.
    /// </summary>
    public DateTimeOffset ServerTime { get; init; }

    /// <summary>
    /// Espacio de medios ocupado / entrado de ESTE puesto (bytes) — el granito
    /// importa fotos propias: sin tope ni números el dato se desborda en
    /// silencio. Cada ventana lo repinta en la «Caja de los medios».
    /// </summary>
    public long MediaBytesUsed { get; init; }

    /// <summary>
    /// Byte ceiling for MediaBytesUsed; defaults to zero when omitted, so any stored media already
    /// exceeds it until Operations pushes the real value.
    /// </summary>
    public long MediaBytesQuota { get; init; }
}
