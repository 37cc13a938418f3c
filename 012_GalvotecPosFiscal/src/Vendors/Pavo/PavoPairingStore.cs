using System.Text.Json;

namespace Galvotec.Pos.Fiscal.Vendors.Pavo;

/// <summary>
/// Gönderilmiş ve sonucu beklenen Z raporu: gönderim anı ve gönderimden önceki Z numarası.
/// </summary>
public sealed record PavoPendingZ(DateTimeOffset SentAt, int? BaselineZNo);

/// <summary>
/// Cihaz başına eşleme durumu.
/// </summary>
public sealed record PavoPairingState
{
    /// <summary>Normalize seri numarası.</summary>
    public string? SerialNumber { get; init; }

    /// <summary>Eşlemede kullanılan parmak izi.</summary>
    public string? Fingerprint { get; init; }

    /// <summary>En son kullanılan TransactionSequence.</summary>
    public long Sequence { get; init; }

    /// <summary>Eşlenen cihaz sertifikasının SHA-256 özeti.</summary>
    public string? CertificateSha256 { get; init; }

    public DateTimeOffset? PairedAt { get; init; }

    public PavoPendingZ? PendingZ { get; init; }
}

/// <summary>
/// Eşleme durumunu cihaza özel JSON dosyasında saklar; dizin verilmezse yalnızca bellekte tutar.
/// </summary>
public sealed class PavoPairingStore
{
    /// <summary>
    /// Null means memory-only: Save writes nothing and Load starts fresh.
    /// </summary>
    private readonly string? _path;
    private PavoPairingState _state;
    /// <summary>
    /// Guards _state and the file write, so saved files follow the in-memory order.
    /// </summary>
    private readonly Lock _gate = new();

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public PavoPairingStore(string? directory, string deviceId)
    {
        if (!string.IsNullOrWhiteSpace(directory))
        {
            // Dosya adında yalnızca harf, rakam, '-' ve '_' kalır; gerisi '_' olur.
            var safe = string.Concat(deviceId.Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '_'));
            // Example: deviceId "kasa 1/a" gives pavo-kasa_1_a.json.
            _path = Path.Combine(directory, "pavo-" + safe + ".json");
        }
        _state = Load(_path);
    }

    public PavoPairingState State { get { using (_gate.EnterScope()) return _state; } }

    /// <summary>
    /// Paired needs a serial, a fingerprint and at least one used sequence.
    /// </summary>
    public bool IsPaired { get { using (_gate.EnterScope()) return _state.SerialNumber is not null && _state.Fingerprint is not null && _state.Sequence >= 1; } }

    public long NextSequence()
    {
        using (_gate.EnterScope())
        {
            // The number is persisted before it is returned, so a restart won't hand it out again.
            // Example: 5 becomes 6.
            _state = _state with { Sequence = _state.Sequence + 1 };
            Save();
            return _state.Sequence;
        }
    }

    /// <summary>Sıra verilen değerin altındaysa onu bu değere yükseltir.</summary>
    public void Bump(long minimum)
    {
        using (_gate.EnterScope())
        {
            // The sequence never goes down. At 10, Bump(7) changes nothing and skips the write,
            // while Bump(12) sets 12.
            if (_state.Sequence >= minimum) return;
            _state = _state with { Sequence = minimum };
            Save();
        }
    }

    public void Update(Func<PavoPairingState, PavoPairingState> change)
    {
        using (_gate.EnterScope())
        {
            _state = change(_state);
            Save();
        }
    }

    private void Save()
    {
        if (_path is null) return;
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // Writing to a temp file and then replacing means an interrupted write leaves the previous
        // file whole.
        var tmp = _path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(_state, Json));
        File.Move(tmp, _path, true);
    }

    private static PavoPairingState Load(string? path)
    {
        if (path is null || !File.Exists(path)) return new PavoPairingState();
        // A file holding JSON null also yields a fresh state.
        try { return JsonSerializer.Deserialize<PavoPairingState>(File.ReadAllText(path)) ?? new PavoPairingState(); }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            // The unreadable file is kept as .bozuk before starting fresh, and a failed copy is
            // ignored.
            try { File.Copy(path, path + ".bozuk", true); } catch (IOException) { }
            return new PavoPairingState();
        }
    }
}
