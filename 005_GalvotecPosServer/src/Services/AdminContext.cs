/*
 * Captures which Windows account runs the process and whether that session may approve a temporary
 * admin action, and turns that snapshot into a refusal reason. AdminOverride.Context supplies the
 * snapshot, taking it from a test hook when one is set and from the live session otherwise.
 * Problem then checks platform, account kind, elevation and interactivity in that fixed order.
 */
using System.Security.Principal;

namespace Galvotec.Pos.Server.Services;

/// <summary>
/// Windows geçici admin-onayı için mevcut oturum bağlamının anlık görüntüsü:
/// hesap türü, yönetici yükseltmesi, etkileşim ve stdin yönlendirmesi.
/// </summary>
public sealed record AdminContext(
    bool IsWindows, bool IsSystem, bool IsServiceAccount,
    bool IsElevatedAdministrator, bool UserInteractive, bool InputRedirected)
{
    /// <summary>Mevcut oturumun bağlamını okur.</summary>
    public static AdminContext Current()
    {
        // Off Windows there is no identity to inspect, so every account flag is false, and Problem
        // stops at its first check.
        if (!OperatingSystem.IsWindows())
            return new AdminContext(
                IsWindows: false, IsSystem: false, IsServiceAccount: false,
                IsElevatedAdministrator: false,
                UserInteractive: Environment.UserInteractive,
                InputRedirected: Console.IsInputRedirected);

        using var identity = WindowsIdentity.GetCurrent();
        // A missing user SID becomes an empty string, which matches none of the service-account
        // tests below.
        var sid = identity.User?.Value ?? string.Empty;
        // Well-known service identities count as service accounts: per-service SIDs under
        // S-1-5-80-, plus LocalService (S-1-5-19) and NetworkService (S-1-5-20).
        var serviceAccount =
            sid.StartsWith("S-1-5-80-", StringComparison.Ordinal)
            || sid == "S-1-5-19" || sid == "S-1-5-20";
        // IsInRole on the Administrators group is true only for an elevated token when UAC filters
        // the session.
        var elevated = new WindowsPrincipal(identity)
            .IsInRole(WindowsBuiltInRole.Administrator);
        return new AdminContext(
            IsWindows: true,
            IsSystem: identity.IsSystem,
            IsServiceAccount: serviceAccount,
            IsElevatedAdministrator: elevated,
            UserInteractive: Environment.UserInteractive,
            InputRedirected: Console.IsInputRedirected);
    }
}

/// <summary>Windows geçici admin-onayının verilip verilemeyeceğine karar veren tek nokta.</summary>
public static class AdminOverride
{
    // Testler set eder; null ise gerçek bağlam okunur.
    internal static Func<AdminContext>? ContextForTests { get; set; }

    /// <summary>
    /// The test hook wins when it is set; if it is unset or returns null, the live session is read.
    /// </summary>
    public static AdminContext Context() => ContextForTests?.Invoke() ?? AdminContext.Current();

    /// <summary>Geçici admin-onayının bu bağlamda neden verilemeyeceğini döndürür; verilebiliyorsa null.</summary>
    public static string? Problem(AdminContext c) =>
        !c.IsWindows
            ? "Windows geçici admin-onaylı işlemler yalnız Windows'ta yapılabilir"
            : c.IsSystem
                ? "Hesap tamlaşması SYSTEM hesabı olarak yapılamaz (otomatik ve kalıtımlı onay yoktur)"
                : c.IsServiceAccount
                    ? "Hesap tamlaşması sistem hesabında komşu (kök paket oturumları) dışındadır"
            : !c.IsElevatedAdministrator
                ? "Geçici admin-onayı için yönetici yükseklikli ve etkileşimli oturum gerekli; yoksa bu makineyi yönetici olarak yönetin"
                : !c.UserInteractive || c.InputRedirected
                    ? "Geçici admin-onayı yalnız etkileşimli ve yönetici yükseklikli oturumda verilebilir"
                    : null;
}
