namespace Galvotec.Pos.Server.Security;

/// <summary>
/// Confirmed is 0, so an unset result reads as Confirmed.
/// </summary>
public enum ConfirmResult
{
    Confirmed = 0,
    Unknown = 1,
    Limited = 2,
    /// <summary>Confirmed before, outside the reuse window.</summary>
    AlreadyUsed = 3
}
