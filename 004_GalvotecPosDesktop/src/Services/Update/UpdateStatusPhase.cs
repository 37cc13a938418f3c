using Galvotec.Pos.Contracts.Update;

namespace Galvotec.Pos.Desktop.Services.Update;

/// <summary>
/// The apply levels of <see cref="UpdateStatusDto.ApplyPhase"/>, named as the progress screen
/// reads them; the values are the shared <see cref="UpdateApplyPhases"/>.
/// </summary>
public static class UpdateStatusPhase
{
    /// <summary>Terminals stopped, official backup being taken.</summary>
    public const string Applying = UpdateApplyPhases.Backup;

    /// <summary>The updater is installing the new files.</summary>
    public const string Staging = UpdateApplyPhases.Installing;
}
