namespace Galvotec.Pos.Licensing;

/// <summary>
/// Savunma-derinliği: UI katmanı denetimi atlayıp satış/kasa kapanışı gibi
/// bir operasyona yetkisiz erişirse fırlatılır.
/// </summary>
public sealed class LicenseDeniedException : Exception
{
    /// <summary>
    /// Module is null when the denial comes from a capability check rather than a module check.
    /// State records the licence state that caused the denial.
    /// </summary>
    public LicenseDeniedException(LicenseModule? module, LicenseState state, string message)
        : base(message)
    {
        Module = module;
        State = state;
    }

    public LicenseModule? Module { get; }
    public LicenseState State { get; }
}
