/*
 * Holds guest request switches for each kind, plus an optional daily window in minutes after
 * midnight that IsOpenAt checks against a local time.
 */
namespace Galvotec.Pos.Contracts.QrMenu;

/// <summary>Müşterinin gönderebileceği istekler (garson çağrısı, hesap, sipariş) ve açık saat aralığı.</summary>
public sealed record QrMenuRequestOptions
{
    public bool WaiterCall { get; init; }
    public bool Bill { get; init; }
    public bool Ordering { get; init; }
    public int? OpenFromMinutes { get; init; }
    public int? OpenToMinutes { get; init; }
    [System.Text.Json.Serialization.JsonIgnore]
    public bool Any => WaiterCall || Bill || Ordering;

    public bool Allows(QrTableRequestKind kind) => kind switch
    {
        QrTableRequestKind.Waiter => WaiterCall,
        QrTableRequestKind.Bill => Bill,
        QrTableRequestKind.Order => Ordering,
        _ => false,
    };

    public bool IsOpenAt(int localMinutes)
    {
        if (OpenFromMinutes is not { } from || OpenToMinutes is not { } to || from == to) return true;
        // A missing bound or equal bounds means always open. Otherwise the window includes its
        // start but not its end, and a start greater than the end wraps past midnight: with
        // 1320..120, 1380 and 60 are open but 600 is not.
        return from < to ? localMinutes >= from && localMinutes < to : localMinutes >= from || localMinutes < to;
    }
}
