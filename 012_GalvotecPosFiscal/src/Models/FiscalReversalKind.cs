namespace Galvotec.Pos.Fiscal.Models;

/// <summary>
/// Fişin iptali (Void) ya da para iadesi (Refund).
/// </summary>
public enum FiscalReversalKind
{
    /// <summary>
    /// Void is 0, so a reversal whose kind is never set is treated as a void, not a refund.
    /// </summary>
    Void = 0,
    Refund = 1
}
