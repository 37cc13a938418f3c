using Galvotec.Pos.Contracts.CallerId;

namespace Galvotec.Pos.Desktop.Services.Realtime;

/// <summary>Incoming phone calls from the caller ID line.</summary>
public interface ICallerIdFeed
{
    event EventHandler<IncomingCallDto>? IncomingCall;

    event EventHandler<IncomingCallChangedEvent>? IncomingCallChanged;
}
