/*
 * Binds the shared kiosk web-app code to the Garson app, where each member either holds a fixed
 * path, title or file name or forwards to KioskWebEndpoints with App. Callers classify requests
 * with IsGarsonWeb and IsProbe, register routes with MapGarsonWebEndpoints, and build installer or
 * package output through the builder methods.
 */
using System.Collections.Generic;
using Galvotec.Pos.Server.Kiosk;
using System.Security.Cryptography.X509Certificates;

namespace Galvotec.Pos.Server.Endpoints;

/// <summary>Garson ağ sipariş ekranı (1.1.42) — Kiosk altyapısıyla kurulan /garson uygulaması
/// (bkz KioskWebEndpoints).</summary>
public static class GarsonWebEndpoints
{
    /// <summary>
    /// IsGarsonWeb matches this by path segment, ignoring case, so "/GARSON/x" matches while
    /// "/garsonx" does not.
    /// </summary>
    public const string BasePath = "/garson";
    public const string LauncherPath = "/garson/kurulum.cmd";
    public const string FolderName = "garson-web";
    public const string ExitTitle = "Lokmo Garson - kapat";
    public const string UninstallTitle = "Lokmo Garson - kaldir";
    public const string ProbeFile = "lokmo-splash.png";
    public const string SetupConfirmPath = "/garson/kurulum-onay.png";

    /// <summary>
    /// Passed to every forwarding call that needs an app, which keeps all output tied to the Garson
    /// variant.
    /// </summary>
    public static readonly KioskWebApp App = KioskWebApp.Garson;

    public static string ContentSecurityPolicy(HttpRequest request)
        => KioskWebEndpoints.ContentSecurityPolicy(request);

    public static bool IsGarsonWeb(PathString path) => path.StartsWithSegments(BasePath, StringComparison.OrdinalIgnoreCase);

    public static bool IsProbe(PathString path) => KioskWebEndpoints.IsProbe(path);

    public static string DefaultFolder() => App.DefaultFolder();

    public static void MapGarsonWebEndpoints(this IEndpointRouteBuilder app, string? folder = null)
        => KioskWebEndpoints.MapKioskWebEndpoints(app, App, folder);

    public static string SpkiSha256(X509Certificate2 certificate)
        => KioskWebEndpoints.SpkiSha256(certificate);

    /// <summary>
    /// When spki is null, the app argument becomes null too; spki! only silences the nullable
    /// warning, so the kiosk builder receives both values as null.
    /// </summary>
    public static string BuildInstallerScript(IReadOnlyList<string> hosts, int port, string? spki,
        byte[] icon, byte[] logoPng, string? version = null)
        => KioskWebEndpoints.BuildInstallerScript(spki is null ? null : App, hosts, port, spki!, icon, logoPng, version);

    /// <summary>
    /// Uses the same null pairing of app and spki as BuildInstallerScript.
    /// </summary>
    public static string BuildInstaller(IReadOnlyList<string> hosts, int port, string? spki,
        byte[] icon, byte[] logoPng, string? version = null)
        => KioskWebEndpoints.BuildInstaller(spki is null ? null : App, hosts, port, spki!, icon, logoPng, version);

    public static KioskPackage KioskPackageFor(byte[] logoPng) => KioskWebEndpoints.KioskPackageFor(App, logoPng);

    public static KioskPackage KioskPackageFor(string root) => KioskWebEndpoints.KioskPackageFor(App, root);

    /// <summary>
    /// Takes no app, so it returns the same root files that the kiosk side uses.
    /// </summary>
    public static IReadOnlyList<KioskFile> RootFiles() => KioskWebEndpoints.RootFiles();
}
