/*
 * Fixes the short claim names carried in session tokens. sub, name and role are standard JWT claim
 * names, the rest are compact custom keys, and LicenseScopeCloseOut holds the text closeout.
 */
namespace Galvotec.Pos.Contracts;

/// <summary>Oturum belirtecinde kullanılan talep (claim) adları.</summary>
public static class PosClaimTypes
{
    public const string UserId = "sub";
    public const string Name = "name";
    public const string Role = "role";
    public const string Permission = "perm";
    public const string DeviceId = "did";
    public const string SecurityStamp = "sst";
    public const string PinChangeRequired = "pcr";
    public const string DeviceSession = "dses";
    public const string LicenseScope = "lsc";
    public const string LicenseScopeCloseOut = "closeout";
}
