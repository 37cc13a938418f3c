namespace Galvotec.Pos.Desktop.Infrastructure;

/// <summary>Machine setup baked into the build and used by the first-run flow.</summary>
/// <param name="Mode">The machine mode (<see cref="MachineMode.Main"/> or <see
/// cref="MachineMode.Terminal"/>), or <c>null</c> when the build has no opinion.</param>
public sealed record DesktopMachineDefaults(string? Mode, string? ServerUrl, string? CertificateSha256, bool Paired)
{
    /// <summary>
    /// Ordinal string equality: a null Mode or any other value makes both IsMain and IsTerminal
    /// false.
    /// </summary>
    public bool IsMain => Mode == MachineMode.Main;
    public bool IsTerminal => Mode == MachineMode.Terminal;
}
