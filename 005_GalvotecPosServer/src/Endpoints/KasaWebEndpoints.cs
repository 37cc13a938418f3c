using Galvotec.Pos.Contracts.Pairing;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;

namespace Galvotec.Pos.Server.Endpoints;

/// <summary>
/// Kasa cihaz arayüzünün sunucu yüzeyi. Garson arayüzü ile AYNI tek,
/// parametreli akış (bkz. <see cref="KioskWebEndpoints"/>) üzerinden
/// çalışır; fark yalnız Kasa uygulamasını verip "/kasa" köküne ve
/// "kasa-web" klasörüne bağlamasıdır.
/// </summary>
public static class KasaWebEndpoints
{
    /// <summary>Statik uygulamanın kök yolu: <c>/kasa</c>.</summary>
    public const string BasePath = "/kasa";

    /// <summary>Fiziksel cihazın tek seferlik indireceği dosya.</summary>
    public const string LauncherPath = "/kasa/kurulum.cmd";

    /// <summary>
    /// Client folder name; must stay equal to KioskWebApp.Kasa.FolderName, since DefaultFolder
    /// resolves through App rather than this constant.
    /// </summary>
    public const string FolderName = "kasa-web";

    public const string ConfigKey = "Pos:KasaWebPath";

    public const string ExitTitle = "Lokmo Kasa - kapat";

    public const string SetupInvalidTitle = "Lokmo Kasa - kod gecersiz";

    /// <summary>
    /// Matches KioskWebApp.Kasa.SetupConfirmPath, which is built as BasePath plus
    /// "/kurulum-onay.png".
    /// </summary>
    public const string SetupConfirmPath = "/kasa/kurulum-onay.png";

    public static readonly KioskWebApp App = KioskWebApp.Kasa;

    public static string DefaultFolder() => App.DefaultFolder();

    /// <summary>
    /// When folder is null the shared mapping receives null; this method does not substitute
    /// DefaultFolder itself.
    /// </summary>
    public static void MapKasaWebEndpoints(this IEndpointRouteBuilder app, string? folder = null)
        => KioskWebEndpoints.MapKioskWebEndpoints(app, App, folder);
}
