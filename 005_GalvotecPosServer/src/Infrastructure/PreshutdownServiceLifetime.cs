using System.Reflection;
using System.Runtime.Versioning;
using System.ServiceProcess;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Galvotec.Pos.Server.Infrastructure;

/// <summary>
/// Windows service lifetime that accepts the SCM preshutdown signal: on that signal it asks the SCM
/// for additional wait time (the configured host shutdown timeout + 5s) and then runs an ordered stop.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class PreshutdownServiceLifetime : WindowsServiceLifetime
{
    /// <summary>
    /// OR-ed into the accepted-commands bitmask so the SCM delivers preshutdown to this service.
    /// </summary>
    internal const int SERVICE_ACCEPT_PRESHUTDOWN = 256; // winsvc.h
    /// <summary>
    /// The SCM delivers preshutdown through OnCustomCommand, which is why that override filters on
    /// this code.
    /// </summary>
    internal const int SERVICE_CONTROL_PRESHUTDOWN = 15; // winsvc.h

    private readonly TimeSpan _shutdownTimeout;
    private readonly ILogger _logger;
    /// <summary>
    /// 0 until a stop begins, then 1; only Interlocked.Exchange writes it, so preshutdown and
    /// shutdown run at most one stop between them.
    /// </summary>
    private int _stopping;
    private readonly bool _preshutdownAccepted;

    public PreshutdownServiceLifetime(IHostEnvironment environment, IHostApplicationLifetime applicationLifetime,
        ILoggerFactory loggerFactory, IOptions<HostOptions> optionsAccessor,
        IOptions<WindowsServiceLifetimeOptions> windowsServiceOptionsAccessor)
        : base(environment, applicationLifetime, loggerFactory, optionsAccessor, windowsServiceOptionsAccessor)
    {
        // Read once here so the preshutdown handler needs no options access while the system is
        // going down.
        _shutdownTimeout = optionsAccessor.Value.ShutdownTimeout;
        _logger = loggerFactory.CreateLogger<PreshutdownServiceLifetime>();
        CanShutdown = true;
        // Must run after the base constructor has set the accepted commands, because the flag is
        // OR-ed into that value.
        _preshutdownAccepted = AcceptPreshutdown(this);
    }

    /// <summary>Whether the reflection hook below found the SCM signal on this framework build.</summary>
    public bool PreshutdownAccepted => _preshutdownAccepted;

    /// <summary>
    /// ServiceBase exposes no overrideable preshutdown acceptor, so the preshutdown flag is added to its
    /// private accepted-commands field. A changed field type degrades to "not accepted" instead of throwing.
    /// </summary>
    internal static bool AcceptPreshutdown(ServiceBase service)
    {
        var field = AcceptedCommandsField();
        // A missing field gives null, which also differs from typeof(int), so both cases return
        // false without throwing.
        if (field?.FieldType != typeof(int)) return false;
        field.SetValue(service, (int)field.GetValue(service)! | SERVICE_ACCEPT_PRESHUTDOWN);
        return true;
    }

    /// <summary>
    /// Reads the same private bitmask; yields 0 when the field is missing or is not an int.
    /// </summary>
    internal static int AcceptedCommands(ServiceBase service) =>
        (AcceptedCommandsField()?.GetValue(service) as int?).GetValueOrDefault();

    /// <summary>The private bitmask field; its name differs between framework builds.</summary>
    private static FieldInfo? AcceptedCommandsField() =>
        typeof(ServiceBase).GetField("_acceptedCommands", BindingFlags.Instance | BindingFlags.NonPublic)
        ?? typeof(ServiceBase).GetField("acceptedCommands", BindingFlags.Instance | BindingFlags.NonPublic);

    protected override void OnCustomCommand(int command)
    {
        // Other custom commands keep the base behaviour.
        if (command != SERVICE_CONTROL_PRESHUTDOWN)
        {
            base.OnCustomCommand(command);
            return;
        }
        // at most one STOP state machine, whichever signal lands first
        if (Interlocked.Exchange(ref _stopping, 1) == 1) return;
        // The logged figure is the host timeout alone; the request below adds 5s to it.
        _logger.LogWarning("Preshutdown signal received — ordered stop with {ExtraSeconds}s SCM wait time",
            (int)_shutdownTimeout.TotalSeconds);
        try
        {
            // the host shutdown timeout + 5s, capped to the int range
            RequestAdditionalTime((int)Math.Min(int.MaxValue, _shutdownTimeout.TotalMilliseconds + 5000));
        }
        catch (InvalidOperationException)
        {
            // the SCM no longer accepts wait hints; continue to the ordered stop regardless
        }
        Stop();
    }

    protected override void OnShutdown()
    {
        // Skipped when preshutdown already began the stop, so the ordered stop is not run twice.
        if (Interlocked.Exchange(ref _stopping, 1) == 1) return;
        base.OnShutdown();
    }
}
