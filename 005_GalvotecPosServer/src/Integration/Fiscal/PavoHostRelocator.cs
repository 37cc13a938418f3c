using Galvotec.Pos.Data;
using Galvotec.Pos.Fiscal.Models;
using Galvotec.Pos.Fiscal.Vendors;
using Galvotec.Pos.Fiscal.Vendors.Pavo;

namespace Galvotec.Pos.Server.Integration.Fiscal;

/// <summary>
/// Finds a Pavo device that left its saved address (a new DHCP lease): the local network is
/// scanned for the device's serial and, when found elsewhere, the saved settings move to the new
/// address. At most one scan a minute.
/// </summary>
public sealed class PavoHostRelocator(FiscalRuntime runtime, ILogger<PavoHostRelocator> logger)
{
    private const string SerialKey = "Pavo.SerialNo";
    private static readonly TimeSpan ScanInterval = TimeSpan.FromMinutes(1);

    private readonly SemaphoreSlim _gate = new(1, 1);
    private DateTimeOffset _lastScan = DateTimeOffset.MinValue;

    /// <summary>What the operator can do about an unreachable device, after a scan that did not find it.</summary>
    public string? Hint { get; private set; }

    public async Task<bool> TryRelocateAsync(PosDbContext db, CancellationToken ct)
    {
        var record = runtime.CurrentRecord();
        if (record.Vendor != FiscalVendor.Pavo || !record.Extra.TryGetValue(SerialKey, out var saved)) return false;
        var serial = PavoFiscalAdapter.NormalizeSerial(saved);
        if (serial.Length == 0 || !await _gate.WaitAsync(0, ct)) return false;
        try
        {
            if (DateTimeOffset.UtcNow - _lastScan < ScanInterval) return false;
            _lastScan = DateTimeOffset.UtcNow;
            var found = (await new PavoDiscovery().ScanAsync(ct: ct)).FirstOrDefault(d => d.Serial == serial);
            if (found is null)
            {
                Hint = $"{serial} seri numaralı Pavo cihazı yerel ağda bulunamadı; cihazın açık ve aynı ağda olduğunu kontrol edin.";
                return false;
            }
            if (found.Host == record.Host && found.Port == (record.Port ?? PavoProtocol.SecurePort)) return false;
            logger.LogWarning("Pavo device {Serial} moved from {Old} to {New}", serial, record.Host, found.Host);
            record.Host = found.Host;
            record.Port = found.Port;
            await runtime.SaveAsync(db, record, "Sistem", DateTimeOffset.UtcNow, ct);
            Hint = null;
            return true;
        }
        finally { _gate.Release(); }
    }
}
