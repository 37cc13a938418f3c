using Galvotec.Destek;

namespace Galvotec.Pos.Desktop.Services.RemoteSupport;

/// <summary>
/// <see cref="IKod16DestekLauncher"/>'ın paylaşılan <see cref="Kod16DestekProcess"/>
/// motoruna delege eden ince adaptörü.
/// Çekirdek yolu <c>AppContext.BaseDirectory/Support/Lokmo_Destek.exe</c> (installer'da sabit);
/// <c>GALVOTEC_DESTEK_CORE</c> ortam değişkeni test/geliştirici override'ı olarak önceliklidir.
/// </summary>
public sealed class Kod16DestekLauncher : IKod16DestekLauncher
{
    public const string CorePathOverrideVariable = "GALVOTEC_DESTEK_CORE";

    private readonly Kod16DestekProcess _proc;

    public Kod16DestekLauncher(string corePath)
    {
        _proc = new Kod16DestekProcess(corePath);
        // Subscribed once here for the lifetime of the launcher; the handler is never removed.
        _proc.Exited += OnCoreExited;
    }

    /// <summary>Ortam değişkeni override'ı > temel dizin yerleşimi (<c>Support/Lokmo_Destek.exe</c>).</summary>
    public static string DefaultCorePath()
    {
        var overridePath = Environment.GetEnvironmentVariable(CorePathOverrideVariable);
        // A blank or whitespace-only variable is ignored and the bundled path is used.
        if (!string.IsNullOrWhiteSpace(overridePath))
            return overridePath;
        return Path.Combine(AppContext.BaseDirectory, "Support", "Lokmo_Destek.exe");
    }

    public string CorePath => _proc.CorePath;
    /// <summary>
    /// Only checks that the file exists at the path, not that it can start.
    /// </summary>
    public bool IsInstalled => File.Exists(_proc.CorePath);
    public bool IsRunning => _proc.IsRunning;

    public event EventHandler? Exited;

    public Task<(string Code, string Password)> StartAsync(CancellationToken ct)
        => _proc.StartAsync(ct);

    public void Stop() => _proc.Stop();

    /// <summary>En hafif v1 erişim testi: Core'un lokmo-server'a bağlanıp servis kodu alıp
    /// alamadığı (5 sn sınır).</summary>
    public Task<bool> CanReachServerAsync()
        => Kod16DestekProcess.CanReachServerAsync(5000);

    // Motorun çıkış olayını bu adaptörün kendi Exited olayı olarak yansıtır.
    private void OnCoreExited(object? sender, EventArgs e) => Exited?.Invoke(this, e);
}
