/*
 * Maps the HTTP routes for each kiosk web app under its base path. The routes serve a static
 * single-page app from a folder, an update feed, a setup-code confirmation image and an installer
 * download that only the server machine itself may fetch. The installer is built from embedded
 * text templates. KioskTemplate loads a template with LF line endings, KioskPackageFor fills
 * per-app tokens into it, and Utf8Bom or Crlf turn the text back into CRLF bytes.
 * BuildInstallerScript joins the templates into one PowerShell script, and BuildInstaller wraps
 * that script in a batch prelude that runs it.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Integration.Licensing;
using Galvotec.Pos.Server.Kiosk;
using Galvotec.Pos.Server.Security;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Options;

namespace Galvotec.Pos.Server.Endpoints;

public static class KioskWebEndpoints
{
    /// <summary>
    /// Served as a normal static file and as the confirmation answer, and embedded into the waiting
    /// page as a data URI.
    /// </summary>
    public const string ProbeFile = "lokmo-splash.png";

    /// <summary>
    /// Placeholders replaced inside templates; AddToken is filled both in per-app package files and
    /// in the installer script.
    /// </summary>
    public const string AppToken = "@LOKMO_UYGULAMA@";
    public const string AddToken = "@LOKMO_EKLE@";

    public static string ExitTitleFor(string appName) => "Lokmo " + appName + " - kapat";

    public static string SetupInvalidTitleFor(string appName) => "Lokmo " + appName + " - kod gecersiz";

    public static string UninstallTitleFor(string appName) => "Lokmo " + appName + " - kaldir";

    /// <summary>
    /// Host.Value includes any port, so the websocket source matches the exact host and port the
    /// page was loaded from; forms, framing, workers and plugins are all disallowed.
    /// </summary>
    public static string ContentSecurityPolicy(HttpRequest request) =>
        $"default-src 'self'; script-src 'self'; style-src 'self' 'unsafe-inline'; " +
        $"img-src 'self' data: blob:; font-src 'self' data:; media-src 'self' data: blob:; " +
        $"connect-src 'self' wss://{request.Host.Value}; " +
        $"worker-src 'none'; object-src 'none'; base-uri 'none'; form-action 'none'; frame-ancestors 'none'";

    /// <summary>
    /// Segment matching means a path like "/garsonx" does not match a base path "/garson"; on
    /// overlap the earlier entry in All wins.
    /// </summary>
    public static KioskWebApp? Find(PathString path) =>
        KioskWebApp.All.FirstOrDefault(a => path.StartsWithSegments(a.BasePath, StringComparison.OrdinalIgnoreCase));

    public static bool IsKioskWeb(PathString path) => Find(path) is not null;

    /// <summary>
    /// Exact, case-insensitive match only, unlike Find's prefix match.
    /// </summary>
    public static bool IsProbe(PathString path) =>
        KioskWebApp.All.Any(a => path.Equals(a.BasePath + "/" + ProbeFile, StringComparison.OrdinalIgnoreCase)
                                 || path.Equals(a.SetupConfirmPath, StringComparison.OrdinalIgnoreCase));

    public static void MapKioskWebEndpoints(this IEndpointRouteBuilder app, KioskWebApp kiosk, string? folder = null)
    {
        // A null or whitespace folder falls back to the app's default folder.
        var root = string.IsNullOrWhiteSpace(folder) ? kiosk.DefaultFolder() : folder;
        // Adds font and audio types that the default provider may lack, so those files are not
        // served as octet-stream.
        var types = new FileExtensionContentTypeProvider();
        types.Mappings[".ttf"] = "font/ttf";
        types.Mappings[".wav"] = "audio/wav";

        // All routes in the group skip authentication and license checks and are left out of the
        // API description.
        var group = app.MapGroup(kiosk.BasePath).WithTags(kiosk.Name + " web kiosku")
            .AllowAnonymous().LicenseExempt().ExcludeFromDescription();

        // Passing "index.html" as an existing file path means it is served as a file with no-store
        // caching.
        group.MapGet("/", (HttpContext http) => Serve(http, root, "index.html", types));

        // The package is rebuilt from the folder on every call, and a certificate is supplied only
        // when HTTPS is enabled.
        group.MapKioskUpdate(
            _ => KioskPackageFor(kiosk, root),
            http => http.RequestServices.GetRequiredService<IOptions<SecurityOptions>>().Value.Https.Enabled
                ? http.RequestServices.GetRequiredService<CertificateProvider>().GetOrCreate() : null,
            () => ServerVersion.Informational);

        group.MapGet("/kurulum.cmd", (HttpContext http, CertificateProvider certificates,
            IOptions<SecurityOptions> security) =>
        {
            // A missing or non-loopback caller gets 404 rather than 403, so the route looks absent
            // from the network.
            var remote = http.Connection.RemoteIpAddress;
            if (remote == null || !IPAddress.IsLoopback(remote)) return Results.NotFound();

            var https = security.Value.Https;
            // The installer pins the HTTPS certificate, so without HTTPS there is nothing to pin
            // and 409 is returned.
            if (!https.Enabled)
                return Results.Problem("Güvenli bağlantı (HTTPS) kapalı; " + kiosk.Name.ToLowerInvariant() + " kiosku kurulamaz.",
                    statusCode: 409);

            // An optional "adres" query value must parse as IPv4; it goes first in the list, and
            // LAN addresses already present are skipped.
            var asked = http.Request.Query["adres"].ToString();
            var hosts = new List<string>();
            if (!string.IsNullOrWhiteSpace(asked))
            {
                if (!IPAddress.TryParse(asked, out var ip) || ip.AddressFamily != AddressFamily.InterNetwork)
                    return Results.Problem("Adres geçersiz. ?adres=192.168.1.10 biçiminde verin.", statusCode: 400);
                hosts.Add(ip.ToString());
            }
            hosts.AddRange(ServerIdentity.LanAddresses().Select(a => a.ToString()).Where(a => !hosts.Contains(a)));

            // A missing icon or logo file yields null, which the templates turn into an empty
            // value.
            var icon = File.Exists(Path.Combine(root, kiosk.IconFile)) ? File.ReadAllBytes(Path.Combine(root, kiosk.IconFile)) : null;
            var logo = File.Exists(Path.Combine(root, ProbeFile)) ? File.ReadAllBytes(Path.Combine(root, ProbeFile)) : null;
            // Passing the certificate's SPKI hash makes this the pinned, single-app installer,
            // which BuildInstallerScript requires to carry a kiosk.
            var installer = BuildInstaller(kiosk, hosts, https.Port, SpkiSha256(certificates.GetOrCreate()), icon, logo, ServerVersion.Informational);

            http.Response.Headers.ContentDisposition = "attachment; filename=\"Lokmo-" + kiosk.Name + "-Kurulum.cmd\"";
            // Encoded without a byte-order mark so the batch file starts directly with its first
            // command.
            return Results.Bytes(new UTF8Encoding(false).GetBytes(installer), "application/octet-stream");
        });

        // The code from query "n" is checked per client IP and app; confirmed gives the logo
        // image, rate-limited gives 429 and anything else 404.
        group.MapGet("/kurulum-onay.png", (HttpContext http, GarsonSetupCodes codes) =>
            codes.Confirm(http.Request.Query["n"].ToString(), IpThrottle.KeyFor(http), kiosk.App) switch
            {
                ConfirmResult.Confirmed => Serve(http, root, ProbeFile, types),
                ConfirmResult.Limited => Results.StatusCode(429),
                _ => Results.NotFound()
            });

        // En son: bundan önceki rotalar daha özeldir (FallbackFile değil, MapFallback değil).
        group.MapGet("/{**path}", (HttpContext http, string path) => Serve(http, root, path, types));
    }

    /// <summary>
    /// Single-page fallback: a missing "menu/12" or an empty path returns index.html, a missing
    /// "x.js" returns 404, and a missing "a.html" returns index.html.
    /// </summary>
    private static IResult Serve(HttpContext http, string root, string path, FileExtensionContentTypeProvider types)
    {
        // Without the folder every request, including "/", is 404.
        if (!Directory.Exists(root)) return Results.NotFound();

        using var files = new PhysicalFileProvider(root);
        var requested = string.IsNullOrEmpty(path) ? null : files.GetFileInfo(path);

        // True when no path was given, the file is missing or the path names a directory.
        var isPage = requested is not { Exists: true, IsDirectory: false };
        // Bir dosya ismi taşıyan (uzantılı) eksik istek NotFound alır. Aksi hâlde onu da index.html diye verirdim.
        if (isPage && !string.IsNullOrEmpty(path) && Path.HasExtension(path)
            && !path.EndsWith(".html", StringComparison.OrdinalIgnoreCase))
            return Results.NotFound();

        // When isPage is false, requested is an existing file, so the null-forgiving operator
        // holds.
        var file = isPage ? files.GetFileInfo("index.html") : requested!;
        if (!file.Exists) return Results.NotFound();

        // Only real files under "_expo/" or "assets/" (case-sensitive) are cached for a year as
        // immutable; pages and other files use no-store.
        var hashed = !isPage && (path.StartsWith("_expo/", StringComparison.Ordinal)
                                || path.StartsWith("assets/", StringComparison.Ordinal));
        http.Response.Headers.CacheControl = hashed ? "public, max-age=31536000, immutable" : "no-store";

        // Unknown extensions fall back to a generic binary type.
        if (!types.TryGetContentType(file.Name, out var type)) type = "application/octet-stream";
        return TypedResults.PhysicalFile(file.PhysicalPath!, type);
    }

    /// <summary>Sertifikanın açık anahtarının (SPKI) SHA-256 parmak izi, Base64.</summary>
    public static string SpkiSha256(X509Certificate2 certificate) =>
        Convert.ToBase64String(SHA256.HashData(certificate.PublicKey.ExportSubjectPublicKeyInfo()));

    /// <summary>
    /// Accepts two shapes: pinned (spki and kiosk set, hosts allowed) or generic (no spki, no
    /// kiosk, no hosts); any other mix throws ArgumentException.
    /// </summary>
    public static string BuildInstallerScript(KioskWebApp? kiosk, IReadOnlyList<string> hosts, int port, string? spki, byte[]? icon, byte[]? logoPng, string? version = null)
    {
        foreach (var host in hosts)
            if (!IPAddress.TryParse(host, out var ip) || ip.AddressFamily != AddressFamily.InterNetwork)
                throw new ArgumentException("IPv4 adresi değil: " + host);

        if (spki == null && hosts.Count > 0) throw new ArgumentException("Genel pakette adres olmaz.");
        if (spki == null && kiosk != null) throw new ArgumentException("Genel pakette uygulama kurulum kodundan öğrenilir.");
        if (spki != null && kiosk == null) throw new ArgumentException("Kasadan alınan pakette uygulama belli olmalı.");
        // A SHA-256 digest is 32 bytes, and Base64 encodes that as 11 four-character groups, 44
        // characters ending in one '='.
        if (spki != null && (spki.Length != 44 || spki.Any(c => !(char.IsAsciiLetterOrDigit(c) || c is '+' or '/' or '='))))
            throw new ArgumentException("SPKI biçimi geçersiz.");

        // Keeps only ASCII letters, digits, '+', '-' and '.', up to 40 characters, so "1.2 b'x"
        // becomes "1.2bx" and null becomes empty.
        var v = new string(
            (version ?? "").Where(c => char.IsAsciiLetterOrDigit(c) || c is '+' or '-' or '.').Take(40).ToArray());

        // A pinned installer carries one app's package; a generic one carries every app's package.
        IReadOnlyList<KioskWebApp> apps = kiosk != null ? [kiosk] : KioskWebApp.All;
        // Deferred: the packages are built while the string.Join below runs.
        var packages = apps.Select(a => (a.Name, pkg: KioskPackageFor(a, logoPng)));

        // Hosts become a quoted list such as 'A','B', or empty; each package becomes a hashtable
        // entry with its version and Base64 file contents.
        var script = KioskTemplate("kurulum.ps1")
            .Replace("__LOKMO_HOSTS__", string.Join(",", hosts.Select(h => "'" + h + "'")))
            .Replace("__LOKMO_PORT__", port.ToString(CultureInfo.InvariantCulture))
            .Replace("__LOKMO_SPKI__", spki ?? "")
            .Replace("__LOKMO_APP__", kiosk?.Name ?? "")
            .Replace("__LOKMO_ICON__", icon == null ? "" : Convert.ToBase64String(icon))
            .Replace("__LOKMO_VERSION__", v)
            .Replace("__LOKMO_KIOSK_PAKETLERI__", string.Join("\n", packages.Select(p =>
                $"  '{p.Name}' = @{{ Surum = '{p.pkg.Version}'; Dosyalar = @{{\n" +
                string.Join("\n", p.pkg.Files.Select(f => $"    '{f.Name}' = '{Convert.ToBase64String(f.Content)}'")) + "\n  } }")))
            .Replace("__LOKMO_KOK_DOSYALAR__", string.Join("\n", RootFiles().Select(f =>
                $"  '{f.Name}' = '{Convert.ToBase64String(f.Content)}'")));

        // The setup-code script is placed before the main script, and AddToken is replaced across
        // both; the generic case names both devices' labels. Line endings end up as CRLF
        // throughout.
        return (KioskTemplate("kurulumkodu.ps1") + "\n" + script)
            .Replace(AddToken, kiosk?.AddDeviceLabel
                ?? KioskWebApp.Garson.AddDeviceLabel + " ya da " + KioskWebApp.Kasa.AddDeviceLabel)
            .Replace("\r\n", "\n").Replace("\n", "\r\n");
    }

    /// <summary>
    /// Validation runs inside BuildInstallerScript first, which guarantees kiosk is non-null
    /// whenever spki is set, so the kiosk! below holds.
    /// </summary>
    public static string BuildInstaller(KioskWebApp? kiosk, IReadOnlyList<string> hosts, int port, string? spki, byte[]? icon, byte[]? logoPng, string? version = null)
    {
        var script = BuildInstallerScript(kiosk, hosts, port, spki, icon, logoPng, version);
        // The generic installer is labelled with the "Garson" name.
        var who = kiosk?.Name ?? "Garson";

        // The command line itself contains the marker text, so LastIndexOf is used to find the
        // real marker line, which PowerShell then treats as a comment; the script must not contain
        // the marker again. "if errorlevel 2" pauses on exit codes 2 and above.
        return
            "@echo off\r\n" +
            "rem Lokmo " + who + " kurulumu (Windows 7 dokunmatik POS, Google Chrome 109). Yonetici hakki gerekmez.\r\n" +
            (spki == null
                ? "rem Genel paket: kasada Yonetim > Cihazlar ekranindaki KURULUM KODUNU ister; kasayi bulup sertifikasini kodla dogrular, uygulamayi koddan ogrenir.\r\n"
                : "rem Kasa bilgisayarindan alinir (http://127.0.0.1:5149" + kiosk!.LauncherPath + "), USB bellekle POS'a tasinip cift tiklanir.\r\n") +
            "rem Masaustune \"Lokmo " + who + "\" kisayolu kurar; Chrome bu Windows kullanicisinda yalniz kasayi acar. Kaldirma: Programlar ve Ozellikler.\r\n" +
            "set \"LOKMO_SELF=%~f0\"\r\n" +
            "powershell.exe -NoProfile -ExecutionPolicy Bypass -Command \"$t=[IO.File]::ReadAllText($env:LOKMO_SELF); $i=$t.LastIndexOf('#LOKMO-KURULUM#'); Invoke-Expression $t.Substring($i)\"\r\n" +
            "if errorlevel 2 pause\r\n" +
            "exit /b\r\n" +
            "#LOKMO-KURULUM#\r\n" +
            script;
    }

    /// <summary>
    /// Title tokens are replaced before AppToken and AddToken; only bekci.ps1, kaldir.ps1 and
    /// bekle.html get app values, while the rest are shipped as stored.
    /// </summary>
    public static KioskPackage KioskPackageFor(KioskWebApp kiosk, byte[]? logoPng)
    {
        string App(string text) => text
            .Replace("__LOKMO_EXIT_TITLE__", kiosk.ExitTitle)
            .Replace("__LOKMO_UNINSTALL_TITLE__", kiosk.UninstallTitle)
            .Replace("__LOKMO_INVALID_TITLE__", kiosk.SetupInvalidTitle)
            .Replace(AppToken, kiosk.Name)
            .Replace(AddToken, kiosk.AddDeviceLabel);

        // Without a logo the placeholder becomes empty.
        var wait = App(KioskTemplate("bekle.html"))
            .Replace("__LOKMO_LOGO__", logoPng == null ? "" : "data:image/png;base64," + Convert.ToBase64String(logoPng));

        return KioskPackage.Create(new[]
        {
            ("bekci.ps1", Utf8Bom(App(KioskTemplate("bekci.ps1")))),
            ("guncelle.ps1", Utf8Bom(KioskTemplate("guncelle.ps1"))),
            ("ilke.ps1", Utf8Bom(KioskTemplate("ilke.ps1"))),
            ("kaldir.ps1", Utf8Bom(App(KioskTemplate("kaldir.ps1")))),
            ("bekle.html", Utf8Bom(wait)),
            ("kasatls.cs", Utf8Bom(KioskTemplate("kasatls.txt")))
        });
    }

    /// <summary>
    /// Reads the logo from the folder if present, otherwise builds the package without it.
    /// </summary>
    public static KioskPackage KioskPackageFor(KioskWebApp kiosk, string root)
    {
        var logo = Path.Combine(root, ProbeFile);
        return KioskPackageFor(kiosk, File.Exists(logo) ? File.ReadAllBytes(logo) : null);
    }

    /// <summary>
    /// The PowerShell files get a UTF-8 byte-order mark, and the VBScript files are plain ASCII
    /// with CRLF, where any non-ASCII character becomes '?'.
    /// </summary>
    public static IReadOnlyList<KioskFile> RootFiles() =>
    [
        new("baslat.ps1", Utf8Bom(KioskTemplate("kok-baslat.ps1")), ""),
        new("kaldir.ps1", Utf8Bom(KioskTemplate("kok-kaldir.ps1")), ""),
        new("baslat.vbs", Encoding.ASCII.GetBytes(Crlf(KioskTemplate("baslat.vbs"))), ""),
        new("kaldir.vbs", Encoding.ASCII.GetBytes(Crlf(KioskTemplate("kaldir.vbs"))), "")
    ];

    /// <summary>
    /// Normalizing to LF first keeps existing CRLF from becoming CR CR LF.
    /// </summary>
    private static string Crlf(string text) => text.Replace("\r\n", "\n").Replace("\n", "\r\n");

    /// <summary>
    /// Output is the 3-byte UTF-8 preamble followed by the CRLF-normalized body.
    /// </summary>
    private static byte[] Utf8Bom(string text)
    {
        var bom = new UTF8Encoding(true).GetPreamble();
        var body = Encoding.UTF8.GetBytes(Crlf(text));
        var output = new byte[bom.Length + body.Length];
        bom.CopyTo(output, 0);
        body.CopyTo(output, bom.Length);
        return output;
    }

    /// <summary>
    /// Resources are looked up as "GarsonWeb." plus the name, and a missing one throws. Returning
    /// LF-only text keeps the multi-line replacements consistent until the output is converted back
    /// to CRLF.
    /// </summary>
    private static string KioskTemplate(string name)
    {
        using var stream = typeof(KioskWebEndpoints).Assembly.GetManifestResourceStream("GarsonWeb." + name)
            ?? throw new InvalidOperationException("Kurulum şablonu yok: " + name);
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd().Replace("\r\n", "\n");
    }
}
