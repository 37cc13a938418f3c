namespace Galvotec.Update;

/// <summary>Uygulayıcının ayarları.</summary>
public sealed class ApplierOptions
{
    public Func<DateTimeOffset> Clock { get; init; } = static () => DateTimeOffset.UtcNow;
    public string ServiceName { get; init; } = UpdaterScheduledTask.ServiceName;
    public TimeSpan StopTimeout { get; init; } = TimeSpan.FromSeconds(60);
    public TimeSpan StartTimeout { get; init; } = TimeSpan.FromSeconds(60);
    public TimeSpan HealthTimeout { get; init; } = TimeSpan.FromMinutes(2);

    /// <summary>
    /// From this version on, the previous server version restores a backup itself.
    /// </summary>
    public string SafeRestoreSince { get; init; } = UpdateApplier.SafeRestoreVersion;

    /// <summary>How long a running client program is given to exit before the update is deferred.</summary>
    public TimeSpan ClientExitGrace { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>Galvotec.* exe/dll files in the staged tree must carry the GALVOTEC Authenticode signature.</summary>
    public bool RequireAuthenticode { get; init; } = true;
}
