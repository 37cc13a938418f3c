using Galvotec.Pos.Contracts.Pairing;
using System;
using System.Collections.Generic;
using System.IO;

namespace Galvotec.Pos.Server.Endpoints;

/// <summary>
/// Garson ve Kasa cihaz arayüzleri AYNI parametreli akış üzerinden geçer
/// (bkz. <see cref="KioskWebEndpoints"/>) — tek fark bu kayıttaki uygulama,
/// istemci klasörü, pencere başlığı, simge dosyası ve cihaz listesindeki etiket.
/// </summary>
public sealed record KioskWebApp(
    SetupApp App,
    string Name,
    string FolderName,
    string IconFile,
    string AddDeviceLabel)
{
    /// <summary>
    /// Each instance is one device interface; only these fields differ between Garson and Kasa.
    /// </summary>
    public static readonly KioskWebApp Garson = new(
        App: SetupApp.Garson,
        Name: "Garson",
        FolderName: "garson-web",
        IconFile: "lokmo-garson.ico",
        AddDeviceLabel: "Garson cihazı ekle");

    public static readonly KioskWebApp Kasa = new(
        App: SetupApp.Kasa,
        Name: "Kasa",
        FolderName: "kasa-web",
        IconFile: "lokmo-kasa.ico",
        AddDeviceLabel: "Yeni kasa ekle");

    /// <summary>
    /// Holds every interface in a fixed order, Garson first.
    /// </summary>
    public static IReadOnlyList<KioskWebApp> All { get; } = [Garson, Kasa];

    /// <summary>Geçersiz/bilinmeyen değer Garson'a düşer.</summary>
    public static KioskWebApp For(SetupApp app)
        => app == SetupApp.Kasa ? Kasa : Garson;

    /// <summary>
    /// Routes derive from Name, so "Kasa" gives "/kasa", "/kasa/kurulum.cmd" and
    /// "/kasa/kurulum-onay.png"; renaming an app moves all its paths.
    /// </summary>
    public string BasePath => "/" + Name.ToLowerInvariant();
    public string LauncherPath => BasePath + "/kurulum.cmd";
    public string SetupConfirmPath => BasePath + "/kurulum-onay.png";

    /// <summary>
    /// Titles come from shared helpers keyed by Name, so both apps follow one format.
    /// </summary>
    public string ExitTitle => KioskWebEndpoints.ExitTitleFor(Name);
    public string SetupInvalidTitle => KioskWebEndpoints.SetupInvalidTitleFor(Name);
    public string UninstallTitle => KioskWebEndpoints.UninstallTitleFor(Name);
    public string WindowTitle => $"Lokmo {Name}";

    /// <summary>
    /// Relative to the application base directory, not the current working directory, e.g.
    /// "&lt;base&gt;/garson-web".
    /// </summary>
    public string DefaultFolder() => Path.Combine(AppContext.BaseDirectory, FolderName);
}
