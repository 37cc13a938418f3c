namespace Galvotec.Pos.Contracts.Auth;

/// <summary>Girişin amacı.</summary>
public enum LoginPurpose
{
    /// <summary>
    /// default(LoginPurpose) is Normal, so an unset value means a normal login.
    /// </summary>
    Normal = 0,
    /// <summary>The normal working login under the name the login request uses.</summary>
    Work = Normal,
    CloseOut = 1
}
