namespace Galvotec.Pos.Fiscal;

/// <summary>
/// Fiskal cihazin POS uygulamasi tarafindan yorumlanan saglik seviyesi.
/// </summary>
public enum FiscalHealth
{
    /// <summary>
    /// Values are explicit and rise with severity, so reordering members does not renumber them.
    /// </summary>
    Healthy = 0,

    Degraded = 1,

    Unhealthy = 2,
}
