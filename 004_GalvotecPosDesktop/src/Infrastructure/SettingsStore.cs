/*
 * Keeps the active ClientSettings in memory and, outside demo mode, mirrors them to the settings
 * JSON file under AppPaths. Until LoadAsync runs, Current holds only a seeded server URL.
 * LoadAsync then replaces it with the file's contents, while a server URL from the startup options
 * still wins over the stored one. SaveAsync sets Current, writes the file atomically and then
 * raises Changed. InMemorySettingsStore follows the same contract without any file.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;

namespace Galvotec.Pos.Desktop.Infrastructure;

public sealed class SettingsStore : ISettingsStore
{
    public const string DemoServerUrl = "http://demo.local:5150";
    private readonly bool _persist;
    private readonly string? _demoServerUrl;
    private readonly Microsoft.Extensions.Logging.ILogger<SettingsStore> _log;

    public SettingsStore(StartupOptions options, Microsoft.Extensions.Logging.ILogger<SettingsStore> log)
    {
        _persist = !options.Demo; // demo never touches settings.json
        // Non-null here means the startup options force the server URL. Demo mode always forces
        // it; otherwise it is forced only when a URL was passed at startup.
        _demoServerUrl = options.Demo ? DemoServerUrl : options.ServerUrl;
        _log = log;
        Current = new ClientSettings { ServerUrl = _demoServerUrl }; // seed defaults (server URL)
    }

    public ClientSettings Current { get; private set; }
    public event EventHandler? Changed;

    public async Task LoadAsync(CancellationToken ct = default)
    {
        // In demo mode, or when the file is missing, Current keeps the seeded defaults.
        if (_persist && File.Exists(AppPaths.Settings))
        {
            try
            {
                await using var stream = new FileStream(AppPaths.Settings, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, useAsync: true);
                var loaded = await JsonSerializer.DeserializeAsync<ClientSettings>(stream, SerializerOptions, ct).ConfigureAwait(false);
                if (loaded is not null)
                {
                    // The with-copy replaces only ServerUrl and keeps every other stored value.
                    Current = _demoServerUrl is not null ? loaded with { ServerUrl = _demoServerUrl } : loaded;
                }
            }
            catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
            {
                // Only these exception types fall back to the seed; any other exception, including
                // cancellation, propagates.
                _log.LogWarning(ex, "settings.json invalid — running with defaults");
            }
        }
    }

    public async Task SaveAsync(ClientSettings settings, CancellationToken ct = default)
    {
        // If the write throws, Current already holds the new settings but Changed is not raised.
        Current = settings;
        if (_persist)
        {
            await AppPaths.WriteAtomicAsync(AppPaths.Settings,
                s => JsonSerializer.SerializeAsync(s, settings, SerializerOptions, ct), ct).ConfigureAwait(false);
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() } // ThemeKind as string, not int
    };
}

/// <summary>Non-persisting store.</summary>
public sealed class InMemorySettingsStore : ISettingsStore
{
    public InMemorySettingsStore(ClientSettings? initial = null)
        => Current = initial ?? new ClientSettings { ServerUrl = "http://localhost:5150" };

    public ClientSettings Current { get; private set; }
    public event EventHandler? Changed;
    public Task LoadAsync(CancellationToken ct = default) => Task.CompletedTask;
    public Task SaveAsync(ClientSettings settings, CancellationToken ct = default)
    {
        Current = settings;
        Changed?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }
}
