using System.Reflection;

namespace Galvotec.Pos.Server.Infrastructure;

/// <summary>
/// Verze serveru odvozena z atributu assembly.
/// </summary>
public static class ServerVersion
{
    /// <summary>
    /// Reads attributes from this server assembly, not from the entry assembly.
    /// </summary>
    static readonly Assembly OwnAssembly = typeof(ServerVersion).Assembly;

    /// <summary>Plna informacni verze vcetne pripadnych metadat buildu za '+'.</summary>
    public static string Informational { get; } =
        OwnAssembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? OwnAssembly.GetName().Version?.ToString(3)
        ?? "unknown";

    /// <summary>Verze produktu, napr. 1.1.12.</summary>
    public static string Product { get; } =
        OwnAssembly.GetName().Version?.ToString(3) ?? "unknown";

    /// <summary>
    /// Cast informacni verze za znakem '+'; bez ni se vraci zastupna hodnota.
    /// </summary>
    public static string Commit { get; } =
        Informational.Contains('+') ? Informational[(Informational.IndexOf('+') + 1)..] : "unknown";
}
