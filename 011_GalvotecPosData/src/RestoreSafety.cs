using System.Reflection;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Galvotec.Pos.Data;

/// <summary>
/// Yedek geri yükleme güvenlik kapısının şema bilgisi.
/// </summary>
public static partial class RestoreSafety
{
    /// <summary>
    /// Working folder of a restore run under SYSTEM; the server's maintenance commands set it to
    /// their SYSTEM-only run folder. Null keeps the default location.
    /// </summary>
    public static string? ExpectedCacheDirectory { get; set; }

    /// <summary>
    /// Bu sürümün bildiği migration'lar, uygulanma sırasıyla: EF'in sıraladığı gibi kimliğe göre.
    /// </summary>
    public static IReadOnlyList<string> KnownMigrations { get; } = typeof(PosDbContext).Assembly.GetTypes()
        .Select(t => t.GetCustomAttribute<MigrationAttribute>()?.Id)
        .OfType<string>()
        .Order(StringComparer.OrdinalIgnoreCase)
        .ToList();
}
