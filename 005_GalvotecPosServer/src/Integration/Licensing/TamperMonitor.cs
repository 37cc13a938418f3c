/*
 * Keeps one combined tamper state built from two sources: the server's own startup integrity
 * result and per-device heartbeat reports. SetServerResultAsync and ReportDeviceAsync each update
 * shared state under one lock and then call ApplyAsync. ApplyAsync rebuilds the aggregate by
 * OR-ing each flag and merging the detail lines. With enforcement off, the aggregate is only
 * logged. With enforcement on and a sink set, it is pushed to the sink on every call, while the
 * change logs and the after-change hook run only when a flag differs from the last applied state.
 */
using Galvotec.Pos.Contracts.Auth;
using Galvotec.Pos.Licensing.Tamper;
using System.Diagnostics.CodeAnalysis;

namespace Galvotec.Pos.Server.Integration.Licensing;

/// <summary>
/// Merkezî tezgâh bütünlük izleyicisi: sunucunun kendi açılış kontrolünü ve
/// cihazların heartbeat bütünlük raporlarını toplar, tek bir toplu sinyal
/// üretir. Sunucu raporu VEYA herhangi bir cihaz raporu bir sinyal taşıyorsa
/// toplu sinyal de taşır; cihaz temiz rapor verince kaydı silinir.
/// Uygulama kapalıysa (Observe-Only) sinyal yalnızca loglanır; açıksa
/// terminal sink'ine iletilir.
/// </summary>
public sealed class TamperMonitor
{
    /// <summary>Sunucu bileşen etiketi.</summary>
    public const string ComponentServer = "server";

    /// <summary>
    /// Guards devices, observed and applied; every method that reads or writes them does so under
    /// this lock.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Keyed by device id and holds each device's latest report only, written when that report's
    /// signals report Any and removed otherwise.
    /// </summary>
    private readonly Dictionary<Guid, DeviceEntry> devices = [];
    private readonly ILogger<TamperMonitor> _log;
    private readonly Action<TamperSignals> _sink;
    private readonly Func<Task> _afterChange;
    private readonly bool _enforce;
    /// <summary>
    /// Holds the aggregate last accepted while enforcing; ApplyAsync compares flags against it to
    /// detect a change.
    /// </summary>
    private TamperSignals applied = new();
    /// <summary>
    /// Holds the server's own signals, replaced by each SetServerResultAsync call and folded into
    /// every aggregate.
    /// </summary>
    private TamperSignals observed = new();
    private StartupIntegrityResult? serverResult;

    /// <summary>Debug yapı mı; sunucu yapısında her zaman false.</summary>
    public static bool IsDebugBuild => false;

    /// <summary>
    /// Without a sink, enforcement only logs; afterChange runs only after a flag change while
    /// enforcing.
    /// </summary>
    public TamperMonitor(ILogger<TamperMonitor> log, Action<TamperSignals>? sink = null,
        Func<Task>? afterChange = null, bool enforce = false)
    {
        _log = log;
        _sink = sink;
        _afterChange = afterChange;
        _enforce = enforce;
    }

    /// <summary>Sinyaller terminale uygulanıyor mu (aksi halde yalnız gözlem).</summary>
    public bool Enforcing => _enforce;

    /// <summary>Sunucunun kendi son açılış bütünlük sonucu.</summary>
    public StartupIntegrityResult? ServerResult
    {
        get => serverResult;
        private set => serverResult = value;
    }

    /// <summary>Sinyal taşıyan cihaz kayıtları.</summary>
    public IReadOnlyList<DeviceEntry> Devices
    {
        // Copies the values under the lock, so callers get a list that later reports do not
        // change.
        get { lock (gate) { return [.. devices.Values]; } }
    }

    /// <summary>Sunucu + cihaz raporlarının toplu sinyali.</summary>
    public TamperSignals Combined
    {
        get { lock (gate) { return Aggregate(); } }
    }

    /// <summary>Sunucunun kendi başlangıç kontrolü sonucu.</summary>
    public async Task SetServerResultAsync(StartupIntegrityResult result)
    {
        lock (gate)
        {
            ServerResult = result;
            // Only the Reported signals feed aggregation; ServerResult keeps the full result for
            // readers.
            observed = result.Reported;
        }

        // Awaited outside the lock, because ApplyAsync takes the lock itself and may await the
        // hook.
        await ApplyAsync();
    }

    /// <summary>Bir cihazın heartbeat bütünlük raporu.</summary>
    public Task ReportDeviceAsync(Guid deviceId, string deviceName, DeviceIntegrityReportRequest report)
    {
        // Drops blank entries, keeps the first 20 non-blank ones and cuts each to 200 characters;
        // for example, a 250-character line keeps its first 200 characters.
        var details = (report.Details ?? [])
            .Where(d => !string.IsNullOrWhiteSpace(d))
            .Take(20)
            .Select(d => d.Length > 200 ? d[..200] : d)
            .ToList();
        // Debug yapıdan gelen raporun sinyalleri yok sayılır; yalnız ayrıntılar kalır.
        var signals = report.DebugBuild
            ? new TamperSignals { Details = details }
            : new TamperSignals
            {
                IntegrityFailed = report.IntegrityFailed,
                AuthenticodeInvalid = report.AuthenticodeInvalid,
                DebuggerAttached = report.DebuggerAttached,
            Details = details,
            };
        // A failed integrity or signature check logs a warning; otherwise a line is logged only
        // for a non-Verified verdict or a reported debugger.
        if (signals.IntegrityFailed || signals.AuthenticodeInvalid)
        {
            _log.LogWarning(
                "TAMPER Name={Name} DeviceId={TamperDeviceId} Version={Version} Details={Details}",
                deviceName, deviceId,
                report.AppVersion, string.Join("; ", details));
        }
        else if (report.Verdict != DeviceIntegrityVerdict.Verified || signals.DebuggerAttached)
            // Temiz ve iliştirilmemiş raporlar sessiz geçer.
            _log.LogInformation(
                "CİHAZ DEFTERİ {Name} ({TelemeriDeviceId}) Sürüm {Verdict} Sürümü DebuggerAttached={Dbg} DebugBuild={DebugBuild}",
                deviceName, deviceId, report.Verdict, report.DebuggerAttached, report.DebugBuild);

        lock (gate)
        {
            // Storing replaces the device's previous entry with a fresh timestamp; a report
            // without signals clears any earlier entry.
            if (signals.Any)
                devices[deviceId] = new DeviceEntry(deviceId, deviceName, signals, report.Verdict, DateTimeOffset.UtcNow);
            else
                devices.Remove(deviceId);
        }

        // Every report re-runs aggregation, even when this device's state did not change.
        return ApplyAsync();
    }

    /// <summary>
    /// Must be called with gate held. Server details come first, then each device's details
    /// prefixed with its name; for example, device "Till 1" with detail "hash mismatch" adds "Till
    /// 1: hash mismatch".
    /// </summary>
    private TamperSignals Aggregate()
    {
        var details = new List<string>(observed.Details);
        foreach (var d in devices.Values)
            details.AddRange(d.Signals.Details.Select(x => $"{d.DeviceName}: {x}"));

        return new TamperSignals
        {
            DebuggerAttached = observed.DebuggerAttached || devices.Values.Any(d => d.Signals.DebuggerAttached),
            IntegrityFailed = observed.IntegrityFailed || devices.Values.Any(d => d.Signals.IntegrityFailed),
            AuthenticodeInvalid = observed.AuthenticodeInvalid || devices.Values.Any(d => d.Signals.AuthenticodeInvalid),
            Details = details,
        };
    }

    [SuppressMessage("Maintainability", "CA1031:Catch a more specific allowed exception type, or rethrow the exception", Justification = "Değişiklik sonrası kancanın hatası izleme durumunu düşürmemeli; hata loglanır.")]
    private async Task ApplyAsync()
    {
        TamperSignals snapshot;
        bool changed;

        lock (gate)
        {
            snapshot = Aggregate();

            // Only the three flags count as a change; different detail text with the same flags
            // neither re-logs nor re-runs the hook.
            changed = snapshot.IntegrityFailed != applied.IntegrityFailed
                      || snapshot.AuthenticodeInvalid != applied.AuthenticodeInvalid
                      || snapshot.DebuggerAttached != applied.DebuggerAttached;

            // applied advances only while enforcing; observe-only mode never reads changed.
            if (_enforce)
                applied = snapshot;
        }

        // Observe-Only: uygulama kapalıyken sinyal yalnızca loglanır.
        if (!_enforce)
        {
            // Observe-only mode logs on every call whose aggregate reports Any, not only when a
            // flag changes.
            if (snapshot.Any)
                _log.LogInformation(
                    "Tamper Observe-Only — apiKeyHash (licensedeki trial düğümüne UYGULANMAZ)");
            return;
        }

        // Enforcing without a sink skips delivery, the change logs and the hook, although applied
        // was already updated above.
        if (_sink is null)
        {
            if (snapshot.Any)
                _log.LogWarning(
                    "Tamper algılandı ama terminal sink bağlı değil — uygulama atlandı");
            return;
        }

        // The sink receives the full aggregate on every call, changed or not, so it sees repeated
        // identical snapshots.
        _sink(snapshot);

        if (!changed)
            return;

        // The cleared message is written only when the aggregate no longer reports Any.
        if (snapshot.IntegrityFailed || snapshot.AuthenticodeInvalid)
            _log.LogWarning(
                "Tamper tespit edildi — dönem kesme terminalde uygulanıyor");
        else if (!snapshot.Any)
            _log.LogInformation("Tamper sinyalleri temizlendi");

        if (_afterChange is not null)
        {
            try
            {
                // The hook runs outside the lock, after the sink; a failure here undoes neither
                // applied nor the sink call.
                await _afterChange();
            }
            // Kanca hatası izleme durumunu düşürmesin; sebep loglanır.
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Terminal denetim tezgâhı sonrası kancası başarısız");
            }
        }
    }

    /// <summary>Sinyal taşıyan bir cihazın son raporu.</summary>
    public sealed record DeviceEntry(
        Guid DeviceId,
        string DeviceName,
        TamperSignals Signals,
        DeviceIntegrityVerdict Verdict,
        DateTimeOffset ReportedAt);
}
