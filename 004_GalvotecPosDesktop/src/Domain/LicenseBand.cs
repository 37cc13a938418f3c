namespace Galvotec.Pos.Desktop.Domain;

/// <summary>
/// Lisans durumu kasaya nasıl yansır: sessiz / uyarı (banner) / kısıtlı / engel
/// </summary>
public enum LicenseBand
{
    /// <summary>
    /// Values rise with severity, from silent to blocked.
    /// </summary>
    None = 0,      // sessiz
    Warning = 1,   // uyarı bandı; kasa kullanılabilir
    Restricted = 2,// kısıtlı çalışma
    Locked = 3,    // engel
}

/// <summary>
/// Lisans engelinin türü
/// </summary>
public enum LicenseBlockerKind
{
    /// <summary>
    /// Zero means there is nothing blocking use.
    /// </summary>
    None = 0,
    TrialExpired = 1,       // deneme süresi bitti
    MembershipExpired = 2,  // üyelik süresi bitti
    Suspended = 3,          // müşteri askıda
    SalesLocked = 4,        // satış kapalı
}
