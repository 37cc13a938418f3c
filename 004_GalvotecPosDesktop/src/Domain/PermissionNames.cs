using Galvotec.Pos.Contracts;
using Galvotec.Pos.Desktop.Resources;

namespace Galvotec.Pos.Desktop.Domain;

/// <summary>
/// İzin anahtarının kullanıcıya gösterilen adı.
/// </summary>
public static class PermissionNames
{
    /// <summary>
    /// Looks up "Permission_" plus the enum name in the current culture and falls back to that name
    /// when the resource is missing.
    /// </summary>
    public static string Of(Permission p) =>
        Strings.ResourceManager.GetString("Permission_" + p, Strings.Culture) ?? p.ToString();
}
