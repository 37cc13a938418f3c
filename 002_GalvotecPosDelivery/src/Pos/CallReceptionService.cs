using Galvotec.Pos.Delivery.Model;

namespace Galvotec.Pos.Delivery.Pos;

/// <summary>
/// Gelen çağrının numarasını normalleştirir, rehberden müşteriyi bulur, varsayılan adresin teslimat bölgesini denetler
/// ve sonucu çağrı ekranı bilgisi olarak yayınlar
/// </summary>
public sealed class CallReceptionService : IAsyncDisposable {
    private readonly ICallerIdSource _source;
    private readonly AddressBook _book;
    private readonly DeliveryZoneResolver? _zones;

    /// <summary>
    /// The source's CallReceived is subscribed here and removed only in DisposeAsync, so a service
    /// that is never disposed keeps receiving calls.
    /// </summary>
    public CallReceptionService(ICallerIdSource source, AddressBook book, DeliveryZoneResolver? zones = null) {
        _source = source;
        _book = book;
        _zones = zones;
        _source.CallReceived += OnCall;
    }

    /// <summary>Arayan tanındıktan sonra tetiklenir</summary>
    public event Func<CallScreenInfo, Task>? CallIdentified;

    public Task StartAsync(CancellationToken ct = default) => _source.StartAsync(ct);

    // async void kasıtlı: CallReceived senkron bir olay; hata kaynağa geri taşınmamalı
    private async void OnCall(object? sender, IncomingCall call) {
        try { await HandleAsync(call).ConfigureAwait(false); }
        catch { /* yanıt düştü, çağrı düşmemeli */ }
    }

    public async Task<CallScreenInfo> HandleAsync(IncomingCall call, CancellationToken ct = default) {
        var phone = PhoneNumberNormalizer.Normalize(call.RawNumber);
        // A number that normalizes to null is never looked up, and the screen info then carries no
        // customer.
        var customer = phone is null ? null : await _book.LookupAsync(phone, ct).ConfigureAwait(false);

        // Bölge denetimi yalnız müşterinin varsayılan adresinde konum varsa yapılır
        ZoneCheckResult? area = null;
        if (_zones is not null && customer?.DefaultAddress?.Address.Location is { } location)
            area = _zones.Check(location, 0m);

        var info = new CallScreenInfo(call, phone, customer, area, customer?.IsBlocked ?? false);
        // Handlers are awaited in turn, so a slow subscriber delays the return; a handler
        // exception reaches direct callers but is swallowed when the call came through OnCall.
        if (CallIdentified is { } identified) await identified(info).ConfigureAwait(false);
        return info;
    }

    public async ValueTask DisposeAsync() {
        _source.CallReceived -= OnCall;
        await _source.StopAsync().ConfigureAwait(false);
    }
}
