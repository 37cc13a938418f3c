using System.Text.Json;
using System.Text.Json.Serialization;

namespace Galvotec.Update;

/// <summary>
/// Güncelleme manifesti biçim sabitleri. Bu sınıflar HTTP ve dosya
/// indirme bilmez: manifest doğrulama burada.
/// </summary>
public static class UpdateFormat
{
    /// <summary>
    /// Compared exactly against the envelope's format field; any other string is rejected as an
    /// unknown format.
    /// </summary>
    public const string Format = "galvotec-update/1";
    public const string Product = "galvotec-adisyon";

    // Kanallar: kararlı kanaldaki cihaz beta sürüm almaz.
    public const string ChannelStable = "kararli";
    public const string ChannelBeta = "beta";
    public static readonly IReadOnlyList<string> Channels = [ChannelStable, ChannelBeta];

    // Bileşenler.
    public const string ComponentServer = "server";
    public const string ComponentDesktop = "desktop";
    public const string ComponentSetupTools = "setup-tools";
    public static readonly IReadOnlyList<string> Components = [ComponentServer, ComponentDesktop, ComponentSetupTools];

    // İzinli indirme alan adları — bundle paketinin url alanı yalnız bu
    // hostları gösterebilir.
    public static readonly IReadOnlyList<string> AllowedHosts =
    [
        "lisans.pelrito.example", "guncelleme.pelrito.example",
        "lisans.galvotec.example", "guncelleme.galvotec.example",
    ];

    /// <summary>
    /// Stable releases go to every device; beta releases only to beta devices, so a "kararli"
    /// device never receives beta.
    /// </summary>
    public static bool ChannelAccepts(string deviceChannel, string releaseChannel)
        => releaseChannel == ChannelStable || (deviceChannel == ChannelBeta && releaseChannel == ChannelBeta);

    public static bool IsKnownComponent(string? c) => c != null && Components.Contains(c);

    // Paket türleri ve tanınan bundle kurulum dosyaları.
    public const string KindFiles = "files";
    public const string KindBundle = "bundle";
    public static readonly IReadOnlyList<string> BundleFileNames =
    [
        "Pelrito-Kurulum.exe", "Pelrito-Kurulum-SQLSIZ-TEST.exe",
        "GALVOTEC-Adisyon-Kurulum.exe", "GALVOTEC-Adisyon-Kurulum-SQLSIZ-TEST.exe",
    ];

    /// <summary>Bundle türündeki paket exe adı tanınan dosya olmalı
    /// (büyük/küçük harf duyarsız).</summary>
    public static bool IsKnownBundleFileName(string? name)
        => name != null && BundleFileNames.Contains(name, StringComparer.OrdinalIgnoreCase);

    // files türündeki dosya listesi için üst sınır.
    public const int MaxFiles = 20000;

    // Sabit serileştirme ayarı.
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        AllowOutOfOrderMetadataProperties = true,
    };

    /// <summary>
    /// Same settings as Json apart from indentation; it is not used by verification.
    /// </summary>
    public static readonly JsonSerializerOptions JsonIndented = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        AllowOutOfOrderMetadataProperties = true,
    };
}

// ---- Zarf: imzalı kısım = YALNIZ payload ----

/// <summary>
/// Dış zarf. `signature` tam olarak çözülmüş `payload` BAYTLARI üzerinedir.
/// İstemci imzayı TAM o baytlar üzerinde doğrular; YALNIZ imza geçtikten
/// sonra `UpdateFormat.Json` ile tipli nesneye çevirir.
/// </summary>
public sealed record UpdateManifest(
    [property: JsonPropertyName("format")] string Format,
    [property: JsonPropertyName("keyId")] string KeyId,
    [property: JsonPropertyName("payload")] string Payload,
    [property: JsonPropertyName("signature")] string Signature);

/// <summary>İmzalanan asıl içerik. Every field has a default so a payload can also be written with an
/// object initializer; product defaults to this product.</summary>
public sealed record UpdatePayload(
    [property: JsonPropertyName("_bundle")] string? Bundle = null,
    [property: JsonPropertyName("_aciklama")] string? Aciklama = null,
    [property: JsonPropertyName("product")] string Product = UpdateFormat.Product,
    [property: JsonPropertyName("component")] string Component = null!,
    [property: JsonPropertyName("version")] string Version = null!,
    [property: JsonPropertyName("releasedAt")] DateTimeOffset ReleasedAt = default,
    [property: JsonPropertyName("expiresAt")] DateTimeOffset ExpiresAt = default,
    [property: JsonPropertyName("channel")] string Channel = null!,
    [property: JsonPropertyName("minimumVersion")] string? MinimumVersion = null,
    [property: JsonPropertyName("minClientVersion")] string? MinClientVersion = null,
    [property: JsonPropertyName("minServerVersion")] string? MinServerVersion = null,
    [property: JsonPropertyName("package")] UpdatePackageInfo Package = null!,
    [property: JsonPropertyName("deltas")] IReadOnlyList<UpdateDeltaInfo>? Deltas = null,
    [property: JsonPropertyName("files")] IReadOnlyList<UpdateFileEntry>? Files = null,
    [property: JsonPropertyName("label")] string? Label = null,
    [property: JsonPropertyName("rollbackSafe")] bool RollbackSafe = false);

/// <summary>
/// Size and Sha256 describe the downloaded file; verification here only checks their form, not the
/// file itself.
/// </summary>
public sealed record UpdatePackageInfo(
    [property: JsonPropertyName("kind")] string Kind = UpdateFormat.KindFiles,
    [property: JsonPropertyName("fileName")] string FileName = null!,
    [property: JsonPropertyName("size")] long Size = 0,
    [property: JsonPropertyName("sha256")] string Sha256 = null!,
    [property: JsonPropertyName("url")] string? Url = null,
    [property: JsonPropertyName("args")] string? Args = null);

/// <summary>
/// Base version must be strictly lower than the payload version; file name, size and hash follow
/// the package rules.
/// </summary>
public sealed record UpdateDeltaInfo(
    [property: JsonPropertyName("baseVersion")] string BaseVersion = null!,
    [property: JsonPropertyName("fileName")] string FileName = null!,
    [property: JsonPropertyName("size")] long Size = 0,
    [property: JsonPropertyName("sha256")] string Sha256 = null!,
    [property: JsonPropertyName("fileCount")] int FileCount = 0);

/// <summary>files türündeki paketin tek dosya kaydı.</summary>
public sealed record UpdateFileEntry(
    [property: JsonPropertyName("path")] string Path,
    [property: JsonPropertyName("sizeBytes")] long Size,
    [property: JsonPropertyName("sha256")] string Sha256);
