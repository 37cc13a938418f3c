/*
 * Turns caller-ID text from a serial port or UDP datagrams into CallReceived events. The abstract
 * base holds the parser, clock, duplicate filter and a line buffer; the serial subclass pushes raw
 * chunks into FeedText, and the UDP subclass pushes whole datagrams into FeedPacket. Both paths
 * end in OnLine, which parses the line, drops repeats and raises the event. _buffer and _last are
 * shared across threads and guarded by _gate. StartAsync opens or binds the device and StopAsync
 * tears it down.
 */
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Galvotec.Pos.Delivery.Pos;

/// <summary>Satır bazlı kart: ham veriyi biçimlemeyen kaynaklar — COM ve UDP — bunun üstüne biner</summary>
public abstract class LineCallerIdSource : ICallerIdSource, IAsyncDisposable {
    private readonly CallerIdLineParser _parser;
    private readonly TimeProvider _time;
    // Aynı hat ve numara 30 sn içinde tekrar gelirse düşürülür: kartlar aynı çağrıyı birden çok basabiliyor
    public static readonly TimeSpan DuplicateWindow = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Holds only the most recently accepted call, so a different call in between resets the
    /// filter: A, B, A within 30 s raises all three.
    /// </summary>
    private (int Line, string Number, DateTimeOffset Seen)? _last;

    protected LineCallerIdSource(CallerIdLineParser parser, TimeProvider? time) {
        _parser = parser;
        _time = time ?? TimeProvider.System;
    }

    public abstract string Name { get; }
    public bool IsRunning { get; protected set; }
    public event EventHandler<IncomingCall>? CallReceived;

    public abstract Task StartAsync(CancellationToken ct = default);
    public abstract Task StopAsync(CancellationToken ct = default);

    // Seri port satırların ortasından gelir — tek tek işlememek şart
    private readonly StringBuilder _buffer = new();
    private readonly object _gate = new();

    /// <summary>
    /// Partial text stays in _buffer until a later chunk brings CR or LF, so "\r\n" ends only one
    /// line because the second terminator finds an empty buffer. Characters past 512 are dropped
    /// until the next terminator. Lines are collected under the lock and handled after it is
    /// released, because OnLine takes the same lock.
    /// </summary>
    public void FeedText(string chunk) {
        List<string> lines = [];
        lock (_gate) {
            foreach (var ch in chunk) {
                if (ch is '\n' or '\r') {
                    if (_buffer.Length > 0) lines.Add(_buffer.ToString());
                    _buffer.Clear();
                } else if (_buffer.Length < 512) _buffer.Append(ch); // saldırgan/bozuk hat taşırmasın
            }
        }
        foreach (var line in lines) OnLine(line);
    }

    /// <summary>Datagram: her paket bir ya da birkaç tam satır taşır</summary>
    public void FeedPacket(string packet) {
        // Does not touch _buffer, so a trailing fragment without a newline is still handled as a
        // complete line.
        foreach (var line in packet.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)) OnLine(line);
    }

    /// <summary>Ayrıştır → tekrar bastırmayı uygula → olay yükselt. Test bu metottan sokabilir (donanımsız uçtan uca)</summary>
    public IncomingCall? OnLine(string text) {
        var parsed = _parser.Parse(text);
        if (parsed is null) return null;

        var now = _time.GetUtcNow();
        lock (_gate) {
            if (_last is { } last && last.Line == parsed.Line && last.Number == parsed.Number && now - last.Seen < DuplicateWindow) return null;
            _last = (parsed.Line, parsed.Number, now);
        }
        var call = new IncomingCall(parsed.Line, parsed.Number, now);
        // Raised on the thread that fed the text, which is the port's DataReceived thread or the
        // UDP receive loop.
        CallReceived?.Invoke(this, call);
        return call;
    }

    public abstract ValueTask DisposeAsync();
}

/// <summary>Seri (COM) santral kartı — baud hızı verilmezse 1200</summary>
public sealed class SerialLineCallerIdSource : LineCallerIdSource {
    private string _portName;
    private int _baudRate;
    private SerialPort? _port;
    public SerialLineCallerIdSource(string portName, int baudRate, CallerIdLineParser parser, TimeProvider? time = null) : base(parser, time) {
        _portName = portName;
        _baudRate = baudRate;
    }

    public override string Name => $"Seri ({_portName})";

    public override Task StartAsync(CancellationToken ct = default) {
        if (IsRunning) return Task.CompletedTask;
        // A baud rate of 0 or below falls back to 1200.
        var port = new SerialPort(_portName, _baudRate > 0 ? _baudRate : 1200) {
            // Kartlar metni tek baytlık kodlamayla basar
            Encoding = Encoding.Latin1,
            DtrEnable = true,
            RtsEnable = true
        };
        // The handler uses the local port and ignores read errors, so they do not leave the port's
        // event thread.
        port.DataReceived += (_, _) => {
            try { FeedText(port.ReadExisting()); } catch (Exception ex) when (ex is IOException or InvalidOperationException or TimeoutException) { }
        };
        // If Open throws, the exception reaches the caller, while _port and IsRunning stay unset.
        port.Open();
        _port = port;
        IsRunning = true;
        return Task.CompletedTask;
    }

    public override Task StopAsync(CancellationToken ct = default) {
        // When the source was never started, this only sets IsRunning to false.
        IsRunning = false;
        try { _port?.Close(); } catch (IOException) { }
        _port?.Dispose();
        _port = null;
        return Task.CompletedTask;
    }

    public override async ValueTask DisposeAsync() => await StopAsync();
}

/// <summary>UDP santral kartı: ağ üzerinden çağrı bilgisi yayınlayan cihazlar</summary>
public sealed class UdpCallerIdSource : LineCallerIdSource {
    private int _port;
    private UdpClient? _client;
    private CancellationTokenSource? _cts;
    private Task? _loop;
    public UdpCallerIdSource(int port, CallerIdLineParser parser, TimeProvider? time = null) : base(parser, time) => _port = port;

    public override string Name => $"UDP ({_port})";
    /// <summary>
    /// After binding to port 0 the OS picks a port, and this reports the real one taken from the
    /// socket.
    /// </summary>
    public int BoundPort => (_client?.Client.LocalEndPoint as IPEndPoint)?.Port ?? _port;

    public override Task StartAsync(CancellationToken ct = default) {
        if (IsRunning) return Task.CompletedTask;
        var client = new UdpClient(AddressFamily.InterNetwork);          // yalnız IPv4
        client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true); // aynı portu birden çok dinleyici paylaşabilsin
        client.Client.Bind(new IPEndPoint(IPAddress.Any, _port));
        client.EnableBroadcast = true;
        _client = client;
        _cts = new CancellationTokenSource();
        IsRunning = true;
        // The loop is not awaited here; it is kept so StopAsync can wait for it to finish.
        _loop = ReceiveLoopAsync(client, _cts.Token);
        return Task.CompletedTask;
    }

    private async Task ReceiveLoopAsync(UdpClient client, CancellationToken ct) {
        while (!ct.IsCancellationRequested) {
            try {
                var result = await client.ReceiveAsync(ct).ConfigureAwait(false);
                // Boş ya da 2 KB üstü paketler çağrı satırı değildir
                if (result.Buffer.Length is > 0 and <= 2048)
                    FeedPacket(Encoding.Latin1.GetString(result.Buffer));
            } catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; } // kapatırken soket atıldı
            catch (SocketException) { await Task.Delay(200, CancellationToken.None).ConfigureAwait(false); }
        }
    }

    public override async Task StopAsync(CancellationToken ct = default) {
        IsRunning = false;
        // Cancelling before disposing lets the loop see the token and leave through its break
        // paths.
        _cts?.Cancel();
        _client?.Dispose();                                          // bekleyen ReceiveAsync hata fırlatır, döngü çıkar
        if (_loop is not null) {
            try { await _loop.ConfigureAwait(false); } catch (OperationCanceledException) { }
        }
        _client = null; _loop = null;
        _cts?.Dispose(); _cts = null;
    }

    public override async ValueTask DisposeAsync() => await StopAsync();
}
