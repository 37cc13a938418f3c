namespace Galvotec.Update;

/// <summary>Kasa programını yeniden açma görevinin sonucu.</summary>
public enum RelaunchOutcome
{
    Relaunched,
    RelaunchedUnchanged,
    AlreadyStarted,
    StillRunning,
    StartFailed
}
