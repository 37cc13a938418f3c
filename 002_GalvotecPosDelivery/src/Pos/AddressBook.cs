namespace Galvotec.Pos.Delivery.Pos;

/// <summary>
/// Numaraya göre müşteri arar; aynı numaranın sonucu <see cref="CacheFor"/> boyunca hatırlanır,
/// böylece tekrar basılan çağrılar depoya yeniden gitmez.
/// </summary>
public sealed class AddressBook
{
    public static readonly TimeSpan CacheFor = TimeSpan.FromMinutes(1);

    private readonly IAddressBookStore _store;
    private readonly TimeProvider _time;
    private readonly Dictionary<string, (CustomerContact? Contact, DateTimeOffset At)> _recent = new(StringComparer.Ordinal);
    private readonly object _gate = new();

    public AddressBook(IAddressBookStore store, TimeProvider? time = null)
    {
        _store = store;
        _time = time ?? TimeProvider.System;
    }

    public async Task<CustomerContact?> LookupAsync(string e164Phone, CancellationToken ct = default)
    {
        var now = _time.GetUtcNow();
        lock (_gate)
        {
            if (_recent.TryGetValue(e164Phone, out var hit) && now - hit.At < CacheFor) return hit.Contact;
        }
        var contact = await _store.FindByPhoneAsync(e164Phone, ct).ConfigureAwait(false);
        lock (_gate)
        {
            foreach (var stale in _recent.Where(r => now - r.Value.At >= CacheFor).Select(r => r.Key).ToList()) _recent.Remove(stale);
            _recent[e164Phone] = (contact, now);
        }
        return contact;
    }
}
