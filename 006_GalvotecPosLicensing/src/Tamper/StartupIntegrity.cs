using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using Galvotec.Pos.Licensing.Crypto;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Galvotec.Pos.Licensing.Tamper;

/// <summary>
/// Başlangıç bütünlük denetiminin sonucu. Ham sinyaller <see cref="Observed"/> alanında, UI'a yansıtılan görünüm
/// <see cref="Reported"/> alanında tutulur.
/// </summary>
public sealed record StartupIntegrityResult
{
    /// <summary>Ham gözlemden türetilen bütünlük sonucu; geliştirici modunda zayıflatılmaz.</summary>
    public IntegrityVerdict Verdict { get; init; } = IntegrityVerdict.Verified;

    /// <summary>Manifest denetiminin nasıl sonuçlandığı.</summary>
    public ManifestStatus ManifestStatus { get; init; } = ManifestStatus.Valid;

    /// <summary>Ham ve değiştirilmemiş bütünlük gözlemi.</summary>
    public TamperSignals Observed { get; init; } = new();

    /// <summary>UI'a yansıtılan görünüm; geliştirici derlemelerinde yalnızca ayrıntıları taşır.</summary>
    public TamperSignals Reported { get; init; } = new();

    /// <summary>UI'da gösterilecek tek satırlık uyarı; geliştirici derlemelerinde gösterilmez.</summary>
    public string? Warning { get; init; }

    /// <summary>Geliştirici derlemesi mi.</summary>
    public bool IsDebugBuild { get; init; }

    /// <summary>Üretim kanalı olarak derlendi mi.</summary>
    public bool ProductionChannel { get; init; }

    /// <summary>Rapor edilen görünümde bütünlük ya da kod imzası hatası var mı.</summary>
    public bool Enforced => Reported.IntegrityFailed || Reported.AuthenticodeInvalid;
}

/// <summary>
/// Üretim/geliştirme derleme kanalını ve çalışma zamanı bütünlük kontrolünü birleştirir.
/// </summary>
public static class StartupIntegrity
{
    /// <summary>Derleme sırasında kanalı taşıyan meta veri anahtarı.</summary>
    public const string ReleaseChannelMetadataKey = "Galvotec.ReleaseChannel";

    /// <summary>Üretim derlemesinin meta veri değeri.</summary>
    public const string ProductionChannelValue = "prod";

    /// <summary>Kanalı çalışma zamanında belirten ortam değişkeni.</summary>
    public const string ReleaseChannelEnvironmentVariable = "GALVOTEC_RELEASE_CHANNEL";

    /// <summary>Bütünlük bozulduğunda gösterilen UI uyarı metni.</summary>
    public const string WarningTampered =
        "Uygulama dosyalarının bütünlüğü doğrulanamadı; program kısıtlı modda çalışıyor. GALVOTEC destek ile görüşün.";

    /// <summary>İmzasız geliştirme derlemelerinde gösterilir.</summary>
    public const string WarningUnsignedDevelopment = "İmzasız geliştirme derlemesi: uygulama bütünlüğü doğrulanmadı.";

    /// <summary>Authenticode imzası doğrulanamadığında gösterilir.</summary>
    public const string WarningCodeSignatureMissing = "Kod imzası doğrulanamadı (test derlemesi).";

    /// <summary>Hata ayıklayıcı algılandığında gösterilir.</summary>
    public const string WarningDebugger = "Hata ayıklayıcı algılandı (izlendi).";

    /// <summary>
    /// Derleme kanalını belirler: önce derleme meta verisine, sonra verilen değerlere ve ortam değişkenine bakılır.
    /// </summary>
    /// <param name="buildAssembly">Kanal meta verisini taşıyan derleme.</param>
    /// <param name="configuredValues">Yapılandırmadan gelen kanal değerleri.</param>
    public static bool IsProductionChannel(System.Reflection.Assembly buildAssembly, params string?[] configuredValues)
    {
        // A null assembly skips the metadata check, so only configured values and the environment
        // variable can select production.
        if (buildAssembly is not null)
        {
            foreach (System.Reflection.AssemblyMetadataAttribute attribute in buildAssembly.GetCustomAttributes<System.Reflection.AssemblyMetadataAttribute>())
            {
                // The key must match exactly, but the value ignores case and surrounding spaces,
                // so " PROD " counts as production.
                if (string.Equals(attribute.Key, ReleaseChannelMetadataKey, StringComparison.Ordinal) &&
                    string.Equals(attribute.Value?.Trim(), ProductionChannelValue, StringComparison.OrdinalIgnoreCase))
                {
                    // Metadata wins at once; configured values and the environment variable are
                    // only consulted when no production metadata is found.
                    return true;
                }
            }
        }

        // The environment variable is appended last, so any one of the configured values or the
        // variable equal to "prod" is enough. Null entries simply never match.
        return configuredValues.Append(Environment.GetEnvironmentVariable(ReleaseChannelEnvironmentVariable))
                               .Any(value => string.Equals(value?.Trim(), ProductionChannelValue, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Runs the debugger, manifest and Authenticode checks in that order. It always returns a
    /// result, because every check catches its own exceptions.
    /// </summary>
    public static StartupIntegrityResult Run(StartupIntegrityOptions options, ILogger? logger = null)
    {
        ILogger log = logger ?? NullLogger.Instance;

        bool productionChannel = options.ProductionChannel;
        var observedDetails = new List<string>();

        var debugger = false;
        // If the probe throws, debugger stays false, so a failing probe reads as no debugger.
        if (options.CheckDebugger)
        {
            // Algılama hatası başlangıcı durdurmaz.
            try
            {
                (bool present, string? detail) = options.DebuggerProbe is { } debugProbe
                    ? debugProbe.Invoke()
                    : DebuggerDetection.IsPresent(out string? resolved)
                        ? (true, resolved)
                        : (false, (string?)null);
                debugger = present;
                if (present)
                {
                    // When the probe gives no detail, "Sorun" is recorded in its place.
                    observedDetails.Add("Hata ayıklayıcı algılandı: " + (detail ?? "Sorun"));
                }
            }
            catch (Exception)
            {
            }
        }

        ManifestCheck manifest;
        try
        {
            string? raw = IntegrityManifest.ReadManifestFile(options.BaseDirectory, options.ManifestFileName);
            LicenseKeyRing ring = options.KeyRing ?? IntegrityKeyRing.Default;
            manifest = IntegrityManifest.Check(raw, options.BaseDirectory, ring, options.Component);
        }
        catch (Exception ex)
        {
            // Any unexpected exception counts as Invalid, which fails integrity below like a bad
            // signature.
            manifest = new ManifestCheck(ManifestStatus.Invalid, null, null,
                new[] { "Manifest doğrulanırken beklenmeyen kritik özel durum: " + ex.GetType().Name });
        }

        observedDetails.AddRange(manifest.Details);
        ManifestStatus st = manifest.Status;
        // Missing and UnknownKey (no signature this build trusts) are treated alike: on a
        // development channel they give UnsignedDevelopmentBuild, and on the production channel
        // they give a failure.
        bool unsigned = st is ManifestStatus.Missing or ManifestStatus.UnknownKey;
        // Example: UnknownKey on the production channel sets integrityFailed; the same status off
        // production only marks the build as unsigned.
        bool integrityFailed = (st is ManifestStatus.Mismatch or ManifestStatus.Invalid) || (unsigned && productionChannel);
        if (unsigned && productionChannel)
        {
            observedDetails.Add("İmzalı kanalda yönetilen dosya değişikliği: bütünlük tehlikelidir");
        }

        // This starts as trusted, so a disabled or throwing check never reports a signature
        // failure.
        bool authenticodeTrusted = true;
        if (options.CheckAuthenticode)
        {
            try
            {
                (bool trusted, string? detail) = options.AuthenticodeProbe is { } probe
                    ? probe.Invoke()
                    : AuthenticodeCheck.IsSelfTrusted(out string? resolvedDetail)
                        ? (true, resolvedDetail)
                        : (false, (string?)resolvedDetail);
                authenticodeTrusted = trusted;
                if (!trusted)
                {
                    observedDetails.Add("Authenticode ile kendi kendine imza: ayarlanıyor " + (detail ?? "Sorun"));
                }
            }
            catch (Exception)
            {
                // Denetim hatası başlangıcı durdurmaz.
            }
        }

        // Observed keeps the raw signals. An invalid Authenticode signature is recorded here even
        // off the production channel.
        var observed = new TamperSignals
        {
            DebuggerAttached = debugger,
            IntegrityFailed = integrityFailed,
            AuthenticodeInvalid = !authenticodeTrusted,
            Details = observedDetails,
        };

        // A signature failure makes the verdict Tampered only on the production channel. Off
        // production it leaves the verdict Verified or UnsignedDevelopmentBuild.
        IntegrityVerdict verdict = integrityFailed || (!authenticodeTrusted && productionChannel)
            ? IntegrityVerdict.Tampered
            : unsigned
                ? IntegrityVerdict.UnsignedDevelopmentBuild
                : IntegrityVerdict.Verified;

        // Geliştirici derlemelerinde rapor edilen görünüm yalnızca ayrıntıları taşır ve uyarı gösterilmez.
        TamperSignals reported;
        string? warning;
        if (options.IsDebugBuild)
        {
            // Debug builds report details only, so Enforced is always false for them, whatever was
            // observed.
            reported = new TamperSignals { Details = observedDetails };
            warning = null;
        }
        else
        {
            reported = new TamperSignals
            {
                DebuggerAttached = debugger,
                IntegrityFailed = integrityFailed,
                AuthenticodeInvalid = !authenticodeTrusted && productionChannel,
                Details = observedDetails,
            };
            // Warnings are picked by priority: tampered, then unsigned, then the signature
            // warning, then the debugger warning.
            warning = verdict switch
            {
                IntegrityVerdict.Tampered => WarningTampered,
                IntegrityVerdict.UnsignedDevelopmentBuild => WarningUnsignedDevelopment,
                _ => !authenticodeTrusted && verdict != IntegrityVerdict.Verified
                    ? WarningCodeSignatureMissing
                    : debugger
                        ? WarningDebugger
                        : null,
            };
        }

        var result = new StartupIntegrityResult
        {
            Verdict = verdict,
            ManifestStatus = manifest.Status,
            Observed = observed,
            Reported = reported,
            Warning = warning,
            IsDebugBuild = options.IsDebugBuild,
            ProductionChannel = productionChannel,
        };

        // The mode text for the logs is chosen from debug build first, then Enforced.
        string shown = options.IsDebugBuild ? "gözatlı (geliştirici modu)" : result.Enforced ? "göstergeli" : "çokomak göstergeli";
        string detailsJoined = string.Join(" | ", observedDetails);
        switch (verdict)
        {
            case IntegrityVerdict.Tampered:
                // Only the Tampered case puts the joined details into the log.
                log.LogWarning("{Component} bütünlük: {Status} {Mode} | {Details}", options.Component, manifest.Status, shown, detailsJoined);
                break;
            case IntegrityVerdict.UnsignedDevelopmentBuild:
                log.LogWarning("{Component} bütünlük: {Status} {Mode}", options.Component, manifest.Status, shown);
                break;
            default:
                // Version and KeyId may be null when the manifest was not verified.
                log.LogInformation("{Component} bütünlük doğrulandı (sürüm {Version}, anahtar {KeyId})", options.Component, manifest.Version, manifest.KeyId);
                break;
        }

        if (debugger)
        {
            log.LogWarning("{Component} hata ayıklayıcı algılandı: {Mode}", options.Component, options.IsDebugBuild ? "gözatlı" : "çokomak göstergeli");
        }
        // A Tampered verdict already logged its details, so the signature is logged separately
        // only otherwise.
        if (!authenticodeTrusted && verdict != IntegrityVerdict.Tampered)
        {
            log.LogWarning("{Component} Authenticode ile kendi kendine imza: {Mode}", options.Component, shown);
        }

        return result;
    }
}
