namespace Galvotec.Pos.Delivery.Pos;

/// <summary>Donanımsız kaynak: cihaz seçilmediğinde ve test aramalarında kullanılır; çağrıyı yalnız <see cref="Ring"/> üretir.</summary>
public sealed class SimulatedCallerIdSource(TimeProvider? time = null) : ICallerIdSource
{
    private readonly TimeProvider _time = time ?? TimeProvider.System;

    public string Name => "Simülasyon";
    public bool IsRunning { get; private set; }
    public event EventHandler<IncomingCall>? CallReceived;

    public Task StartAsync(CancellationToken ct = default)
    {
        IsRunning = true;
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken ct = default)
    {
        IsRunning = false;
        return Task.CompletedTask;
    }

    public IncomingCall Ring(string number, int line = 1)
    {
        var call = new IncomingCall(line, number, _time.GetUtcNow());
        CallReceived?.Invoke(this, call);
        return call;
    }
}
