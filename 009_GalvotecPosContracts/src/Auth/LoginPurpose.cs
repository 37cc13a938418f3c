namespace Galvotec.Pos.Contracts.Auth;

/// <summary>Girişin amacı.</summary>
public enum LoginPurpose
{
    /// <summary>
    /// default(LoginPurpose) is Normal, so an unset value means a normal login.
    /// </summary>
    Normal = 0,
    CloseOut = 1
}
