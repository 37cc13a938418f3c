using System.Collections.Concurrent;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Claims;
using System.Threading.Channels;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Data;

namespace Galvotec.Pos.Server.Security;

/// <summary>
/// Server-side registry of terminal client capabilities. The request's version header
/// and recent per-device reports are live evidence; per-device knowledge is persisted by
/// a single background writer that owns its DI scope and DbContext, coalesces reports per
/// device, retries failed writes a bounded number of times and drains on clean stop.
/// Anonymous terminal reports are bounded per address, in total count and by freshness.
/// </summary>
public sealed class ClientCapabilities : IHostedService
{
    public static readonly Version V111Aware = new(1, 1, 1);
    public static readonly Version DepositAndPrintAware = new(1, 0, 14);
    private static readonly Version MinimumKnownClient = new(1, 0, 15);
    public static readonly TimeSpan TerminalFreshness = TimeSpan.FromHours(2);
    /// <summary>A store read may take only this long; a timeout fails the read and
    /// schedules a later retry.</summary>
    public static readonly TimeSpan FirstReadTimeout = TimeSpan.FromSeconds(2.5);
    /// <summary>After an unreadable or timed-out store read, the device is read again
    /// only after this long.</summary>
    public static readonly TimeSpan UnreadableRetry = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan s_flush = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan s_evidenceFreshness = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan s_machineSnapshot = TimeSpan.FromMinutes(5);
    private static readonly DeviceCapabilityState s_unknown = new(
        Exists: false, Kind: null, ClientVersion: null, KnowsDeposits: false,
        KnowsDepositsAt: null, SeenAt: null);
    public const int MaxMachinesPerAddress = 8;
    public const int MaxAnonymousReports = 512;
    public const int MaxWriteAttempts = 5;

    private readonly TimeProvider m_time;
    private readonly IServiceScopeFactory? m_scopes;
    private readonly ILogger<ClientCapabilities>? m_log;
    private readonly Func<IEnumerable<IPAddress>> m_machineAddresses;
    private readonly object m_gate = new();
    private readonly Dictionary<string, Dictionary<string, Cap>> m_roaming = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<Guid, Cap> m_memory = new();
    private readonly ConcurrentDictionary<Guid, DeviceCapabilityState> m_state = new();
    /// <summary>Unreadable devices retried on a deadline (never negative-cached).</summary>
    private readonly ConcurrentDictionary<Guid, DateTimeOffset> m_retryAt = new();
    private readonly Channel<FlushRequest> m_flush = Channel.CreateUnbounded<FlushRequest>(
        new UnboundedChannelOptions { SingleReader = true });
    private readonly ConcurrentDictionary<Guid, byte> m_pending = new();
    private readonly ConcurrentDictionary<Guid, int> m_failures = new();
    private readonly CancellationTokenSource m_stop = new();
    private readonly object m_workerGate = new();
    private int m_firstReads;
    private long m_sequence;
    private volatile CachedMachineSet? m_machines;
    private Task? m_worker;
    private bool m_simulateStoreFailure;
    internal int SimulateDelayCallsForTesting;

    public ClientCapabilities(
        TimeProvider time,
        IServiceScopeFactory? scopes = null,
        ILogger<ClientCapabilities>? log = null,
        Func<IEnumerable<IPAddress>>? machineAddresses = null)
    {
        m_time = time;
        m_scopes = scopes;
        m_log = log;
        m_machineAddresses = machineAddresses ?? AllMachineAddresses;
    }

    // ----- observation -----

    /// <summary>Preferred observation: an authenticated device records its report in
    /// memory and in its durable state; anything else is recorded by source address.</summary>
    public async Task ObserveTerminalAsync(HttpContext http, string machineName, string version,
        CancellationToken ct = default)
    {
        var parsed = Parse(version);
        if (parsed is null) return;
        if (Guid.TryParse(http.User.FindFirstValue(AuthConstants.DeviceIdClaim), out var device) &&
            device != Guid.Empty)
        {
            // Memory is updated before the awaited store read, so LoadEvidenceAsync can see this
            // report even while the read is pending.
            m_memory[device] = new Cap(parsed, m_time.GetUtcNow(), Interlocked.Increment(ref m_sequence));
            var current = await LoadStateAsync(device, ct);
            // Here the device is marked not deposit-aware for any version below 1.0.14, unlike
            // address reports, which need a single fresh legacy machine.
            ObserveDevice(device, current, parsed, parsed >= DepositAndPrintAware,
                m_time.GetUtcNow());
            return;
        }
        ObserveTerminal(http.Connection.RemoteIpAddress, machineName, version);
    }

    /// <summary>Record an anonymous terminal report by source address and machine name.
    /// Entries expire after <see cref="TerminalFreshness"/> and are capped per address and
    /// in total.</summary>
    public void ObserveTerminal(IPAddress? address, string machineName, string version)
    {
        var parsed = Parse(version);
        if (parsed is null) return;
        var ip = Key(address);
        var machine = string.IsNullOrWhiteSpace(machineName)
            ? AuthConstants.UnknownAddress : machineName.Trim();
        // Machine names are cut to 64 characters before keying. Names match case-insensitively
        // within an address.
        if (machine.Length > 64) machine = machine[..64];
        var now = m_time.GetUtcNow();
        lock (m_gate)
        {
            // Expired entries are purged on every write under the lock, so both caps count only
            // entries younger than TerminalFreshness.
            foreach (var expired in m_roaming.SelectMany(address => address.Value
                .Where(machine => now - machine.Value.SeenAt > TerminalFreshness)
                .Select(machine => (address.Key, machine.Key))).ToList())
            {
                var (expiredAddress, expiredMachine) = expired;
                RemoveRoaming(expiredAddress, expiredMachine);
            }
            if (!m_roaming.TryGetValue(ip, out var machines)) m_roaming[ip] = machines = new(StringComparer.OrdinalIgnoreCase);
            // m_roaming_count must change exactly when an entry is added or removed; RemoveRoaming
            // does the decrement, and AnonymousReportCount reads it.
            if (!machines.ContainsKey(machine)) m_roaming_count++;
            machines[machine] = new Cap(parsed, now, ++m_sequence);
            // The per-address cap evicts the lowest sequence, so a refreshed machine moves to the
            // back of the line.
            while (machines.Count > MaxMachinesPerAddress)
                RemoveRoaming(ip, machines.MinBy(machine => machine.Value.Sequence).Key);
            // The global cap evicts the oldest entry across all addresses. This is linear per
            // eviction, but entries are capped at MaxAnonymousReports.
            while (m_roaming_count > MaxAnonymousReports)
            {
                var victim = m_roaming.SelectMany(address => address.Value.Select(machine =>
                    (Address: address.Key, Machine: machine.Key, machine.Value.Sequence)))
                    .MinBy(machine => machine.Sequence);
                RemoveRoaming(victim.Address, victim.Machine);
            }
        }
    }

    /// <summary>Marks the authenticated device as deposit-aware, superseding any older
    /// knowledge.</summary>
    public async Task MarkDepositAwareAsync(HttpContext http, CancellationToken ct = default)
    {
        if (!Guid.TryParse(http.User.FindFirstValue(AuthConstants.DeviceIdClaim), out var device)
            || device == Guid.Empty) return;
        var current = await LoadStateAsync(device, ct);
        ObserveDevice(device, current, Parse(http), true, m_time.GetUtcNow(),
            live: true);
    }

    // ----- queries -----

    /// <summary>The best known client version for the request.</summary>
    public async Task<Version?> KnownVersionAsync(HttpContext http, CancellationToken ct = default) =>
        (await LoadEvidenceAsync(http, ct)).Version;

    /// <summary>Whether the requesting client predates deposit and print awareness.</summary>
    public async Task<bool> IsLegacyBillClientAsync(HttpContext http,
        CancellationToken ct = default)
    {
        var (version, device) = await LoadEvidenceAsync(http, ct);
        if (version is not null) return version < DepositAndPrintAware;
        // Without a reported version, fall back to the device's recorded version.
        return device?.KnowsDeposits == false
            && device.ClientVersion is { } version2
            && version2 < DepositAndPrintAware;
    }

    /// <summary>A version header on the request decides alone; otherwise durable device
    /// knowledge or the last known version does.</summary>
    public async Task<bool> KnowsDepositsAsync(HttpContext http, CancellationToken ct = default)
    {
        var (version, device) = await LoadEvidenceAsync(http, ct);
        // When a header is present it decides alone, even against durable knowledge that the
        // device knows deposits.
        return Parse(http) is not null
            ? version >= DepositAndPrintAware : device?.KnowsDeposits == true
                || (version ?? device?.ClientVersion) is { } value
                    && value >= DepositAndPrintAware;
    }

    /// <summary>Whether the best known client version is at least <see cref="V111Aware"/>.</summary>
    public async Task<bool> KnowsV111Async(HttpContext http, CancellationToken ct = default)
    {
        var (version, device) = await LoadEvidenceAsync(http, ct);
        return (version ?? device?.ClientVersion) is { } value && value >= V111Aware;
    }

    /// <summary>Permissions to hide from the best known client version.</summary>
    public async Task<IReadOnlySet<Permission>> HiddenPermissionsAsync(HttpContext http,
        CancellationToken ct = default)
    {
        var (version, device) = await LoadEvidenceAsync(http, ct);
        return LegacyPermissions.HiddenFor(version ?? device?.ClientVersion);
    }

    // ----- internals -----

    private void RemoveRoaming(string address, string machine)
    {
        if (!m_roaming.TryGetValue(address, out var machines) || !machines.Remove(machine)) return;
        m_roaming_count--;
        if (machines.Count == 0) m_roaming.Remove(address);
    }

    private async Task<DeviceCapabilityState?> LoadStateAsync(Guid device, CancellationToken ct)
    {
        if (m_state.TryGetValue(device, out var cached)) return cached;
        // With no scope factory there is no store, so every device is cached as unknown.
        if (m_scopes is null) return m_state.GetOrAdd(device, s_unknown);
        if (m_retryAt.TryGetValue(device, out var after) && m_time.GetUtcNow() < after)
            return null;   // unreadable retry window: caller falls back to reported versions
        // Counts every read attempt, including several concurrent misses for the same device;
        // reads are not deduplicated.
        Interlocked.Increment(ref m_firstReads);
        try
        {
            using var request = CancellationTokenSource.CreateLinkedTokenSource(ct);
            request.CancelAfter(FirstReadTimeout);
            // Bounded by construction: never wait on an arbitrary database read tail.
            if (SimulateStoreFailure) throw new InvalidOperationException("test store outage");
            await using var scope = m_scopes.CreateAsyncScope();
            var db = scope.ServiceProvider.GetRequiredService<PosDbContext>();
            // An unknown device is cached as such.
            var kind = await db.Devices.AsNoTracking().Where(x => x.Id == device)
                .Select(x => (DeviceKind?)x.Kind).FirstOrDefaultAsync(request.Token);
            // A missing device row is cached as s_unknown (Exists false) and is not read again
            // until Clear.
            if (kind is null) return m_state.GetOrAdd(device, s_unknown);
            var row = await db.Set<DeviceClientCapability>().AsNoTracking()
                .FirstOrDefaultAsync(x => x.DeviceId == device, request.Token);
            // An observation that raced this read wins over the stored row.
            m_retryAt.TryRemove(device, out _);
            // GetOrAdd keeps any state an observation stored while this read was awaited, so the
            // stored row never overwrites a newer in-memory merge.
            return m_state.GetOrAdd(device, new DeviceCapabilityState(
                true, kind, Parse(row?.ClientVersion), row?.KnowsDeposits ?? false,
                row?.KnowsDepositsAt, row?.SeenAt));
        }
        catch (Exception e) when (!ct.IsCancellationRequested)
        {
            // Deadline/store/malformed-row failure: do NOT negative-cache (the version header
            // stays the bounded fallback). But do not re-read the store on EVERY request —
            // retry after ~30s so a hung store does not stall every request.
            m_retryAt[device] = m_time.GetUtcNow() + UnreadableRetry;
            m_log?.LogWarning(e, "Capability store unavailable for {Device}; retry in {Seconds}s",
                device, UnreadableRetry.TotalSeconds);
            return null;
        }
    }

    /// <summary>Evidence priority: the request's version header, then a fresh in-memory
    /// report of the same device, then the fresh anonymous reports of the request's
    /// address. Display-type devices skip the address reports.</summary>
    private async Task<(Version? Version, DeviceCapabilityState? Device)> LoadEvidenceAsync(
        HttpContext http, CancellationToken ct)
    {
        var device = DeviceId(http);
        var current = device is { } id ? await LoadStateAsync(id, ct) : null;
        var now = m_time.GetUtcNow();
        var terminal = Parse(http);
        if (terminal is not null)
        {
            if (device is { } observedDevice)
                current = ObserveDevice(observedDevice, current, terminal,
                    terminal >= DepositAndPrintAware, now, lazyConfirm: true);
            return (terminal, current);
        }
        if (device is { } known && m_memory.TryGetValue(known, out var memory)
            && now - memory.SeenAt <= TerminalFreshness)
        {
            current = ObserveDevice(known, current, memory.Version,
                memory.Version >= DepositAndPrintAware, memory.SeenAt) ?? current;
            return (memory.Version, current);
        }
        // Display and kiosk devices never inherit a terminal version from their address.
        if (current?.Kind is DeviceKind.Display or DeviceKind.Kiosk)
            return (null, current);
        var remembered = RememberedTerminal(http.Connection.RemoteIpAddress, now);
        if (remembered is null) return (null, current);
        if (device is { } rememberedDevice)
        {
            // Only a single fresh legacy report on this address marks the device as not
            // deposit-aware; otherwise only its version is recorded.
            var knownInformed = remembered.Value.Version < DepositAndPrintAware
                && remembered.Value.LazyConfirmed;
            current = ObserveDevice(rememberedDevice, current, remembered.Value.Version,
                knownInformed ? (bool?)false : null,
                remembered.Value.SeenAt) ?? current;
        }
        return (remembered.Value.Version, current);
    }

    /// <summary>Merges an observation into the cached state of a readable device and queues
    /// a durable write when the state changed. Returns null when the state is unreadable.</summary>
    private DeviceCapabilityState? ObserveDevice(Guid device, DeviceCapabilityState? current,
        Version? version, bool? knowsDeposits, DateTimeOffset observedAt,
        bool lazyConfirm = false, bool live = false)
    {
        // A null state means the store read failed or is in its retry window. Nothing is merged or
        // persisted, so an unreadable device never gets a cached default.
        if (current is null) return null;
        var changed = false;
        var now = m_time.GetUtcNow();
        // The local function writes `changed`, so the flag reflects the last attempt AddOrUpdate
        // ran.
        var updated = m_state.AddOrUpdate(device, Unknown, (_, stored) => Observe(stored));
        // Only devices found in the store are persisted; unknown devices stay in memory.
        if (changed && updated.Exists)
            EnqueueFlush(device);
        return updated;

        DeviceCapabilityState Unknown(Guid _) => Observe(s_unknown);
        DeviceCapabilityState Observe(DeviceCapabilityState current)
        {
            var knowsDepositsValue = current.KnowsDeposits;
            var knownAt = current.KnowsDepositsAt;
            // Knowledge stamped in the future is pulled back to now.
            var futureKnowledge = knownAt is { } recordedAt && recordedAt > now;
            if (futureKnowledge) knownAt = now;
            var cappedObservedAt = observedAt > now ? now : observedAt;
            // The observation replaces stored knowledge only when it is newer than knownAt. When
            // knownAt was pulled back from the future, an observation at exactly now also counts
            // as newer.
            var obsolete = knownAt is null || cappedObservedAt > knownAt
                || (futureKnowledge && cappedObservedAt >= knownAt);
            // A header that agrees with deposit knowledge recorded less than 10 minutes earlier
            // leaves knownAt unchanged. Repeated requests therefore do not restamp the row and
            // queue a write each time.
            var confirmedCurrentInformed = lazyConfirm && knowsDeposits == true
                && knowsDepositsValue && knownAt is { } confirmedAt
                && cappedObservedAt - confirmedAt < s_evidenceFreshness;
            // A live mark overrides regardless of timestamps and stamps knownAt with now.
            if (live && knowsDeposits is not null)
            {
                var supersede = knowsDeposits.Value;
                knowsDepositsValue = supersede;
                knownAt = now;
            }
            else if (knowsDeposits is bool observedInformed && obsolete
                && !confirmedCurrentInformed)
            {
                knownAt = cappedObservedAt;
                knowsDepositsValue = observedInformed;
            }
            var model = current with
            {
                ClientVersion = version ?? current.ClientVersion,
                KnowsDeposits = knowsDepositsValue,
                KnowsDepositsAt = knownAt,
            };
            changed = model != current;
            // SeenAt is bumped only on a real change, so the record comparison stays false for
            // repeated identical reports and no write is queued.
            return changed ? model with { SeenAt = now } : current;
        }
    }

    private void EnqueueFlush(Guid device)
    {
        // m_pending coalesces writes: a device already queued is not queued again, and the worker
        // writes whatever state is current when it dequeues.
        if (m_scopes is null || !m_pending.TryAdd(device, 0)) return;
        Start();
        // The unbounded writer refuses only after completion at stop. The pending mark is then
        // released so it does not block later enqueues.
        if (!m_flush.Writer.TryWrite(new FlushRequest(device, null)))
            m_pending.TryRemove(device, out _);
    }

    private void Start()
    {
        // Cheap unlocked check; the lock with ??= makes sure only one worker loop is ever started.
        if (m_worker is not null) return;
        lock (m_workerGate)
            m_worker ??= Task.Run(FlushLoopAsync);
    }

    private async Task FlushLoopAsync()
    {
        // Single reader: each write gets its own scope and DbContext.
        await foreach (var request in m_flush.Reader.ReadAllAsync())
        {
            // A flush marker only acknowledges that every request queued before it was handled.
            if (request.Flushed is not null) { request.Flushed.TrySetResult(); continue; }
            // Pending is cleared before the write, so a change made during the write queues a
            // fresh request and is not lost.
            m_pending.TryRemove(request.Device, out _);
            if (!m_state.TryGetValue(request.Device, out var state) || !state.Exists) continue;
            try
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(m_stop.Token);
                timeout.CancelAfter(s_flush);
                await FlushAsync(request.Device, state, timeout.Token);
                m_failures.TryRemove(request.Device, out _);
            }
            catch (Exception e)
            {
                var attempts = m_failures.AddOrUpdate(request.Device, 1, (_, n) => n + 1);
                if (attempts < MaxWriteAttempts && !m_stop.IsCancellationRequested)
                {
                    // With the default delays, attempts 1 to 3 wait 5s, 30s and 2min. Attempt 4
                    // reuses 2min because of the Min, and attempt 5 gives up.
                    var delay = RetryDelays[Math.Min(attempts, RetryDelays.Length) - 1];
                    m_log?.LogWarning(e,
                        "Capability write failed for {Device} (attempt {Attempt}/{MaxAttempts}); retrying in {Delay}",
                        request.Device, attempts, MaxWriteAttempts, delay);
                    // The retry runs unawaited outside the loop, so one failing device does not
                    // hold back the others.
                    _ = RetryAfterAsync(request.Device, delay);
                }
                else
                {
                    m_failures.TryRemove(request.Device, out _);
                    m_log?.LogWarning(e, "Capability write gave up for {Device}", request.Device);
                }
            }
        }
    }

    private async Task RetryAfterAsync(Guid device, TimeSpan delay)
    {
        // The delay uses the injected TimeProvider and the stop token, so pending retries end at
        // shutdown without re-enqueueing.
        try { await Task.Delay(delay, m_time, m_stop.Token); } catch (OperationCanceledException) { return; }
        EnqueueFlush(device);
    }

    private async Task FlushAsync(Guid device, DeviceCapabilityState state, CancellationToken ct)
    {
        await using var scope = m_scopes!.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<PosDbContext>();
        var capabilityEntries = db.Set<DeviceClientCapability>();
        var exists = await capabilityEntries.AsNoTracking().AnyAsync(x => x.DeviceId == device, ct);
        // The row carries the whole observation, so it is written as one value: added the first
        // time, replaced afterwards.
        var row = new DeviceClientCapability(device, state.ClientVersion?.ToString() ?? string.Empty,
            state.KnowsDeposits, state.KnowsDepositsAt, state.SeenAt ?? m_time.GetUtcNow());
        if (exists) capabilityEntries.Update(row);
        else capabilityEntries.Add(row);
        await db.SaveChangesAsync(ct);
    }

    /// <summary>"2.0.0-beta.4+build.5" / "2.0.0.3" / "1.0.13.1" → comparable canonical 3-part
    /// version. Ignore suffix/metadata; reject absent or invalid values.</summary>
    internal static Version? Parse(string? probe)
    {
        // Keeps only the text before the first '-', '+', space or ';', so "2.0.0-beta.4+build.5"
        // becomes "2.0.0". A bare "2" becomes "2.0" so Version.TryParse accepts it.
        var core = (probe ?? string.Empty).Trim().Split(['-', '+', ' ', ';'])[0];
        if (!Version.TryParse(core.Contains('.') ? core : core + ".0", out var v)) return null;
        return new Version(v.Major, v.Minor, Math.Max(v.Build, 0));
    }

    private static Version? Parse(HttpContext http)
    {
        if (!http.Request.Headers.TryGetValue(AuthConstants.VersionHeader, out var value)
            || string.IsNullOrWhiteSpace(value.ToString())) return null;
        var raw = value.ToString();
        var separator = raw.IndexOf('/');
        // A non-blank header with no '/' or an unparsable tail counts as MinimumKnownClient
        // (1.0.15), not as absent. Such a client is therefore treated as deposit-aware but below
        // V111Aware.
        return Parse(separator < 0 ? null : raw[(separator + 1)..]) ?? MinimumKnownClient;
    }

    private static Guid? DeviceId(HttpContext http) =>
        Guid.TryParse(http.User.FindFirstValue(AuthConstants.DeviceIdClaim), out var device)
            && device != Guid.Empty ? device : null;

    /// <summary>
    /// Loopback and this host's own addresses share the LocalMachine key, so reports from local
    /// terminals pool under one entry whichever interface they arrived on.
    /// </summary>
    private string Key(IPAddress? address) => address is null ? AuthConstants.UnknownAddress
        : Normalize(address) is var key && (IPAddress.IsLoopback(key) || MachineAddresses().Contains(key))
            ? AuthConstants.LocalMachine
            : key.ToString();

    private HashSet<IPAddress> MachineAddresses()
    {
        var now = m_time.GetUtcNow();
        // A 5-minute snapshot, so an address change does not stick until restart.
        if (m_machines is { } cached && now - cached.At < s_machineSnapshot) return cached.Set;
        HashSet<IPAddress> all;
        try
        {
            // A failed enumeration caches an empty set for the full snapshot period, so no address
            // counts as local except loopback.
            all = m_machineAddresses().Select(Normalize).ToHashSet();
        }
        catch (Exception e) when (e is NetworkInformationException or PlatformNotSupportedException or SocketException)
        {
            all = new();   // enumeration failed: no local addresses known
        }
        m_machines = new(all, now);
        return all;
    }

    private static IEnumerable<IPAddress> AllMachineAddresses() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Select(u => u.Address).ToList();

    private (Version Version, DateTimeOffset SeenAt, bool LazyConfirmed)? RememberedTerminal(
        IPAddress? address, DateTimeOffset now)
    {
        var key = Key(address);
        lock (m_gate)
        {
            if (!m_roaming.TryGetValue(key, out var machines)) return null;
            Version? seen = null;
            var newest = DateTimeOffset.MinValue;
            var freshCount = 0;
            foreach (var evidence in machines.Values)
            {
                if (now - evidence.SeenAt > TerminalFreshness) continue;
                freshCount++;
                // Only reports below MinimumKnownClient count as evidence, yet every fresh entry
                // counts toward freshCount. So "1.0.13" plus a fresh "1.2.0" on the same address
                // yields 1.0.13 with LazyConfirmed false.
                if (evidence.Version >= MinimumKnownClient) continue;
                // Two different legacy versions behind one address make the address ambiguous, so
                // no version is inferred.
                if (seen is not null && seen != evidence.Version) return null;   // mixed versions
                seen = evidence.Version;
                if (evidence.SeenAt > newest) newest = evidence.SeenAt;
            }
            // LazyConfirmed is true only when exactly one fresh machine is known on the address. A
            // shared address may mix clients and must not mark a device as not deposit-aware.
            return seen is null ? null : (seen, newest, freshCount == 1);   // shared address when > 1
        }
    }

    private static IPAddress Normalize(IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6) return address.MapToIPv4();
        // Drops a nonzero IPv6 scope id so the same link-local address compares equal however the
        // zone was attached.
        return address.AddressFamily == AddressFamily.InterNetworkV6 && address.ScopeId != 0
            ? new IPAddress(address.GetAddressBytes()) : address;
    }

    private readonly record struct Cap(Version Version, DateTimeOffset SeenAt, long Sequence);
    private sealed record CachedMachineSet(HashSet<IPAddress> Set, DateTimeOffset At);
    private readonly record struct FlushRequest(Guid Device, TaskCompletionSource? Flushed);
    private sealed record DeviceCapabilityState(bool Exists, DeviceKind? Kind, Version? ClientVersion,
        bool KnowsDeposits, DateTimeOffset? KnowsDepositsAt, DateTimeOffset? SeenAt);

    /// <summary>Test seam: delays between failed capability write attempts.</summary>
    internal TimeSpan[] RetryDelays { get; set; } = [TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(2)];

    /// <summary>Store read attempts, including concurrent misses deliberately awaited by callers.</summary>
    internal int StoreReads => Volatile.Read(ref m_firstReads);

    /// <summary>Anonymous terminal machine entries currently held.</summary>
    internal int AnonymousReportCount { get { lock (m_gate) return m_roaming_count; } }

    /// <summary>Drops all cached capability state.</summary>
    internal void Clear()
    {
        lock (m_gate)
        {
            m_roaming.Clear();
            m_roaming_count = 0;
        }
        m_memory.Clear();
        m_state.Clear();
        m_retryAt.Clear();
        m_machines = null;
    }

    internal bool SimulateStoreFailure { get => m_simulateStoreFailure; set => m_simulateStoreFailure = value; }

    internal Task SimulateWriteFailureForTesting() { Start(); var receipt = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!m_flush.Writer.TryWrite(new FlushRequest(Guid.Empty, receipt))) receipt.TrySetResult();
        return receipt.Task; }

    public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>Lets queued writes drain until the host's stop token fires, then cancels
    /// pending writes and retries.</summary>
    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // Completing the writer lets the loop drain queued requests and then exit. Retries that
        // fire afterwards cannot enqueue.
        m_flush.Writer.TryComplete();
        try { if (m_worker is { } worker) await worker.WaitAsync(cancellationToken); }
        catch (OperationCanceledException) { }
        finally { await m_stop.CancelAsync(); }
    }

    private int m_roaming_count;

}
