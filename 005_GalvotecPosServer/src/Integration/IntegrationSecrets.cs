using System.Collections.Concurrent;
using Galvotec.Pos.Server.Security;

namespace Galvotec.Pos.Server.Integration;

/// <summary>
/// Keys of the outside systems (delivery device secret, loyalty API key, backup key ring). On
/// Windows they are kept DPAPI-protected in the secrets directory (<see cref="SetupSecrets"/>);
/// elsewhere in owner-only files under the data directory. With no secrets directory (an
/// interactive Development run) they live in memory only. A value from configuration is used only
/// when <c>allowConfigured</c> is set (Development and DeployDev).
/// </summary>
public sealed class IntegrationSecrets
{
    /// <summary>The delivery relay's device secret.</summary>
    public const string DeliveryDeviceSecret = "delivery";

    /// <summary>The loyalty cloud's API key; the name the loyalty client reads it under.</summary>
    public static readonly string LoyaltyApiKey = aua.ezu.nB();

    /// <summary>The names that may be set over the API.</summary>
    public static IReadOnlySet<string> Names { get; } =
        new HashSet<string>(StringComparer.Ordinal) { DeliveryDeviceSecret, LoyaltyApiKey };

    private readonly string? _secretsDirectory;
    private readonly string _fileDirectory;
    private readonly bool _allowConfigured;
    private readonly ILogger<IntegrationSecrets> _logger;
    private readonly ConcurrentDictionary<string, string> _memory = new(StringComparer.Ordinal);

    public IntegrationSecrets(string? secretsDirectory, string dataDirectory, bool allowConfigured,
        ILogger<IntegrationSecrets> logger)
    {
        _secretsDirectory = string.IsNullOrWhiteSpace(secretsDirectory) ? null : secretsDirectory;
        _fileDirectory = Path.Combine(dataDirectory, "secrets");
        _allowConfigured = allowConfigured;
        _logger = logger;
    }

    /// <summary>The stored value, else the configured one where that is allowed, else null.</summary>
    public string? Get(string name, string? configured = null)
    {
        var stored = Read(name);
        if (!string.IsNullOrEmpty(stored)) return stored;
        return _allowConfigured && !string.IsNullOrWhiteSpace(configured) ? configured : null;
    }

    public bool Has(string name, string? configured = null) => !string.IsNullOrEmpty(Get(name, configured));

    public void Set(string name, string value)
    {
        if (_secretsDirectory is null) { _memory[name] = value; return; }
        if (OperatingSystem.IsWindows()) { SetupSecrets.Write(_secretsDirectory, name, value); return; }
        Directory.CreateDirectory(_fileDirectory);
        var file = FileOf(name);
        File.WriteAllText(file, value);
        File.SetUnixFileMode(file, UnixFileMode.UserRead | UnixFileMode.UserWrite);
    }

    public void Delete(string name)
    {
        _memory.TryRemove(name, out _);
        if (_secretsDirectory is null) return;
        var file = OperatingSystem.IsWindows() ? Path.Combine(_secretsDirectory, name + ".bin") : FileOf(name);
        if (File.Exists(file)) File.Delete(file);
    }

    private string? Read(string name)
    {
        if (_secretsDirectory is null) return _memory.GetValueOrDefault(name);
        try
        {
            if (OperatingSystem.IsWindows()) return SetupSecrets.TryRead(_secretsDirectory, name);
            var file = FileOf(name);
            return File.Exists(file) ? File.ReadAllText(file) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                       or System.Security.Cryptography.CryptographicException)
        {
            // An unreadable secret counts as absent; the feature then reports itself unconfigured.
            _logger.LogWarning("Integration secret {Name} could not be read: {Message}", name, ex.Message);
            return null;
        }
    }

    private string FileOf(string name) => Path.Combine(_fileDirectory, name + ".secret");
}
