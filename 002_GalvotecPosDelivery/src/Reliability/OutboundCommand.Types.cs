using Galvotec.Pos.Delivery.Channels;

namespace Galvotec.Pos.Delivery.Reliability;

/// <summary>Dışarı giden komutların yaşam döngüsü.</summary>
public enum OutboundCommandState
{
    /// <summary>
    /// Pending is 0, so a new command starts pending without setting the state.
    /// </summary>
    Pending = 0,
    Succeeded = 1,
    DeadLettered = 2,
    /// <summary>Daha yeni bir komut aynı hedefi devraldı.</summary>
    Superseded = 3
}

/// <summary>Dışarı giden komut türü.</summary>
public enum OutboundCommandType
{
    /// <summary>
    /// Starts at 1, so an unset type matches no command kind.
    /// </summary>
    StatusChange = 1,
    MenuPush = 2,
    ItemAvailability = 3,
    StoreStatus = 4
}

/// <summary>Ölü mektuba düşen komut için bildirim geri çağrısı.</summary>
public delegate Task OutboundDeadLetterNotifier(OutboundCommand command, ChannelResult result, bool retriesExhausted, DateTimeOffset at, CancellationToken ct);

/// <summary>Komutu yürüten geri çağrı.</summary>
public delegate Task<ChannelResult> OutboundExecutor(OutboundCommand command, CancellationToken ct);
