using Galvotec.Pos.Desktop.Resources;

namespace Galvotec.Pos.Desktop.Domain;

/// <summary>
/// Turns a loyalty error code into a message for the cashier. Returns null for an unknown or
/// missing code.
/// </summary>
public static class LoyaltyMessages
{
    /// <summary>
    /// Each code is compared by equality in order and the first match wins, so two codes with the
    /// same text would only ever reach the earlier arm. A null code matches no arm and falls to the
    /// null result.
    /// </summary>
    public static string? For(string code, string? detail) => code switch
    {
        _ when code == baa.gaz.Yf() => Strings.Loy_TokenExpired,
        _ when code == baa.gaz.Yg() => Strings.Loy_TokenInvalid,
        _ when code == baa.gaz.YG() => Strings.Loy_TokenUsed,
        _ when code == baa.gaz.YH() => Strings.Loy_TokenWrongTenant,
        _ when code == baa.gaz.Zr() => Strings.Loy_InsufficientBalance + (string.IsNullOrWhiteSpace(detail) ? string.Empty : baa.gaz.QK() + detail),
        // A detail, when present, is shown as it is; otherwise the location message.
        _ when code == baa.gaz.ZS() => string.IsNullOrWhiteSpace(detail) ? Strings.Loy_BalanceOtherLocation : detail,
        _ when code == baa.gaz.Zs() => string.IsNullOrWhiteSpace(detail) ? Strings.Loy_RewardOtherLocation : detail,
        _ when code == baa.gaz.Zt() => Strings.Loy_Offline,
        _ when code == baa.gaz.ZU() => Strings.Loy_Disabled,
        _ when code == baa.gaz.Zu() => Strings.Loy_Rejected,
        _ when code == baa.gaz.Zv() => Strings.Loy_Failed + (string.IsNullOrWhiteSpace(detail) ? string.Empty : baa.gaz.QK() + detail),
        // Credit upload: a readable cause in `detail` is shown; anything else (an enum name or
        // nothing) gets the generic line - the cashier never sees an enum name.
        _ when code == baa.gaz.ZW() => IsProseDetail(detail)
            ? string.Format(Strings.Loy_TopUpRejected, detail!.Trim())
            : Strings.Loy_TopUpRejectedGeneric,
        _ when code == baa.gaz.ZX() => Strings.Loy_TopUpApprovalRequired,
        _ when code == baa.gaz.Zx() => Strings.Loy_ManagerPinInvalid,
        _ when code == baa.gaz.Zw() => Strings.Loy_TopUpDisabled,
        _ when code == baa.gaz.ZY() => Strings.Loy_TopUpUnresolved,
        _ when code == baa.gaz.ZT() => Strings.Loy_TopUpNotVoidable,
        _ when code == baa.gaz.ZV() => Strings.Loy_VoidDenied + (string.IsNullOrWhiteSpace(detail) ? string.Empty : baa.gaz.QK() + detail),
        _ => null
    };

    // True when `detail` is prose rather than a bare identifier (a leaked enum name). Readable
    // rejection details contain spaces; enum names never do.
    private static bool IsProseDetail(string? detail) =>
        !string.IsNullOrWhiteSpace(detail) && detail.Trim().Contains(' ');
}
