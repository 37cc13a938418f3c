namespace Galvotec.Pos.Licensing;

/// <summary>
/// Bir sunucunun panelden verdiği ek terminal hakkı.
/// </summary>
/// <param name="Id">Ek terminalin kimliği.</param>
/// <param name="Until">Hakkın bitiş zamanı.</param>
public sealed record ExtraTerminalRight(string Id, DateTime Until);
