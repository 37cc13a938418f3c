namespace Galvotec.Pos.Contracts.MenuBoard;

using System.Text.Json.Serialization;

/// <summary>
/// Movimiento 4b — un GRUPO: colección ordenada de pantallas, par de la mesa
/// del comedor. Vive en la COPIA de la configuración (como la agenda) — sólo
/// organiza pantallas existentes, NO reserva una: MenuBoardScreenDto.GroupId
/// apunta aquí y se libera solo si el grupo se borra.
///
/// DOS MODOS (Mode), los dos estáticos (G1 — no "modo espectáculo" por grupo,
/// ese asunto sigue PARQUEADO), INDEPENDIENTES entre grupos:
///   · SplitMenu → «cada pantalla una parte del menú» (Hamburguesas·Postres·
///     Bebidas·Promociones, lo de la mesa vecina). La trozo el CONTENIDO y la
///     divisa MenuBoardSplitCategory; la lista en `Order` NO reparte nada
///     (una fuente de verdad — G6). La «calavera» tapando la comida agotada
///     (MenuBoardOverlayStyle.SkullOverFood) también la PINTA el COLEGA
///     (G5 = C): aquí queda escrito pero parqueado hasta conectar eso.
///   · Stagger   → «menú escalonado» (G4 — no «dynamic stagger»): el colega
///     calcula la salida del tiempo (equilibrando columnas); aquí la lista
///     `Order` ya nace ORDENADA.
///
/// Columnas ENCADENADAS (segunda página): dos grupos explícitos por orden de
/// creación, NUNCA pisan otro grupo con pantallas. Su placa (single vs
/// split/stagger, y cuál de «siguiente columna» es la pequeña) la pinta el
/// COLEGA (G5 = C): también se queda, escrito pero parqueado.
///
/// <see cref="EffectiveMode"/> lleva <c>[JsonIgnore]</c>: es derivado de
/// <see cref="Mode"/> y <see cref="Stagger"/> y no viaja.
/// </summary>
public sealed record MenuBoardGroupDto
{
    /// <summary>
    /// Identity of the group; each screen's GroupId points at this value, and a screen is released
    /// from the group only when the group is deleted.
    /// </summary>
    public Guid Id { get; init; }

    /// <summary>
    /// Defaults to an empty string rather than null, so a payload that omits the name still
    /// deserializes to a non-null value.
    /// </summary>
    public string Name { get; init; } = "";

    /// <summary>
    /// Optional; null means the group carries no schedule of its own.
    /// </summary>
    public Guid? ScheduleId { get; init; }

    /// <summary>
    /// Optional; null means the group carries no playlist of its own.
    /// </summary>
    public Guid? PlaylistId { get; init; }

    /// <summary>
    /// LEGACY — antes del MODO: <c>true</c> equivale EXACTO a
    /// <see cref="MenuBoardGroupMode.Stagger"/> (<c>set-menu-board-group</c> sin
    /// <c>Mode</c> a grupos viejos). Convergerá al modo cuando el colega y la
    /// UI hablen <see cref="Mode"/>; hasta entonces se conserva intacto.
    /// </summary>
    public bool Stagger { get; init; }

    /// <summary>
    /// MODO escrito explícito, o NULL → inferido de <see cref="Stagger"/>
    /// (COMPATIBILIDAD: grupo viejo sin Mode, guardado sin él y re-empujado
    /// con él, o regalos de versiones anteriores — APLAZABLES, como Stagger,
    /// al borrarlo de aquí y de los clientes). La precedencia la ejecuta
    /// <see cref="EffectiveMode"/>, que ES el símbolo a consultar.
    /// </summary>
    public MenuBoardGroupMode? Mode { get; init; }

    /// <summary>
    /// Split-mode division by content category; an empty list is the default when the payload omits
    /// it.
    /// </summary>
    public List<MenuBoardSplitAssignment> Assignments { get; init; } = [];

    /// <summary>
    /// Screen ids in display order. In Stagger mode this list already arrives sorted; in SplitMenu
    /// it does not share out content, since Assignments is the single source for that.
    /// </summary>
    public List<Guid> Order { get; init; } = [];

    /// <summary>
    /// Set by the writer; nothing in this record updates it.
    /// </summary>
    public DateTimeOffset UpdatedAt { get; init; }

    /// <summary>
    /// <see cref="Mode"/> o su INFERENCIA legacy — ÚNICO símbolo a consultar:
    /// Stagger=true → Stagger; Stagger=false con Mode nulo → SplitMenu (el
    /// default que no disrumpe la creación DE ZONA por IPC: esa marca Stagger
    /// nace false, y el mecanismo intacto la lee como «cada pantalla una parte
    /// del menú»); Mode escrito manda siempre.
    /// </summary>
    [JsonIgnore]
    public MenuBoardGroupMode EffectiveMode =>
        this.Mode ?? (this.Stagger ? MenuBoardGroupMode.Stagger : MenuBoardGroupMode.SplitMenu);
}
