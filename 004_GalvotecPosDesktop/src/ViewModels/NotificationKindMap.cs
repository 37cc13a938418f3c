using System;
using System.Collections.Generic;
using System.Linq;
using Galvotec.Pos.Contracts.Realtime;

namespace Galvotec.Pos.Desktop.ViewModels;

/// <summary>Zil öğesinin rengi.</summary>
public enum NotificationSeverity
{
    Info,
    Warning,
    Critical
}

/// <summary>Bildirim türünden (ör. "delivery.new") zilin davranışına eşleme.</summary>
public static class NotificationKindMap
{
    /// <summary>Açık önem verilmeyen öğede türün varsayılan rengi.</summary>
    public static NotificationSeverity SeverityOf(string kind) => kind switch
    {
        "delivery.new" or "stock.critical" => NotificationSeverity.Critical,
        "delivery.relay-rejected" or "delivery.relay-stuck" or "qr.table-request" or "reservation.alert"
            or "printer.pending" or "backup.unhealthy" or "local.license-grace" or "local.license-renewal"
            or "local.license-notice" or "local.recovery-code" => NotificationSeverity.Warning,
        _ => NotificationSeverity.Info
    };

    /// <summary>
    /// Sipariş akışını taşımayan (mutfak ya da adisyon rolü olmayan) yazıcının sorunu başlıkta değil zilde
    /// gösterilir. Rol bilgisi gelmeyen uyarı başlıkta kalır.
    /// </summary>
    public static bool PrinterGoesToBell(IReadOnlyList<string>? roles) =>
        roles is { Count: > 0 }
        && !roles.Any(r => r.Equals(PrinterRoles.Kitchen, StringComparison.OrdinalIgnoreCase)
                           || r.Equals(PrinterRoles.Receipt, StringComparison.OrdinalIgnoreCase));
}
